using System;
using System.Collections.Generic;

namespace Fishing.Shop
{
    [Serializable]
    public sealed class Scene4LedgerState
    {
        public int Version = 2;
        public int Day = 1;
        public int Coins;
        public int Maintenance;
        public int FormalBargains;
        /// <summary>Last in-game day on which the departure fallback charged.
        /// </summary>
        public int DeparturePaidDay;
        public int DeparturePaidAmount;
        public int DepartureBaseFee;
        public bool StarterEquipmentGranted;
        public bool StarterLoadoutPending;
        public string EquippedBaitId;
        public int EquippedBaitCount;
        public int HandCardLimit = 3;
        public int PointStage;
        public int PressureTier;
        public int HighPriceStreak;
        public int PressureOverflow;
        public bool Traded;
        public string LastImportedVoyage;
        public List<LedgerItem> Fish = new List<LedgerItem>();
        public List<LedgerItem> Owned = new List<LedgerItem>();
        public List<LedgerFishBatch> FishBatches = new List<LedgerFishBatch>();
        public List<string> EquippedMechanisms = new List<string>();
        public List<LedgerItem> PaidCosts = new List<LedgerItem>();
        public List<LedgerItem> DailyPurchases = new List<LedgerItem>();
        public LedgerTrade Pending;
        public LedgerReceipt Receipt;
    }

    [Serializable]
    public sealed class LedgerItem
    {
        public string Id; public int Count;
        public LedgerItem(string id, int count) { Id = id; Count = count; }
    }

    [Serializable]
    public sealed class LedgerFishBatch
    {
        public string Id;
        public int Count;
        /// <summary>Local game day; zero is reserved for old saves.</summary>
        public int CaughtDay;
        public LedgerFishBatch(string id, int count, int day)
        { Id = id; Count = count; CaughtDay = day; }
    }

    [Serializable]
    public sealed class LedgerTrade
    {
        public string Id;
        public int Seed, Percent, MarketValue, Target, Success, Failure;
        /// <summary>The Wager screen has opened; it never opens twice.</summary>
        public bool Started;
        /// <summary>Mechanism bonuses fixed at buy time: during a Trade they
        /// layer onto the hand, and the same defeat threshold applies.</summary>
        public int FlatBonus, BustBonus, FourCardBonus;
        public bool SameRankBonus, SamePointDifferentSuitBonus, FaceBonus;
        public bool TigerBonus, LastStandBonus, InnerCalmBonus, PearlTreasureBonus;
        /// <summary>Ring of Numbers: this Trade has four opening slots.</summary>
        public bool ExtraHandSlot;
        /// <summary>Card Case bonuses: enter as the opening hand, or be drawn at
        /// the plan's exact rank once when this Trade begins.</summary>
        public bool KeepInReserve;
        public bool PlannedRankBonus;
        public int PlannedRank = -1;

        public List<LedgerItem> Fish = new List<LedgerItem>();
        public List<string> MechanismIds = new List<string>();
        /// <summary>Card names in the cards as pulled, by screen slot, empty
        /// for an unused one; the display shows what was pulled, never a
        /// hand re-read from the cards still in play. A pending trade with
        /// an empty list predates slot restoration or reports a failed
        /// render; the player still has both of its actions.</summary>
        public List<string> Drawn = new List<string>();
        /// <summary>Held kind index (0 none, 1 minus, 2 plus) per drawn slot,
        /// alongside Drawn; both are fixed once drawn -- losing the costly
        /// mechanisms switches them off, never clears their memory.</summary>
        public List<int> Equipped = new List<int>();
        /// <summary>Pre-blind strategy only; absent means the fixed 21 rule.
        /// </summary>
        public int PointLimit = 21;
        public int MaxHandCards = 3;
        /// <summary>Faded Lure's unmodified 1.5x scoring multiplier.</summary>
        public float ScoreMultiplier = 1f;
        public string Actions = "";
    }

    [Serializable]
    public sealed class LedgerReceipt
    {
        public string Id;
        public int Income, Maintenance, Balance, Score, Target;
        public int QuotedSuccess, QuotedFailure;
        public int PointLimit;
        public bool Success;
        public int[] Cards = Array.Empty<int>();
        /// <summary>0 records an interrupted older receipt; only a completed
        /// lawful session can prove the player's last total.</summary>
        public int PointTotal;
    }
}

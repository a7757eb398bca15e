using System;
using System.Collections.Generic;

namespace Fishing.Shop
{
    /// <summary>
    /// A snapshot loads as a save only with Version 2 and Day above 0.
    /// </summary>
    [Serializable]
    public sealed class Scene4LedgerState
    {
        public int Version = 2;
        public int Day = 1;
        public int Coins;
        public int Maintenance;
        public int FormalBargains;
        /// <summary>The day on which the departure fee was last paid.</summary>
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
        /// <summary>
        /// A true value makes the slot resume in scene4.
        /// </summary>
        public bool Traded;
        public string LastImportedVoyage;
        public List<LedgerItem> Fish = new List<LedgerItem>();
        public List<LedgerItem> Owned = new List<LedgerItem>();
        public List<LedgerFishBatch> FishBatches = new List<LedgerFishBatch>();
        public List<string> EquippedMechanisms = new List<string>();
        public List<LedgerItem> PaidCosts = new List<LedgerItem>();
        public List<LedgerItem> DailyPurchases = new List<LedgerItem>();
        /// <summary>
        /// A Pending with a non-empty Id also makes the slot resume in scene4.
        /// </summary>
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
        /// <summary>The day on which these fish were caught.</summary>
        public int CaughtDay;
        public LedgerFishBatch(string id, int count, int day)
        { Id = id; Count = count; CaughtDay = day; }
    }

    [Serializable]
    public sealed class LedgerTrade
    {
        public string Id;
        public int Seed, Percent, MarketValue, Target, Success, Failure;
        /// <summary>The card game of this bargain has begun; it never begins twice.</summary>
        public bool Started;
        /// <summary>Mechanism-card bonuses fixed when the card game begins, so a saved bargain replays alike.</summary>
        public int FlatBonus, BustBonus, FourCardBonus;
        public bool SameRankBonus, SamePointDifferentSuitBonus, FaceBonus;
        public bool TigerBonus, LastStandBonus, InnerCalmBonus, PearlTreasureBonus;
        /// <summary>Once per bargain, one round may hold one more card.</summary>
        public bool ExtraHandSlot;
        /// <summary>Once per bargain, a card that would bust is taken back and the hand stands.</summary>
        public bool KeepInReserve;
        /// <summary>Cards of PlannedRank (the first card's rank while it is -1) count double.</summary>
        public bool PlannedRankBonus;
        /// <summary>
        /// -1 means no rank has been chosen yet.
        /// </summary>
        public int PlannedRank = -1;

        public List<LedgerItem> Fish = new List<LedgerItem>();
        public List<string> MechanismIds = new List<string>();
        /// <summary>Mechanism cards drawn for this trade, by slot; an empty entry is an unused slot.</summary>
        public List<string> Drawn = new List<string>();
        /// <summary>The slots of Drawn whose cards are equipped, at most five.</summary>
        public List<int> Equipped = new List<int>();
        /// <summary>The hand's point limit in this bargain; 21 unless the point stage raised it.</summary>
        public int PointLimit = 21;
        public int MaxHandCards = 3;
        /// <summary>The product of the score-multiplier cards, fixed when the card game begins.</summary>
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
        /// <summary>
        /// This defaults to an empty array, not null.
        /// </summary>
        public int[] Cards = Array.Empty<int>();
        /// <summary>The hand's point total when the card game settled; 0 for a direct sale.</summary>
        public int PointTotal;
    }
}

/*
 * Keeps the persistent state of a fishing shop playtest: coins, owned items, stored fish in dated
 * batches, equipped bait and mechanism cards, departure fees, and a pending fish sale that is
 * bargained through a Draw21Session card game. The constructor loads and validates a JSON save,
 * falling back to a .bak copy, then strips a leftover preview catch, grants missing starter gear
 * and rebuilds any bargaining game in progress. Each state-changing public method edits a JSON
 * deep copy from Copy and hands it to Commit, which writes the file first and only then swaps
 * State and replays the game, so a failed save leaves the in-memory ledger unchanged. A trade
 * moves through BeginTrade, optional ToggleCard, StartBargain and Act until Settle pays out and
 * marks the day traded. Many other operations refuse to run while that trade is pending, and
 * NextDemoDay or NextTradingDay then opens the next day.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fishing.Shop
{
    public sealed class Scene4Ledger
    {
        public readonly ShopCatalog Catalog;
        public readonly Scene4PlaytestConfig Config;
        public readonly string SavePath;
        /// <summary>
        /// Set when the state came from the .bak file; the next Persist then passes a .unreadable
        /// name instead of .bak as the third path to GameSaveFiles.Commit, and clears the flag once
        /// that call returns.
        /// </summary>
        bool recoveredBackup;
        public static string DefaultSavePath { get { return GameSaveProfiles.LedgerPath(GameSaveProfiles.Selected); } }
        /// <summary>
        /// Replaced only by Commit after a successful save, or edited in place during construction
        /// before the ledger is handed out.
        /// </summary>
        public Scene4LedgerState State { get; private set; }
        /// <summary>
        /// Holds a message only when the main save failed to read and the backup was loaded;
        /// otherwise it stays null.
        /// </summary>
        public string LoadNotice { get; private set; }
        /// <summary>
        /// Null when no bargaining game has started; otherwise rebuilt from the pending trade after
        /// every successful commit.
        /// </summary>
        public Draw21Session Game { get; private set; }
        public int Coins { get { return State.Coins; } }
        public int Reserve { get { return Catalog.PreviewReserve; } }
        /// <summary>
        /// Coins left after the catalog reserve and today's unpaid maintenance, never below zero;
        /// for example 100 coins, reserve 20 and maintenance 30 give 50.
        /// </summary>
        public int Available { get { return Math.Max(0, Coins - Reserve - State.Maintenance); } }
        public bool Busy { get { return State.Pending != null; } }
        public IReadOnlyList<string> EquippedMechanisms { get { return State.EquippedMechanisms; } }
        /// <summary>
        /// Sale percentages offered for a trade; indexes 0 to 2 sell immediately without
        /// bargaining, while 3 to 5 start a card game and get a nonzero Target.
        /// </summary>
        public static readonly int[] Quotes = new[] { 65, 75, 85, 110, 125, 140 };
        /// <summary>
        /// With no path the ledger lives only in memory; with neither a main file nor a backup a
        /// fresh state is saved at once. If the main file fails to read or validate, the backup is
        /// tried, and if that fails too an IOException wraps the first error without writing either
        /// file. Cleanup and starter grants run after loading, and the game is replayed last so it
        /// reflects the final state.
        /// </summary>
        public Scene4Ledger(ShopCatalog catalog, Scene4PlaytestConfig config, string savePath) { Catalog = catalog; Config = config; SavePath = savePath; if (string.IsNullOrEmpty(savePath)) { State = NewState(); } else if (!File.Exists(savePath) && !File.Exists(savePath + ".bak")) { State = NewState(); Persist(State); } else { try { State = Read(savePath); } catch (Exception primary) { try { State = Read(savePath + ".bak"); recoveredBackup = true; LoadNotice = "主存档无法读取，已恢复上一份备份。"; } catch { throw new IOException("试玩存档及备份无法读取；原文件已保留。", primary); } } } if (RemoveLegacyPreviewCatch(State)) Persist(State); EnsureStarterEquipment(); Game = Replay(State.Pending); }

        /// <summary>
        /// Recognises an untouched day-one save that still holds exactly the catalog's preview
        /// catch and only the four starter items at their starting counts, and clears that catch
        /// and its batches; any trade, import, spending or other difference makes it return false
        /// and leave the state alone.
        /// </summary>
        bool RemoveLegacyPreviewCatch(Scene4LedgerState state)
        {
            if (state == null || state.Day != 1 || state.Traded || state.Pending != null
                || !string.IsNullOrEmpty(state.LastImportedVoyage)
                || state.Coins != Catalog.PreviewCoins || state.Maintenance != Catalog.PreviewMaintenance
                || state.Fish == null || state.Fish.Count != Catalog.Fish.Length
                || state.PaidCosts == null || state.PaidCosts.Count != 0
                || Catalog.Fish == null || Catalog.Fish.Length == 0) return false;
            // Every catalog fish must have a positive preview count that the stored count matches
            // exactly.
            if (Catalog.Fish.Any(f => f == null || f.PreviewCount <= 0 || FishCount(state, f.Id) != f.PreviewCount)) return false;
            string[] starter = { "rod_basic", "basic_line", "hook_basic", "basic_bait" };
            // Bait must be exactly 15, matching NewState, and every other starter item exactly
            // one.
            foreach (string id in starter) { int expected = id == "basic_bait" ? 15 : 1; if (Count(state.Owned, id) != expected) return false; }
            if (state.Owned.Any(item => item.Id != "rod_basic" && item.Id != "basic_line" && item.Id != "hook_basic" && item.Id != "basic_bait")) return false;
            state.Fish.Clear();
            if (state.FishBatches != null) state.FishBatches.Clear();
            return true;
        }
        static int FishCount(Scene4LedgerState state, string id)
        { LedgerItem stock = state.Fish.Find(x => x.Id == id); return stock == null ? 0 : stock.Count; }
        /// <summary>
        /// Builds the opening state with preview coins and maintenance, the four starter items and
        /// 15 basic bait already equipped; throws if the catalog lacks any starter product.
        /// </summary>
        Scene4LedgerState NewState()
        {
            var state = new Scene4LedgerState { Coins = Catalog.PreviewCoins, Maintenance = Catalog.PreviewMaintenance, StarterEquipmentGranted = true, StarterLoadoutPending = true, EquippedBaitId = "basic_bait", EquippedBaitCount = 15 };
            string[] initial = { "rod_basic", "basic_line", "hook_basic", "basic_bait" };
            foreach (string id in initial) { if (Catalog.FindProduct(id) == null) throw new InvalidOperationException("Missing starter item: " + id); Add(state.Owned, id, id == "basic_bait" ? 15 : 1); }
            return state;
        }
        /// <summary>
        /// Clears the starter-loadout flag; if it is already clear this returns true without
        /// saving.
        /// </summary>
        public bool CompleteStarterLoadout(out string reason)
        {
            reason = "";
            if (!State.StarterLoadoutPending) return true;
            var next = Copy(); next.StarterLoadoutPending = false; return Commit(next, out reason);
        }

        /// <summary>
        /// Runs only while StarterEquipmentGranted is false: adds each starter item only if no
        /// product of the same IconFamily is owned, so a player who already holds another rod gets
        /// no basic rod. Bait is granted at 10 here rather than 15. It edits State directly and
        /// persists without going through Commit.
        /// </summary>
        void EnsureStarterEquipment()
        {
            if (State.StarterEquipmentGranted) return;
            string[] starter = { "rod_basic", "basic_line", "hook_basic", "basic_bait" };
            foreach (string id in starter)
            {
                if (Catalog.FindProduct(id) == null || Count(State.Owned, id) > 0) continue;
                string family = Catalog.FindProduct(id).IconFamily;
                if (!Catalog.Products.Any(p => p != null && p.IconFamily == family && Count(State.Owned, p.Id) > 0)) Add(State.Owned, id, id == "basic_bait" ? 10 : 1);
            }
            State.StarterEquipmentGranted = true;
            Persist(State);
        }
        public int FishCount(string id) { return Count(State.Fish, id); }
        public int OwnedCount(string id) { return Count(State.Owned, id); }
        /// <summary>
        /// Equipped bait is reserved: owning 15 basic_bait with 10 equipped leaves 5 that can be
        /// sold or consumed.
        /// </summary>
        public int UnreservedOwnedCount(string id) { return Math.Max(0, OwnedCount(id) - (State.EquippedBaitId == id ? State.EquippedBaitCount : 0)); }
        static int Count(List<LedgerItem> list, string id) { LedgerItem item = list.Find(x => x.Id == id); return item == null ? 0 : item.Count; }
        /// <summary>
        /// Adds or subtracts a count, creating the entry on demand; checked arithmetic throws on
        /// overflow, a negative result throws, and a zero result removes the entry so stock lists
        /// never keep zero counts.
        /// </summary>
        static void Add(List<LedgerItem> list, string id, int delta) { LedgerItem item = list.Find(x => x.Id == id); if (item == null) { item = new LedgerItem(id, 0); list.Add(item); } item.Count = checked(item.Count + delta); if (item.Count < 0) throw new InvalidOperationException("库存不足"); if (item.Count == 0) list.Remove(item); }
        /// <summary>
        /// Repairs a freshly deserialized state: an empty Id marks a missing pending trade or
        /// receipt, null lists become empty, pressure counters are clamped (HighPriceStreak to
        /// 0..3, HandCardLimit to 3..6), and fish batches are reconciled with stock.
        /// </summary>
        static Scene4LedgerState Normalize(Scene4LedgerState s) { if (s != null) { if (s.Pending != null && string.IsNullOrEmpty(s.Pending.Id)) s.Pending = null; if (s.Receipt != null && string.IsNullOrEmpty(s.Receipt.Id)) s.Receipt = null; if (s.PaidCosts == null) s.PaidCosts = new List<LedgerItem>(); if (s.DailyPurchases == null) s.DailyPurchases = new List<LedgerItem>(); if (s.EquippedMechanisms == null) s.EquippedMechanisms = new List<string>(); if (s.PointStage < 0) s.PointStage = 0; if (s.PressureTier < 0) s.PressureTier = 0; if (s.HighPriceStreak < 0) s.HighPriceStreak = 0; if (s.HighPriceStreak > 3) s.HighPriceStreak = 3; if (s.PressureOverflow < 0) s.PressureOverflow = 0; if (s.HandCardLimit < 3) s.HandCardLimit = 3; if (s.HandCardLimit > 6) s.HandCardLimit = 6; SynchronizeFishBatches(s); } return s; }
        /// <summary>
        /// Keeps FishBatches summing to the Fish stock per species. A shortfall becomes a new batch
        /// dated today; a surplus is trimmed from the oldest batches first. For example stock 5
        /// with batches day 1:3 and day 2:4 loses 2 from day 1, leaving 1 and 4.
        /// </summary>
        static void SynchronizeFishBatches(Scene4LedgerState s)
        {
            if (s.Fish == null) return;
            if (s.FishBatches == null) s.FishBatches = new List<LedgerFishBatch>();
            // A batch with no positive count or a day outside 1..Day is treated as corrupt data,
            // so the whole load fails.
            if (s.FishBatches.Any(b => b == null || b.Count <= 0 || b.CaughtDay < 1 || b.CaughtDay > s.Day)) throw new InvalidDataException("Invalid catch storage batch");
            s.FishBatches.RemoveAll(b => Count(s.Fish, b.Id) == 0);
            foreach (var stock in s.Fish)
            {
                var batches = s.FishBatches.Where(b => b.Id == stock.Id).OrderBy(b => b.CaughtDay).ToArray();
                int tracked = batches.Sum(b => b.Count);
                if (tracked < stock.Count) s.FishBatches.Add(new LedgerFishBatch(stock.Id, stock.Count - tracked, s.Day));
                int excess = tracked - stock.Count;
                foreach (LedgerFishBatch b in batches)
                {
                    if (excess <= 0) break;
                    int remove = Math.Min(excess, b.Count); b.Count -= remove; excess -= remove;
                }
            }
            s.FishBatches.RemoveAll(b => b.Count == 0);
        }
        /// <summary>
        /// New fish join the batch for the current day, so several additions on one day merge into
        /// one batch.
        /// </summary>
        static void AddFish(Scene4LedgerState s, string id, int count)
        {
            Add(s.Fish, id, count);
            LedgerFishBatch batch = s.FishBatches.Find(b => b.Id == id && b.CaughtDay == s.Day);
            if (batch == null) s.FishBatches.Add(new LedgerFishBatch(id, count, s.Day));
            else batch.Count = checked(batch.Count + count);
        }
        /// <summary>
        /// Takes from the oldest batches first: removing 4 from batches day 1:3 and day 2:5 empties
        /// day 1 and leaves 4 on day 2. Add throws before any batch changes if stock is short.
        /// </summary>
        static void RemoveFish(Scene4LedgerState s, string id, int count)
        {
            Add(s.Fish, id, -count);
            foreach (LedgerFishBatch batch in s.FishBatches.Where(b => b.Id == id).OrderBy(b => b.CaughtDay))
            {
                int remove = Math.Min(count, batch.Count); batch.Count -= remove; count -= remove; if (count == 0) break;
            }
            s.FishBatches.RemoveAll(b => b.Count == 0);
        }
        public int StorageDays { get { return StorageDaysFor(State); } }
        /// <summary>
        /// Storage days come from the best owned tank product; with no tank the result is 0.
        /// </summary>
        int StorageDaysFor(Scene4LedgerState s)
        {
            return Catalog.Products.Where(p => p != null && p.IconFamily == "tank" && Count(s.Owned, p.Id) > 0)
                .Select(p => Math.Max(0, p.Stats == null ? 0 : p.Stats.MaxStorageDays)).DefaultIfEmpty(0).Max();
        }
        /// <summary>
        /// Drops batches older than the storage limit: with 2 days, fish caught on day 3 survive on
        /// day 5 (age 2) and expire on day 6 (age 3).
        /// </summary>
        void ExpireStoredFish(Scene4LedgerState s)
        {
            int days = StorageDaysFor(s);
            // With no tank every stored fish is lost at the day change.
            if (days == 0) { s.Fish.Clear(); s.FishBatches.Clear(); return; }
            foreach (LedgerFishBatch b in s.FishBatches.Where(b => s.Day - b.CaughtDay > days).ToArray()) { Add(s.Fish, b.Id, -b.Count); s.FishBatches.Remove(b); }
        }
        /// <summary>
        /// Deep copy through a JSON round trip, so edits to the copy cannot reach State before
        /// Commit.
        /// </summary>
        Scene4LedgerState Copy() { return Normalize(JsonUtility.FromJson<Scene4LedgerState>(JsonUtility.ToJson(State))); }
        /// <summary>
        /// Rejects anything inconsistent: wrong Version, negative money, duplicate or unknown item
        /// ids, more than three equipped mechanism cards, equipped bait beyond holdings, or a
        /// departure payment without a valid day and base fee. A pending trade must use one of the
        /// three bargaining quotes and may not exceed current fish stock, and it is replayed so an
        /// action string the game rejects fails the load.
        /// </summary>
        Scene4LedgerState Read(string path) { var s = Normalize(JsonUtility.FromJson<Scene4LedgerState>(File.ReadAllText(path))); if (s == null || s.Version != 2 || s.Day < 1 || s.Coins < 0 || s.Maintenance < 0 || s.FormalBargains < 0 || s.Fish == null || s.Owned == null) throw new InvalidDataException("Invalid scene4 ledger"); if (s.DeparturePaidDay < 0 || s.DeparturePaidDay > s.Day || s.DeparturePaidAmount < 0 || s.DepartureBaseFee < 0 || (s.DeparturePaidAmount > 0 && (s.DeparturePaidDay < 1 || s.DepartureBaseFee < 1))) throw new InvalidDataException("Invalid departure payment"); foreach (List<LedgerItem> l in new[] { s.Fish, s.Owned }) if (l.Any(i => i == null || i.Count <= 0 || string.IsNullOrEmpty(i.Id)) || l.Select(i => i.Id).Distinct().Count() != l.Count) throw new InvalidDataException("Invalid stock"); if (s.Fish.Any(i => Catalog.FindFish(i.Id) == null) || s.Owned.Any(i => Catalog.FindProduct(i.Id) == null && !Catalog.MechanismPool.Any(c => c.Id == i.Id))) throw new InvalidDataException("Unknown item"); if (s.EquippedMechanisms.Count > 3 || s.EquippedMechanisms.Any(id => Catalog.FindMechanism(id) == null)) throw new InvalidDataException("Invalid equipped mechanism cards"); if (s.EquippedBaitCount < 0 || s.EquippedBaitCount > Count(s.Owned, s.EquippedBaitId) || (s.EquippedBaitCount > 0 && Catalog.FindProduct(s.EquippedBaitId)?.IconFamily != "bait")) throw new InvalidDataException("Invalid equipped bait stock"); if (s.Pending != null) { var p = s.Pending; if (s.Traded || Array.IndexOf(Quotes, p.Percent) < 3 || p.Target <= 0 || p.Fish == null || p.Equipped == null || p.Equipped.Count > 5 || p.Equipped.Distinct().Count() != p.Equipped.Count || p.Fish.Any(i => i.Count <= 0 || Count(s.Fish, i.Id) < i.Count)) throw new InvalidDataException("Invalid pending trade"); if (p.Drawn == null) p.Drawn = new List<string>(); if (p.MechanismIds == null) p.MechanismIds = new List<string>(); if (p.MechanismIds.Count > 3 || p.MechanismIds.Any(id => Catalog.FindMechanism(id) == null)) throw new InvalidDataException("Invalid pending mechanism cards"); Replay(p); } return s; }
        /// <summary>
        /// Writes to a .tmp file first and lets GameSaveFiles.Commit move it into place with a
        /// backup path; a ledger without SavePath never touches disk.
        /// </summary>
        void Persist(Scene4LedgerState s) { if (string.IsNullOrEmpty(SavePath)) return; Directory.CreateDirectory(Path.GetDirectoryName(SavePath)); string temp = SavePath + ".tmp"; File.WriteAllText(temp, JsonUtility.ToJson(s, true)); GameSaveFiles.Commit(temp, SavePath, SavePath + (recoveredBackup ? ".unreadable" : ".bak")); recoveredBackup = false; }
        /// <summary>
        /// Saves before adopting: if Persist throws, State and Game keep their old values and the
        /// exception message becomes the reason.
        /// </summary>
        bool Commit(Scene4LedgerState next, out string reason) { try { Persist(next); State = next; Game = Replay(next.Pending); reason = ""; return true; } catch (Exception ex) { reason = "保存失败，操作未提交：" + ex.Message; return false; } }
        /// <summary>
        /// Operations that call this are blocked while a trade is pending.
        /// </summary>
        bool Ready(out string reason) { reason = Busy ? "请先完成当前议价" : ""; return !Busy; }
        /// <summary>
        /// Resale value is 0 for skills, specials, storage and non-equipment supplies. Mechanism
        /// cards resell at CardResalePercent of their price. Rods, lines and hooks resell at
        /// GearResalePercent of the average price actually paid, at least 1 coin: 250 coins paid
        /// for 2 rods gives a unit cost of 125, and 40 percent of that is 50.
        /// </summary>
        public int ResalePrice(string id)
        {
            ShopProduct product = Catalog.FindProduct(id);
            if (product != null && (product.Kind == ShopProductKind.Skill || product.Kind == ShopProductKind.Special || product.Kind == ShopProductKind.Storage
                || (product.Kind == ShopProductKind.Supply && !IsEquipmentFamily(product.IconFamily)))) return 0;
            MechanismCardInfo card = Catalog.FindMechanism(id);
            if (card != null) return TradeDraft.RoundCoins((decimal)card.Price * Config.CardResalePercent / 100m);
            if (product == null || !IsEquipmentFamily(product.IconFamily)) return 0;
            LedgerItem paid = State.PaidCosts.Find(i => i.Id == id); int count = paid == null ? 0 : paid.Count; int owned = OwnedCount(id);
            // PaidCosts stores total coins spent in Count; with no record the catalog price is
            // used as the unit cost.
            int unitCost = count > 0 && owned > 0 ? (int)Math.Ceiling((decimal)count / owned) : product.Price;
            return Math.Max(1, TradeDraft.RoundCoins((decimal)unitCost * Config.GearResalePercent / 100m));
        }
        static bool IsEquipmentFamily(string family) { return family == "rod" || family == "line" || family == "hook"; }
        /// <summary>
        /// Upgrade items not yet owned cost only the difference from the dearest owned upgrade item
        /// of the same IconFamily: owning a 100-coin rod makes a 250-coin rod cost 150. If the
        /// owned item is worth as much or more, the full price applies.
        /// </summary>
        public int PurchasePrice(string id)
        {
            ShopProduct product = Catalog.FindProduct(id);
            if (product == null) return 0;
            if (!product.UpgradeByDifference || OwnedCount(id) > 0) return product.Price;
            int owned = Catalog.Products.Where(x => x.UpgradeByDifference && x.IconFamily == product.IconFamily && OwnedCount(x.Id) > 0)
                .Select(x => x.Price).DefaultIfEmpty(0).Max();
            return owned >= product.Price ? product.Price : product.Price - owned;
        }
        /// <summary>
        /// Multiplies in long so a large quantity cannot overflow before the comparison; the check
        /// is against Coins, not Available.
        /// </summary>
        public bool CanBuy(string id, int quantity, out string reason)
        { if (Catalog.FindProduct(id) == null || quantity < 1 || quantity > 999) { reason = "商品或数量无效"; return false; } if ((long)PurchasePrice(id) * quantity > Coins) { reason = "金币不足"; return false; } reason = ""; return true; }
        /// <summary>
        /// For rods, lines and hooks the total paid is added to PaidCosts, which ResalePrice and
        /// SellOwned later average per unit.
        /// </summary>
        public bool Buy(string id, int quantity, out string reason)
        { if (!CanBuy(id, quantity, out reason)) return false; ShopProduct product = Catalog.FindProduct(id); int price = checked(PurchasePrice(id) * quantity); var s = Copy(); s.Coins -= price; Add(s.Owned, id, quantity); if (IsEquipmentFamily(product.IconFamily)) { LedgerItem paid = s.PaidCosts.Find(x => x.Id == id); if (paid == null) s.PaidCosts.Add(new LedgerItem(id, price)); else paid.Count = checked(paid.Count + price); } return Commit(s, out reason); }
        /// <summary>
        /// Draws one card uniformly from MechanismPool for the catalog draw price; cardId is reset
        /// to null if the save fails.
        /// </summary>
        public bool BuyCard(out string cardId, out string reason)
        { cardId = null; if (Catalog.PreviewCardDrawPrice > Coins) { reason = "金币不足"; return false; } var s = Copy(); cardId = Catalog.MechanismPool[new System.Random(Guid.NewGuid().GetHashCode()).Next(Catalog.MechanismPool.Length)].Id; s.Coins -= Catalog.PreviewCardDrawPrice; Add(s.Owned, cardId, 1); if (Commit(s, out reason)) return true; cardId = null; return false; }

        public bool BuyMechanismCard(string id, out string reason) { return BuyMechanismCard(id, 1, out reason); }
        /// <summary>
        /// The long total is at most Coins when the purchase goes ahead, so the cast back to int
        /// cannot overflow.
        /// </summary>
        public bool BuyMechanismCard(string id, int quantity, out string reason)
        { var card = Catalog.FindMechanism(id); if (card == null || quantity < 1 || quantity > 999) { reason = "机制卡或数量无效"; return false; } long total = (long)card.Price * quantity; if (total > Coins) { reason = "金币不足"; return false; } var s = Copy(); s.Coins -= (int)total; Add(s.Owned, id, quantity); return Commit(s, out reason); }

        /// <summary>
        /// A draw_slot card is spent to raise HandCardLimit by one, up to 6. Any other card leaves
        /// Owned and takes one of at most three equipment slots, and the same card cannot be
        /// equipped twice.
        /// </summary>
        public bool UseMechanismCard(string id, out string reason)
        { if (!Ready(out reason)) return false; if (Catalog.FindMechanism(id) == null || OwnedCount(id) <= 0) { reason = "背包中没有这张机制卡"; return false; } if (id == "draw_slot") { if (State.HandCardLimit >= 6) { reason = "手牌上限已经达到6张"; return false; } var growth = Copy(); Add(growth.Owned, id, -1); growth.HandCardLimit++; return Commit(growth, out reason); } if (State.EquippedMechanisms.Contains(id)) { reason = "这张机制卡已经在议价槽中"; return false; } if (State.EquippedMechanisms.Count >= 3) { reason = "机制卡槽最多携带三张"; return false; } var s = Copy(); Add(s.Owned, id, -1); s.EquippedMechanisms.Add(id); return Commit(s, out reason); }

        /// <summary>
        /// Rejects sales beyond the unreserved count and any gain that would push Coins past
        /// int.MaxValue. PaidCosts shrinks by the rounded-up average cost per unit sold: 250 paid
        /// for 3 units removes 84 per unit, leaving 166 after selling one, and the record is
        /// dropped when none remain.
        /// </summary>
        public bool SellOwned(string id, int quantity, out string reason)
        { if (Catalog.FindProduct(id)?.Kind == ShopProductKind.Skill) { reason = "已学习的技能不能回收"; return false; } if (ResalePrice(id) <= 0) { reason = "该商品不支持回收。"; return false; } if (quantity < 1 || quantity > UnreservedOwnedCount(id)) { reason = "可用数量不足，装备栏中的饵料已预留。"; return false; } long gain = (long)ResalePrice(id) * quantity; if (gain > int.MaxValue - Coins) { reason = "金额超出范围"; return false; } var s = Copy(); int total = Count(s.Owned, id); LedgerItem paid = s.PaidCosts.Find(x => x.Id == id); if (paid != null && total > 0) { int remove = (int)Math.Ceiling((decimal)paid.Count / total) * quantity; paid.Count = Math.Max(0, paid.Count - remove); if (paid.Count == 0) s.PaidCosts.Remove(paid); } Add(s.Owned, id, -quantity); s.Coins += (int)gain; if (Count(s.Owned, id) == 0) s.PaidCosts.RemoveAll(x => x.Id == id); return Commit(s, out reason); }
        /// <summary>
        /// Removes only unreserved units and forgets the paid cost once the item is gone.
        /// </summary>
        public bool ConsumeOwned(string id, int quantity, out string reason)
        { if (!Ready(out reason)) return false; if (Catalog.FindProduct(id) == null || quantity < 1 || quantity > UnreservedOwnedCount(id)) { reason = "背包中的数量不足"; return false; } var s = Copy(); Add(s.Owned, id, -quantity); if (Count(s.Owned, id) == 0) s.PaidCosts.RemoveAll(x => x.Id == id); return Commit(s, out reason); }
        /// <summary>
        /// Sets which bait and how many units are reserved; quantity must not exceed holdings, and
        /// choosing the current setting succeeds without saving.
        /// </summary>
        public bool EquipBait(string id, int quantity, out string reason)
        { if (!Ready(out reason)) return false; if (Catalog.FindProduct(id)?.IconFamily != "bait" || quantity < 1 || quantity > OwnedCount(id)) { reason = "所选饵料数量超过持有数量。"; return false; } if (State.EquippedBaitId == id && State.EquippedBaitCount == quantity) { reason = ""; return true; } var s = Copy(); s.EquippedBaitId = id; s.EquippedBaitCount = quantity; return Commit(s, out reason); }
        /// <summary>
        /// Spends one unit from both holdings and the reserved count, and clears the bait id when
        /// the reserve reaches zero.
        /// </summary>
        public bool ConsumeEquippedBait(out string reason)
        { if (!Ready(out reason)) return false; string id = State.EquippedBaitId; if (State.EquippedBaitCount < 1 || OwnedCount(id) < 1) { reason = "携带的饵料已用完。"; return false; } var s = Copy(); Add(s.Owned, id, -1); s.EquippedBaitCount--; if (s.EquippedBaitCount == 0) s.EquippedBaitId = null; return Commit(s, out reason); }

        /// <summary>
        /// The fee is the base raised 20 percent per carried special item and rounded up: base 50
        /// with 2 items gives 70. Once a payment exists for today, the base stored then replaces
        /// baseFee. A result too large for int throws OverflowException from the decimal
        /// conversion.
        /// </summary>
        public int DepartureFee(int baseFee, int carriedSpecialItems)
        {
            if (baseFee < 1 || carriedSpecialItems < 0) throw new ArgumentOutOfRangeException();
            decimal rate = 1m + 0.2m * carriedSpecialItems;
            int effectiveBase = State.DeparturePaidDay == State.Day ? State.DepartureBaseFee : baseFee;
            return (int)Math.Ceiling(effectiveBase * rate);
        }

        /// <summary>
        /// Subtracts what was already paid today: after paying 70, carrying a third item raises the
        /// fee to 80 and 10 is due.
        /// </summary>
        public int DepartureAmountDue(int baseFee, int carriedSpecialItems)
        { return Math.Max(0, DepartureFee(baseFee, carriedSpecialItems) - (State.DeparturePaidDay == State.Day ? State.DeparturePaidAmount : 0)); }

        public bool HasPaidDeparture(int baseFee, int carriedSpecialItems)
        { return State.DeparturePaidDay == State.Day && DepartureAmountDue(baseFee, carriedSpecialItems) == 0; }

        /// <summary>
        /// Charges only the outstanding difference and accumulates the day's total, keeping the
        /// first base fee of the day; when nothing is due it returns true with an explanatory
        /// reason and saves nothing.
        /// </summary>
        public bool PayDeparture(int baseFee, int carriedSpecialItems, out string reason)
        {
            if (!Ready(out reason)) return false;
            if (State.Traded) { reason = "今日交易已结束，请先进入下一个交易日。"; return false; }
            if (baseFee < 1 || carriedSpecialItems < 0) { reason = "船费配置无效。"; return false; }
            int fee;
            try { fee = DepartureFee(baseFee, carriedSpecialItems); }
            catch (OverflowException) { reason = "船费超出金额范围。"; return false; }
            int paid = State.DeparturePaidDay == State.Day ? State.DeparturePaidAmount : 0;
            int due = Math.Max(0, fee - paid);
            if (due == 0) { reason = "今日船费已支付。"; return true; }
            if (Coins < due) { reason = "余额不足，无法支付本次船费。请调整携带物品或整理资产。"; return false; }
            var s = Copy(); s.Coins -= due;
            s.DepartureBaseFee = State.DeparturePaidDay == State.Day ? State.DepartureBaseFee : baseFee;
            s.DeparturePaidDay = State.Day; s.DeparturePaidAmount = checked(paid + due);
            return Commit(s, out reason);
        }
        /// <summary>
        /// Prices each selected species at today's MarketPrice and rounds once at the end; an
        /// unknown fish or a quantity above stock throws, and zero quantities add nothing.
        /// </summary>
        public int MarketValue(IReadOnlyDictionary<string, int> selection)
        {
            decimal total = 0;
            foreach (var selected in selection)
            {
                MarketFish fish = Catalog.FindFish(selected.Key);
                if (fish == null || selected.Value < 0 || selected.Value > FishCount(selected.Key)) throw new InvalidOperationException("待售数量不匹配");
                total += (decimal)MarketPrice(fish) * selected.Value;
            }
            return TradeDraft.RoundCoins(total);
        }

        public int MarketPrice(string fishId)
        {
            MarketFish fish = Catalog.FindFish(fishId);
            return fish == null ? 0 : MarketPrice(fish);
        }

        /// <summary>
        /// Gives a multiplier fixed for one fish on one day but varying between days: the fish id
        /// is hashed character by character, the day is mixed in, and the low 24 bits become a
        /// fraction from 0 to 1 that interpolates between the swing bounds. With bounds 0.8 and 1.2
        /// and fraction 0.5 the multiplier is 1.0, so a 40-coin fish sells for 40. The price is at
        /// least 1.
        /// </summary>
        public int MarketPrice(MarketFish fish)
        {
            if (fish == null) return 0;
            // Bounds are clamped to 0.5..1 and 1..1.5, and max never falls below min.
            float min = Mathf.Clamp(Catalog.MarketSwingMin, 0.5f, 1f);
            float max = Mathf.Max(min, Mathf.Clamp(Catalog.MarketSwingMax, 1f, 1.5f));
            uint hash = 2166136261;
            string identity = fish.Id ?? fish.DisplayName ?? string.Empty;
            for (int i = 0; i < identity.Length; i++) { hash ^= identity[i]; hash *= 16777619; }
            hash ^= (uint)(State.Day * 374761393);
            hash ^= hash >> 13; hash *= 1274126177u; hash ^= hash >> 16;
            float unit = (hash & 0xFFFFFF) / 16777215f;
            float multiplier = Mathf.Lerp(min, max, unit);
            return Mathf.Max(1, Mathf.RoundToInt(fish.UnitPrice * multiplier));
        }

        /// <summary>
        /// Falls back to 21 when no limits are configured; otherwise PointStage picks an entry,
        /// clamped to the array.
        /// </summary>
        public int PointLimit { get { return Config.PointLimits == null || Config.PointLimits.Length == 0 ? 21 : Config.PointLimits[Mathf.Clamp(State.PointStage, 0, Config.PointLimits.Length - 1)]; } }
        /// <summary>
        /// Low quotes need no target. Otherwise PointStage (0..3) and PressureTier (0..2) select
        /// one of twelve PhaseTargets: stage 1 with tier 2 gives index 5. Without that entry the
        /// preview target for the quote is used. Each PressureOverflow point adds
        /// PressureOverflowStep, at least 1: target 30 with overflow 2 and step 5 becomes 40.
        /// </summary>
        public int Target(int quoteIndex) { if (quoteIndex < 3) return 0; int tier = Mathf.Clamp(State.PointStage, 0, 3) * 3 + Mathf.Clamp(State.PressureTier, 0, 2); int target = Config.PhaseTargets != null && Config.PhaseTargets.Length > tier ? Config.PhaseTargets[tier] : Catalog.PreviewTargets[Mathf.Clamp(quoteIndex - 3, 0, Math.Max(0, Catalog.PreviewTargets.Length - 1))]; if (State.PressureOverflow > 0) target = checked(target + State.PressureOverflow * Mathf.Max(1, Config.PressureOverflowStep)); return target; }
        /// <summary>
        /// Creates the pending trade with a fresh id and seed and snapshots the equipped mechanism
        /// cards, target, point limit and hand limit onto it. Only positive quantities are recorded
        /// as fish to sell.
        /// </summary>
        public bool BeginTrade(IReadOnlyDictionary<string, int> selection, int quoteIndex, out string reason)
        {
            if (!Ready(out reason)) return false; if (State.Traded) { reason = "今日已经完成正式售鱼，请开始下一试玩日"; return false; }
            if (quoteIndex < 0 || quoteIndex >= Quotes.Length) { reason = "请选择有效报价"; return false; }
            int value; try { value = MarketValue(selection); } catch (Exception ex) { reason = ex.Message; return false; }
            if (value <= 0) { reason = "请先选择鱼获与数量"; return false; }
            var s = Copy(); var pending = new LedgerTrade { Id = Guid.NewGuid().ToString("N"), Seed = Guid.NewGuid().GetHashCode(), Percent = Quotes[quoteIndex], MarketValue = value, Target = Target(quoteIndex), PointLimit = PointLimit, MaxHandCards = State.HandCardLimit }; foreach (string id in State.EquippedMechanisms) pending.MechanismIds.Add(id);
            foreach (var f in selection) if (f.Value > 0) pending.Fish.Add(new LedgerItem(f.Key, f.Value));
            s.Pending = pending; Reprice(pending);
            // A low quote settles at once as a success with score 0, so Commit saves a finished
            // sale; a high quote waits for StartBargain.
            if (quoteIndex < 3) Settle(s, true, 0); else pending.Drawn = new List<string>();
            return Commit(s, out reason);
        }
        /// <summary>
        /// Toggles a drawn card index in the trade's equipped list, at most five, and only before
        /// the game starts.
        /// </summary>
        public bool ToggleCard(int index, out string reason)
        { var p = State.Pending; if (p == null || p.Started || index < 0 || index >= p.Drawn.Count || string.IsNullOrEmpty(p.Drawn[index])) { reason = "该卡不可装入"; return false; } var s = Copy(); var list = s.Pending.Equipped; if (list.Contains(index)) list.Remove(index); else if (list.Count < 5) list.Add(index); else { reason = "最多装备五张机制卡"; return false; } Reprice(s.Pending); return Commit(s, out reason); }
        /// <summary>
        /// Each ValueMultiplier card scales the market value; Success is basis times Percent, and
        /// Failure also applies FailurePercent: value 200 at 125 percent pays 250 on success and,
        /// with FailurePercent 40, 100 on failure.
        /// </summary>
        void Reprice(LedgerTrade p) { decimal basis = p.MarketValue; foreach (string id in p.MechanismIds) { var rule = Config.Rule(id); if (rule != null && rule.Effect == PlaytestCardEffect.ValueMultiplier) basis *= (decimal)rule.Amount; } p.Success = TradeDraft.RoundCoins(basis * p.Percent / 100m); p.Failure = TradeDraft.RoundCoins(basis * p.Percent * Config.FailurePercent / 10000m); }
        /// <summary>
        /// Folds the trade's mechanism rules into one modifier set: flat and bonus amounts add up,
        /// score multipliers multiply, and the remaining effects switch flags on.
        /// </summary>
        Draw21Modifiers Modifiers(LedgerTrade p)
        {
            var m = new Draw21Modifiers { PointLimit = p.PointLimit, MaxHandCards = p.MaxHandCards };
            foreach (string id in p.MechanismIds) { var r = Config.Rule(id); if (r == null) continue; if (r.Effect == PlaytestCardEffect.FlatScore) m.Flat += (int)r.Amount; if (r.Effect == PlaytestCardEffect.ScoreMultiplier) m.Multiplier *= (decimal)r.Amount; if (r.Effect == PlaytestCardEffect.FirstBust) m.FirstBustBonus += (int)r.Amount; if (r.Effect == PlaytestCardEffect.FourCards) m.FourCardBonus += (int)r.Amount; if (r.Effect == PlaytestCardEffect.SameRankBonus) m.SameRankBonus = true; if (r.Effect == PlaytestCardEffect.SamePointDifferentSuitBonus) m.SamePointDifferentSuitBonus = true; if (r.Effect == PlaytestCardEffect.FaceBonus) m.FaceBonus = true; if (r.Effect == PlaytestCardEffect.TigerBonus) m.TigerBonus = true; if (r.Effect == PlaytestCardEffect.ExtraHandSlot) m.ExtraHandSlot = true; if (r.Effect == PlaytestCardEffect.KeepInReserve) m.KeepInReserve = true; if (r.Effect == PlaytestCardEffect.LastStandBonus) m.LastStandBonus = true; if (r.Effect == PlaytestCardEffect.PlannedRankBonus) m.PlannedRankBonus = true; if (r.Effect == PlaytestCardEffect.InnerCalmBonus) m.InnerCalmBonus = true; if (r.Effect == PlaytestCardEffect.PearlTreasureBonus) m.PearlTreasureBonus = true; }
            return m;
        }
        /// <summary>
        /// Rebuilds the game from its target, seed and the modifiers stored on the trade, then
        /// re-applies each recorded letter: S for Stand, H for Hit, N for NextRound and P for
        /// PrepareExtraCardSlot. A letter the rebuilt game refuses, or any other letter, throws
        /// InvalidDataException. Returns null when no game has started.
        /// </summary>
        Draw21Session Replay(LedgerTrade p)
        { if (p == null || !p.Started) return null; var g = new Draw21Session(p.Target, p.Seed, new Draw21Modifiers { Flat = p.FlatBonus, FirstBustBonus = p.BustBonus, FourCardBonus = p.FourCardBonus, Multiplier = (decimal)p.ScoreMultiplier, PointLimit = p.PointLimit, MaxHandCards = p.MaxHandCards, SameRankBonus = p.SameRankBonus, SamePointDifferentSuitBonus = p.SamePointDifferentSuitBonus, FaceBonus = p.FaceBonus, TigerBonus = p.TigerBonus, LastStandBonus = p.LastStandBonus, InnerCalmBonus = p.InnerCalmBonus, PearlTreasureBonus = p.PearlTreasureBonus, ExtraHandSlot = p.ExtraHandSlot, KeepInReserve = p.KeepInReserve, PlannedRankBonus = p.PlannedRankBonus, PlannedRank = p.PlannedRank }); string actions = p.Actions; for (int i = 0; i < actions.Length; i++) { char action = actions[i]; bool valid = action == 'S' ? g.Stand() : action == 'H' ? g.Hit() : action == 'N' ? g.NextRound() : action == 'P' ? g.PrepareExtraCardSlot() : false; if (!valid) throw new InvalidDataException("Invalid saved action sequence"); } return g; }
        /// <summary>
        /// Marks the trade started and copies the computed modifiers onto it, so replay uses these
        /// saved values rather than the current Config rules. If the fresh game is already complete
        /// it is settled in the same commit.
        /// </summary>
        public bool StartBargain(out string reason)
        { if (State.Pending == null || State.Pending.Started) { reason = "议价已经开始"; return false; } var s = Copy(); s.Pending.Started = true; var modifiers = Modifiers(s.Pending); s.Pending.FlatBonus = modifiers.Flat; s.Pending.BustBonus = modifiers.FirstBustBonus; s.Pending.FourCardBonus = modifiers.FourCardBonus; s.Pending.ScoreMultiplier = (float)modifiers.Multiplier; s.Pending.SameRankBonus = modifiers.SameRankBonus; s.Pending.SamePointDifferentSuitBonus = modifiers.SamePointDifferentSuitBonus; s.Pending.FaceBonus = modifiers.FaceBonus; s.Pending.TigerBonus = modifiers.TigerBonus; s.Pending.LastStandBonus = modifiers.LastStandBonus; s.Pending.InnerCalmBonus = modifiers.InnerCalmBonus; s.Pending.PearlTreasureBonus = modifiers.PearlTreasureBonus; s.Pending.ExtraHandSlot = modifiers.ExtraHandSlot; s.Pending.KeepInReserve = modifiers.KeepInReserve; s.Pending.PlannedRankBonus = modifiers.PlannedRankBonus; s.Pending.PlannedRank = modifiers.PlannedRank; var g = Replay(s.Pending); if (g.IsComplete) Settle(s, g.Phase == Draw21Phase.Succeeded, g.BankedScore, g); return Commit(s, out reason); }
        /// <summary>
        /// Tries the action on a throwaway replay; only an accepted action is appended to the saved
        /// action string. When that action finishes the game, the same commit settles the trade
        /// with the game's outcome and banked score.
        /// </summary>
        public bool Act(char action, out string reason)
        { var before = Replay(State.Pending); if (before == null) { reason = "没有进行中的议价"; return false; } bool valid = action == 'S' ? before.Stand() : action == 'H' ? before.Hit() : action == 'N' ? before.NextRound() : action == 'P' ? before.PrepareExtraCardSlot() : false; if (!valid) { reason = "当前不能执行此操作"; return false; } var s = Copy(); s.Pending.Actions += action; if (before.IsComplete) Settle(s, before.Phase == Draw21Phase.Succeeded, before.BankedScore, before); return Commit(s, out reason); }
        /// <summary>
        /// Removes the sold fish, pays Success or Failure, and takes maintenance only up to what
        /// the balance covers: 10 coins plus 20 income against maintenance 50 charges 30 and leaves
        /// 0. A quote above 100 percent grows the streak; at three it advances PointStage and
        /// resets pressure if the hand limit is below 6 and the stage below 3, otherwise it pins
        /// PressureTier at 2 and grows PressureOverflow. A lower quote resets the streak and eases
        /// overflow before tier.
        /// </summary>
        void Settle(Scene4LedgerState s, bool success, int score, Draw21Session game = null)
        { var p = s.Pending; foreach (LedgerItem fish in p.Fish) RemoveFish(s, fish.Id, fish.Count); int income = success ? p.Success : p.Failure; int upkeep = Math.Min(s.Maintenance, s.Coins + income); s.Coins = checked(s.Coins + income - upkeep); s.Receipt = new LedgerReceipt { Id = p.Id, Success = success, Income = income, Maintenance = upkeep, Balance = s.Coins, Score = score, Target = p.Target, PointLimit = p.PointLimit, QuotedSuccess = p.Success, QuotedFailure = p.Failure }; if (game != null) { s.Receipt.Cards = game.Hand.Select(c => c.SpriteIndex).ToArray(); s.Receipt.PointTotal = game.PointTotal; } if (p.Percent > 100) { s.FormalBargains++; s.HighPriceStreak = Math.Min(3, s.HighPriceStreak + 1); if (s.HighPriceStreak >= 3 && s.HandCardLimit < 6 && s.PointStage < 3) { s.PointStage++; s.PressureTier = 0; s.PressureOverflow = 0; s.HighPriceStreak = 0; } else if (s.HighPriceStreak >= 3) { s.PressureTier = 2; s.PressureOverflow++; } else s.PressureTier = Math.Min(2, s.PressureTier + 1); } else { s.HighPriceStreak = 0; if (s.PressureOverflow > 0) s.PressureOverflow--; else s.PressureTier = Math.Max(0, s.PressureTier - 1); } s.Maintenance = 0; s.Traded = true; s.Pending = null; }
        /// <summary>
        /// Advances a demo day after today's sale and restocks each fish's preview count. Expiry
        /// runs before the restock, so the new catch survives even with no tank.
        /// </summary>
        public bool NextDemoDay(out string reason)
        { if (!Ready(out reason)) return false; if (!State.Traded) { reason = "先完成今日鱼获交易"; return false; } var s = Copy(); s.Day++; s.Traded = false; s.Receipt = null; s.Maintenance = Catalog.PreviewMaintenance; s.DailyPurchases.Clear(); ExpireStoredFish(s); foreach (MarketFish fish in Catalog.Fish) { if (fish.PreviewCount > 0) AddFish(s, fish.Id, fish.PreviewCount); } return Commit(s, out reason); }
        /// <summary>
        /// Adds a voyage's catch, dated today, as long as its id differs from the last imported
        /// one.
        /// </summary>
        public bool ImportVoyageCatch(string voyageId, IReadOnlyDictionary<string, int> fish, out string reason)
        {
            if (string.IsNullOrEmpty(voyageId) || fish == null) { reason = "无效的出海鱼获批次"; return false; }
            // Repeating the last imported voyage id succeeds without adding fish, even while a
            // trade is pending, because this check comes before Ready.
            if (State.LastImportedVoyage == voyageId) { reason = ""; return true; }
            if (!Ready(out reason)) return false;
            if (fish.Any(f => f.Value <= 0 || Catalog.FindFish(f.Key) == null)) { reason = "鱼获数量或鱼种无效"; return false; }
            var s = Copy(); foreach (var f in fish) AddFish(s, f.Key, f.Value);
            s.LastImportedVoyage = voyageId;
            return Commit(s, out reason);
        }
        /// <summary>
        /// Advances the day without restocking fish; allowWithoutSale permits skipping the sale,
        /// and a skipped sale resets the high-price streak. Day increases under checked arithmetic.
        /// </summary>
        public bool NextTradingDay(out string reason, bool allowWithoutSale = false)
        { if (!Ready(out reason)) return false; if (!State.Traded && !allowWithoutSale) { reason = "先完成今日鱼获交易"; return false; } var s = Copy(); if (!s.Traded) s.HighPriceStreak = 0; s.Day = checked(s.Day + 1); s.Traded = false; s.Receipt = null; s.Maintenance = Catalog.PreviewMaintenance; s.DailyPurchases.Clear(); ExpireStoredFish(s); return Commit(s, out reason); }
    }
}

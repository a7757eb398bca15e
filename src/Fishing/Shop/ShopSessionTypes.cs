/*
 * Shop session types, with an in-memory preview session that allows a single trade. TryLockTrade
 * checks a fish selection against stock and stores a TradeDraft as PendingTrade, which also blocks
 * every purchase through CanSpend until the trade settles. TrySettle pays the draft's success or
 * failure coins, charges PendingMaintenance, removes the sold fish and sets HasTraded, so only one
 * trade per session can succeed. Receipts are kept by transaction id, so settling the same draft
 * again returns the first receipt. Buying and card draws spend coins only while the coins left
 * stay at or above Reserve plus PendingMaintenance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Fishing.Shop
{
    /// <summary>
    /// Id and count pair; the struct does no validation itself, and the preview session constructor
    /// does it instead.
    /// </summary>
    public readonly struct FishStock
    {
        public readonly string Id;
        public readonly int Count;
        public FishStock(string id, int count) { Id = id; Count = count; }
    }

    public sealed class TradeDraft
    {
        public string TransactionId { get; }
        public IReadOnlyDictionary<string, int> Quantities { get; }
        public decimal MarketValue { get; }
        public int QuotePercent { get; }
        public int SuccessCoins { get; }
        public int FailureCoins { get; }
        public int Target { get; }
        /// <summary>
        /// True only for quotes above 100 percent.
        /// </summary>
        public bool NeedsBargaining => QuotePercent > 100;

        internal TradeDraft(Dictionary<string, int> quantities, decimal value, int percent, int target, int failurePercent)
        {
            TransactionId = Guid.NewGuid().ToString("N");
            // ReadOnlyDictionary wraps rather than copies, so the draft would see later changes to
            // the passed dictionary; TryLockTrade passes a new one that it does not keep.
            Quantities = new ReadOnlyDictionary<string, int>(quantities);
            MarketValue = value;
            QuotePercent = percent;
            Target = target;
            // Example: value 25 at quote 110 gives 27.5, rounded to 28; failure at 60 percent
            // gives 25 × 110 × 60 / 10000 = 16.5, rounded to 17.
            SuccessCoins = RoundCoins(value * percent / 100m);
            FailureCoins = RoundCoins(value * percent * failurePercent / 10000m);
        }

        /// <summary>
        /// Midpoints round away from zero, so 2.5 becomes 3 and -2.5 becomes -3; the cast throws
        /// OverflowException for values outside the int range.
        /// </summary>
        public static int RoundCoins(decimal value)
        {
            return (int)Math.Round(value, 0, MidpointRounding.AwayFromZero);
        }
    }

    public readonly struct TradeReceipt
    {
        public readonly string TransactionId;
        public readonly bool Success;
        public readonly int Income;
        public readonly int Maintenance;
        public readonly int Balance;
        public int NetIncome => Income - Maintenance;

        public TradeReceipt(string id, bool success, int income, int cost, int balance)
        {
            TransactionId = id; Success = success; Income = income; Maintenance = cost; Balance = balance;
        }
    }

    public interface IShopSession
    {
        int Coins { get; }
        int Reserve { get; }
        int PendingMaintenance { get; }
        bool HasTraded { get; }
        bool IsPreview { get; }
        TradeDraft PendingTrade { get; }

        IReadOnlyList<FishStock> GetStock();
        int OwnedCount(string id);
        bool CanSpend(int price);
        bool TryLockTrade(IReadOnlyDictionary<string, int> selection, int quotePercent, out TradeDraft draft, out string reason);
        bool TrySettle(TradeDraft draft, bool success, out TradeReceipt receipt, out string reason);
        bool TryBuy(string productId, out string reason);
        bool TryDrawMechanism(out MechanismCardInfo card, out string reason);
    }

    public sealed class PreviewShopSession : IShopSession
    {
        private readonly ShopCatalog catalog;
        private readonly Dictionary<string, int> stock = new Dictionary<string, int>();
        private readonly Dictionary<string, int> owned = new Dictionary<string, int>();
        private readonly Dictionary<string, TradeReceipt> receipts = new Dictionary<string, TradeReceipt>();
        /// <summary>
        /// Seeded once, so the same seed yields the same sequence of card draws.
        /// </summary>
        private readonly System.Random random;
        public int Coins { get; private set; }
        public int Reserve => catalog.PreviewReserve;
        public int PendingMaintenance { get; private set; }
        public bool HasTraded { get; private set; }
        public bool IsPreview => true;
        public TradeDraft PendingTrade { get; private set; }

        public PreviewShopSession(ShopCatalog source, int seed, IEnumerable<FishStock> catches = null)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            catalog = source;
            Coins = Math.Max(0, source.PreviewCoins);
            PendingMaintenance = Math.Max(0, source.PreviewMaintenance);
            random = new System.Random(seed);
            // With no manifest the stock comes from catalog preview counts; with a manifest, only
            // fish named in it are stocked.
            if (catches == null)
            {
                foreach (MarketFish fish in source.Fish)
                {
                    // Uses Add, so two catalog fish sharing an Id make the constructor throw
                    // ArgumentException.
                    if (fish != null && !string.IsNullOrEmpty(fish.Id))
                        stock.Add(fish.Id, Math.Max(0, fish.PreviewCount));
                }
            }
            else
            {
                foreach (FishStock caught in catches)
                {
                    if (source.FindFish(caught.Id) == null || caught.Count < 0)
                        throw new ArgumentException("Invalid catch manifest.");
                    stock.TryGetValue(caught.Id, out int existing);
                    // Duplicate manifest ids are summed, and checked arithmetic throws
                    // OverflowException instead of wrapping.
                    stock[caught.Id] = checked(existing + caught.Count);
                }
            }
        }

        public IReadOnlyList<FishStock> GetStock()
        {
            var result = new List<FishStock>();
            // Lists stock in catalog order and leaves out zero counts, so stock ids not in the
            // catalog never appear.
            foreach (MarketFish fish in catalog.Fish)
                if (fish != null && stock.TryGetValue(fish.Id, out int count) && count > 0)
                    result.Add(new FishStock(fish.Id, count));
            return result.AsReadOnly();
        }

        public int OwnedCount(string id)
        {
            return owned.TryGetValue(id, out int count) ? count : 0;
        }

        public bool CanSpend(int price)
        {
            // Long arithmetic keeps the comparison from overflowing. Example: 600 coins, a reserve
            // of 180 and maintenance of 45 allow prices up to 375.
            return price >= 0 && PendingTrade == null && (long)Coins - price >= (long)Reserve + PendingMaintenance;
        }

        public bool TryLockTrade(IReadOnlyDictionary<string, int> selection, int quotePercent,
            out TradeDraft draft, out string reason)
        {
            draft = null;
            // Once a draft is pending or a trade has settled, no new lock is accepted.
            if (HasTraded || PendingTrade != null) { reason = "今日交易已锁定"; return false; }
            // The quote must be one of Scene4Ledger.Quotes, and its index also decides whether a
            // target applies.
            int quoteIndex = Array.IndexOf(Scene4Ledger.Quotes, quotePercent);
            if (quoteIndex < 0) { reason = "请选择有效报价"; return false; }

            var locked = new Dictionary<string, int>();
            decimal total = 0m;
            if (selection != null)
            {
                foreach (KeyValuePair<string, int> pair in selection)
                {
                    // Zero entries are skipped, so an all-zero selection reaches the
                    // nothing-selected check.
                    if (pair.Value == 0) continue;
                    MarketFish fish = catalog.FindFish(pair.Key);
                    // Stock is only checked here, not reserved; TrySettle checks it again before
                    // removing fish.
                    if (fish == null || pair.Value < 0 || !stock.TryGetValue(pair.Key, out int available) || available < pair.Value)
                    { reason = "待售数量已变化，请重新选择"; return false; }
                    locked.Add(pair.Key, pair.Value);
                    total += (decimal)fish.UnitPrice * pair.Value;
                }
            }
            if (locked.Count == 0 || total <= 0m) { reason = "请先选择要出售的渔获"; return false; }
            int target = 0;
            // Quotes at index 3 and above need a target: index 3 reads PreviewTargets[0] and index
            // 4 reads PreviewTargets[1].
            if (quoteIndex >= 3)
            {
                if (catalog.PreviewTargets == null || catalog.PreviewTargets.Length != 3 || catalog.PreviewTargets[quoteIndex - 3] <= 0)
                { reason = "该档报价尚未配置目标"; return false; }
                target = catalog.PreviewTargets[quoteIndex - 3];
            }
            // Failure pays 60 percent of the quoted amount, rounded separately from the success
            // amount.
            draft = new TradeDraft(locked, total, quotePercent, target, 60);
            PendingTrade = draft;
            reason = "";
            return true;
        }

        public bool TrySettle(TradeDraft draft, bool success, out TradeReceipt receipt, out string reason)
        {
            receipt = default;
            if (draft == null) { reason = "没有待结算交易"; return false; }
            // Checked before the state match, so settling an already settled draft returns its
            // stored receipt and true.
            if (receipts.TryGetValue(draft.TransactionId, out receipt)) { reason = ""; return true; }
            // Reference comparison: only the exact draft stored by TryLockTrade can settle.
            if (draft != PendingTrade || HasTraded) { reason = "交易状态不匹配"; return false; }
            // All checks run before any state changes, so a refusal leaves stock, coins and the
            // pending draft as they were.
            foreach (KeyValuePair<string, int> pair in draft.Quantities)
                if (!stock.TryGetValue(pair.Key, out int available) || available < pair.Value)
                { reason = "库存不足，交易未提交"; return false; }

            int income = success ? draft.SuccessCoins : draft.FailureCoins;
            int cost = PendingMaintenance;
            // The balance may go negative; only the int range is enforced.
            long balance = (long)Coins + income - cost;
            if (balance < int.MinValue || balance > int.MaxValue) { reason = "金额超出范围"; return false; }

            foreach (KeyValuePair<string, int> pair in draft.Quantities)
                stock[pair.Key] -= pair.Value;
            Coins = (int)balance;
            PendingMaintenance = 0;
            HasTraded = true;
            PendingTrade = null;
            receipt = new TradeReceipt(draft.TransactionId, success, income, cost, Coins);
            receipts.Add(draft.TransactionId, receipt);
            reason = "";
            return true;
        }

        public bool TryBuy(string productId, out string reason)
        {
            ShopProduct product = catalog.FindProduct(productId);
            if (product == null) { reason = "商品不存在"; return false; }
            // Non-repeatable products can be owned once; repeatable ones count up with checked
            // arithmetic.
            if (!product.Repeatable && OwnedCount(productId) > 0) { reason = "已经拥有该商品"; return false; }
            if (!CanSpend(product.Price)) { reason = "需留足出海准备金和待结维护费"; return false; }
            Coins -= product.Price;
            owned[productId] = checked(OwnedCount(productId) + 1);
            reason = "";
            return true;
        }

        public bool TryDrawMechanism(out MechanismCardInfo card, out string reason)
        {
            card = null;
            // The pool must be non-empty, with every entry having an Id, before coins are checked.
            if (catalog.MechanismPool == null || catalog.MechanismPool.Length == 0)
                { reason = "卡池尚未开放"; return false; }
            foreach (MechanismCardInfo pooled in catalog.MechanismPool)
                if (pooled == null || string.IsNullOrEmpty(pooled.Id))
                    { reason = "卡池配置不完整"; return false; }
            if (!CanSpend(catalog.PreviewCardDrawPrice)) { reason = "需留足出海准备金和待结维护费"; return false; }
            card = catalog.MechanismPool[random.Next(catalog.MechanismPool.Length)];
            Coins -= catalog.PreviewCardDrawPrice;
            // Draws are recorded in the same owned table as products, keyed by card Id.
            owned[card.Id] = checked(OwnedCount(card.Id) + 1);
            reason = "";
            return true;
        }
    }
}

/*
 * Runs the harbour shop screen: it holds a shop session, lets the player pick fish to sell, choose
 * a sale quote, buy gear or draw mechanism cards, and mirrors every change into the view through
 * Refresh. Fish selection lives in a dictionary keyed by stock id that the controller owns, while
 * stock, coins and ownership always come from the session. A sale goes through a confirm modal,
 * then the session locks a trade draft, and the draft is either settled at once or played out as a
 * Draw21 bargaining session before settlement. While a trade is pending or a bargain is unsettled,
 * page, quote and selection changes are refused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Fishing.Shop
{
    [DisallowMultipleComponent]
    public sealed class Scene4ShopController : MonoBehaviour
    {
        public ShopCatalog Catalog;
        public Scene4ShopView View;
        public bool UsePreviewSession = true;

        /// <summary>
        /// Number of each fish the player has chosen to sell, keyed by stock id. Ids that are no
        /// longer in stock are ignored because every reader loops over the current stock.
        /// </summary>
        private readonly Dictionary<string, int> selection = new Dictionary<string, int>();
        private IShopSession session;
        /// <summary>
        /// Copy of session.GetStock() that Refresh takes again. Slot clicks and quantity changes
        /// index into this list, so it reflects the stock at the last redraw.
        /// </summary>
        private IReadOnlyList<FishStock> stock = Array.Empty<FishStock>();
        private ShopPage page;
        /// <summary>
        /// Zero-based page of the nine-slot product grid. Slot indices from the view are offset by
        /// gridPage * 9.
        /// </summary>
        private int gridPage;
        /// <summary>
        /// Index into quotes. Values below 3 are direct sales; 3 and above need bargaining and read
        /// PreviewTargets[quoteIndex - 3].
        /// </summary>
        private int quoteIndex = 4;
        private int productIndex = -1;
        private readonly int[] quotes = Scene4Ledger.Quotes;
        /// <summary>
        /// Non-null from the moment a bargaining trade is locked. Together with settlementComplete
        /// it blocks BindSession until the trade is settled.
        /// </summary>
        private Draw21Session bargaining;
        private TradeDraft bargainDraft;
        private TradeReceipt lastReceipt;
        private bool settlementComplete;
        /// <summary>
        /// Callback for the open confirm modal. It is cleared on accept or cancel so it runs at
        /// most once.
        /// </summary>
        private System.Action modalAction;
        /// <summary>
        /// Frame in which the last Hit, Stand or NextRound was accepted. GateBargain uses it to
        /// allow only one bargaining action per frame.
        /// </summary>
        private int lastActionFrame = -1;

        public IShopSession Session => session;
        public Draw21Session BargainingSession => bargaining;
        public ShopPage CurrentPage => page;

        private void Start()
        {
            // Both references are dereferenced everywhere, so the controller stays idle rather
            // than throwing later.
            if (Catalog == null || View == null) { Debug.LogError("Scene4 shop references are missing.", this); return; }
            // A fresh preview session replaces a missing or preview session. A non-preview session
            // bound before Start is kept and only redrawn.
            if (UsePreviewSession && (session == null || session.IsPreview))
            {
                BindSession(new PreviewShopSession(Catalog, Guid.NewGuid().GetHashCode()));
                return;
            }
            if (session != null) { Refresh(); return; }
            // No session and no preview: show the empty-stock message and disable both action
            // buttons so nothing dereferences a null session.
            View.StatusText.text = "暂无可售渔获"; View.ConfirmTradeButton.interactable = false; View.PurchaseButton.interactable = false;
        }

        private void Update()
        {
            // Keyboard handling applies only while the modal is open.
            if (View == null || !View.Modal.activeSelf || Keyboard.current == null) return;
            // CancelModal ignores this when the cancel button is hidden, so non-cancellable modals
            // stay open on Escape.
            if (Keyboard.current.escapeKey.wasPressedThisFrame) CancelModal();
            EventSystem eventSystem = EventSystem.current; if (eventSystem == null) return;
            bool cancelAvailable = View.ModalCancel.gameObject.activeSelf;
            if (Keyboard.current.tabKey.wasPressedThisFrame)
            {
                bool confirmSelected = eventSystem.currentSelectedGameObject == View.ModalConfirm.gameObject;
                // Tab toggles focus between confirm and cancel. When cancel is hidden, focus
                // always lands on confirm.
                eventSystem.SetSelectedGameObject(confirmSelected && cancelAvailable ? View.ModalCancel.gameObject : View.ModalConfirm.gameObject);
            }
            else if (eventSystem.currentSelectedGameObject == null || !eventSystem.currentSelectedGameObject.transform.IsChildOf(View.Modal.transform))
            {
                // If focus has drifted outside the modal, it is pulled back to confirm so keyboard
                // or gamepad submit still targets the modal.
                eventSystem.SetSelectedGameObject(View.ModalConfirm.gameObject);
            }
        }

        public void BindSession(IShopSession service)
        {
            // Swapping sessions mid-bargain would orphan the locked draft, so this is refused
            // until the trade is settled.
            if (bargaining != null && !settlementComplete) throw new InvalidOperationException("Finish the current trade first.");
            session = service ?? throw new ArgumentNullException(nameof(service));
            // Resets all per-session UI state back to the Catch page, the default quote index 4,
            // and no product selected.
            bargaining = null; bargainDraft = null; settlementComplete = false; selection.Clear(); page = ShopPage.Catch; quoteIndex = 4; productIndex = -1; gridPage = 0;
            View.Modal.SetActive(false); View.Bargaining.SetActive(false);
            // Every stock entry starts fully selected. For example, a stock of 3 of one fish opens
            // as 3 / 3 selected.
            foreach (FishStock item in session.GetStock()) selection[item.Id] = item.Count;
            Refresh();
        }

        public void PreviewCaughtFish(CaughtFishList source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            var snapshot = new List<FishStock>();
            foreach (CaughtFishList.CatchEntry entry in source.GetCatchSnapshot())
            {
                // Maps the catch to market entries by species. An unknown species throws before
                // BindSession, so the current session is left untouched.
                MarketFish fish = Array.Find(Catalog.Fish, f => f.Species == entry.Species);
                if (fish == null) throw new InvalidOperationException("No market entry for captured species.");
                snapshot.Add(new FishStock(fish.Id, entry.Count));
            }
            BindSession(new PreviewShopSession(Catalog, Guid.NewGuid().GetHashCode(), snapshot));
        }

        [ContextMenu("Show isolated editor preview")]
        public void ShowEditorPreview()
        {
            // Only outside play mode. The constant seed makes the editor preview repeatable.
            if (!Application.isPlaying) BindSession(new PreviewShopSession(Catalog, 20261110));
        }

        public void SelectPage(int index)
        {
            // Indices 0 to 2 are cast to ShopPage. Any page change is blocked while a trade is
            // pending or a modal is open.
            if (session == null || session.PendingTrade != null || View.Modal.activeSelf || index < 0 || index > 2) return;
            page = (ShopPage)index;
            // The grid page and gear selection are reset because the indices belong to the
            // previous page's list.
            productIndex = -1; gridPage = 0; Refresh();
        }
        public void PreviousProductPage() { if (gridPage > 0 && session?.PendingTrade == null) { gridPage--; Refresh(); } }
        public void NextProductPage()
        {
            // Item count of the current page. It must match the count used for the page label in
            // Refresh.
            int count = page == ShopPage.Catch ? stock.Count : page == ShopPage.Gear ? Catalog.Products.Length : Catalog.MechanismPool.Length;
            // Advances only if the next page would start inside the list. For example, with 9
            // items, (0 + 1) * 9 < 9 is false, so there is no second page.
            if ((gridPage + 1) * 9 < count && session?.PendingTrade == null) { gridPage++; Refresh(); }
        }
        public void SelectQuote(int index)
        {
            if (session == null || session.PendingTrade != null || session.HasTraded || index < 0 || index >= quotes.Length) return;
            quoteIndex = index; Refresh();
        }
        public void SelectAllFish()
        {
            if (session == null || session.HasTraded || session.PendingTrade != null) return;
            bool allSelected = true;
            // allSelected stays true only if every item is at its full count; empty stock leaves
            // it true and the next loop does nothing.
            foreach (FishStock item in stock) if (SelectedCount(item.Id) < item.Count) allSelected = false;
            // Toggles between selecting everything and clearing everything.
            foreach (FishStock item in stock) selection[item.Id] = allSelected ? 0 : item.Count;
            Refresh();
        }

        public void ClickSlot(int index)
        {
            if (session == null || session.PendingTrade != null) return;
            // Converts a slot position on the visible grid into an index into the full list.
            index += gridPage * 9;
            if (page == ShopPage.Catch && index >= 0 && index < stock.Count && !session.HasTraded)
            {
                // A click toggles the whole batch: any selection clears it, and none selects the
                // full count.
                FishStock item = stock[index]; selection[item.Id] = SelectedCount(item.Id) > 0 ? 0 : item.Count;
            }
            else if (page == ShopPage.Gear && index >= 0 && index < Catalog.Products.Length)
            {
                productIndex = index;
            }
            else if (page == ShopPage.Cards && index >= 0 && index < Catalog.MechanismPool.Length)
            {
                // Refresh never writes StatusText, so this card summary stays visible after the
                // redraw below.
                View.StatusText.text = Catalog.MechanismPool[index].DisplayName + " · 已收录 " + session.OwnedCount(Catalog.MechanismPool[index].Id) + " 张";
            }
            Refresh();
        }

        public void AddOne(int index) { AdjustQuantity(index, 1); }
        public void RemoveOne(int index) { AdjustQuantity(index, -1); }
        private void AdjustQuantity(int index, int delta)
        {
            index += gridPage * 9;
            if (session == null || session.PendingTrade != null || session.HasTraded || page != ShopPage.Catch || index < 0 || index >= stock.Count) return;
            FishStock item = stock[index];
            // The clamp keeps the count between 0 and the stock count; for example, 3 of 3 plus
            // one stays 3.
            selection[item.Id] = Mathf.Clamp(SelectedCount(item.Id) + delta, 0, item.Count);
            Refresh();
        }

        private int SelectedCount(string id) { return selection.TryGetValue(id, out int count) ? count : 0; }
        private decimal MarketValue()
        {
            decimal total = 0m;
            // Summed in decimal so that quote percentages and rounding act on an exact total.
            // Catalog.FindFish is expected to resolve every stock id.
            foreach (FishStock item in stock) total += (decimal)Catalog.FindFish(item.Id).UnitPrice * SelectedCount(item.Id);
            return total;
        }

        public void ConfirmTrade()
        {
            // Nothing to confirm when the selection is worth nothing or today's trade is already
            // done or locked.
            if (session == null || session.HasTraded || session.PendingTrade != null || MarketValue() <= 0) return;
            // The quote is a percentage. For example, a market value of 100 at a 120 quote gives
            // 120 coins before rounding.
            int successCoins = TradeDraft.RoundCoins(MarketValue() * quotes[quoteIndex] / 100m);
            string detail = "所选渔获市值 " + TradeDraft.RoundCoins(MarketValue()) + " G\n";
            detail += "报价 " + quotes[quoteIndex] + "% · " + successCoins + " G\n";
            detail += quoteIndex < 3 ? "确认后直接出售，结清今日待结维护费。" : "确认后锁定报价与渔获，进入最多三轮的凑点议价。";
            // The lambda runs from AcceptModal after the modal is hidden, which lets ShowReceipt
            // open the next modal from inside it.
            ShowModal(quoteIndex < 3 ? "确认直接出售" : "确认进入议价", detail, () =>
            {
                // Locking hands the selection and the quote to the session. From then on
                // PendingTrade is set and the selection controls are frozen.
                if (!session.TryLockTrade(selection, quotes[quoteIndex], out TradeDraft draft, out string error)) { Notify(error); return; }
                if (!draft.NeedsBargaining)
                {
                    // A draft that needs no bargaining is settled as a success right away, and the
                    // receipt replaces the confirm modal.
                    if (session.TrySettle(draft, true, out lastReceipt, out error)) { selection.Clear(); ShowReceipt(); }
                    else Notify(error);
                }
                else
                {
                    bargainDraft = draft; settlementComplete = false;
                    // A new bargaining game aims at the draft's target score with a random seed.
                    // UpdateBargain opens its panel.
                    bargaining = new Draw21Session(draft.Target, Guid.NewGuid().GetHashCode());
                    UpdateBargain();
                }
                Refresh();
            });
        }

        public void Purchase()
        {
            if (session == null || session.PendingTrade != null) return;
            if (page == ShopPage.Cards)
            {
                ShowModal("随机抽取机制卡", "支付 " + Catalog.PreviewCardDrawPrice + " G，随机获得 1 张机制卡。\n重复卡会计入收藏数量。\n购买后保留出海准备金和待结维护费。", () =>
                {
                    if (session.TryDrawMechanism(out MechanismCardInfo card, out string error)) Notify("抽到了「" + card.DisplayName + "」！已加入卡册。");
                    else Notify(error);
                    Refresh();
                });
                return;
            }
            if (page != ShopPage.Gear || productIndex < 0) return;
            ShopProduct product = Catalog.Products[productIndex];
            // The balance shown is simply coins minus price. Refresh only enables the button when
            // session.CanSpend allows the price.
            ShowModal("购买" + product.DisplayName, ShopEquipmentPresentation.Description(product) + "\n价格 " + product.Price + " G\n购买后余额 " + (session.Coins - product.Price) + " G", () =>
            {
                // The session decides the outcome. A failed buy surfaces its error text in the
                // status line.
                Notify(session.TryBuy(product.Id, out string error) ? "已购入「" + product.DisplayName + "」" : error);
                Refresh();
            });
        }

        private bool GateBargain()
        {
            // Rejects actions when no bargain is running, after settlement, or a second time in
            // the same frame, so one frame cannot apply two actions.
            if (bargaining == null || settlementComplete || lastActionFrame == Time.frameCount) return false;
            lastActionFrame = Time.frameCount;
            return true;
        }
        public void Hit() { if (GateBargain() && bargaining.Hit()) UpdateBargain(); }
        public void Stand() { if (GateBargain() && bargaining.Stand()) UpdateBargain(); }
        public void NextRound() { if (GateBargain() && bargaining.NextRound()) UpdateBargain(); }

        /// <summary>
        /// Redraws the bargaining panel after each accepted action. Once the game is complete it
        /// settles exactly once.
        /// </summary>
        private void UpdateBargain()
        {
            View.ShowBargaining(bargaining, bargainDraft, Catalog);
            if (!bargaining.IsComplete || settlementComplete) return;
            // Only the Succeeded phase pays the success price; any other completed phase settles
            // at the failure price.
            if (session.TrySettle(bargainDraft, bargaining.Phase == Draw21Phase.Succeeded, out lastReceipt, out string error))
            {
                settlementComplete = true; selection.Clear();
            }
            else { View.RoundStatus.text = error; View.ReturnButton.interactable = false; }
            Refresh();
        }

        public void ReturnFromBargain()
        {
            // The player can leave the bargain only after a successful settlement, which also
            // makes lastReceipt valid.
            if (!settlementComplete) return;
            View.Bargaining.SetActive(false); ShowReceipt();
        }

        private void ShowReceipt()
        {
            // This receipt modal is not cancellable and has no action, so confirming only closes
            // it.
            ShowModal("今日交易已结算", "售鱼回款   +" + lastReceipt.Income + " G\n维护费用   -" + lastReceipt.Maintenance + " G\n净入账   " + lastReceipt.NetIncome + " G\n当前金币   " + lastReceipt.Balance + " G", null, false);
            Notify("今日正式售鱼已完成，可以继续选购补给。");
            Refresh();
        }

        private void ShowModal(string title, string body, System.Action confirm, bool cancellable = true)
        {
            // Only one modal at a time: a request made while one is open is dropped, including its
            // action.
            if (View.Modal.activeSelf) return;
            modalAction = confirm; View.ModalTitle.text = title; View.ModalBody.text = body;
            View.ModalConfirmLabel.text = cancellable ? "确认" : "知道了";
            View.ModalCancel.gameObject.SetActive(cancellable); View.Modal.SetActive(true);
            // Focus starts on confirm so Update's keyboard handling has a valid starting point.
            EventSystem.current?.SetSelectedGameObject(View.ModalConfirm.gameObject);
        }
        public void AcceptModal()
        { if (!View.Modal.activeSelf) return; System.Action action = modalAction; modalAction = null; View.Modal.SetActive(false); action?.Invoke(); }
        public void CancelModal() { if (View.ModalCancel.gameObject.activeSelf) { modalAction = null; View.Modal.SetActive(false); } }
        private void Notify(string text) { View.StatusText.text = text; }

        public void Refresh()
        {
            if (session == null) return;
            // Takes the stock again first, because every value below and later slot clicks index
            // into it.
            stock = session.GetStock();
            decimal marketValue = MarketValue();
            int selectedItems = 0;
            foreach (FishStock item in stock) selectedItems += SelectedCount(item.Id);
            View.WalletText.text = session.Coins + " G";
            View.ReserveText.text = "出海准备金  " + session.Reserve + " G";
            View.MaintenanceText.text = "待结维护费  " + session.PendingMaintenance + " G";
            View.PreviewBadge.text = session.IsPreview ? "第 1 天   ·   商店交互预览" : "港口商店";
            View.MarketText.text = "已选市值  " + TradeDraft.RoundCoins(marketValue) + " G";
            View.InventoryText.text = "已选 " + selectedItems + " 条 · " + TradeDraft.RoundCoins(marketValue) + " G";
            View.EmptyStock.SetActive(page == ShopPage.Catch && stock.Count == 0);
            for (int p = 0; p < View.PageButtons.Length; p++)
                View.PageButtons[p].GetComponent<Image>().color = (int)page == p ? View.Selected : View.Paper;
            for (int i = 0; i < View.ProductSlots.Length; i++)
            {
                ShopProductSlotView slot = View.ProductSlots[i];
                int index = gridPage * 9 + i;
                if (page == ShopPage.Catch && index < stock.Count)
                {
                    FishStock item = stock[index]; MarketFish fish = Catalog.FindFish(item.Id); int selected = SelectedCount(item.Id);
                    // The plus button needs room below the stock count and the minus button needs
                    // a selection; both lock once today's sale is done.
                    slot.Display(fish.DisplayName, fish.UnitPrice + " G / 条", selected + " / " + item.Count + " 条", fish.Icon, 6, selected > 0, !session.HasTraded, true, !session.HasTraded && selected < item.Count, !session.HasTraded && selected > 0);
                }
                else if (page == ShopPage.Gear && index < Catalog.Products.Length)
                {
                    ShopProduct product = Catalog.Products[index]; int owned = session.OwnedCount(product.Id);
                    // A Glyph that does not parse as a number leaves gearSeed at 0.
                    int.TryParse(product.Glyph, out int gearSeed);
                    slot.Display(product.DisplayName, product.Price + " G", owned > 0 ? "拥有 " + owned : "", null, gearSeed, index == productIndex, true);
                }
                else if (page == ShopPage.Cards && index < Catalog.MechanismPool.Length)
                {
                    MechanismCardInfo card = Catalog.MechanismPool[index]; int owned = session.OwnedCount(card.Id);
                    slot.Display(card.DisplayName, card.CollectionText, owned > 0 ? "收藏 " + owned : "尚未收录", null, 6, owned > 0, true);
                }
                else slot.ShowEmpty();
            }
            int itemCount = page == ShopPage.Catch ? stock.Count : page == ShopPage.Gear ? Catalog.Products.Length : Catalog.MechanismPool.Length;
            // Rounds up to whole pages and shows at least one. For example, 10 items give (10 + 8)
            // / 9 = 2 pages, and 0 items give "1 / 1".
            View.SlotPageText.text = (gridPage + 1) + " / " + Mathf.Max(1, (itemCount + 8) / 9);
            View.PreviousPageButton.interactable = gridPage > 0;
            View.NextPageButton.interactable = gridPage + 1 < Mathf.Max(1, (itemCount + 8) / 9);
            bool canTrade = !session.HasTraded && session.PendingTrade == null;
            for (int i = 0; i < quotes.Length; i++)
            {
                View.QuoteAmounts[i].text = quotes[i] + "%\n" + TradeDraft.RoundCoins(marketValue * quotes[i] / 100m) + " G";
                View.QuoteButtons[i].interactable = canTrade;
                View.QuoteButtons[i].GetComponent<Image>().color = i == quoteIndex ? (Color)new Color32(232, 184, 101, 255) : View.Paper;
            }
            // The failure payout is 60% of the quoted payout. For example, a market value of 100
            // at a 120 quote gives 120 on success and 100 * 120 * 60 / 10000 = 72 on failure.
            int success = TradeDraft.RoundCoins(marketValue * quotes[quoteIndex] / 100m), failure = TradeDraft.RoundCoins(marketValue * quotes[quoteIndex] * 60 / 10_000m);
            int requiredScore = quoteIndex < 3 ? 0 : Catalog.PreviewTargets[quoteIndex - 3];
            View.QuoteDetails.text = quoteIndex < 3 ? "直接回款 " + success + " G · 无需牌局" : "成功 " + success + " G    失败 " + failure + " G    目标 " + requiredScore + " 分";
            View.QuoteHint.text = session.HasTraded ? "今日正式售鱼已完成" : "空手起步 · 抽卡 / 收手 · 最多三轮 · 无主动弃牌";
            View.ConfirmTradeLabel.text = session.HasTraded ? "今日已成交" : quoteIndex < 3 ? "确认出售" : "确认议价";
            View.ConfirmTradeButton.interactable = canTrade && marketValue > decimal.Zero;
            View.SelectAllButton.interactable = canTrade && stock.Count > 0;
            View.PurchaseLabel.text = page == ShopPage.Cards ? "随机抽卡 " + Catalog.PreviewCardDrawPrice + " G" : "购买";
            // Gear is buyable only when a product is selected and affordable, and when it is
            // repeatable or not yet owned. Cards only need the draw price.
            View.PurchaseButton.interactable = page == ShopPage.Cards ? session.CanSpend(Catalog.PreviewCardDrawPrice) : page == ShopPage.Gear && productIndex >= 0 && session.CanSpend(Catalog.Products[productIndex].Price) && (Catalog.Products[productIndex].Repeatable || session.OwnedCount(Catalog.Products[productIndex].Id) == 0);
            View.ProductHint.text = page == ShopPage.Catch ? "点击选择整批，使用 + / - 调整数量" : page == ShopPage.Gear ? productIndex >= 0 ? ShopEquipmentPresentation.Description(Catalog.Products[productIndex]) : "选择商品，查看说明并购买" : "机制卡通过随机抽取获得";
        }
    }
}

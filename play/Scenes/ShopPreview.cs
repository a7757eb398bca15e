/*
 * Builds a standalone host for Scene4ShopController and Scene4ShopView. Every button is created
 * through Wired, so a click calls the matching controller method directly. The canvas holds three
 * full-screen overlays in this order: the paper page with pages, product slots, quotes and trade
 * buttons; the bargaining board; and the modal. Each view field is filled with a labelled text or
 * button at fixed coordinates. Indexed buttons capture their index, so slot, page and quote clicks
 * reach the controller with their position.
 */
using System.Linq;
using Fishing.Shop;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UI = Fishing.Shop.Scene4PlayableUI;

namespace Play
{
    public static partial class Scenes
    {
        /// <summary>A host scene of its own for the shop's older in-memory preview.</summary>
        public const string ShopPreview = "Play/ShopPreview";

        /// <summary>
        /// Every preview button shares size 24 text, the front-end font and a blank sprite named
        /// after the button. The action is added as its only click listener here.
        /// </summary>
        static Button Wired(Transform parent, string name, string label, float x, float y, float w, float h, UnityAction action)
        {
            Button button = UI.Button(parent, name, label, Blank(name, 256, 96), FrontEnd.Font, 24, x, y, w, h);
            button.onClick.AddListener(action);
            return button;
        }

        /// <summary>Scene4ShopController with Scene4ShopView: its buttons call the controller as the scene's listeners do.</summary>
        static void BuildShopPreview()
        {
            TMP_FontAsset font = FrontEnd.Font;
            MainCamera(new Vector3(0f, 0f, -10f), 5f);
            Events();
            GameObject canvas = Canvas("ShopPreview", 0);
            // The paper overlay stretches over the whole canvas. Every main-page widget below is
            // parented to it.
            Transform t = Overlay(canvas.transform, "Paper", new Color(.95f, .84f, .66f, 1f)).transform;
            var view = canvas.AddComponent<Scene4ShopView>();
            var shop = canvas.AddComponent<Scene4ShopController>();
            shop.Catalog = Catalog; shop.View = view;
            // Label makes an empty size 24 text on the paper page. Its fields are filled by the
            // view at runtime.
            TMP_Text Label(string name, float x, float y, float w, float h) => UI.Text(t, name, "", font, 24, x, y, w, h);

            view.PreviewBadge = Label("PreviewBadge", 40, 20, 600, 40);
            view.WalletText = Label("WalletText", 1500, 20, 360, 40);
            view.ReserveText = Label("ReserveText", 1500, 64, 360, 40);
            view.MaintenanceText = Label("MaintenanceText", 1500, 108, 360, 40);
            // Each lambda captures its own i from Select, so page button i calls SelectPage(i).
            // The three buttons sit at x 40, 220 and 400.
            view.PageButtons = Enumerable.Range(0, 3).Select(i => Wired(t, "Page" + i, new[] { "渔获", "渔具", "卡牌" }[i], 40 + i * 180, 80, 170, 56, () => shop.SelectPage(i))).ToArray();
            view.ProductSlots = Enumerable.Range(0, 9).Select(i =>
            {
                // The nine slots form a 3 × 3 grid: the column is i % 3 and the row is i / 3. For
                // example, slot 5 is column 2 and row 1, at x 640 and y 360.
                var slotButton = Wired(t, "Slot" + i, "", 40 + i % 3 * 300, 160 + i / 3 * 200, 290, 190, () => shop.ClickSlot(i));
                var slot = slotButton.gameObject.AddComponent<ShopProductSlotView>();
                slot.Background = slotButton.GetComponent<Image>(); slot.SelectButton = slotButton;
                slot.Portrait = UI.Art(slotButton.transform, "Portrait", null, 10, 10, 80, 80);
                slot.Glyph = UI.Rect(slotButton.transform, "Glyph", 10, 10, 80, 80).gameObject.AddComponent<ShopItemGlyph>();
                slot.Title = UI.Text(slotButton.transform, "Title", "", font, 24, 100, 10, 180, 36);
                slot.Detail = UI.Text(slotButton.transform, "Detail", "", font, 20, 100, 50, 180, 36);
                slot.Badge = UI.Text(slotButton.transform, "Badge", "", font, 20, 100, 90, 180, 36);
                slot.QuantityControls = UI.Rect(slotButton.transform, "QuantityControls", 10, 130, 270, 50).gameObject;
                // Plus and minus sit inside QuantityControls, so hiding that object hides both.
                // They call AddOne and RemoveOne for the slot's own index.
                slot.PlusButton = Wired(slot.QuantityControls.transform, "Plus" + i, "+", 150, 0, 60, 50, () => shop.AddOne(i));
                slot.MinusButton = Wired(slot.QuantityControls.transform, "Minus" + i, "-", 60, 0, 60, 50, () => shop.RemoveOne(i));
                return slot;
            }).ToArray();
            view.SlotPageText = Label("SlotPageText", 360, 780, 200, 40);
            // Method groups are passed straight in, since these controller calls take no index.
            view.PreviousPageButton = Wired(t, "PreviousPage", "<", 280, 776, 70, 50, shop.PreviousProductPage);
            view.NextPageButton = Wired(t, "NextPage", ">", 570, 776, 70, 50, shop.NextProductPage);
            view.EmptyStock = Label("EmptyStock", 40, 400, 880, 40).gameObject;
            // The empty-stock notice is the only label given fixed text here.
            view.EmptyStock.GetComponent<TMP_Text>().text = "暂无可售渔获";
            view.ProductHint = Label("ProductHint", 40, 840, 880, 60);
            view.InventoryText = Label("InventoryText", 980, 160, 500, 40);
            view.MarketText = Label("MarketText", 980, 200, 500, 40);
            // Six quote buttons in two rows of three. For example, quote 4 is column 1 and row 1,
            // at x 1280 and y 390.
            view.QuoteButtons = Enumerable.Range(0, 6).Select(i => Wired(t, "Quote" + i, "", 980 + i % 3 * 300, 260 + i / 3 * 130, 290, 120, () => shop.SelectQuote(i))).ToArray();
            // The amount labels are the texts found inside each quote button, so QuoteAmounts[i]
            // belongs to QuoteButtons[i].
            view.QuoteAmounts = view.QuoteButtons.Select(b => b.GetComponentInChildren<TMP_Text>()).ToArray();
            view.QuoteDetails = Label("QuoteDetails", 980, 530, 880, 40);
            view.QuoteHint = Label("QuoteHint", 980, 574, 880, 40);
            view.SelectAllButton = Wired(t, "SelectAll", "全选鱼获", 980, 630, 260, 64, shop.SelectAllFish);
            view.ConfirmTradeButton = Wired(t, "ConfirmTrade", "", 1260, 630, 300, 64, shop.ConfirmTrade);
            view.ConfirmTradeLabel = view.ConfirmTradeButton.GetComponentInChildren<TMP_Text>();
            view.PurchaseButton = Wired(t, "Purchase", "", 1580, 630, 300, 64, shop.Purchase);
            view.PurchaseLabel = view.PurchaseButton.GetComponentInChildren<TMP_Text>();
            view.StatusText = Label("StatusText", 40, 980, 1400, 40);

            // The bargaining board is a separate full-canvas overlay. Its widgets are parented to
            // it, not to the paper page.
            view.Bargaining = Overlay(canvas.transform, "Bargaining", new Color(.2f, .35f, .3f, 1f));
            Transform b = view.Bargaining.transform;
            // Board makes white size 26 texts, 40 high, for the bargaining overlay.
            TMP_Text Board(string name, float x, float y, float w) => UI.Text(b, name, "", font, 26, x, y, w, 40, Color.white);
            view.BargainQuote = Board("BargainQuote", 200, 40, 800); view.BargainPayouts = Board("BargainPayouts", 200, 84, 800);
            view.TargetText = Board("TargetText", 200, 140, 200); view.BankedText = Board("BankedText", 420, 140, 200);
            view.RoundText = Board("RoundText", 640, 140, 200); view.StandValueText = Board("StandValueText", 860, 140, 200);
            view.PointsText = Board("PointsText", 1080, 140, 200); view.DeckText = Board("DeckText", 1300, 140, 200);
            view.RoundStatus = Board("RoundStatus", 200, 200, 1200);
            view.ProgressFill = UI.Art(b, "ProgressFill", Blank("progress", 800, 20), 200, 250, 800, 20);
            view.HandArea = UI.Rect(b, "HandArea", 200, 300, 1030, 300);
            // Seven card images are created inside the hand area, all at the same origin and 164 ×
            // 246 in size.
            view.HandImages = Enumerable.Range(0, 7).Select(i => UI.Art(view.HandArea, "HandCard" + i, null, 0, 0, 164, 246)).ToArray();
            view.HitButton = Wired(b, "HitButton", "抽卡", 200, 700, 300, 70, shop.Hit);
            view.StandButton = Wired(b, "StandButton", "收手结算", 540, 700, 300, 70, shop.Stand);
            view.StandButtonText = view.StandButton.GetComponentInChildren<TMP_Text>();
            view.NextButton = Wired(b, "NextButton", "下一轮", 880, 700, 300, 70, shop.NextRound);
            view.NextButtonText = view.NextButton.GetComponentInChildren<TMP_Text>();
            view.ReturnButton = Wired(b, "ReturnButton", "返回商店", 1220, 700, 300, 70, shop.ReturnFromBargain);

            // The modal overlay is created last, making it the last child of the canvas. Its
            // raycast-target tint covers the whole screen.
            view.Modal = Overlay(canvas.transform, "Modal", new Color(0f, 0f, 0f, .6f));
            Transform m = view.Modal.transform;
            view.ModalTitle = UI.Text(m, "ModalTitle", "", font, 32, 560, 280, 800, 50, Color.white);
            view.ModalBody = UI.Text(m, "ModalBody", "", font, 26, 560, 340, 800, 220, Color.white);
            // Confirm and cancel call AcceptModal and CancelModal on the controller.
            view.ModalConfirm = Wired(m, "ModalConfirm", "确认", 660, 600, 260, 70, shop.AcceptModal);
            view.ModalConfirmLabel = view.ModalConfirm.GetComponentInChildren<TMP_Text>();
            view.ModalCancel = Wired(m, "ModalCancel", "取消", 1000, 600, 260, 70, shop.CancelModal);
        }
    }
}

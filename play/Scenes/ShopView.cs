/*
 * Builds the Scene4PlayableShop UI that serves as both the shop scene's view and the harbour's
 * backpack, plus the wallet and loadout panels kept across scenes. Catalog loads the shop catalog
 * and, once per loaded asset, gives it placeholder card faces and the fish species loaded by id.
 * Config lazily creates one playtest config shared until Register clears it. ShopView parents
 * widgets to a paper overlay, then adds the quote panel, the board panel, the modal panel and a
 * drag layer, and links the counter display to the shop in both directions.
 */
using System.Linq;
using Fishing.Shop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UI = Fishing.Shop.Scene4PlayableUI;

namespace Play
{
    public static partial class Scenes
    {
        /// <summary>
        /// These caches are reset by Register, so a new registration repeats the catalog fill and
        /// creates a new config.
        /// </summary>
        static ShopCatalog catalog;
        static Scene4PlaytestConfig config;

        /// <summary>The shop catalog asset, with the references a scene would give it: card faces and fish species.</summary>
        public static ShopCatalog Catalog
        {
            get
            {
                var asset = Resources.Load<ShopCatalog>("Shop/ShopCatalog");
                // An identity check against the cache: while Resources returns the same asset, the
                // fill below runs once.
                if (asset == catalog) return asset;
                catalog = asset;
                string[] suits = { "clubs", "diamonds", "hearts", "spades" };
                // Faces are filled suit by suit, 13 to a suit, using the suit order of the array
                // above. For example, index 14 gives suits[1] and rank 2, named "card_diamonds_2".
                for (int i = 0; i < asset.PlayingCardFaces.Length; i++) asset.PlayingCardFaces[i] = Blank("card_" + suits[i / 13] + "_" + (i % 13 + 1), 224, 336);
                // Each fish's Species is loaded from a resource path built from its Id.
                foreach (MarketFish fish in asset.Fish) fish.Species = Resources.Load<FishSpeciesDefinition>("Fish/" + fish.Id);
                return asset;
            }
        }

        /// <summary>The shop settings: Scene4PlaytestConfig's defaults are its data, one instance per run.</summary>
        public static Scene4PlaytestConfig Config => config != null ? config : config = ScriptableObject.CreateInstance<Scene4PlaytestConfig>();

        static void SetRect(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
        {
            // The pivot is always centred, so the anchored position refers to the rectangle's
            // middle.
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = position; rect.sizeDelta = size;
        }

        static GameObject Overlay(Transform parent, string name, Color tint)
        {
            RectTransform rect = UI.Rect(parent, name, 0, 0, 0, 0);
            // Anchors from 0 to 1 with zero size delta make the overlay fill its parent exactly.
            SetRect(rect, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = tint;
            // The overlay's image is a raycast target, so while it is shown it takes pointer input
            // over the area it covers.
            image.raycastTarget = true;
            return rect.gameObject;
        }

        /// <summary>Scene4PlayableShop with every reference it reads: the shop scene's whole view, or a backpack.</summary>
        public static Scene4PlayableShop ShopView(string name, int order, bool backpack, TMP_Text balance)
        {
            GameFrontEndSettings settings = FrontEnd;
            TMP_FontAsset font = settings.Font;
            // Four blank sprites are shared across several shop fields. For example, the row
            // sprite also serves as the price plaque, and the paper sprite also serves as the
            // tooltip frame and green board.
            Sprite paper = Blank("paper", 512, 512), frame = Blank("item_frame", 150, 207), row = Blank("row_paper", 338, 94), button = Blank("button", 256, 96);
            GameObject root = Canvas(name, order);
            var shop = root.AddComponent<Scene4PlayableShop>();
            shop.Catalog = Catalog; shop.Settings = Config; shop.StartInBackpack = backpack;
            shop.BodyFont = shop.DisplayFont = shop.SmallFont = font;
            shop.Paper = paper; shop.ItemFrame = frame; shop.RowPaper = row; shop.ItemPricePlaque = row; shop.ItemTooltipFrame = paper;
            shop.TealButton = shop.YellowButton = button; shop.GreenBoard = paper; shop.Coin = Blank("coin", 64, 64);
            // The controller has two layers. HoverBounce and Shaking are non-looping, and the
            // fourth argument names the idle state of their own layer.
            shop.ProductMotion = new RuntimeAnimatorController { name = "ProductMotion" }
                .AddState("Base Layer.Idle", 1f, true).AddState("Base Layer.HoverBounce", 0.3f, false, "Base Layer.Idle")
                .AddState("Shake.Idle", 1f, true).AddState("Shake.Shaking", 0.4f, false, "Shake.Idle");
            Transform t = Overlay(root.transform, "Paper", new Color(.93f, .86f, .72f, 1f)).transform;

            shop.ShopTitle = UI.Text(t, "ShopTitle", "", font, 40, 40, 20, 700, 60);
            shop.BalanceText = balance != null ? balance : UI.Text(t, "BalanceText", "", font, 40, 1500, 20, 300, 60);
            shop.BuyMode = UI.Button(t, "BuyMode", "商店", button, font, 28, 40, 96, 180, 64);
            shop.SellMode = UI.Button(t, "SellMode", "背包", button, font, 28, 230, 96, 180, 64);
            // Three tabs, 175 apart, at x 40, 215 and 390.
            shop.Tabs = Enumerable.Range(0, 3).Select(i => UI.Button(t, "Tab" + i, "", button, font, 26, 40 + i * 175, 176, 165, 56)).ToArray();
            // Scroll creates the scroll area and writes its content rectangle into ProductContent
            // through the out parameter.
            shop.ProductScroll = UI.Scroll(t, "ProductScroll", 40, 250, 520, 600, out shop.ProductContent);
            shop.PageText = UI.Text(t, "PageText", "", font, 22, 40, 860, 520, 40);
            shop.DetailText = UI.Text(t, "DetailText", "", font, 26, 600, 250, 680, 120, null, TextAlignmentOptions.TopLeft);
            shop.QuantityText = UI.Text(t, "QuantityText", "1", font, 30, 600, 380, 80, 56);
            shop.Minus = UI.Button(t, "Minus", "-", button, font, 30, 690, 380, 64, 56);
            shop.Plus = UI.Button(t, "Plus", "+", button, font, 30, 764, 380, 64, 56);
            shop.Primary = UI.Button(t, "Primary", "", button, font, 28, 880, 376, 320, 64);
            RectTransform counter = UI.Rect(t, "Counter", 600, 470, 700, 300);
            counter.gameObject.AddComponent<Image>().color = new Color(.6f, .42f, .25f, 1f);
            shop.CartContent = counter;
            shop.CartText = UI.Text(t, "CartText", "", font, 22, 600, 780, 700, 80);
            shop.SelectAll = UI.Button(t, "SelectAll", "全选鱼获", button, font, 24, 1320, 470, 200, 56);
            shop.ClearSelection = UI.Button(t, "ClearSelection", "清空柜台", button, font, 24, 1320, 540, 200, 56);
            shop.MarketScroll = UI.Scroll(t, "MarketScroll", 1540, 100, 340, 700, out shop.MarketContent);
            shop.StatusText = UI.Text(t, "StatusText", "", font, 24, 40, 960, 1400, 60, null, TextAlignmentOptions.MidlineLeft);
            shop.NextDay = UI.Button(t, "NextDay", "结束今天", button, font, 28, 1600, 960, 260, 70);

            shop.QuotePanel = Overlay(root.transform, "QuotePanel", new Color(0f, 0f, 0f, .6f));
            Transform q = shop.QuotePanel.transform;
            shop.QuoteSummary = UI.Text(q, "QuoteSummary", "", font, 28, 460, 180, 1000, 110);
            // A 3 × 2 grid of quote buttons, 340 apart across and 200 apart down. For example,
            // quote 3 is column 0 and row 1, at x 460 and y 520.
            shop.QuoteButtons = Enumerable.Range(0, 6).Select(i => UI.Button(q, "Quote" + i, "", button, font, 26, 460 + i % 3 * 340, 320 + i / 3 * 200, 320, 180)).ToArray();
            shop.QuoteBack = UI.Button(q, "QuoteBack", "返回", button, font, 28, 810, 760, 300, 70);

            RectTransform board = UI.Rect(root.transform, "BoardPanel", 0, 0, 1400, 900);
            // SetRect replaces UI.Rect's placement with centre anchors, so the 1400 × 900 board
            // stays centred on the canvas.
            SetRect(board, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1400, 900));
            board.gameObject.AddComponent<Image>().sprite = paper;
            board.gameObject.AddComponent<Scene4BoardEntrance>();
            shop.BoardPanel = board.gameObject;
            shop.BoardTitle = UI.Text(board, "BoardTitle", "", font, 40, 400, 20, 600, 60);
            shop.BoardStatLabels = Enumerable.Range(0, 3).Select(i => UI.Text(board, "BoardStatLabel" + i, "", font, 24, 40, 100 + i * 90, 220, 36)).ToArray();
            shop.BoardStatValues = Enumerable.Range(0, 3).Select(i => UI.Text(board, "BoardStatValue" + i, "", font, 30, 40, 136 + i * 90, 220, 44)).ToArray();
            shop.BoardStats = UI.Text(board, "BoardStats", "", font, 24, 40, 400, 220, 200);
            shop.BoardWinAmount = UI.Text(board, "BoardWinAmount", "", font, 30, 1140, 100, 220, 44);
            shop.BoardFaultAmount = UI.Text(board, "BoardFaultAmount", "", font, 30, 1140, 190, 220, 44);
            shop.BoardPoints = UI.Text(board, "BoardPoints", "", font, 30, 400, 90, 600, 50);
            shop.BoardPayout = UI.Text(board, "BoardPayout", "", font, 26, 400, 150, 600, 40);
            shop.BoardMessage = UI.Text(board, "BoardMessage", "", font, 26, 300, 560, 800, 110);
            // PlayingHand and DrawnCards are given identical rectangles, so they occupy the same
            // area of the board.
            shop.PlayingHand = UI.Rect(board, "PlayingHand", 290, 180, 1040, 360);
            shop.DrawnCards = UI.Rect(board, "DrawnCards", 290, 180, 1040, 360);
            // The 0 * i term keeps every mechanism slot at x 1140. Only y changes, giving 300, 390
            // and 480.
            shop.MechanismSlots = Enumerable.Range(0, 3).Select(i => UI.Button(board, "MechanismSlot" + i, "", frame, font, 20, 1140 + 0 * i, 300 + i * 90, 220, 80)).ToArray();
            shop.StartButton = UI.Button(board, "StartButton", "确认装卡 · 开始议价", button, font, 28, 500, 700, 400, 70);
            shop.HitButton = UI.Button(board, "HitButton", "抽卡", button, font, 28, 340, 700, 340, 70);
            shop.StandButton = UI.Button(board, "StandButton", "收手结算", button, font, 28, 720, 700, 340, 70);
            shop.NextRoundButton = UI.Button(board, "NextRoundButton", "下一轮", button, font, 28, 530, 700, 340, 70);
            shop.ReturnButton = UI.Button(board, "ReturnButton", "返回商店", button, font, 28, 530, 800, 340, 70);

            shop.ModalPanel = Overlay(root.transform, "ModalPanel", new Color(0f, 0f, 0f, .6f));
            Transform m = shop.ModalPanel.transform;
            shop.ModalText = UI.Text(m, "ModalText", "", font, 28, 560, 320, 800, 240);
            shop.ModalConfirm = UI.Button(m, "ModalConfirm", "确认", button, font, 28, 660, 600, 260, 70);
            shop.ModalCancel = UI.Button(m, "ModalCancel", "取消", button, font, 28, 1000, 600, 260, 70);

            // The drag layer is created after the other panels, so it is the root's last child and
            // covers the full canvas.
            RectTransform dragLayer = UI.Rect(root.transform, "DragLayer", 0, 0, 0, 0);
            SetRect(dragLayer, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var display = root.AddComponent<Scene4CounterDisplay>();
            display.DropZone = counter; display.DragLayer = dragLayer; display.Shop = shop;
            // The shop and its counter display hold references to each other: the display's Shop
            // and the shop's CounterDisplay.
            shop.CounterDisplay = display;
            return shop;
        }

        /// <summary>The coin display kept across scenes.</summary>
        static PersistentWallet Wallet()
        {
            GameObject root = Canvas("PersistentWallet", 110);
            var wallet = root.AddComponent<PersistentWallet>();
            // The amount text is what the harbour passes to ShopView as the backpack's balance
            // label.
            wallet.Amount = UI.Text(root.transform, "Amount", "", FrontEnd.Font, 40, 1560, 20, 300, 60);
            return wallet;
        }

        /// <summary>The equipment loadout panel kept across scenes; it builds its own canvas.</summary>
        static Scene4EquipmentLoadoutPanel Loadout()
        {
            // The panel starts as a plain object with a RectTransform. It gets the same catalog,
            // config and font as the shop views.
            var panel = new GameObject("EquipmentLoadout", typeof(RectTransform)).AddComponent<Scene4EquipmentLoadoutPanel>();
            panel.Catalog = Catalog; panel.Settings = Config; panel.Font = FrontEnd.Font;
            panel.PanelSprite = Blank("loadout_panel", 950, 230); panel.SlotSprite = Blank("loadout_slot", 150, 104);
            return panel;
        }
    }
}

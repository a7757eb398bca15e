/*
 * Exercises shop goods through the playable and preview shop scenes, driving the UI with the Game
 * helpers and then reading back a fresh Scene4Ledger to check coins, owned counts and card state.
 * Tests that start the Shop scene first see the same opening purse of 600 coins and a starting
 * basic rod. Mechanism cards are checked end to end, from buying them to equipping them in slots
 * and seeing their effects appear once a bargain starts. Resale, bait reservation, loadout
 * persistence into the fishing scene and tooltips get their own tests. The preview shop is checked
 * to run entirely in memory and never write a ledger file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fishing.Shop;
using Play;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class ShopGoodsTests : GameRun
    {
        /// <summary>
        /// Looked up on each access, so it stays valid after Start or Restart loads a new scene.
        /// </summary>
        Scene4PlayableShop Shop => Find<Scene4PlayableShop>();

        /// <summary>
        /// Runs one full purchase or sale through the counter: drag the item, press Plus extra
        /// times to raise the quantity, press Primary, then confirm the modal. The Primary click
        /// opens that modal, so the order cannot change.
        /// </summary>
        void Trade(string item, int extra = 0)
        {
            Game.Drag("Item_" + item, "Counter");
            for (int i = 0; i < extra; i++) Game.Click("Plus");
            Game.Click("Primary");
            Game.Click("ModalConfirm");
        }

        [Fact]
        public void BuyingGearCostsItsPriceOrTheUpgradeDifference()
        {
            Start(Scenes.Shop);
            Assert.Contains("轻便鱼竿", Screen);
            Trade("rod_light");
            Scene4Ledger ledger = Ledger();
            // The light rod costs 220, but the 60 already paid for the basic rod counts toward it,
            // so 160 is spent and 440 is left.
            Assert.Equal(600 - (220 - 60), ledger.Coins);
            Assert.Equal(1, ledger.OwnedCount("rod_light"));
            // Upgrade pricing subtracts the best rod already owned, so the tough rod is quoted at
            // 480 - 220 = 260 once the light rod is held.
            Assert.Equal(480 - 220, ledger.PurchasePrice("rod_tough"));
            // Two extra Plus clicks cost 3 * 2 = 6 coins, leaving 434.
            Trade("basic_bait", 2);
            Assert.Equal(440 - 3 * 2, Ledger().Coins);
            Assert.Equal(18, Ledger().OwnedCount("basic_bait"));
            Game.Drag("Item_rod_master", "Counter");
            // Even a large preview must fit inside the counter's rect height.
            Assert.True(((RectTransform)Game.Find("CounterPreview_rod_master").transform).sizeDelta.y <= ((RectTransform)Game.Find("Counter").transform).rect.height);
            Assert.Contains("金币不足", Screen);
            // With too few coins, Primary must not open the confirmation modal, and nothing gets
            // bought.
            Game.Click("Primary");
            Assert.False(Shop.ModalPanel.activeSelf);
            Assert.Equal(0, Ledger().OwnedCount("rod_master"));
        }

        [Fact]
        public void MechanismCardsAreBoughtAndUsedIntoTheNextBargain()
        {
            Start(Scenes.Shop);
            Game.Click("Tab1");
            Trade("gloves");
            Trade("draw_slot");
            // The gloves cost 60 and the draw slot card costs 150.
            Assert.Equal(600 - 60 - 150, Ledger().Coins);
            Game.Click("SellMode");
            Game.Click("Tab1");
            // A right click on an owned card in sell mode offers to use it rather than sell it.
            Game.Click("Item_draw_slot", PointerEventData.InputButton.Right);
            Assert.Contains("使用「抽牌槽位卡」？", Screen);
            Game.Click("ModalConfirm");
            // The base limit of three hand cards rises by one with each draw slot card used.
            Assert.Equal(4, Ledger().State.HandCardLimit);
            Game.Click("Item_gloves", PointerEventData.InputButton.Right);
            Game.Click("ModalConfirm");
            Assert.Contains("已装备机制卡：「渔夫手套」。", Screen);
            Scene4Ledger ledger = Ledger();
            Assert.Equal(new[] { "gloves" }, ledger.EquippedMechanisms.ToArray());
            // Only a catch on hand lets a trade begin, and only a started bargain copies the
            // equipped cards' effects into the pending state and the card game.
            Assert.True(ledger.ImportVoyageCatch("v", new Dictionary<string, int> { { "Cod", 2 } }, out _));
            Assert.True(ledger.BeginTrade(new Dictionary<string, int> { { "Cod", 2 } }, 3, out _));
            Assert.True(ledger.StartBargain(out _));
            // The equipped gloves add a flat bonus of 2, and the hand limit of 4 reaches the
            // game's MaxHandCards.
            Assert.Equal(2, ledger.State.Pending.FlatBonus);
            Assert.Equal(4, ledger.Game.MaxHandCards);
        }

        [Fact]
        public void CardRulesCapTheHandLimitAndTheThreeSlots()
        {
            // The 5000 coins are written into the save before the scene loads, so every card
            // purchase below can succeed.
            EditSave(state => state.Coins = 5000);
            Start(Scenes.Harbour);
            Scene4Ledger ledger = Ledger();
            Assert.True(ledger.BuyMechanismCard("draw_slot", 4, out _));
            // Three uses take the limit from 3 to 6. A fourth use is refused because 6 is the cap.
            for (int i = 0; i < 3; i++) Assert.True(ledger.UseMechanismCard("draw_slot", out _));
            Assert.False(ledger.UseMechanismCard("draw_slot", out string reason));
            Assert.Equal("手牌上限已经达到6张", reason);
            foreach (string card in new[] { "gloves", "steady_hand", "fair_wind", "last_stand" }) Assert.True(ledger.BuyMechanismCard(card, 2, out _));
            Assert.True(ledger.UseMechanismCard("gloves", out _));
            // One card cannot sit in two slots at once.
            Assert.False(ledger.UseMechanismCard("gloves", out reason));
            Assert.Equal("这张机制卡已经在议价槽中", reason);
            Assert.True(ledger.UseMechanismCard("steady_hand", out _));
            Assert.True(ledger.UseMechanismCard("fair_wind", out _));
            // All three slots are now filled by gloves, steady_hand and fair_wind, so a fourth
            // card is refused.
            Assert.False(ledger.UseMechanismCard("last_stand", out reason));
            Assert.Equal("机制卡槽最多携带三张", reason);
        }

        [Fact]
        public void ResellingPaysTheConfiguredShareAndKeepsEquippedBait()
        {
            Start(Scenes.Shop);
            Game.Click("SellMode");
            Game.Click("Tab2");
            Trade("rod_basic");
            // Selling the basic rod returns 30 of the 60 it cost.
            Assert.Equal(600 + 30, Ledger().Coins);
            Assert.Equal(0, Ledger().OwnedCount("rod_basic"));

            Scene4Ledger ledger = Ledger();
            Assert.True(ledger.BuyMechanismCard("gloves", out _));
            // The gloves were bought for 60 and resell for 30, the same share as the rod.
            Assert.Equal(30, ledger.ResalePrice("gloves"));
            Assert.True(ledger.SellOwned("gloves", 1, out _));
            Assert.True(ledger.Buy("skill_mechanic", 1, out _));
            Assert.False(ledger.SellOwned("skill_mechanic", 1, out string reason));
            Assert.Equal("已学习的技能不能回收", reason);
            Assert.False(ledger.SellOwned("basic_bait", 1, out reason));
            Assert.Equal("该商品不支持回收。", reason);
            // Before EquipBait runs, none of the basic bait counts as free.
            Assert.Equal(0, ledger.UnreservedOwnedCount("basic_bait"));
            // Equipping 10 reserves them for the voyage and frees the other 5 of the 15 owned.
            // Only those 5 can be consumed, so the next single unit is refused and 10 remain.
            Assert.True(ledger.EquipBait("basic_bait", 10, out _));
            Assert.Equal(5, ledger.UnreservedOwnedCount("basic_bait"));
            Assert.True(ledger.ConsumeOwned("basic_bait", 5, out _));
            Assert.False(ledger.ConsumeOwned("basic_bait", 1, out reason));
            Assert.Equal(10, ledger.OwnedCount("basic_bait"));
        }

        [Fact]
        public void EquippedGearAndBaitReachTheNextVoyage()
        {
            // The ledger is used before any scene starts, so the purchases land in the save that
            // the shop then loads.
            Assert.True(Ledger().Buy("rod_tough", 1, out string reason), reason);
            Assert.True(Ledger().Buy("fragrant_bait", 10, out reason), reason);
            Start(Scenes.Shop);
            Game.Click("SellMode");
            Game.Click("Tab2");
            Game.Drag("Item_rod_tough", "LoadoutPanel");
            Game.Click("Item_fragrant_bait");
            // Selecting the bait and pressing Plus five times gives a quantity of 1 + 5 = 6 to
            // drag into the loadout.
            for (int i = 0; i < 5; i++) Game.Click("Plus");
            Game.Drag("Item_fragrant_bait", "LoadoutPanel");
            // Equipping the rod is written to profile 1's loadout file right away.
            Assert.Contains("\"Rod\": \"rod_tough\"", File.ReadAllText(GameSaveProfiles.LoadoutPath(1)));
            Assert.Equal("fragrant_bait", Ledger().State.EquippedBaitId);
            Assert.Equal(6, Ledger().State.EquippedBaitCount);
            Assert.True(GameSceneFlow.TryLoad(Scenes.Fishing, out reason), reason);
            // The fishing scene reads the loadout while it loads. By then the tough rod shows up
            // as rod level 5 and the fragrant bait as bait level 3.
            Game.Wait(0.5f);
            var equipment = Find<FishingEquipment>();
            Assert.Equal(5f, equipment.RodLevel);
            Assert.Equal(3f, equipment.Bait.Level);
        }

        [Fact]
        public void HoveringShowsTheItemDetailsTheShopkeeperHintsAndCardsFlyToTheHand()
        {
            // The cod is imported before Start so that the sell tab has fish for the later quote.
            Assert.True(Ledger().ImportVoyageCatch("v", new Dictionary<string, int> { { "Cod", 2 } }, out _));
            Start(Scenes.Shop);
            Assert.Contains(Scene4NpcHint.Instruction.Replace("\n", " / "), Screen);
            Game.Hover("Item_rod_light");
            var tooltip = Find<Scene4ItemTooltip>();
            Assert.True(tooltip.Visible);
            Assert.Equal("轻便鱼竿", tooltip.Title.text);
            Assert.Equal("Lv.2 · 鱼竿\n渔力等级 3", tooltip.Tier.text);
            // The tooltip shows the upgrade price of 160, not the list price.
            Assert.Contains("渔力等级3，按60%权重影响综合渔力与钓鱼难度。\n售价：160金币", tooltip.Description.text);
            Game.Hover("Shopkeeper");
            // Hovering a different target must hide the item tooltip.
            Assert.False(tooltip.Visible);

            Game.Click("SellMode");
            Game.Click("Tab0");
            Game.Click("SelectAll");
            Game.Click("Primary");
            // Quote3 leads into the card bargain, and it takes about a second before the hit
            // button is ready.
            Game.Click("Quote3");
            Game.Click("ModalConfirm");
            Game.Wait(1f);
            Game.Click("HitButton");
            // A hit starts a flying card animation. Two seconds later it has settled and exactly
            // one card in the hand is active.
            Assert.True(Shop.CardDraw.IsAnimating);
            Assert.NotNull(Shop.CardDraw.FlyingCard);
            Game.Wait(2f);
            Assert.False(Shop.CardDraw.IsAnimating);
            Assert.Equal(1, Shop.PlayingHand.Cast<Transform>().Count(c => c.gameObject.activeSelf));
        }

        [Fact]
        public void ThePreviewShopSellsBargainsAndBuysInMemory()
        {
            Start(Scenes.ShopPreview);
            var controller = Find<Scene4ShopController>();
            Game.Click("Quote0");
            Game.Click("ConfirmTrade");
            Assert.Contains("确认直接出售", Screen);
            Game.Press(Key.Tab);
            // While the modal is open, Tab keeps focus inside it by moving to the cancel button.
            Assert.Equal("ModalCancel", EventSystem.current.currentSelectedGameObject.name);
            // The first Escape only closes the modal. The second opens the front-end menu and the
            // third closes it again.
            Game.Press(Key.Escape);
            Assert.False(controller.View.Modal.activeSelf);
            Assert.False(GameFrontEnd.IsMenuOpen);
            Game.Press(Key.Escape);
            Assert.True(GameFrontEnd.IsMenuOpen);
            Game.Press(Key.Escape);
            Game.Click("Quote3");
            Game.Click("ConfirmTrade");
            Game.Click("ModalConfirm");
            Assert.True(controller.View.Bargaining.activeSelf);
            // In the preview session, Quote3 gives a point target of 24.
            Assert.Equal(24, controller.BargainingSession.Target);
            Game.Click("HitButton");
            Assert.Single(controller.BargainingSession.Hand);
            Game.Click("StandButton");
            Game.Click("NextButton");
            Assert.Equal(2, controller.BargainingSession.Round);
            // After a whole round of play, the preview still has not written profile 1's ledger
            // file.
            Assert.Equal(0, File.Exists(GameSaveProfiles.LedgerPath(1)) ? 1 : 0);

            // Restart gives a fresh preview session for the buying half of the test.
            Restart(Scenes.ShopPreview);
            controller = Find<Scene4ShopController>();
            Game.Click("Page1");
            Game.Click("Slot0");
            Assert.StartsWith("渔力等级", controller.View.ProductHint.text);
            Game.Click("Purchase");
            Assert.StartsWith("渔力等级", controller.View.ModalBody.text);
            Game.Click("ModalConfirm");
            Assert.Contains("已购入「入门鱼竿」", Screen);
            // The basic rod costs 60, so 600 becomes 540.
            Assert.Equal(540, controller.Session.Coins);
            Game.Click("Slot2");
            Game.Click("Purchase");
            // The tough rod cannot be bought because coins must stay back for the sailing reserve
            // and the unpaid upkeep, so Purchase opens no modal.
            Assert.False(controller.View.Modal.activeSelf);
            Assert.False(controller.Session.TryBuy("rod_tough", out string reason));
            Assert.Equal("需留足出海准备金和待结维护费", reason);
            Game.Click("Page2");
            Game.Click("Purchase");
            Game.Click("ModalConfirm");
            Assert.Contains("抽到了「", Screen);
            // The page 2 item draws a random card and also costs 60, leaving 480.
            Assert.Equal(480, controller.Session.Coins);
        }
    }
}

/*
 * Covers the selling side of the shop: arrival at port, direct sales, the card bargain for high
 * quotes, resuming a bargain, ending the day, and how quote pressure grows over days. The helpers
 * import a cod catch, open the sell tab and pick a quote through the UI. Checks then read a fresh
 * Scene4Ledger for coins, fish counts, day state and the recorded actions of the pending bargain.
 * The pressure test calls the ledger methods directly, with no UI, and keeps the order of import,
 * BeginTrade, StartBargain, Act and NextTradingDay.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fishing.Shop;
using Play;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class ShopTradeTests : GameRun
    {
        Scene4PlayableShop Shop => Find<Scene4PlayableShop>();

        /// <summary>
        /// The catch is imported before Start so that the shop loads with the fish in stock. A
        /// failed import shows its reason in the assert message.
        /// </summary>
        void OpenShopWithCatch(int cod = 3)
        {
            Assert.True(Ledger().ImportVoyageCatch("voyage-1", new Dictionary<string, int> { { "Cod", cod } }, out string reason), reason);
            Start(Scenes.Shop);
            Game.Click("SellMode");
            Game.Click("Tab0");
        }

        /// <summary>
        /// Selects the whole catch and picks quote index `index`. Quote0 sells outright, while
        /// Quote3 goes to the card bargain.
        /// </summary>
        void Quote(int index)
        {
            Game.Click("SelectAll");
            Game.Click("Primary");
            Game.Click("Quote" + index);
            Game.Click("ModalConfirm");
        }

        /// <summary>
        /// Polls in steps of 0.1 s for up to 40 steps, about 4 s, while a card flies or a
        /// settlement plays, then waits one more second so the buttons are ready again.
        /// </summary>
        void WaitForBoard() { for (int i = 0; i < 40 && (Shop.CardDraw.IsAnimating || Shop.IsSettlementPlaying); i++) Game.Wait(0.1f); Game.Wait(1f); }

        [Fact]
        public void TheShipDocksAndTheShopOpensThreeSecondsLater()
        {
            Start(Scenes.Arrival);
            var arrival = Find<Scene3ArrivalSequence>();
            float start = arrival.transform.position.x;
            Game.Wait(3f);
            // The ship is already moving three seconds in, and it stops at StopX to within two
            // decimals.
            Assert.True(arrival.transform.position.x > start);
            while (arrival.State != Scene3ArrivalSequence.ArrivalState.Docked) Game.Wait(0.1f);
            Assert.Equal(arrival.StopX, arrival.transform.position.x, 2);
            Game.Wait(2.5f);
            // After docking, the docking shake has looped at least twice, and the scene switches
            // to the shop about 3 seconds after the dock.
            Assert.Equal(Animator.StringToHash("Base Layer.DockingShake"), arrival.SailingShakeAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash);
            Assert.True(arrival.DockingAnimationPlayCount > 1);
            Assert.Equal(Scenes.Arrival, ActiveScene);
            Game.Wait(1f);
            Assert.Equal(Scenes.Shop, ActiveScene);
            Game.Click("NextDay");
            Assert.Contains("结束今天？", Screen);
        }

        [Fact]
        public void ADirectQuoteSellsTheCatchLessTheUpkeepOnlyOnceADay()
        {
            OpenShopWithCatch();
            Scene4Ledger before = Ledger();
            int value = before.MarketValue(new Dictionary<string, int> { { "Cod", 3 } });
            Quote(0);
            // The direct quote pays 65% of market value, rounded by TradeDraft. A value of 100
            // gives 65. The daily upkeep of 45 is then taken off, so 600 becomes 620.
            int income = TradeDraft.RoundCoins(value * 65m / 100m);
            Scene4Ledger after = Ledger();
            Assert.Equal(600 + income - 45, after.Coins);
            Assert.Equal(0, after.FishCount("Cod"));
            Assert.True(after.State.Traded);
            Assert.Equal(income, after.State.Receipt.Income);
            Assert.Contains("直接成交：回款 " + income, Screen);
            Game.Wait(4f);
            // The wallet text is checked after a 4 second wait so that its count-up display has
            // finished.
            Assert.Equal((600 + income - 45).ToString(), Find<PersistentWallet>().Amount.text);

            Assert.True(Ledger().ImportVoyageCatch("voyage-2", new Dictionary<string, int> { { "Cod", 1 } }, out _));
            // After a formal sale, the same day refuses any further trade.
            Assert.False(Ledger().BeginTrade(new Dictionary<string, int> { { "Cod", 1 } }, 0, out string reason));
            Assert.Equal("今日已经完成正式售鱼，请开始下一试玩日", reason);

            // With no coins and an upkeep of 10000, all the income goes to upkeep, so coins stay
            // at 0 and the receipt's income equals its maintenance.
            EditSave(state => { state.Coins = 0; state.Maintenance = 10000; state.Traded = false; });
            Restart(Scenes.Shop);
            Game.Click("SellMode");
            Game.Click("Tab0");
            Quote(0);
            after = Ledger();
            Assert.Null(after.LoadNotice);
            Assert.Equal(0, after.FishCount("Cod"));
            Assert.Equal(0, after.Coins);
            Assert.Equal(after.State.Receipt.Income, after.State.Receipt.Maintenance);
        }

        [Fact]
        public void AHighQuoteIsBargainedWithTheCardGame()
        {
            OpenShopWithCatch();
            Quote(3);
            Game.Wait(1f);
            Assert.True(Shop.BoardPanel.activeSelf);
            Assert.Contains("凑点议价", Screen);
            // Quote3 on the first day sets a target of 31 points.
            Assert.Contains("31 分", Screen);
            Game.Click("HitButton");
            WaitForBoard();
            Assert.Single(Ledger().Game.Hand);
            Assert.Contains("桌面点数 " + Ledger().Game.PointTotal + " / 21", Screen);
            // Pending.Actions records each move as a letter, H for hit and S for stand, so that
            // the bargain can be replayed.
            Assert.Equal("H", Ledger().State.Pending.Actions);
            Game.Click("StandButton");
            WaitForBoard();
            Assert.Equal("HS", Ledger().State.Pending.Actions);
            Assert.Contains("本轮已入账", Screen);
            Game.Click("NextRoundButton");
            Assert.Equal(2, Ledger().Game.Round);
        }

        [Fact]
        public void ABargainLeftMidwayResumesFromTheSave()
        {
            OpenShopWithCatch();
            Quote(3);
            Game.Wait(1f);
            Game.Click("HitButton");
            WaitForBoard();
            int[] hand = Ledger().Game.Hand.Select(c => c.SpriteIndex).ToArray();
            // Leaving through the pause menu to the cover and starting again reloads the shop from
            // the save while the bargain is still pending.
            Game.Press(Key.Escape);
            Game.Click("MainMenu");
            Game.Wait(0.5f);
            Assert.Equal(Scenes.Cover, ActiveScene);
            Game.Click("StartButton");
            Game.Wait(0.5f);
            Assert.Equal(Scenes.Shop, ActiveScene);
            Assert.Contains("有一笔尚未完成的交易，点击继续议价恢复。", Screen);
            Game.Click("SellMode");
            Game.Click("Tab0");
            Assert.Contains("继续议价", Screen);
            Game.Click("Primary");
            Assert.True(Shop.BoardPanel.activeSelf);
            // The resumed hand has the same card sprites, in the same order, as before the exit.
            Assert.Equal(hand, Shop.Session.Game.Hand.Select(c => c.SpriteIndex).ToArray());
            Assert.Contains("PlayingCard_0", string.Join(",", Shop.PlayingHand.Cast<Transform>().Select(t => t.name)));
        }

        [Fact]
        public void EndingTheDayAdvancesItClearsUntankedFishAndSailsToTheHarbour()
        {
            OpenShopWithCatch();
            Quote(3);
            Game.Wait(1f);
            Game.Click("NextDay");
            // The day cannot end while a bargain is unfinished, and the scene stays in the shop.
            Assert.Contains("还有一笔未完成的议价，请先完成这笔交易再结束今天。", Screen);
            Assert.Equal(Scenes.Shop, ActiveScene);
            // Three rounds of hit and stand settle the bargain, with a next round button between
            // them.
            foreach (string button in new[] { "HitButton", "StandButton", "NextRoundButton", "HitButton", "StandButton", "NextRoundButton", "HitButton", "StandButton" })
            {
                Game.Click(button);
                WaitForBoard();
            }
            Game.Wait(5f);
            // Capelin imported after the day's trade is not in a tank, so ending the day clears
            // it.
            Assert.True(Ledger().ImportVoyageCatch("late", new Dictionary<string, int> { { "Capelin", 2 } }, out _));
            Game.Click("NextDay");
            Assert.Contains("结束今天？", Screen);
            Game.Click("ModalConfirm");
            Scene4Ledger after = Ledger();
            Assert.Equal(2, after.State.Day);
            Assert.Equal(0, after.FishCount("Capelin"));
            // The new day sets the upkeep back to 45 and clears Traded before sailing to the
            // harbour.
            Assert.Equal(45, after.State.Maintenance);
            Assert.False(after.State.Traded);
            Game.Wait(0.5f);
            Assert.Equal(Scenes.Harbour, ActiveScene);
            Assert.Contains("第 2 天", Screen);
        }

        [Fact]
        public void HighQuotesRaiseThePressureAndThenThePointStage()
        {
            Start(Scenes.Harbour);
            Scene4Ledger ledger = Ledger();
            var targets = new List<int>();
            for (int day = 1; day <= 3; day++)
            {
                Assert.True(ledger.ImportVoyageCatch("v" + day, new Dictionary<string, int> { { "Cod", 2 } }, out _));
                targets.Add(ledger.Target(3));
                Assert.True(ledger.BeginTrade(new Dictionary<string, int> { { "Cod", 2 } }, 3, out string reason), reason);
                Assert.True(ledger.StartBargain(out reason), reason);
                // H, S and N act as hit, stand and next round, so each day plays three full rounds
                // before NextTradingDay.
                foreach (char action in "HSNHSNHS") Assert.True(ledger.Act(action, out reason), reason);
                Assert.True(ledger.NextTradingDay(out reason), reason);
            }
            // Each day of quoting high raises the Quote3 target by 15, going 31, 46, 61. After
            // three formal bargains the point stage rises to 1, pressure resets to 0, the point
            // limit is 31 and the target falls back to 42.
            Assert.Equal(new[] { 31, 46, 61 }, targets);
            Assert.Equal(1, ledger.State.PointStage);
            Assert.Equal(0, ledger.State.PressureTier);
            Assert.Equal(31, ledger.PointLimit);
            Assert.Equal(42, ledger.Target(3));
            Assert.Equal(3, ledger.State.FormalBargains);
            Assert.True(ledger.ImportVoyageCatch("v4", new Dictionary<string, int> { { "Cod", 2 } }, out _));
            // Taking the lower quote 1 resets the high-price streak to 0.
            Assert.True(ledger.BeginTrade(new Dictionary<string, int> { { "Cod", 2 } }, 1, out _));
            Assert.Equal(0, ledger.State.HighPriceStreak);
        }
    }
}

/*
 * Plays the harbour scene through the Host. The tests cover walking the bridge with its animator
 * and footstep sounds, paying the departure fee from the ledger, going bankrupt when coins fall
 * short, boarding the ship that sails to the fishing grounds, the backpack, and a day whose trade
 * is already done sending the player back to the shop. WalkToTheJumpZone brings the player to the
 * fee prompt that most of these tests need. EditSave changes the ledger before Start, so the scene
 * loads the altered state.
 */
using System.IO;
using Fishing.Shop;
using Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class HarbourTests : GameRun
    {
        PlayerBoardingController Player => Find<PlayerBoardingController>();

        /// <summary>
        /// Six seconds of D takes the player from the start of the bridge to the jump zone, where
        /// the fee prompt appears.
        /// </summary>
        void WalkToTheJumpZone() => Game.Hold(Key.D, 6f);

        [Fact]
        public void WalkingTheBridgeMovesThePlayerAndPlaysFootsteps()
        {
            Start(Scenes.Harbour);
            var player = Player;
            var animator = player.GetComponent<Animator>();
            var steps = player.GetComponent<Scene1PlayerAudio>().EffectsSource;
            float x = player.transform.position.x, y = player.transform.position.y;
            // D is held for one second of game time. The Speed parameter reads 1 and the player
            // counts as walking on the bridge.
            Keyboard.current.SetKey(Key.D, true);
            Game.Wait(1f);
            Assert.Equal(1f, animator.GetFloat("Speed"));
            Assert.True(player.GetComponent<PlayerController2D>().IsWalkingOnBridge);
            Keyboard.current.SetKey(Key.D, false);
            Game.Wait(0.1f);
            // The player moved about one unit, between 0.9 and 1.1, at a constant height, and at
            // least two footstep one-shots played.
            Assert.InRange(player.transform.position.x - x, 0.9f, 1.1f);
            Assert.Equal(y, player.transform.position.y, 2);
            Assert.True(steps.OneShotCount >= 2);
            // Ten seconds of A reach the left end of the bridge. Another second there moves
            // nothing and Speed drops to 0.
            Game.Hold(Key.A, 10f);
            float left = player.transform.position.x;
            Game.Hold(Key.A, 1f);
            Assert.Equal(left, player.transform.position.x, 3);
            Assert.Equal(y, player.transform.position.y, 2);
            Assert.Equal(0f, animator.GetFloat("Speed"));
        }

        [Fact]
        public void PayingTheFeeTakesTheCoinsOnceAndShowsTheBalance()
        {
            Start(Scenes.Harbour);
            WalkToTheJumpZone();
            // The prompt shows a fee of 100 against a balance of 600. After paying, both the
            // ledger and the wallet read 500 and the pay button is hidden.
            Assert.Contains("本次费用 100  ·  余额 600", Screen);
            Game.Click("PayButton");
            Game.Wait(1f);
            Assert.Equal(500, Ledger().Coins);
            Assert.Equal("500", Find<PersistentWallet>().Amount.text);
            Assert.Contains("已支付 100，按一下空格即可登船。", Screen);
            Assert.False(Game.Find("Prompt").transform.Find("PayButton").gameObject.activeSelf);
        }

        [Fact]
        public void TheFeeGrowsWithSpecialItemsAndIsPaidOnlyOnceADay()
        {
            Start(Scenes.Harbour);
            Scene4Ledger ledger = Ledger();
            // A second argument of 1 raises the fee from 100 to 120. Paying again the same day
            // succeeds with the already-paid reason and charges nothing, while a second argument
            // of 2 leaves only 20 more due, bringing the coins to 460.
            Assert.Equal(120, ledger.DepartureFee(100, 1));
            Assert.True(ledger.PayDeparture(100, 1, out string reason), reason);
            Assert.Equal(480, ledger.Coins);
            Assert.True(ledger.PayDeparture(100, 1, out reason));
            Assert.Equal("今日船费已支付。", reason);
            Assert.Equal(480, ledger.Coins);
            Assert.Equal(20, ledger.DepartureAmountDue(100, 2));
            Assert.True(ledger.PayDeparture(100, 2, out reason), reason);
            Assert.Equal(460, ledger.Coins);
        }

        [Fact]
        public void WithoutTheFeeThePlayerGoesBankruptAndReturnsToTheCover()
        {
            // With 40 coins, below the fee, reaching the jump zone brings up the bankruptcy screen
            // and freezes time. After 3 s the game is back on the cover and the save file is
            // unchanged.
            EditSave(state => state.Coins = 40);
            Start(Scenes.Harbour);
            string save = File.ReadAllText(Scene4Ledger.DefaultSavePath);
            WalkToTheJumpZone();
            Assert.True(BankruptcyScreen.IsActive);
            Assert.Contains("你已经破产", Screen);
            Assert.Equal(0f, Time.timeScale);
            Game.Wait(3f);
            Assert.Equal(Scenes.Cover, ActiveScene);
            Assert.Equal(save, File.ReadAllText(Scene4Ledger.DefaultSavePath));
        }

        [Fact]
        public void BoardingDropsThePlayerOnTheShipWhichSailsToTheFishingGrounds()
        {
            Start(Scenes.Harbour);
            WalkToTheJumpZone();
            // Space before paying leaves the player on the bridge. After paying, Space boards, and
            // the player is parented to the ship so it carries them along.
            Game.Press(Key.Space);
            Assert.Equal(PlayerBoardingController.BoardingState.OnBridge, Player.State);
            Game.Click("PayButton");
            Game.Press(Key.Space);
            Game.Wait(1f);
            var ship = Find<ShipDepartureSequence>();
            Assert.Equal(PlayerBoardingController.BoardingState.Aboard, Player.State);
            Assert.Equal(ship.transform, Player.transform.parent);
            bool sawLoading = false;
            // Polls for up to 40 half-second waits (20 s) while the harbour is still active,
            // noting whether the loading caption for the fishing grounds ever appeared.
            for (int i = 0; i < 40 && ActiveScene == Scenes.Harbour; i++)
            {
                Game.Wait(0.5f);
                sawLoading |= Screen.Contains("正在前往渔场");
            }
            Assert.True(sawLoading);
            Assert.Equal(Scenes.Fishing, ActiveScene);
        }

        [Fact]
        public void TheBackpackOpensOnTheBridgeAndEscClosesIt()
        {
            Start(Scenes.Harbour);
            Game.Click("BackpackButton");
            // The backpack shows trading day 1 and the starter rod. Escape closes it without also
            // opening the menu.
            Assert.Contains("背包 · 第 1 交易日", Screen);
            Assert.Contains("入门鱼竿", Screen);
            Game.Press(Key.Escape);
            Assert.False(Find<Scene1BackpackInteraction>().BackpackRoot.activeSelf);
            Assert.False(GameFrontEnd.IsMenuOpen);
        }

        [Fact]
        public void TheDayAndWalletShowTheLedgerAndADoneDayLeadsBackToTheShop()
        {
            // The save is set to day 4 with 730 coins and the day's trade done. The pay button
            // then reads as a return to the shop, and clicking it loads the shop.
            EditSave(state => { state.Day = 4; state.Coins = 730; state.Traded = true; });
            Start(Scenes.Harbour);
            Assert.Contains("第 4 天", Screen);
            Assert.Equal("730", Find<PersistentWallet>().Amount.text);
            WalkToTheJumpZone();
            Assert.Equal("返回商店", Game.Find("PayButton").transform.GetComponentInChildren<TMPro.TMP_Text>().text);
            Game.Click("PayButton");
            Game.Wait(0.5f);
            Assert.Equal(Scenes.Shop, ActiveScene);
        }
    }
}

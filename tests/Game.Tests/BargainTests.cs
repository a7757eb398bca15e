using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fishing.Shop;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The 21-point bargain as the shop plays it: through Scene4Ledger, saved and replayed.</summary>
    public class BargainTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder, and Dispose deletes it with its
        /// contents.
        /// </summary>
        readonly string path = Path.Combine(Path.GetTempPath(), "fishing-tests", Guid.NewGuid().ToString("N"), "shop-v2.json");
        readonly ShopCatalog catalog;
        readonly Scene4PlaytestConfig config;
        Scene4Ledger ledger;

        public BargainTests()
        {
            Engine.Reset();
            catalog = Resources.Load<ShopCatalog>("Shop/ShopCatalog");
            config = ScriptableObject.CreateInstance<Scene4PlaytestConfig>();
            ledger = new Scene4Ledger(catalog, config, path);
            // Five Cod give every test fish to trade.
            Assert.True(ledger.ImportVoyageCatch("voyage-1", new Dictionary<string, int> { { "Cod", 5 } }, out _));
        }

        public void Dispose() { Engine.Reset(); Directory.Delete(Path.GetDirectoryName(path), true); }

        /// <summary>A seed whose deck, played with these actions, ends as the check wants.</summary>
        static int Seed(string actions, Func<Draw21Session, bool> check, Draw21Modifiers modifiers = null)
        {
            // Tries seeds 1 to 99999. 'H' hits, 'S' stands and any other letter starts the next
            // round. An action the session refuses stops All and rejects that seed.
            for (int seed = 1; seed < 100000; seed++)
            {
                var game = new Draw21Session(31, seed, modifiers ?? new Draw21Modifiers());
                if (actions.All(a => a == 'H' ? game.Hit() : a == 'S' ? game.Stand() : game.NextRound()) && check(game)) return seed;
            }
            throw new InvalidOperationException("no seed");
        }

        /// <summary>Locks a 110% bargain, fixes its deck by rewriting the saved seed, reopens the ledger and starts.</summary>
        void Bargain(int seed)
        {
            Assert.True(ledger.BeginTrade(new Dictionary<string, int> { { "Cod", 5 } }, 3, out string reason), reason);
            var saved = JsonUtility.FromJson<Scene4LedgerState>(File.ReadAllText(path));
            saved.Pending.Seed = seed;
            File.WriteAllText(path, JsonUtility.ToJson(saved));
            ledger = new Scene4Ledger(catalog, config, path);
            Assert.True(ledger.StartBargain(out reason), reason);
        }

        /// <summary>
        /// Each action must be accepted; a refusal fails the test with the ledger's reason.
        /// </summary>
        void Act(string actions) { foreach (char a in actions) Assert.True(ledger.Act(a, out string reason), a + ": " + reason); }

        [Fact]
        public void ABustScoresNothingAndKeepsTheBustingCard()
        {
            Bargain(Seed("HHH", g => g.LastRoundBusted));
            Act("HHH");
            Draw21Session game = ledger.Game;
            Assert.True(game.LastRoundBusted);
            Assert.Equal(0, game.LastRoundScore);
            Assert.Equal(Draw21Phase.RoundResolved, game.Phase);
            // The busting card stays in the hand: three cards, over 21, scoring 0.
            Assert.Equal(3, game.Hand.Count);
            Assert.True(game.PointTotal > 21);
            Act("N");
            Assert.Equal(2, ledger.Game.Round);
            Assert.Empty(ledger.Game.Hand);
            Assert.False(ledger.Game.LastRoundBusted);
        }

        [Fact]
        public void ExactlyTwentyOneStandsAtOnceWithTenMore()
        {
            int seed = Seed("HHH", g => g.PointTotal == 21);
            Bargain(seed);
            Act("HHH");
            Assert.True(ledger.State.Receipt.Success);
            // Exactly 21 points stand at once and score 21 + 10 = 31.
            Assert.Equal(31, ledger.State.Receipt.Score);
            Assert.Equal(21, ledger.State.Receipt.PointTotal);
            Assert.Equal(3, ledger.State.Receipt.Cards.Length);
        }

        [Fact]
        public void StandsBankUntilTheTargetAndTheSuccessPriceIsPaid()
        {
            Bargain(Seed("HHSNHHS", g => g.Phase == Draw21Phase.Succeeded && g.Round == 2));
            int coins = ledger.Coins, success = ledger.State.Pending.Success, upkeep = ledger.State.Maintenance;
            Act("HHS");
            Assert.Equal(ledger.Game.PointTotal, ledger.Game.LastRoundScore);
            Assert.Equal(ledger.Game.LastRoundScore, ledger.Game.BankedScore);
            Assert.Equal(Draw21Phase.RoundResolved, ledger.Game.Phase);
            Act("NHHS");
            Assert.Null(ledger.Game);
            Assert.True(ledger.State.Receipt.Success);
            Assert.True(ledger.State.Receipt.Score >= 31);
            // Success pays Pending.Success and takes upkeep, and all five Cod leave the stock.
            Assert.Equal(coins + success - upkeep, ledger.Coins);
            Assert.Equal(0, ledger.FishCount("Cod"));
            Assert.True(ledger.State.Traded);
        }

        [Fact]
        public void ThreeShortRoundsFailAndPayTheFailurePrice()
        {
            int seed = Seed("HSNHSNHS", g => g.Phase == Draw21Phase.Failed);
            Bargain(seed);
            int coins = ledger.Coins, failure = ledger.State.Pending.Failure, upkeep = ledger.State.Maintenance;
            // The failure price is market value × 110% × 60%. A market value of 100 gives 100 ×
            // 110 × 60 / 10000 = 66 before RoundCoins.
            Assert.Equal(TradeDraft.RoundCoins(ledger.State.Pending.MarketValue * 110m * 60m / 10000m), failure);
            Act("HSNHSNHS");
            Assert.False(ledger.State.Receipt.Success);
            Assert.Equal(coins + failure - upkeep, ledger.Coins);
            // After a completed trade, a new BeginTrade is refused with this exact message.
            Assert.False(ledger.BeginTrade(new Dictionary<string, int> { { "Cod", 1 } }, 0, out string reason));
            Assert.Equal("今日已经完成正式售鱼，请开始下一试玩日", reason);
        }

        [Fact]
        public void AReopenedLedgerReplaysTheSavedBargain()
        {
            Bargain(Seed("HH", g => g.Phase == Draw21Phase.AwaitingAction));
            Act("HH");
            int[] hand = ledger.Game.Hand.Select(c => c.SpriteIndex).ToArray();
            ledger = new Scene4Ledger(catalog, config, path);
            // Comparing the hand by sprite index shows the reopened ledger replays the saved
            // actions.
            Assert.Equal(hand, ledger.Game.Hand.Select(c => c.SpriteIndex).ToArray());
            Assert.Equal("HH", ledger.State.Pending.Actions);
            Assert.Equal(ledger.Game.PointTotal, ledger.Game.StandScore);
        }

        [Fact]
        public void ActionsThatAreNotAllowedNowAreRefusedWithoutChange()
        {
            Bargain(Seed("HHH", g => g.Phase == Draw21Phase.AwaitingAction));
            // A stand before any hit, 'N' and an unknown letter are all refused. After three hits
            // a fourth is refused too, and no refusal is recorded in Actions.
            Assert.False(ledger.Act('S', out string reason));
            Assert.Equal("当前不能执行此操作", reason);
            Assert.False(ledger.Act('N', out _));
            Assert.False(ledger.Act('P', out _));
            Act("HHH");
            Assert.False(ledger.Act('H', out _));
            Assert.Equal("HHH", ledger.State.Pending.Actions);
        }

        [Fact]
        public void AnEquippedCardReachesTheBargain()
        {
            Assert.True(ledger.BuyMechanismCard("gloves", out string reason), reason);
            Assert.True(ledger.UseMechanismCard("gloves", out reason), reason);
            Bargain(Seed("H", g => g.PointTotal < 10));
            Act("H");
            // The gloves add 2 to the stand score.
            Assert.Equal(ledger.Game.PointTotal + 2, ledger.Game.StandScore);
        }

        [Fact]
        public void ModifiersScaleTheStandScore()
        {
            // Each modifier against the same kind of hand, played straight on the session.
            int Score(Draw21Modifiers m, string actions, Func<Draw21Session, bool> hand)
            {
                var g = new Draw21Session(200, Seed(actions, hand, m), m);
                foreach (char a in actions) if (a == 'H') g.Hit(); else if (a == 'S') g.Stand(); else g.NextRound();
                return g.StandScore;
            }
            // The test reads rank as SpriteIndex % 13 and suit as SpriteIndex / 13.
            Func<Draw21Session, bool> pair = g => g.Hand.Count == 2 && g.Hand[0].SpriteIndex % 13 == g.Hand[1].SpriteIndex % 13 && g.Hand[0].SpriteIndex % 13 < 9;
            Func<Draw21Session, bool> faces = g => g.Hand.Count == 2 && g.Hand.All(c => c.SpriteIndex % 13 >= 10);
            // SameRankBonus scales the pair's score by 3/2 in integer division, so 15 becomes 22.
            Assert.Equal(Score(new Draw21Modifiers(), "HH", pair) * 3 / 2, Score(new Draw21Modifiers { SameRankBonus = true }, "HH", pair));
            Assert.Equal(30, Score(new Draw21Modifiers { FaceBonus = true }, "HH", faces));
            Assert.Equal(40, Score(new Draw21Modifiers { FaceBonus = true, TigerBonus = true }, "HH", faces));
            Assert.Equal(Score(new Draw21Modifiers(), "HH", pair) * 2, Score(new Draw21Modifiers { PlannedRankBonus = true }, "HH", pair));
            Func<Draw21Session, bool> tens = g => g.Hand.Count == 2 && g.PointTotal == 20 && g.Hand[0].SpriteIndex % 13 != g.Hand[1].SpriteIndex % 13 && g.Hand[0].SpriteIndex / 13 != g.Hand[1].SpriteIndex / 13;
            Assert.Equal(40, Score(new Draw21Modifiers { SamePointDifferentSuitBonus = true }, "HH", tens));
            Func<Draw21Session, bool> triple = g => g.Hand.Count == 3 && g.Hand.All(c => c.SpriteIndex % 13 == g.Hand[0].SpriteIndex % 13) && g.PointTotal < 21;
            Assert.Equal(Score(new Draw21Modifiers(), "HHH", triple) * 2, Score(new Draw21Modifiers { PearlTreasureBonus = true }, "HHH", triple));
            Func<Draw21Session, bool> four = g => g.Hand.Count == 4 && g.PointTotal < 21;
            Assert.Equal(Score(new Draw21Modifiers { MaxHandCards = 4 }, "HHHH", four) + 5, Score(new Draw21Modifiers { MaxHandCards = 4, FourCardBonus = 5 }, "HHHH", four));
            Assert.Equal(TradeDraft.RoundCoins(20m * 1.15m), Score(new Draw21Modifiers { Multiplier = 1.15m }, "HH", faces));
            Func<Draw21Session, bool> nineteen = g => g.Hand.Count == 2 && g.PointTotal == 19;
            Assert.Equal(24, Score(new Draw21Modifiers { InnerCalmBonus = true }, "HH", nineteen));
            // LastStandBonus on a third-round 19 gives 19 × 1.5 = 28.5 before RoundCoins.
            Assert.Equal(TradeDraft.RoundCoins(19m * 1.5m), Score(new Draw21Modifiers { LastStandBonus = true }, "HSNHSNHH", g => g.Round == 3 && g.PointTotal == 19 && g.Hand.Count == 2));

            var reserve = new Draw21Modifiers { KeepInReserve = true };
            var kept = new Draw21Session(200, Seed("HHH", g => g.PointTotal > 21), reserve);
            // With KeepInReserve, a busting hit is not kept: the hand stays at two cards and
            // scores what it stood at before.
            kept.Hit(); kept.Hit(); int safe = kept.StandScore; kept.Hit();
            Assert.False(kept.LastRoundBusted);
            Assert.Equal(safe, kept.LastRoundScore);
            Assert.Equal(2, kept.Hand.Count);

            var firstBust = new Draw21Modifiers { FirstBustBonus = 4 };
            var busted = new Draw21Session(200, Seed("HHH", g => g.LastRoundBusted, firstBust), firstBust);
            busted.Hit(); busted.Hit(); busted.Hit();
            // FirstBustBonus turns a first bust's score of 0 into 4.
            Assert.Equal(4, busted.LastRoundScore);

            var prepared = new Draw21Session(200, 7, new Draw21Modifiers { ExtraHandSlot = true });
            Assert.True(prepared.PrepareExtraCardSlot());
            Assert.Equal(4, prepared.MaxHandCards);
            // The extra slot can be prepared only once; it lifts the hand limit to 4.
            Assert.False(prepared.PrepareExtraCardSlot());
        }
    }
}

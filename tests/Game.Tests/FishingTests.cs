/*
 * Plays the fishing scene through the Host and also checks pure rules. The scene tests cover
 * casting and sinking the hook, steering it, bites, reeling in during the QTE with simulated keys,
 * the catch list and recall summary, the pausing guide and backpack, and ending the trip. The pure
 * checks cover WaveSurfaceMath, FishingEquipment thresholds and ledger voyage imports.
 * StartFishing reaches the fishing grounds from the harbour so that state carried across scenes is
 * present. WaitUntil polls in 0.1 s steps and fails if its condition never becomes true.
 * CastAndWaitForBite and ReelIn build on it, with ReelIn holding W and tapping the arrow the
 * session shows.
 */
using System.Collections.Generic;
using System.Linq;
using Fishing.Shop;
using Play;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class FishingTests : GameRun
    {
        /// <summary>
        /// These are looked up on every access, so they always point to the instance in the current
        /// scene.
        /// </summary>
        FishingCastController Cast => Find<FishingCastController>();
        FishingQteTest Qte => Find<FishingQteTest>();

        /// <summary>Sails from the harbour, so the wallet and the loadout come along as in play.</summary>
        void StartFishing()
        {
            Start(Scenes.Harbour);
            // TryLoad hands back a reason when it refuses, and that reason becomes the assertion
            // message.
            Assert.True(GameSceneFlow.TryLoad(Scenes.Fishing, out string reason), reason);
            Game.Wait(0.5f);
            Assert.Equal(Scenes.Fishing, ActiveScene);
        }

        void WaitUntil(System.Func<bool> done, float seconds)
        {
            // Waits at most seconds * 10 steps of 0.1 s. For example, 60 s allows up to 600 waits,
            // and the condition is asserted once more at the end.
            for (int i = 0; i < seconds * 10 && !done(); i++) Game.Wait(0.1f);
            Assert.True(done());
        }

        void CastAndWaitForBite()
        {
            Game.Press(Key.Space);
            // A bite needs a still hook near a fish and can take a while, hence the 60 s limit.
            WaitUntil(() => Qte.IsActive, 60f);
        }

        void ReelIn()
        {
            // W stays held for the whole struggle. The arrows follow the Direction index order,
            // and during an input window the shown arrow is pressed on every sixth iteration;
            // otherwise a single frame is stepped. The loop is capped at 2400 iterations.
            Keyboard.current.SetKey(Key.W, true);
            Key[] arrows = { Key.RightArrow, Key.DownArrow, Key.LeftArrow, Key.UpArrow };
            for (int i = 0; i < 2400 && Qte.IsStruggling; i++)
            {
                if (Qte.IsInputWindow && i % 6 == 0) Game.Press(arrows[(int)Qte.Session.Direction]);
                else Game.Step(1);
            }
            // W is released and one more frame is stepped, so the key-up is processed before the
            // caller asserts.
            Keyboard.current.SetKey(Key.W, false);
            Game.Step(1);
        }

        [Fact]
        public void CastingDropsTheHookWhichSinksToTheLineLimitAndSteers()
        {
            Start(Scenes.Fishing);
            AudioSource castSound = Find<FishingCastAudio>().Source;
            Assert.False(castSound.isPlaying);
            Game.Press(Key.Space);
            WaitUntil(() => castSound.isPlaying, 2f);
            WaitUntil(() => Cast.State == FishingCastController.CastState.Underwater, 5f);
            Assert.True(Cast.Hook.position.y < 0f);
            WaitUntil(() => Cast.IsAtLineDepthLimit, 10f);
            Assert.Equal(Cast.MinimumHookY, Cast.Hook.position.y, 2);
            // The line-depth limit sits at y = -28, and the extra second below shows the hook
            // stays at that depth.
            Assert.Equal(-28f, Cast.MinimumHookY, 2);
            Game.Wait(1f);
            Assert.Equal(-28f, Cast.Hook.position.y, 2);
            float hookBottom = Cast.HookBody.GetComponent<Collider2D>().bounds.min.y;
            // Every active rock collider's top lies below the bottom of the hook's collider, so
            // the hook at its deepest never reaches the rocks.
            Assert.All(Object.FindObjectsByType<MapZone>().SelectMany(zone => zone.RockGroup.GetComponentsInChildren<Collider2D>(false)), rock => Assert.True(rock.bounds.max.y < hookBottom));
            Vector3 before = Cast.Hook.position;
            Game.Hold(Key.W, 1f);
            // One second of W lifts the hook by more than 3 units and half a second of A moves it
            // left by more than 1. Eight more seconds of W still leave it below y = 0, so steering
            // never pulls it out of the water.
            Assert.True(Cast.Hook.position.y > before.y + 3f);
            before = Cast.Hook.position;
            Game.Hold(Key.A, 0.5f);
            Assert.True(Cast.Hook.position.x < before.x - 1f);
            Game.Hold(Key.W, 8f);
            Assert.True(Cast.Hook.position.y < 0f);
        }

        [Fact]
        public void AStillHookNearAFishIsBittenAndTheQteBegins()
        {
            Start(Scenes.Fishing);
            CastAndWaitForBite();
            // PendingFish is the fish that has bitten.
            Fish fish = Find<FishZoneSpawner>().PendingFish;
            Assert.Equal(Fish.FishState.Hooked, fish.State);
            Assert.Equal(FishingEquipment.EncounterMode.Qte, Qte.LastEncounter);
            // While the QTE runs, cast input is locked and the W prompt is on screen.
            Assert.True(Cast.QteInputLocked);
            Assert.Contains("W", Screen);
        }

        [Fact]
        public void ReelingInCatchesTheFishAndSpendsOneBait()
        {
            StartFishing();
            // The bait count is read before the catch, to show that exactly one bait is spent.
            int bait = Ledger().State.EquippedBaitCount;
            CastAndWaitForBite();
            string species = Find<FishZoneSpawner>().PendingFish.Definition.DisplayName;
            ReelIn();
            Assert.True(Qte.LastSucceeded);
            Assert.Equal(1, Find<CaughtFishList>().TotalCaught);
            Assert.Contains(species, Screen);
            Assert.Contains("× 1", Screen);
            Assert.Contains("[钓到了]", Screen);
            Assert.Equal(bait - 1, Ledger().State.EquippedBaitCount);
        }

        [Fact]
        public void LettingGoOfWLetsTheFishEscape()
        {
            Start(Scenes.Fishing);
            CastAndWaitForBite();
            Fish fish = Find<FishZoneSpawner>().PendingFish;
            // With no keys pressed, the fish gets away within 30 s; the lock is then released and
            // the fish is no longer hooked.
            WaitUntil(() => !Qte.IsStruggling, 30f);
            Assert.False(Qte.LastSucceeded);
            Assert.Contains("[鱼跑了]", Screen);
            Assert.NotEqual(Fish.FishState.Hooked, fish.State);
            Assert.Equal(0, Find<CaughtFishList>().TotalCaught);
            Assert.False(Cast.QteInputLocked);
        }

        /// <summary>
        /// GetWorldCorners puts the bottom-left corner at index 0 and the top-right at index 2, so
        /// checking those two corners tests containment, with the edges counting as inside.
        /// </summary>
        static bool Inside(RectTransform inner, RectTransform outer)
        {
            Vector3[] a = new Vector3[4], b = new Vector3[4];
            inner.GetWorldCorners(a);
            outer.GetWorldCorners(b);
            return a[0].x >= b[0].x && a[0].y >= b[0].y && a[2].x <= b[2].x && a[2].y <= b[2].y;
        }

        /// <summary>How many catch cards stand at a height of their own.</summary>
        static int Rows(RectTransform content) => content.GetComponentsInChildren<FishCard>(false).Select(card => Mathf.Round(card.transform.position.y)).Distinct().Count();

        [Fact]
        public void RecallingShowsTheCatchSummaryAndCastingResumes()
        {
            Start(Scenes.Fishing);
            CastAndWaitForBite();
            FishSpeciesDefinition first = Find<FishZoneSpawner>().PendingFish.Definition;
            ReelIn();
            var list = Find<CaughtFishList>();
            // A fish of a different species is recorded directly, so the list has two cards.
            // Rounding their y positions yields two distinct values, meaning they sit on separate
            // rows.
            list.RecordCatch(Object.FindObjectsByType<Fish>().First(fish => fish.Definition != first));
            Assert.Equal(2, Rows(list.Content));
            Game.Click("RecallButton");
            WaitUntil(() => Find<CatchSummaryUI>().IsVisible, 10f);
            Assert.Equal(FishingCastController.CastState.Ready, Cast.State);
            // Recalling returns the cast to Ready and shows a summary of two species and two fish.
            // Space is ignored while the summary is open.
            Assert.Contains("2种 · 2条", Screen);
            Assert.Equal(2, Rows(Find<CatchSummaryUI>().Content));
            Game.Press(Key.Space);
            Assert.Equal(FishingCastController.CastState.Ready, Cast.State);
            // Escape closes the summary without opening the menu. After a short wait, Space casts
            // again.
            Game.Press(Key.Escape);
            Assert.False(Find<CatchSummaryUI>().IsVisible);
            Assert.False(GameFrontEnd.IsMenuOpen);
            Game.Wait(0.2f);
            Game.Press(Key.Space);
            Assert.NotEqual(FishingCastController.CastState.Ready, Cast.State);
        }

        [Fact]
        public void TheFishGuideAndBackpackPauseFishingAndEquipAtOnce()
        {
            // Five fragrant baits are bought in the ledger before sailing, so the backpack holds
            // them.
            Assert.True(Ledger().Buy("fragrant_bait", 5, out string reason), reason);
            StartFishing();
            Game.Press(Key.Space);
            WaitUntil(() => Cast.State == FishingCastController.CastState.Underwater, 5f);
            Game.Click("FishGuideButton");
            Assert.True(Cast.IsFishGuideOpen);
            // Opening the guide sets the time scale to 0, and the hook does not move during a
            // one-second wait.
            Assert.Equal(0f, Time.timeScale);
            Vector3 hook = Cast.Hook.position;
            Game.Wait(1f);
            Assert.Equal(hook, Cast.Hook.position);
            var body = (RectTransform)Game.Find("Species11").transform.parent;
            // All twelve species entries, Species0 to Species11, must lie within the parent of
            // Species11.
            Assert.All(Enumerable.Range(0, 12), i => Assert.True(Inside((RectTransform)Game.Find("Species" + i).transform, body)));
            Game.Click("Species0");
            Assert.Contains("栖息水层：浅水层", Screen);
            Game.Press(Key.Escape);
            Assert.False(Cast.IsFishGuideOpen);
            Assert.Equal(1f, Time.timeScale);

            Game.Click("BackpackButton");
            Assert.Equal(0f, Time.timeScale);
            Game.Click("SellMode");
            // Dragging the bait onto the loadout panel equips it immediately, raising the equipped
            // bait level to 3.
            Game.Drag("Item_fragrant_bait", "LoadoutPanel");
            Assert.Equal(3f, Find<FishingEquipment>().Bait.Level);
            Game.Press(Key.Escape);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(Find<Scene2BackpackInteraction>().IsOpen);
        }

        [Fact]
        public void EndingTheTripSavesTheCatchOnceAndSailsHome()
        {
            Start(Scenes.Fishing);
            CastAndWaitForBite();
            // Definition.name is the key the ledger counts by, unlike the DisplayName used
            // elsewhere.
            string id = Find<FishZoneSpawner>().PendingFish.Definition.name;
            ReelIn();
            Game.Click("RecallButton");
            WaitUntil(() => Find<CatchSummaryUI>().IsVisible, 10f);
            Game.Press(Key.Escape);
            Game.Click("EndButton");
            WaitUntil(() => ActiveScene == Scenes.Arrival, 20f);
            // The catch is counted once in the ledger and the voyage is recorded as imported.
            Assert.Equal(1, Ledger().FishCount(id));
            Assert.False(string.IsNullOrEmpty(Ledger().State.LastImportedVoyage));
        }

        [Fact]
        public void TheWaveSurfaceCarriesGaussianCrestsThatMoveWithTime()
        {
            // With spacing 48, the crest peaks at 10 at t = 0, moves to 13 at t = 1 at speed 3,
            // repeats at 58, and almost vanishes halfway between crests at 34.
            var crest = new WaveSurfaceParameters { GaussianAmplitude = 1f, GaussianSpacing = 48f, GaussianWidth = 4f, GaussianSpeed = 3f, GaussianOffset = 10f };
            Assert.Equal(1f, WaveSurfaceMath.Displacement(10f, 0f, crest), 4);
            Assert.Equal(1f, WaveSurfaceMath.Displacement(13f, 1f, crest), 4);
            Assert.Equal(1f, WaveSurfaceMath.Displacement(58f, 0f, crest), 4);
            Assert.True(WaveSurfaceMath.Displacement(34f, 0f, crest) < 0.001f);
            crest.GaussianWidth = 20f;
            // With width 20, the point 9.6 units from the crest (0.2 × 48) gives e^-0.5, so that
            // distance acts as one standard deviation.
            Assert.Equal(Mathf.Exp(-0.5f), WaveSurfaceMath.Displacement(10f + 48f * 0.2f, 0f, crest), 4);
            crest.GaussianAmplitude = 0f;
            Assert.Equal(0f, WaveSurfaceMath.Displacement(10f, 0f, crest));
            var waves = new WaveSurfaceParameters { WaveAmplitude = 0.2f, WaveFrequency = 0.06f, WaveSpeed = 0.8f, NoiseAmplitude = 0.1f, NoiseScale = 0.2f, NoiseSpeed = 0.3f };
            // The plain wave alone equals 0.2 × sin(x × 0.06 + t × 0.8). Adding noise with
            // amplitude 0.1 keeps the sum within ±0.3, the total of both amplitudes.
            Assert.Equal(0.2f * Mathf.Sin(3.3f * 0.06f + 7f * 0.8f), WaveSurfaceMath.Displacement(3.3f, 7f, new WaveSurfaceParameters { WaveAmplitude = 0.2f, WaveFrequency = 0.06f, WaveSpeed = 0.8f }), 4);
            Assert.InRange(WaveSurfaceMath.Displacement(3.3f, 7f, waves), -0.3f, 0.3f);
        }

        [Fact]
        public void FishingRulesEncounterDepthAndOneImportPerVoyage()
        {
            // Classify returns automatic catch for (5, 2), a QTE for (0.8, 2) and a guaranteed
            // escape for (0.8, 3). MaximumDepthForLine gives 28 for 40 and 0 for 10.
            Assert.Equal(FishingEquipment.EncounterMode.AutomaticCatch, FishingEquipment.Classify(5f, 2));
            Assert.Equal(FishingEquipment.EncounterMode.Qte, FishingEquipment.Classify(0.8f, 2));
            Assert.Equal(FishingEquipment.EncounterMode.GuaranteedEscape, FishingEquipment.Classify(0.8f, 3));
            Assert.Equal(28f, FishingEquipment.MaximumDepthForLine(40f));
            Assert.Equal(0f, FishingEquipment.MaximumDepthForLine(10f));

            Start(Scenes.Harbour);
            Scene4Ledger ledger = Ledger();
            var catch1 = new Dictionary<string, int> { { "Cod", 2 } };
            Assert.True(ledger.ImportVoyageCatch("voyage", catch1, out _));
            // Importing the same voyage id a second time still returns true but adds nothing, so
            // Cod stays at 2.
            Assert.True(ledger.ImportVoyageCatch("voyage", catch1, out _));
            Assert.Equal(2, Ledger().FishCount("Cod"));
            // A catch the ledger does not accept is rejected and the reason is returned.
            Assert.False(ledger.ImportVoyageCatch("other", new Dictionary<string, int> { { "Marlin", 1 } }, out string reason));
            Assert.Equal("鱼获数量或鱼种无效", reason);
        }
    }
}

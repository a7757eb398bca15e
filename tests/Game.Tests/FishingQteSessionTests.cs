/*
 * Tests FishingQteSession directly, without a scene. Each step passes a time step, whether W is
 * held, a bitmask of arrow keys pressed, and a final flag. The assembly-level attribute turns off
 * xUnit parallelism for every test in this assembly, which the GameRun tests rely on because they
 * share static engine state such as Time.timeScale.
 */
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    public class FishingQteSessionTests
    {
        /// <summary>
        /// Bit flags in the order 1 &lt;&lt; Direction, so direction 0 is right through direction 3
        /// is up. This matches the arrows array in FishingTests.ReelIn.
        /// </summary>
        const int Right = 1, Down = 2, Left = 4, Up = 8;

        /// <summary>
        /// Starts a session with default settings and returns the bitmask of the arrow it currently
        /// shows; for example, Direction 2 gives required = 4, which is Left.
        /// </summary>
        static FishingQteSession Begin(out int required)
        {
            var session = new FishingQteSession(new FishingQteSession.Settings());
            Assert.True(session.Begin(Vector2.up, 1));
            required = 1 << (int)session.Direction;
            return session;
        }

        [Fact]
        public void HoldingWAndTappingTheShownArrowFillsProgressToSuccess()
        {
            var session = Begin(out int required);
            // At 1/60 s per step, tapping on every sixth frame gives ten taps a second with W
            // held. The loop stops once the session ends, and is capped at 200 frames.
            for (int frame = 0; frame < 200 && session.IsActive; frame++)
                session.Step(1f / 60f, true, frame % 6 == 0 ? required : 0, false);
            Assert.Equal(FishingQteSession.QteState.Success, session.State);
            Assert.Equal(1f, session.Progress);
            // A finished session refuses to Begin again.
            Assert.False(session.Begin(Vector2.up, 1));
        }

        [Fact]
        public void DrainWrongKeysAndMissedTapsLetTheFishEscape()
        {
            var released = Begin(out _);
            float start = released.Progress;
            released.Step(0.5f, false, 0, false);
            Assert.Equal(start, released.Progress); // no drain inside the grace time
            // Once the grace time is over, up to 60 steps of 0.1 s with nothing held drain the
            // progress until the session fails.
            for (int i = 0; i < 60 && released.IsActive; i++) released.Step(0.1f, false, 0, false);
            Assert.Equal(FishingQteSession.QteState.Fail, released.State);

            var wrong = Begin(out int required);
            // Every arrow except the required one. A single 0.01 s step with these keys must cost
            // more than 0.04 progress, far more than the time drain alone would take.
            int other = (Right | Down | Left | Up) & ~required;
            start = wrong.Progress;
            wrong.Step(0.01f, true, other, false);
            Assert.True(wrong.Progress < start - 0.04f);

            // Holding W without tapping drains at the missed-tap rate, faster than a steady hold.
            var idle = Begin(out required);
            var tapping = Begin(out int tapKey);
            // Both sessions first run 0.7 s with W held, which is longer than the 0.5 s in which
            // the earlier case saw no drain.
            idle.Step(0.7f, true, 0, false);
            tapping.Step(0.7f, true, 0, false);
            float idleBefore = idle.Progress, tappingBefore = tapping.Progress;
            idle.Step(0.1f, true, 0, false);
            tapping.Step(0.1f, true, tapKey, false);
            // Over 0.1 s the idle session loses between 0.041 and 0.043, which is about 0.42 per
            // second.
            Assert.InRange(idleBefore - idle.Progress, 0.041f, 0.043f);
            Assert.True(tapping.Progress > tappingBefore);
        }

        [Fact]
        public void RagePhaseDrainsByHoldAndFailsBelowTheEscapeThreshold()
        {
            var session = Begin(out _);
            float start = session.Progress;
            // A 1 s step with the hold flag set takes exactly 0.05 off the progress. The following
            // 1 s step without the hold ends the session in Fail.
            session.StepRage(1f, true, 0.05f, 0.5f);
            Assert.Equal(start - 0.05f, session.Progress, 4);
            session.StepRage(1f, false, 0.05f, 0.5f);
            Assert.Equal(FishingQteSession.QteState.Fail, session.State);
        }
    }
}

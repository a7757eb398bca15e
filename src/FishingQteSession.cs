/*
 * Runs a fishing quick-time event as a frame-driven state machine: Begin moves an Idle or
 * WaitingBite session into QTEActive, then the caller feeds input each frame through Step, or
 * through StepRage for drain only. Correct input raises Progress while timers drain it; reaching 1
 * finishes a round and, until RequiredRounds is met, picks a new escape direction, while dropping
 * below EscapeThreshold ends in Fail. ChooseDirection shares lineDirection, the timers and
 * Progress with Step, and raises DirectionChanged with each new escape vector.
 */
using System;
using UnityEngine;

public sealed class FishingQteSession
{
    public enum InputMode { HoldWAndMashArrows, SpaceTiming }
    public enum QteState { Idle, WaitingBite, QTEActive, Success, Fail }
    /// <summary>
    /// Step reads this order as bit positions in pressedArrows: Right is 1, Down 2, Left 4, Up 8.
    /// </summary>
    public enum EscapeDirection { Right, Down, Left, Up }

    [Serializable]
    public sealed class Settings
    {
        public InputMode Mode;
        public bool ChangeDirectionDuringRound;
        [HideInInspector]
        public bool GuaranteedFailure;
        [HideInInspector]
        public bool GuaranteedSuccess;

        /// <summary>
        /// Every field is a value type, so the clone shares nothing with the source.
        /// </summary>
        public Settings Copy()
        {
            return (Settings)MemberwiseClone();
        }
        /// <summary>
        /// At round start this is clamped to sit just above the clamped threshold and at most 0.99;
        /// with a threshold of 0.30 the usable range is 0.31 to 0.99.
        /// </summary>
        [Range(0.11f, 0.9f)] public float InitialProgress = 0.65f;
        [Range(0f, 0.9f)] public float EscapeThreshold = 0.30f;
        [Min(0.01f)] public float ProgressPerTap = 0.12f;
        [Min(0f)] public float SteadyDrain = 0.025f;
        [Min(0f)] public float MissedTapDrain = 0.42f;
        [Min(0f)] public float ReleasedWDrain = 0.65f;
        [Min(0f)] public float WrongKeyPenalty = 0.045f;
        [Min(0.05f)] public float MaximumTapInterval = 0.40f;
        [Min(0.02f)] public float MinimumTapInterval = 0.065f;
        [Min(0f)] public float RoundGraceSeconds = 0.6f;
        /// <summary>
        /// Begin clamps the minimum to 1–4 and the maximum to minimum–4.
        /// </summary>
        [Range(1, 4)] public int MinimumRounds = 1, MaximumRounds = 1;
        public Vector2 DirectionChangeSeconds = new Vector2(4f, 7f);
        [Min(0.01f)] public float SliderSpeed = 0.8f;
        public Vector2 GreenRange = new Vector2(0.35f, 0.65f);
    }

    /// <summary>
    /// Normalized direction toward the line, or up when too short to normalize; escape candidates
    /// within about 45° of it are rejected.
    /// </summary>
    private Vector2 lineDirection;
    /// <summary>
    /// ChooseDirection zeroes roundTime and sinceTap; directionRemaining counts down to a mid-round
    /// direction change.
    /// </summary>
    private float roundTime, sinceTap, directionRemaining, sliderTime;
    private bool hasTapped;

    public Settings Rules { get; }
    public QteState State { get; private set; } = QteState.Idle;
    public EscapeDirection Direction { get; private set; }
    public Vector2 EscapeVector { get; private set; }
    public float Progress { get; private set; }
    public float SliderPosition { get; private set; }
    public bool HoldingW { get; private set; }
    public int CompletedRounds { get; private set; }
    public int RequiredRounds { get; private set; }
    public int DirectionVersion { get; private set; }
    /// <summary>
    /// The first ChooseDirection call from Begin sets the version to 1, so it is not counted as a
    /// change.
    /// </summary>
    public int DirectionChanges => Mathf.Max(0, DirectionVersion - 1);
    public int RequiredDirectionChanges => Mathf.Max(0, RequiredRounds - 1);
    public bool IsActive => State == QteState.QTEActive;
    public event Action<Vector2> DirectionChanged;

    public FishingQteSession(Settings settings)
    {
        Rules = settings ?? new Settings();
    }

    public void WaitForBite()
    {
        if (State == QteState.Idle) State = QteState.WaitingBite;
    }

    public bool Begin(Vector2 directionToLine, int requiredRounds = 0)
    {
        // Starts only from Idle or WaitingBite; a finished session needs Reset before it can begin
        // again.
        if (IsActive || State is QteState.Success or QteState.Fail) return false;
        lineDirection = directionToLine.sqrMagnitude > .0001f ? directionToLine.normalized : Vector2.up;
        int lowerRounds = Mathf.Clamp(Rules.MinimumRounds, 1, 4);
        int upperRounds = Mathf.Clamp(Rules.MaximumRounds, lowerRounds, 4);
        // A positive argument overrides the settings; the int Random.Range excludes its upper
        // bound, hence the +1, so a 1–3 setting yields 1, 2 or 3.
        RequiredRounds = requiredRounds > 0
            ? Mathf.Clamp(requiredRounds, 1, 4)
            : UnityEngine.Random.Range(lowerRounds, upperRounds + 1);
        CompletedRounds = 0;
        DirectionVersion = 0;
        EscapeVector = Vector2.zero;
        sliderTime = 0f; SliderPosition = 0f; HoldingW = false;
        State = QteState.QTEActive;
        ChooseDirection(false);
        return true;
    }

    public void Step(float deltaTime, bool holdingW, int pressedArrows, bool spacePressed)
    {
        // A zero or negative delta leaves every timer and value untouched.
        if (!IsActive || deltaTime <= 0f) return;
        float dt = deltaTime;
        roundTime += dt; sinceTap += dt;
        sliderTime += dt * Mathf.Max(.01f, Rules.SliderSpeed);
        SliderPosition = Mathf.PingPong(sliderTime, 1f);
        HoldingW = holdingW;
        // Checked before input so a value already under the threshold ends the session at once;
        // GuaranteedSuccess turns that loss into a full success.
        if (Progress < Mathf.Clamp(Rules.EscapeThreshold, 0f, .9f))
        {
            if (Rules.GuaranteedSuccess) { Progress = 1f; State = QteState.Success; return; }
            Progress = Mathf.Max(0f, Progress);
            State = QteState.Fail;
            return;
        }

        if (Rules.Mode == InputMode.HoldWAndMashArrows)
        {
            // A tap scores only with W held, only the required bit set, and after the first tap at
            // least MinimumTapInterval since the last; for Left (4), a value of 5 instead counts
            // as a wrong key.
            int required = 1 << (int)Direction;
            if (holdingW && (pressedArrows & required) != 0 && (pressedArrows & ~required) == 0 &&
                (!hasTapped || sinceTap >= Rules.MinimumTapInterval))
            {
                Progress += Mathf.Max(.01f, Rules.ProgressPerTap);
                sinceTap = 0f;
                hasTapped = true;
            }
            else if (pressedArrows != 0 && (pressedArrows & ~required) != 0)
                Progress -= Mathf.Max(0f, Rules.WrongKeyPenalty);

            // Drains are per-second rates after the grace period, chosen in priority order
            // released W, overdue tap, steady; releasing W for 0.5 s at 0.65 costs 0.325.
            if (roundTime > Mathf.Max(0f, Rules.RoundGraceSeconds))
            {
                float penalty = !holdingW ? Rules.ReleasedWDrain :
                    sinceTap > Rules.MaximumTapInterval ? Rules.MissedTapDrain : Rules.SteadyDrain;
                Progress -= Mathf.Max(0f, penalty) * dt;
            }
        }
        else
        {
            if (spacePressed)
            {
                // Sorting the bounds lets a swapped GreenRange still work; the slider ping-pongs
                // between 0 and 1.
                float low = Mathf.Clamp01(Mathf.Min(Rules.GreenRange.x, Rules.GreenRange.y));
                float high = Mathf.Clamp01(Mathf.Max(Rules.GreenRange.x, Rules.GreenRange.y));
                Progress += SliderPosition >= low && SliderPosition <= high
                    ? Mathf.Max(.01f, Rules.ProgressPerTap)
                    : -Mathf.Max(0f, Rules.WrongKeyPenalty);
            }
            if (roundTime > Rules.RoundGraceSeconds) Progress -= Rules.SteadyDrain * dt;
        }

        if (Progress < Mathf.Clamp(Rules.EscapeThreshold, 0f, .9f))
        {
            if (Rules.GuaranteedSuccess) { Progress = 1f; State = QteState.Success; return; }
            Progress = Mathf.Max(0f, Progress);
            State = QteState.Fail;
            return;
        }
        // A finished round caps Progress at 1; GuaranteedFailure turns the last round into Fail,
        // otherwise a different direction is chosen and Progress resets.
        if (Progress >= 1f)
        {
            Progress = 1f; CompletedRounds++;
            if (CompletedRounds >= RequiredRounds)
                State = Rules.GuaranteedFailure ? QteState.Fail : QteState.Success;
            else ChooseDirection(true);
            return;
        }
        // A mid-round change must differ from the current direction but keeps Progress.
        directionRemaining -= dt;
        if (Rules.ChangeDirectionDuringRound && directionRemaining <= 0f) ChooseDirection(true, false);
    }

    /// <summary>
    /// Only drains, floored at 0; it never raises Progress or completes rounds.
    /// </summary>
    public void StepRage(float deltaTime, bool holdingW, float heldDrain, float releasedDrain)
    {
        if (!IsActive || deltaTime <= 0f) return;
        HoldingW = holdingW;
        Progress = Mathf.Max(0f,
            Progress - Mathf.Max(0f, holdingW ? heldDrain : releasedDrain) * deltaTime);
        if (Progress < Mathf.Clamp(Rules.EscapeThreshold, 0f, .9f))
        {
            if (Rules.GuaranteedSuccess)
            {
                Progress = 1f;
                State = QteState.Success;
            }
            else State = QteState.Fail;
        }
    }

    /// <summary>
    /// Re-aims relative to a new line direction without resetting Progress, demanding a different
    /// direction only once one has been chosen.
    /// </summary>
    public void BeginInputWindow(Vector2 directionToLine)
    {
        if (!IsActive) return;
        lineDirection = directionToLine.sqrMagnitude > .0001f
            ? directionToLine.normalized : Vector2.up;
        ChooseDirection(DirectionVersion > 0, false);
    }

    public static EscapeDirection ClassifyDirection(Vector2 vector)
    {
        if (vector.sqrMagnitude < .000001f) return EscapeDirection.Right;
        // Negating the angle measures clockwise in y-up space, so (0,-1) gives 90° and Down; the
        // small epsilon puts exact boundaries such as 45° in the earlier sector.
        float angle = Mathf.Repeat(-Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg, 360f);
        if (angle <= 45.0001f || angle > 315.0001f) return EscapeDirection.Right;
        if (angle <= 135.0001f) return EscapeDirection.Down;
        if (angle <= 225.0001f) return EscapeDirection.Left;
        return EscapeDirection.Up;
    }

    private void ChooseDirection(bool different, bool resetProgress = true)
    {
        // Rejection sampling with at most 128 tries.
        for (int i = 0; i < 128; i++)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector2 candidate = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            EscapeDirection candidateClass = ClassifyDirection(candidate);
            if (Vector2.Dot(candidate, lineDirection) >= .7071f) continue; // excludes the 90° forbidden zone
            if (different && candidateClass == Direction) continue;
            Direction = candidateClass; EscapeVector = candidate; break;
        }
        // Begin zeroes EscapeVector, so this fallback to the direction opposite the line fires
        // only when that first search accepts nothing; later failed searches keep the previous
        // vector.
        if (EscapeVector == Vector2.zero)
        {
            EscapeVector = -lineDirection;
            Direction = ClassifyDirection(EscapeVector);
        }
        if (resetProgress)
        {
            Progress = Mathf.Clamp(Rules.InitialProgress,
                Mathf.Clamp(Rules.EscapeThreshold, 0f, .9f) + .01f, .99f);
        }
        roundTime = sinceTap = 0f; hasTapped = false;
        // The change interval is at least 0.5 s and its upper bound never below the lower; (4, 7)
        // gives a uniform 4–7 s.
        float minChange = Mathf.Max(.5f, Rules.DirectionChangeSeconds.x);
        directionRemaining = UnityEngine.Random.Range(minChange, Mathf.Max(minChange, Rules.DirectionChangeSeconds.y));
        DirectionVersion++;
        DirectionChanged?.Invoke(EscapeVector);
    }

    /// <summary>
    /// Returns to Idle so Begin can run again; Direction and round counts stay until then.
    /// </summary>
    public void Reset() { State = QteState.Idle; HoldingW = false; Progress = SliderPosition = 0f; }
    /// <summary>
    /// Forces an outcome from any state, filling Progress only on success.
    /// </summary>
    public void Resolve(bool success)
    {
        State = success ? QteState.Success : QteState.Fail;
        if (success) Progress = 1f;
    }
}

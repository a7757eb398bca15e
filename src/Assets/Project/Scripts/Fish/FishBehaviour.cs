/*
 * Per-fish decision layer advanced by Step: each call decays alarm, recovers bite interest and
 * hunger, and mirrors Fish's non-idle states. When idle, Step either continues an approach and
 * investigation of the bait or patrols toward a school target and considers starting a new
 * approach. An investigation is a reservation held on the hook's FishHookSensor, and each exit
 * path (rejection, hook change, disable, escape, encounter end, reset) releases it. A bite is a
 * single probability roll from FishingEquipment.EvaluateBite after a random investigation time.
 * Movement results are exposed through HasMovementTarget, MovementTarget and MovementSpeed for
 * another component to act on.
 */
using UnityEngine;

/// <summary>
/// Optional higher-level fish intent. It chooses patrol or perception/inspection
/// interactions and delegates movement, hooking and capture to Fish.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Fish))]
public sealed class FishBehaviour : MonoBehaviour
{
    public enum BehaviourState { Patrol, Approach, Investigate, Cooldown, Fleeing, Hooked, Caught }
    public bool UseBiteAI = true;
    [Range(0f, 1f)] public float Hunger = 0.7f;
    /// <summary>
    /// Multiplies IndividualAppetite in the bite evaluation. Failed encounters cut it, and Step
    /// moves it back toward 1 at BiteInterestRecoveryPerSecond.
    /// </summary>
    public float BiteInterest { get; private set; } = 1f;
    [Header("Failed encounter bite interest")]
    [Range(0.05f, 1f)] public float FailedBiteInterestMultiplier = 0.35f;
    [Min(0f)] public float FailedCatchCooldown = 6f;
    [Min(0f)] public float BiteInterestRecoveryPerSecond = 0.025f;
    [Range(0f, 1f)] public float Alarm;
    [HideInInspector] public bool AvoidObstacles;
    [HideInInspector] public LayerMask ObstacleLayers;
    [HideInInspector] public float ObstacleProbeRadius = 0.2f;
    /// <summary>
    /// Caps the width of the boundary band in SteerForMovement.
    /// </summary>
    [HideInInspector] public float ObstacleLookAhead = 1.25f;

    private Fish fish;
    private FishHookSensor sensor;
    private FishingEquipment equipment;
    private Collider2D baitCollider;
    /// <summary>
    /// cooldown blocks new approaches while above 0; the two elapsed timers restart each time an
    /// approach begins.
    /// </summary>
    private float cooldown, investigationElapsed, investigationDuration, approachElapsed;
    private Vector2 home;
    /// <summary>
    /// Holds the bait present when the approach began; if the equipment's bait changes, the
    /// approach is rejected.
    /// </summary>
    private FishingBaitDefinition attemptedBait;
    public BehaviourState State { get; private set; }
    public int InvestigationCount { get; private set; }
    public int BiteRollCount { get; private set; }
    public FishingEquipment.BiteFactors LastBiteFactors { get; private set; }
    public string LastDecision { get; private set; } = "Patrol";
    /// <summary>
    /// Set only for the duration of the TryHook call in Step, including when that call throws.
    /// </summary>
    public bool BiteAuthorized { get; private set; }
    public bool HasMovementTarget { get; private set; }
    public Vector2 MovementTarget { get; private set; }
    public float MovementSpeed { get; private set; }
    public float IndividualAppetite { get; private set; } = 1f;
    public bool IsInvestigating => State == BehaviourState.Approach || State == BehaviourState.Investigate;
    public Fish Actor => fish;
    public Vector2 HomePosition => home;
    public int SchoolGroupId { get; private set; }
    public Rect HabitatBounds { get; private set; }
    public float TravelLaneY { get; private set; }

    public bool Active => isActiveAndEnabled && UseBiteAI && fish != null && fish.Definition != null;

    private void Awake() => fish = GetComponent<Fish>();
    /// <summary>
    /// Releasing on disable keeps a disabled fish from holding the sensor's investigation slot.
    /// </summary>
    private void OnDisable() => ReleaseInvestigation();

    public void ResetForSpawn()
    {
        if (fish == null) fish = GetComponent<Fish>();
        ReleaseInvestigation();
        BiteAuthorized = HasMovementTarget = false;
        State = BehaviourState.Patrol;
        // Hunger and appetite are rerolled on each spawn so fish in the same pool bite at
        // different rates.
        Hunger = Random.Range(0.55f, 0.95f);
        IndividualAppetite = Random.Range(0.85f, 1.15f);
        BiteInterest = 1f;
        Alarm = 0f;
        cooldown = investigationElapsed = approachElapsed = 0f;
        InvestigationCount = BiteRollCount = 0;
        attemptedBait = null;
        LastBiteFactors = default;
        home = fish != null ? fish.PatrolPosition : Vector2.zero;
        HabitatBounds = fish != null ? fish.PatrolBounds : default;
        TravelLaneY = home.y;
        SchoolGroupId = 0;
        LastDecision = "New lease";
    }

    public void AssignSchool(int groupId, Vector2 center, Rect habitatBounds)
    {
        SchoolGroupId = groupId;
        // The spawner registration comes first; home becomes the school center, while the travel
        // lane keeps the fish's own patrol height.
        if (fish != null && fish.OwnerSpawner != null)
            fish.OwnerSpawner.RegisterSchool(fish, groupId);
        HabitatBounds = habitatBounds;
        home = center;
        TravelLaneY = fish.PatrolPosition.y;
    }

    public void ResetForPool()
    {
        ReleaseInvestigation();
        BiteAuthorized = HasMovementTarget = false;
        State = BehaviourState.Patrol;
        Alarm = cooldown = investigationElapsed = approachElapsed = 0f;
        BiteInterest = 1f;
        attemptedBait = null;
    }

    /// <summary>Reacts only to local surface disturbance; it never searches the spawner.</summary>
    public void ReceiveAlarm(float amount, Vector2 source, bool flee)
    {
        // Negative amounts are ignored and the total is capped at 1.
        Alarm = Mathf.Clamp01(Alarm + Mathf.Max(0f, amount));
        LastDecision = "Nearby disturbance";
        // Only an active, spawned, idle fish flees, heading directly away from the disturbance
        // source.
        if (flee && Active && fish.IsSpawned && fish.State == Fish.FishState.Idle)
        {
            ReleaseInvestigation();
            fish.StartFlee((Vector2)fish.transform.position - source, false);
        }
    }

    public void NotifyEscape()
    {
        ReleaseInvestigation();
        State = BehaviourState.Fleeing;
        // Escape leaves alarm at least 0.75 and uses a fixed 6-second cooldown, separate from
        // FailedCatchCooldown.
        Alarm = Mathf.Max(Alarm, 0.75f);
        cooldown = 6f;
        HasMovementTarget = false;
        LastDecision = "Escaped: cautious";
    }

    /// <summary>Finalises an encounter that failed before Fish entered capture.</summary>
    public void NotifyEncounterEnded(bool failed)
    {
        ReleaseInvestigation();
        BiteAuthorized = HasMovementTarget = false;
        attemptedBait = null;
        investigationElapsed = approachElapsed = 0f;
        if (failed)
        {
            // Repeated failures multiply the effect, and the clamp keeps interest between 0.05 and
            // 1.
            BiteInterest = Mathf.Clamp(BiteInterest * FailedBiteInterestMultiplier, 0.05f, 1f);
            cooldown = Mathf.Max(cooldown, FailedCatchCooldown);
            LastDecision = "Resumed swimming: reduced bite interest";
        }
        else
        {
            LastDecision = "Hook cancelled: resumed swimming";
        }
        // A cancelled hook keeps any cooldown still running, so the fish can land in Cooldown
        // instead of Patrol.
        State = cooldown > 0f ? BehaviourState.Cooldown : BehaviourState.Patrol;
    }

    /// <summary>Compatibility: no local clipping or SetPosition is performed.</summary>
    public Vector2 SteerAroundObstacles(Vector2 desired) => desired;
    public Vector2 ClipMovement(Vector2 displacement) => displacement;

    public Vector2 SteerForMovement(Vector2 desired)
    {
        if (HabitatBounds.width > 0f && HabitatBounds.height > 0f)
        {
            Vector2 center = fish.PatrolPosition;
            // The band width is the smaller of ObstacleLookAhead and 20% of the smaller habitat
            // side, with a floor of 0.001. For example, a 10×4 habitat with look-ahead 1.25 gives
            // min(1.25, 0.8) = 0.8.
            float lane = Mathf.Max(0.001f, Mathf.Min(ObstacleLookAhead,
                Mathf.Min(HabitatBounds.width, HabitatBounds.height) * 0.2f));
            Vector2 vertical = Vector2.zero;
            // Heading downward inside the bottom band pushes upward in proportion to depth: 0.4
            // above yMin with band 0.8 gives (0.8 − 0.4) / 0.8 = 0.5, doubled to 1 before
            // renormalizing.
            if (desired.y < 0f)
                vertical.y += Mathf.Clamp01((HabitatBounds.yMin + lane - center.y) / lane);
            // Same push, mirrored for the top edge when heading upward.
            if (desired.y > 0f)
                vertical.y -= Mathf.Clamp01((center.y - HabitatBounds.yMax + lane) / lane);
            desired = (desired.normalized + vertical * 2f).normalized;
        }

        return SteerAroundObstacles(desired);
    }

    public void Step(float dt)
    {
        if (fish == null) fish = GetComponent<Fish>();
        // Clearing the target tells the movement side to stop steering toward any stale point.
        if (!Active || !fish.IsSpawned) { HasMovementTarget = false; return; }
        FishSpeciesDefinition d = fish.Definition;
        // A negative dt is floored at 0 here, so interest never recovers backwards.
        BiteInterest = Mathf.MoveTowards(BiteInterest, 1f, BiteInterestRecoveryPerSecond * Mathf.Max(0f, dt));
        // Hunger rises 0.003 per second, so 0.7 reaches about 0.88 after a minute, capped at 1.
        Hunger = Mathf.Clamp01(Hunger + dt * 0.003f);
        Alarm = Mathf.MoveTowards(Alarm, 0f, d.AlarmRecoveryPerSecond * dt);
        // While Fish is hooked, caught or escaping, the behaviour only mirrors that state and
        // gives up its reservation.
        if (fish.State != Fish.FishState.Idle)
        {
            HasMovementTarget = false;
            ReleaseInvestigation();
            State = fish.State == Fish.FishState.Hooked ? BehaviourState.Hooked
                : fish.State == Fish.FishState.Catched ? BehaviourState.Caught : BehaviourState.Fleeing;
            return;
        }

        cooldown = Mathf.Max(0f, cooldown - dt);
        // Once Fish is idle again, the mirrored states fall back to Cooldown or Patrol.
        if (State == BehaviourState.Fleeing || State == BehaviourState.Hooked || State == BehaviourState.Caught)
            State = cooldown > 0f ? BehaviourState.Cooldown : BehaviourState.Patrol;
        // Runs before both branches so sensor and equipment refer to the hook now assigned.
        ResolveBait();

        if (State == BehaviourState.Approach || State == BehaviourState.Investigate)
        {
            // The fish must still own the reservation and see the same bait, or the attempt is
            // rejected with a cooldown.
            if (!CanInspect() || equipment.Bait != attemptedBait || !sensor.IsInvestigator(this))
            { Reject("Bait became unavailable"); return; }
            // A fast-moving hook drops the attempt without cooldown or alarm, unlike Reject, so
            // the fish can try again once the hook slows.
            if (!equipment.IsHookSlow)
            {
                ReleaseInvestigation();
                State = BehaviourState.Patrol;
                HasMovementTarget = false;
                attemptedBait = null;
                LastDecision = "Waiting for slow hook";
                return;
            }
            Vector2 closest = baitCollider.ClosestPoint(fish.MouthPosition);
            if (!HabitatBounds.Contains(closest))
            { Reject("Bait outside habitat"); return; }
            float distance = Vector2.Distance(fish.MouthPosition, closest);
            if (distance > d.DetectionRadius) { Reject("Bait moved out of attraction range"); return; }
            approachElapsed += dt;
            // The timeout counts from the approach start and covers the investigation too, because
            // approachElapsed keeps growing in both states.
            if (approachElapsed > d.ApproachTimeout) { Reject("Approach timed out"); return; }
            SetMouthTarget(closest, d.ApproachSpeed);
            // Approach lasts until the first Step that passes every check above;
            // InvestigationCount is raised once per attempt.
            if (State == BehaviourState.Approach)
            {
                State = BehaviourState.Investigate;
                investigationElapsed = 0f;
                InvestigationCount++;
                LastDecision = "Investigating bait";
            }
            if (State != BehaviourState.Investigate) return;
            // Limits speed so the fish covers at most the remaining distance in one step: distance
            // 0.05 with dt 0.02 gives 2.5, unless ApproachSpeed is lower.
            MovementSpeed = Mathf.Min(d.ApproachSpeed, distance / Mathf.Max(0.0001f, dt));
            investigationElapsed += dt;
            if (investigationElapsed < investigationDuration) return;
            // Appetite is scaled by the reduced bite interest, and the rod's movement speed is
            // passed along with hunger and alarm.
            LastBiteFactors = equipment.EvaluateBite(d, Hunger, IndividualAppetite * BiteInterest, Alarm, equipment.RodMovementSpeed);
            BiteRollCount++;
            // A single roll decides the attempt; a miss goes through Reject and its cooldown.
            if (!(Random.value < LastBiteFactors.Probability))
            { Reject(LastBiteFactors.Bait <= 0f ? "Unsuitable bait" : "Rejected after one roll"); return; }
            BiteAuthorized = true;
            bool hooked;
            try { hooked = fish.TryHook(baitCollider); }
            finally { BiteAuthorized = false; }
            if (!hooked) { Reject("Hook occupied or mouth out of range"); return; }
            ReleaseInvestigation();
            HasMovementTarget = false;
            // TryHook can leave Fish already caught or escaping, so the resulting state is read
            // back from Fish.
            State = fish.State == Fish.FishState.Catched ? BehaviourState.Caught : fish.State == Fish.FishState.Escape
                ? BehaviourState.Fleeing : BehaviourState.Hooked;
            LastDecision = "Bit bait";
            return;
        }

        HasMovementTarget = true;
        MovementSpeed = d.CruiseSpeed;
        // The spawner supplies a school target when present; otherwise the target is 2 units along
        // the travel direction at the lane height.
        MovementTarget = fish.OwnerSpawner != null ? fish.OwnerSpawner.GetSchoolTarget(fish)
            : new Vector2(fish.PatrolPosition.x + fish.HorizontalTravelDirection * 2f, TravelLaneY);
        State = cooldown > 0f ? BehaviourState.Cooldown : BehaviourState.Patrol;
        // A new approach needs no cooldown, alarm at or below 0.9, and an inspectable bait, then
        // suitable bait, a slow hook and bait within range and habitat.
        if (cooldown > 0f || Alarm > 0.9f || !CanInspect()) return;
        if (d.BaitMultiplier(equipment.Bait) <= 0f) { LastDecision = "Unsuitable bait"; return; }
        if (!equipment.IsHookSlow) { LastDecision = "Waiting for slow hook"; return; }
        Vector2 closestBait = baitCollider.ClosestPoint(fish.MouthPosition);
        if (!HabitatBounds.Contains(closestBait) || Vector2.Distance(fish.MouthPosition, closestBait) > d.DetectionRadius) return;
        // The sensor decides whether a slot is free; a refusal leaves the fish patrolling with no
        // cooldown.
        if (!sensor.TryReserveInvestigation(this)) { LastDecision = "Two fish already attracted"; return; }
        attemptedBait = equipment.Bait;
        State = BehaviourState.Approach;
        approachElapsed = investigationElapsed = 0f;
        // The bounds are ordered so the maximum is never below the minimum: (2, 1) gives Range(2,
        // 2) = 2, and a negative x is floored at 0.
        investigationDuration = Random.Range(Mathf.Max(0f, d.InvestigationSeconds.x), Mathf.Max(d.InvestigationSeconds.x, d.InvestigationSeconds.y));
        LastDecision = "Approaching bait";
    }

    private void SetMouthTarget(Vector2 target, float speed)
    {
        HasMovementTarget = true;
        MovementSpeed = speed;
        fish.FaceTowards(target);
        // The target is moved back by the mouth offset so that the mouth, not the patrol point,
        // arrives at the bait.
        Vector2 mouthOffset = fish.MouthPosition - fish.PatrolPosition;
        MovementTarget = Clamp(target - mouthOffset);
    }

    private Vector2 Clamp(Vector2 value)
    {
        // Only y is clamped, falling back to the fish's patrol bounds when the habitat rectangle
        // is empty; x stays unchanged.
        var bounds = HabitatBounds.width > 0f && HabitatBounds.height > 0f ? HabitatBounds : fish.PatrolBounds;
        return new Vector2(value.x, Mathf.Clamp(value.y, bounds.yMin, bounds.yMax));
    }

    /// <summary>
    /// The underwater test applies only when the sensor has a Cast; a hook reservation on the
    /// sensor blocks all inspection.
    /// </summary>
    private bool CanInspect() => baitCollider != null && baitCollider.isActiveAndEnabled
        && sensor != null && (sensor.Cast == null || sensor.Cast.IsUnderwater)
        && equipment != null && equipment.BaitAvailable && equipment.Bait != null && !sensor.HasHookReservation;

    private void ResolveBait()
    {
        // Name lookup through GameObject.Find runs only while no collider is assigned and
        // automatic finding is enabled.
        if (fish.FishingHookCollider == null && fish.FindHookAutomatically)
        {
            GameObject hook = GameObject.Find("FishingHook");
            if (hook != null) fish.FishingHookCollider = hook.GetComponent<Collider2D>();
        }
        // An unchanged hook keeps the cached links; a new one first releases the reservation on
        // the old sensor.
        if (baitCollider == fish.FishingHookCollider && sensor != null) return;
        ReleaseInvestigation();
        baitCollider = fish.FishingHookCollider;
        sensor = baitCollider != null ? baitCollider.GetComponent<FishHookSensor>() : null;
        equipment = sensor != null ? sensor.Equipment : null;
    }

    private void Reject(string reason)
    {
        ReleaseInvestigation();
        State = BehaviourState.Cooldown;
        // The cooldown is at least 0.1 seconds with ordered bounds, and each rejection adds 0.15 ×
        // Caution to alarm, capped at 1.
        cooldown = Random.Range(Mathf.Max(0.1f, fish.Definition.RejectedBaitCooldown.x),
            Mathf.Max(fish.Definition.RejectedBaitCooldown.x, fish.Definition.RejectedBaitCooldown.y));
        Alarm = Mathf.Clamp01(Alarm + fish.Definition.Caution * 0.15f);
        HasMovementTarget = false;
        LastDecision = reason;
        attemptedBait = null;
    }

    private void ReleaseInvestigation()
    {
        if (sensor != null) sensor.ReleaseInvestigation(this);
    }
}

/*
 * Runs a kinematic 2D fish actor through four states: idle cruising, fleeing, fighting on a hook
 * and caught. It moves its Rigidbody2D by setting positions rather than through physics forces.
 * FishUpdateManager drives it by calling SimulateTick for AI, movement and hook polling, and
 * UpdatePresentation or its LOD wrapper for visuals. Both paths share patrolPosition and
 * direction: simulation writes them and presentation reads them. Spawn must run first, because
 * both paths return early while IsSpawned is false. While hooked, the fish takes the lure as a
 * child and switches off both bodies' simulation; ReleaseHook restores them, and the reset and
 * destruction paths unregister the fish and raise OnFishReset.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Rigidbody2D is required because SetBodyPosition, TryHook and ResumeAfterHook use body without a
/// null check.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D))]
public sealed class Fish : MonoBehaviour
{
    /// <summary>
    /// Shape only picks the sprite for the fallback renderer. Triangle is also rotated to follow
    /// the heading, while Square stays unrotated.
    /// </summary>
    public enum FishShape { Square, Triangle }
    /// <summary>
    /// In Idle the fish cruises and polls for the hook. Hooked follows struggle velocity and the
    /// lure, Escape flees for EscapeDuration or falls during a deep escape, and Catched stops all
    /// simulated motion.
    /// </summary>
    public enum FishState { Idle, Hooked, Escape, Catched }

    [Header("Debug shape")]
    public FishShape Shape = FishShape.Square;
    [SerializeField] private Sprite squareSprite;
    [SerializeField] private Sprite triangleSprite;
    /// <summary>
    /// When the animated visual exposes a primary renderer, CacheComponents swaps it in for this
    /// field, so the serialized sprite renderer is only kept otherwise.
    /// </summary>
    [SerializeField] private SpriteRenderer shapeRenderer;
    [Tooltip("Species represented by this actor.")]
    public string SpeciesName = "Atlantic Cod";
    public Color VisualColor = Color.white;
    public string SortingLayerName = "Fish";
    /// <summary>
    /// Scales either the animated visual's neutral size or the sprite's local scale. Through
    /// EstimatedVisualSize it also feeds CollisionRadius and the non-behavioural hook contact
    /// radius.
    /// </summary>
    [Min(0.1f)] public float VisualSize = 2.5f;

    [Header("Animated species visual")]
    [SerializeField] private FishAnimatedVisual animatedVisual;
    public FishSpeciesDefinition Definition;
    public Transform MouthAnchor;

    [Header("World-space spawn bounds and height limits")]
    public Vector2 ZoneMin = new(-35f, 65f);
    public Vector2 ZoneMax = new(-5f, 78f);
    [Min(0f)] public float SwimSpeed = 1.6f;
    [Tooltip("Cruise steering response per second. Horizontal travel never reverses during lane corrections.")]
    [Min(0f)] public float TurnSmoothing = 5f;
    [Min(0.01f)] public float ArrivalDistance = 0.3f;
    /// <summary>
    /// The behaviour steps once the accumulated time reaches this interval, and the interval is
    /// floored at 0.02 s.
    /// </summary>
    [Min(0.02f)] public float AiDecisionInterval = 0.1f;
    [HideInInspector] public float MaximumTargetSeconds = 8f;
    [Min(0f)] public float EscapeSpeed = 5f;
    [Min(0.01f)] public float EscapeDuration = 2.5f;
    [SerializeField][HideInInspector] private float qteFailEscapeMultiplier = 3f;
    /// <summary>
    /// When an escape or hook encounter ends, rehookRemaining is set to at least this value.
    /// TryHook refuses any bite while rehookRemaining is above zero.
    /// </summary>
    [Min(0f)] public float RehookDelay = 1f;
    [Range(0f, 2f)] public float WaveStrength = 0.6f;
    [Header("Shared ocean snapshot")]
    public WaveSurfaceController WaveSurface;

    [Header("Existing fishing hook")]
    [Tooltip("Extra world-space contact radius beyond the visible fish size.")]
    [Min(0f)] public float HookDetectionRadius = 0.15f;
    /// <summary>
    /// PollHook counts this down between TryHook attempts. A value of 0 makes it try on every
    /// eligible tick.
    /// </summary>
    [Min(0f)] public float HookPollInterval = 0.02f;
    public Collider2D FishingHookCollider;
    /// <summary>
    /// If no collider is assigned, PollHook looks up a GameObject named "FishingHook" and takes its
    /// Collider2D.
    /// </summary>
    public bool FindHookAutomatically = true;
    public bool SpawnOnEnable = true;

    private Rigidbody2D body;
    private ObjectPool ownerPool;
    private FishHookSensor hookSensor;
    private FishBehaviour behaviour;
    /// <summary>
    /// This is the logical root position, which never includes the wave offset. Body and transform
    /// are set to it, and the wave only shifts the visual child.
    /// </summary>
    private Vector2 patrolPosition;
    private Vector2 targetPoint;
    private Vector2 escapeDirection;
    /// <summary>
    /// Unit heading used for facing and pose. HorizontalFacing reads its x sign, and cruise
    /// steering keeps its x on the travel side.
    /// </summary>
    private Vector2 direction = Vector2.right;
    /// <summary>
    /// Z is captured at Spawn and reapplied in SetBodyPosition, because the Rigidbody2D only
    /// carries x and y.
    /// </summary>
    private float depth;
    // 1 = east, -1 = west.
    public int HorizontalTravelDirection { get; private set; } = 1;
    private float escapeRemaining;
    /// <summary>
    /// Multiplies both the flee speed and the deep-escape fall speed. Spawn, ResetFish and hook
    /// release each set it back to 1.
    /// </summary>
    private float escapeSpeedMultiplier = 1f;
    private float nextHookPoll;
    private float rehookRemaining;
    /// <summary>
    /// The y captured at Spawn. ChooseTarget keeps idle targets on this lane, which pulls
    /// non-behavioural cruise back to that height.
    /// </summary>
    private float travelLaneY;
    /// <summary>
    /// Time accumulated between behaviour steps; Step receives the whole sum, not a single tick's
    /// dt.
    /// </summary>
    private float aiElapsed;
    private float farPresentationElapsed;
    /// <summary>
    /// Holds body.simulated from just before pausing, so unpausing restores the earlier value
    /// instead of forcing true.
    /// </summary>
    private bool simulationBeforePause;
    /// <summary>
    /// Marks a deep escape, which SimulateTick acts on only while State is Escape; it then drops
    /// the fish straight down.
    /// </summary>
    private bool destroyAfterCameraExit;
    /// <summary>
    /// Blocks re-entry into ResetFish, and stops OnDisable raising a second OnFishReset when the
    /// pool deactivates the object mid-reset.
    /// </summary>
    private bool resetting;
    private bool attachedToHook;
    /// <summary>
    /// The fish body's simulated flag saved in TryHook and restored by ReleaseHook.
    /// </summary>
    private bool bodyWasSimulated;
    /// <summary>
    /// Heading set by an external pull. Zero means FaceHookForQte faces the lure horizontally
    /// instead.
    /// </summary>
    private Vector2 struggleHeading;
    /// <summary>
    /// The lure's parent before the bite, given back to the lure in ReleaseHook.
    /// </summary>
    private Transform hookParentBeforeBite;
    private Rigidbody2D ownedHookBody;
    private bool hookBodyWasSimulated;
    /// <summary>
    /// Per-tick hooked drift integrated in SimulateTick. It is zeroed on release and whenever it is
    /// set outside Hooked.
    /// </summary>
    private Vector2 struggleVelocity;
    private FishShape appliedShape;
    /// <summary>
    /// UpdatePresentation compares these with Shape and VisualSize to notice inspector edits and
    /// reapply the visuals.
    /// </summary>
    private float appliedSize = -1f;
    public FishState State { get; private set; }
    public bool IsSpawned { get; private set; }
    public bool IsDeepEscape => destroyAfterCameraExit;
    public bool IsAttachedToHook => attachedToHook;
    /// <summary>
    /// Incremented on every Spawn call and never reset in this class.
    /// </summary>
    public int SpawnVersion { get; private set; }

    public Rect PatrolBounds => Rect.MinMaxRect(ZoneMin.x, ZoneMin.y, ZoneMax.x, ZoneMax.y);
    public Rect StruggleMovementBounds
    {
        get
        {
            Rect bounds = PatrolBounds;
            // The inset is CollisionRadius, capped at 40% of the shorter side so the rect cannot
            // invert. For a 30x13 zone, a radius of 2 gives an inset of 2, while a radius of 10 is
            // capped to 5.2.
            float inset = Mathf.Min(CollisionRadius, Mathf.Min(bounds.width, bounds.height) * 0.4f);
            return Rect.MinMaxRect(
                bounds.xMin + inset, bounds.yMin + inset,
                bounds.xMax - inset, bounds.yMax - inset);
        }
    }
    public Vector2 PatrolPosition => patrolPosition;
    public Vector2 TargetPoint => targetPoint;
    public float CurrentWaveOffset { get; private set; }
    public SpriteRenderer Visual => shapeRenderer;
    public FishAnimatedVisual AnimatedVisual => animatedVisual;

    /// <summary>
    /// With neither visual present, this falls back to a zero-size box at the transform.
    /// </summary>
    public Bounds VisualBounds =>
        animatedVisual != null ? animatedVisual.WorldBounds :
        shapeRenderer != null ? shapeRenderer.bounds :
        new Bounds(transform.position, Vector3.zero);

    /// <summary>
    /// Defaults to level 1 when no definition is assigned.
    /// </summary>
    public int Level => Definition != null ? Definition.Level : 1;
    public FishBehaviour Behaviour => behaviour;
    internal int HorizontalFacing => direction.x < 0f ? -1 : 1;
    public FishZoneSpawner OwnerSpawner { get; set; }
    public bool IsSimulationPaused { get; private set; }
    /// <summary>
    /// Example: with no animated visual and VisualSize 2.5, the estimated size is (2.5, 2.5), the
    /// radius is 1.768, and 1.768 x 1.35 + 0.12 gives about 2.51.
    /// </summary>
    public float CollisionRadius => EstimatedVisualRadius() * 1.35f + 0.12f;
    /// <summary>
    /// Falls back to the visual bounds centre when no mouth anchor is set.
    /// </summary>
    public Vector2 MouthPosition => MouthAnchor != null ? (Vector2)MouthAnchor.position : (Vector2)VisualBounds.center;
    public event Action<Fish> OnFishHooked;
    public event Action<Fish> OnFishCaught;
    public event Action<Fish> OnFishReset;
    public long SimulationTickCount { get; private set; }
    public long PresentationCount { get; private set; }

    /// <summary>
    /// The fish runs its own contact test against the hook collider in TryHook and carries no
    /// colliders. If one is found, an error is only logged; the collider stays.
    /// </summary>
    private void Awake()
    {
        CacheComponents();
        ConfigureBody();
        ApplyShape();
        if (GetComponentInChildren<Collider2D>(true) != null) Debug.LogError("Fish debug actors must have no Collider2D on their root or children.", this);
    }
    /// <summary>
    /// Spawn sets IsSpawned before activating the object, so the OnEnable that activation triggers
    /// does not spawn a second time.
    /// </summary>
    private void OnEnable() { if (Application.isPlaying && SpawnOnEnable && !IsSpawned) Spawn(); }
    /// <summary>
    /// Outside ResetFish this marks the fish unspawned and raises OnFishReset. During a reset the
    /// flag suppresses the duplicate event.
    /// </summary>
    private void OnDisable() { FishUpdateManager.Unregister(this); ReleaseHook(); if (!resetting && IsSpawned) { IsSpawned = false; State = FishState.Idle; Raise(OnFishReset); } }
    private void OnValidate() { ZoneMax = new Vector2(Mathf.Max(ZoneMin.x + 0.1f, ZoneMax.x), Mathf.Max(ZoneMin.y + 0.1f, ZoneMax.y)); CacheComponents(); ApplyShape(); }

    // Called only by FishUpdateManager.
    public void SimulateTick(float deltaTime)
    {
        // Each tick runs in this order: AI step, state-specific movement, body sync, loading
        // refresh, then hook poll. Hooked and Catched return before the rehook timer counts down.
        // A deep escape or a false RefreshFishLoading returns before polling.
        if (!IsSpawned) return;
        if (IsSimulationPaused) return;
        // A zero or negative delta is ignored entirely, so neither counter nor timers advance.
        float dt = Mathf.Max(0f, deltaTime);
        if (dt <= 0f) return;
        SimulationTickCount++;
        aiElapsed += dt;
        // The small epsilon absorbs float drift; for example, ten ticks of 0.01 can sum to just
        // under 0.1.
        if (behaviour != null &&
            (aiElapsed + 0.00001f) >= Mathf.Max(0.02f, AiDecisionInterval))
        {
            behaviour.Step(aiElapsed);
            aiElapsed = 0f;
        }

        if (State == FishState.Hooked)
        {
            // A lure that vanishes or is disabled mid-fight counts as a failed QTE.
            if (FishingHookCollider == null || !FishingHookCollider.isActiveAndEnabled)
            { OnQteFail(); return; }
            // Struggle velocity is integrated and clamped inside the inset bounds.
            // AlignMouthToHook then keeps the lure on the mouth and may lift the whole fish.
            Vector2 inertialTarget = patrolPosition + struggleVelocity * dt;
            Rect movementBounds = StruggleMovementBounds;
            inertialTarget.x = Mathf.Clamp(
                inertialTarget.x, movementBounds.xMin, movementBounds.xMax);
            inertialTarget.y = Mathf.Clamp(
                inertialTarget.y, movementBounds.yMin, movementBounds.yMax);
            SetBodyPosition(inertialTarget);
            patrolPosition = inertialTarget;
            FaceHookForQte(); AlignMouthToHook(); return;
        }
        if (State == FishState.Catched) return;
        // The rehook cooldown only counts down in Idle and Escape.
        rehookRemaining = Mathf.Max(0f, rehookRemaining - dt);
        if (State == FishState.Escape)
        {
            if (destroyAfterCameraExit)
            {
                // Deep escape: every fish accelerates downward straight through layer channels.
                direction = Vector2.down;
                // Falls at least 12 units per second whatever EscapeSpeed is, and no habitat clamp
                // applies on this path.
                Vector2 fall = direction * Mathf.Max(12f, EscapeSpeed * escapeSpeedMultiplier) * dt;
                patrolPosition += fall;
                SetBodyPosition(patrolPosition);
                if (OwnerSpawner != null) OwnerSpawner.RefreshFishLoading(this);
                return;
            }
            // With an active behaviour, the flee heading is steered and written back each tick, so
            // the steering accumulates. The speed comes from the definition's FleeSpeed when both
            // are available.
            direction = behaviour != null && behaviour.Active ? behaviour.SteerForMovement(escapeDirection) : escapeDirection;
            Advance((behaviour != null && behaviour.Active && Definition != null ? Definition.FleeSpeed : EscapeSpeed) * escapeSpeedMultiplier, dt);
            escapeDirection = direction;
            escapeRemaining -= dt;
            // When escape time runs out, the fish returns to Idle with the rehook delay. Its
            // heading snaps back to its original travel side and a fresh lane target is chosen.
            if (escapeRemaining <= 0f)
            { State = FishState.Idle; rehookRemaining = RehookDelay; escapeSpeedMultiplier = 1f; direction = Vector2.right * HorizontalTravelDirection; ChooseTarget(); }
        }
        else
        {
            // Without a behavioural target, a new target 2 units ahead on travelLaneY is chosen
            // every tick. The target stays ahead, and only its y steers the fish vertically.
            bool behaviouralTarget = behaviour != null && behaviour.Active && behaviour.HasMovementTarget;
            if (behaviouralTarget) targetPoint = behaviour.MovementTarget;
            else ChooseTarget();
            Vector2 toTarget = targetPoint - patrolPosition;
            bool investigating = behaviouralTarget && behaviour.IsInvestigating;
            // A near-zero offset yields a zero direction rather than a NaN from normalizing.
            Vector2 movementDirection = toTarget.sqrMagnitude > 0.00001f ? toTarget.normalized : Vector2.zero;
            if (investigating) movementDirection = behaviour.SteerAroundObstacles(movementDirection);
            else
            {
                // Normal cruise remains east or west; deliberate turns yield to fish
                // investigation, flee and QTE, all of which own their travel axis.
                Vector2 desired = behaviour != null ? behaviour.SteerForMovement(movementDirection) : movementDirection;
                // The travel-side x component is floored at 0.1. For example, travelling east with
                // desired (-0.6, 0.8) becomes (0.1, 0.8), about (0.124, 0.992) once normalized.
                desired.x = HorizontalTravelDirection * Mathf.Max(0.1f, desired.x * HorizontalTravelDirection);
                desired.Normalize();
                float turnBlend = TurnSmoothing <= 0f ? 1f : 1f - Mathf.Exp(-TurnSmoothing * dt);
                direction = Vector2.Lerp(direction, desired, turnBlend);
                // The blend starts from whatever direction holds, which FaceTowards or a struggle
                // may have pointed backwards, so the floor is applied again after the lerp.
                direction.x = HorizontalTravelDirection * Mathf.Max(0.1f, direction.x * HorizontalTravelDirection);
                direction.Normalize();
                movementDirection = direction;
            }
            float speed = behaviouralTarget ? behaviour.MovementSpeed : SwimSpeed;
            // Caps the speed so one tick cannot overshoot the behavioural target. For example, a
            // target 0.05 away at dt 0.02 limits speed to 2.5.
            if (behaviouralTarget) speed = Mathf.Min(speed, toTarget.magnitude / Mathf.Max(0.0001f, dt));
            Advance(speed, dt, movementDirection);
        }
        SetBodyPosition(patrolPosition);
        // A false refresh ends the tick after the body has already been placed, skipping only the
        // hook poll.
        if (OwnerSpawner != null && !OwnerSpawner.RefreshFishLoading(this)) return;
        PollHook(dt);
    }

    /// <summary>Visual only.</summary>
    public void UpdatePresentation(float deltaTime)
    {
        // Paused or unspawned fish skip both the visuals and the presentation counter.
        if (!IsSpawned || IsSimulationPaused) return;
        PresentationCount++;
        // Picks up inspector changes to Shape or VisualSize at runtime.
        if (appliedShape != Shape || !Mathf.Approximately(appliedSize, VisualSize))
            ApplyShape();
        if (IsSpawned) ApplyVisual();
        // Pose changes move the mouth anchor, so a hooked fish re-pins the lure on every
        // presentation frame as well.
        if (State == FishState.Hooked) AlignMouthToHook();
    }

    /// Distant subordinate fish do not need every frame of visual motion.
    /// Active QTE fish remain smooth so weight and control feedback stay readable.
    public void UpdatePresentationLod(float deltaTime, bool nearCamera)
    {
        // Far, non-hooked fish accumulate time and present roughly every 0.1 s, passing the
        // accumulated delta. Near or hooked fish present every call and clear the accumulator.
        if (!nearCamera && State != FishState.Hooked)
        {
            farPresentationElapsed += deltaTime;
            if (farPresentationElapsed < 0.1f) return;
            deltaTime = farPresentationElapsed;
        }
        farPresentationElapsed = 0f;
        UpdatePresentation(deltaTime);
    }

    /// <summary>
    /// Respawns in place, using the current zone and the pool already stored.
    /// </summary>
    public void Spawn()
    { Spawn(transform.position, PatrolBounds, ownerPool); }

    public void Spawn(Vector2 position, Rect bounds, ObjectPool pool = null)
    {
        // Bad bounds throw before any state changes, so a failed call leaves the fish untouched.
        if (!ValidBounds(bounds)) throw new ArgumentException("Fish bounds must be finite with positive width and height.", nameof(bounds));
        CacheComponents(); SetSimulationPaused(false); ReleaseHook(); ownerPool = pool;
        // Z is taken from the transform before it moves, and SetBodyPosition keeps that value
        // afterwards.
        ZoneMin = bounds.min; ZoneMax = bounds.max; depth = transform.position.z;
        // The start is clamped into the bounds and becomes the cruise lane. For example, y 90 in a
        // 65..78 zone starts and cruises at 78.
        patrolPosition = Clamp(position); travelLaneY = patrolPosition.y; targetPoint = patrolPosition;
        State = FishState.Idle; IsSpawned = true; SpawnVersion++;
        escapeRemaining = nextHookPoll = rehookRemaining = aiElapsed = 0f; escapeSpeedMultiplier = 1f; destroyAfterCameraExit = false;
        if (animatedVisual != null) animatedVisual.SetQteActive(false);
        // Each spawn picks east or west with even odds.
        HorizontalTravelDirection = UnityEngine.Random.value < 0.5f ? -1 : 1;
        direction = Vector2.right * HorizontalTravelDirection;
        // Body and transform are placed before activation, so OnEnable and the first tick already
        // see the spawn position.
        ConfigureBody(); body.position = patrolPosition; transform.position = new Vector3(patrolPosition.x, patrolPosition.y, depth);
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        ApplyShape(); ChooseTarget(); ApplyVisual();
        if (animatedVisual != null) animatedVisual.RestartSwim();
        if (behaviour != null) behaviour.ResetForSpawn();
        // Registration comes last, after visuals and behaviour reset, so the first tick sees a
        // fully initialized fish.
        FishUpdateManager.Register(this);
    }

    public void ResetFish()
    {
        // Returns early when already resetting, or when the fish is neither spawned nor active.
        if (resetting || (!IsSpawned && !gameObject.activeSelf)) return;
        // Unregistering first means no tick can run while state is half cleared.
        resetting = true; FishUpdateManager.Unregister(this);
        try
        {
            ReleaseHook(); IsSpawned = false; SetSimulationPaused(false);
            if (behaviour != null) behaviour.ResetForPool();
            IsSpawned = false; State = FishState.Idle;
            escapeRemaining = rehookRemaining = nextHookPoll = CurrentWaveOffset = 0f; escapeSpeedMultiplier = 1f; destroyAfterCameraExit = false;
            patrolPosition = targetPoint = escapeDirection = Vector2.zero; direction = Vector2.right; HorizontalTravelDirection = 1;
            // Body and transform go to the origin at the kept depth, ready for the next Spawn.
            if (body != null) { body.linearVelocity = Vector2.zero; body.angularVelocity = 0f; body.position = Vector2.zero; body.rotation = 0f; }
            transform.SetPositionAndRotation(new Vector3(0f, 0f, depth), Quaternion.identity);
            if (animatedVisual != null) animatedVisual.ResetVisual();
            else if (shapeRenderer != null) shapeRenderer.transform.localPosition = Vector3.zero;
            // OnFishReset is raised before the object is handed to the pool, while it may still be
            // active.
            Raise(OnFishReset);
            // Without a pool, or when Return reports false, the object is deactivated. OnDisable
            // then sees resetting and stays silent.
            if (ownerPool == null || !ownerPool.Return(gameObject)) gameObject.SetActive(false);
        }
        finally { resetting = false; }
    }

    public void OnQteSuccess()
    {
        // Only a hooked, spawned fish can be caught. Catched then stops all movement in
        // SimulateTick.
        if (!IsSpawned || State != FishState.Hooked) return;
        State = FishState.Catched; SetQtePresentation(false); ReleaseHook(); body.linearVelocity = Vector2.zero;
        // Reports a disturbance of 0.35, milder than the 0.75 raised by an alarmed StartFlee.
        if (OwnerSpawner != null) OwnerSpawner.NotifyDisturbance(this, 0.35f);
        Raise(OnFishCaught);
    }

    /// <summary>
    /// Failing and cancelling differ only in the cooldown and the flag passed to
    /// NotifyEncounterEnded.
    /// </summary>
    public void OnQteFail() => ResumeAfterHook(true);
    public void CancelHook() => ResumeAfterHook(false);

    private void ResumeAfterHook(bool failed)
    {
        if (!IsSpawned || State != FishState.Hooked) return;
        SetQtePresentation(false);
        escapeSpeedMultiplier = 1f;
        // The cruise resumes from where the struggle left the body.
        escapeDirection = Vector2.zero; escapeRemaining = 0f; patrolPosition = body.position;
        State = FishState.Idle; destroyAfterCameraExit = false;
        // Example: with RehookDelay 1 and FailedCatchCooldown 4, the cooldown is 4 after a failure
        // and 1 after a cancel.
        rehookRemaining = Mathf.Max(RehookDelay, failed && behaviour != null ? behaviour.FailedCatchCooldown : 0f);
        ReleaseHook(); direction = Vector2.right * HorizontalTravelDirection; ChooseTarget();
        if (behaviour != null) behaviour.NotifyEncounterEnded(failed);
        ApplyVisual();
        if (OwnerSpawner != null) OwnerSpawner.RefreshFishLoading(this);
        // The spawner's loading refresh runs before it hears that the hook was released.
        if (OwnerSpawner != null) OwnerSpawner.NotifyHookReleased(this);
    }

    /// <summary>Called when the camera can no longer view this fish.</summary>
    internal void DestroyOutsideCamera()
    {
        // With a spawner, this only sets the flag. The fall starts once the fish is in Escape,
        // because SimulateTick checks the flag only there.
        destroyAfterCameraExit = true;
        // Pooled/manual fish (no spawner) have nothing to recycle them — destroy outright off-camera.
        if (OwnerSpawner == null) Destroy(gameObject);
    }

    // A spawner may discard pooled actors. Detach the actor deterministically
    // instead of waiting for Unity disable callbacks.
    internal void PrepareForDestruction()
    {
        // No-op for an unspawned fish, so a second call raises nothing.
        if (!IsSpawned) return;
        // Setting resetting keeps the OnDisable from the coming destroy from raising OnFishReset
        // again.
        resetting = true; FishUpdateManager.Unregister(this); ReleaseHook();
        if (behaviour != null) behaviour.ResetForPool();
        IsSpawned = false; State = FishState.Idle;
        Raise(OnFishReset);
    }

    public Vector2 EstimatedVisualSize(float sizeMultiplier = 1f)
    {
        // An animated visual scales its own neutral size, while the sprite fallback is treated as
        // a VisualSize square.
        if (animatedVisual != null)
            return animatedVisual.NeutralSize * VisualSize * sizeMultiplier;
        return Vector2.one * VisualSize * sizeMultiplier;
    }
    public float EstimatedVisualRadius(float sizeMultiplier = 1f)
        => EstimatedVisualSize(sizeMultiplier).magnitude * 0.5f;

    public void SetQtePresentation(bool active)
    {
        // Ending the QTE clears the pull heading, so the next hook starts by facing the lure.
        if (!active) struggleHeading = Vector2.zero;
        if (animatedVisual == null) return;
        animatedVisual.SetQteActive(active);
        if (IsSpawned)
            animatedVisual.ApplyPose(direction, CurrentWaveOffset, State);
    }

    public void StartFlee(Vector2 away, bool propagateAlarm)
    {
        // A hooked fish may also flee; ReleaseHook inside hands the lure back.
        if (!IsSpawned || State == FishState.Catched) return;
        // A near-zero away vector makes the fish flee opposite its current heading.
        escapeDirection = away.sqrMagnitude < 0.0001f ? -direction : away.normalized;
        patrolPosition = body.position; State = FishState.Escape; escapeRemaining = EscapeDuration; ReleaseHook();
        if (behaviour != null) behaviour.NotifyEscape();
        if (propagateAlarm && OwnerSpawner != null) OwnerSpawner.NotifyDisturbance(this, 0.75f);
        ApplyVisual();
    }

    public bool TryHook(Collider2D hook)
    {
        if (IsSimulationPaused) return false;
        // Bites are refused while paused or cooling down, unless idle, and for a missing or
        // disabled hook.
        if (!IsSpawned || State != FishState.Idle || rehookRemaining > 0f || hook == null || !hook.isActiveAndEnabled) return false;
        bool behavioural = behaviour != null && behaviour.Active;
        if (behavioural && !behaviour.BiteAuthorized) return false;
        // Behavioural fish test from the mouth, while others test from the visual centre.
        Vector2 point = behavioural ? MouthPosition : (Vector2)VisualBounds.center;
        float detectionRadius = behavioural ? Definition.MouthContactDistance + 0.12f : HookDetectionRadius +
            (animatedVisual != null ? Mathf.Max(VisualBounds.extents.x, VisualBounds.extents.y) : VisualSize * 0.5f);
        if (behavioural && behaviour.BiteAuthorized)
            // Authorisation verifies mouth->lure independently; this wider QTE
            // volume preserves forgiving contact once the path is proven clear.
            detectionRadius = Definition.DetectionRadius;
        // Compares squared distances, avoiding a square root.
        if ((hook.ClosestPoint(point) - point).sqrMagnitude > detectionRadius * detectionRadius) return false;
        FishHookSensor sensor = hook.GetComponent<FishHookSensor>();
        // A sensor that refuses the claim stops the bite before any state changes.
        if (sensor != null && !sensor.TryClaim(this)) return false;
        // Records the fish body, lure parent and lure body state so ReleaseHook can restore all
        // three.
        hookSensor = sensor; FishingHookCollider = hook; bodyWasSimulated = body.simulated;
        hookParentBeforeBite = hook.transform.parent;
        ownedHookBody = hook.attachedRigidbody;
        hookBodyWasSimulated = ownedHookBody != null && ownedHookBody.simulated;
        body.simulated = false; struggleVelocity = Vector2.zero; State = FishState.Hooked;
        // The root is first put on the lure, and AlignMouthToHook then shifts it so the mouth sits
        // there, since attachedToHook is still false.
        SetBodyPosition(hook.transform.position); body.linearVelocity = Vector2.zero; CurrentWaveOffset = 0f;
        if (animatedVisual != null) ApplyVisual();
        else if (shapeRenderer != null) shapeRenderer.transform.localPosition = Vector3.zero;
        // The biologically significant mouth, not the world centre, owns the shared lure.
        AlignMouthToHook();
        // The lure is reparented keeping its world pose, so from now on it moves with the fish.
        hook.transform.SetParent(transform, true);
        attachedToHook = true;
        if (ownedHookBody != null) ownedHookBody.simulated = false;
        // Unpausing and registering here keep a hooked fish ticking even if it was paused before
        // the bite.
        SetSimulationPaused(false); FishUpdateManager.Register(this); Raise(OnFishHooked); return true;
    }

    public void ApplyShape()
    {
        // Records what was applied so UpdatePresentation only reapplies after a change.
        CacheComponents(); appliedShape = Shape; appliedSize = VisualSize;
        if (animatedVisual != null)
        {
            animatedVisual.Configure(VisualSize, VisualColor, SortingLayerName);
            ApplyVisual();
            return;
        }
        if (shapeRenderer == null) return;
        Sprite sprite = Shape == FishShape.Square ? squareSprite : triangleSprite;
        if (sprite != null) shapeRenderer.sprite = sprite;
        shapeRenderer.color = VisualColor;
        // The layer name is applied only when it is non-blank and its ID is nonzero.
        if (!string.IsNullOrWhiteSpace(SortingLayerName) && SortingLayer.NameToID(SortingLayerName) != 0)
            shapeRenderer.sortingLayerName = SortingLayerName;
        // The scale is floored at 0.1 even if VisualSize was set lower.
        shapeRenderer.transform.localScale = Vector3.one * Mathf.Max(0.1f, VisualSize);
        ApplyVisual();
    }

    private void ApplyVisual()
    {
        // Only Idle and Escape fish ride the wave; Hooked and Catched get zero.
        CurrentWaveOffset = IsSpawned && (State == FishState.Idle || State == FishState.Escape) ?
            SampleWaveOffset(patrolPosition.x) : 0f;
        // Clamps the displaced y into the zone, then subtracts the root y. For example, root 77.5
        // in a zone ending at 78 with a wave of +0.8 gets an offset of 0.5.
        float waveOffset = IsSpawned ? Mathf.Clamp(
            patrolPosition.y + CurrentWaveOffset, ZoneMin.y, ZoneMax.y) - patrolPosition.y : 0f;
        if (animatedVisual != null)
        {
            animatedVisual.ApplyPose(direction, waveOffset, State);
            return;
        }

        if (shapeRenderer == null || shapeRenderer.sprite == null) return;
        // Normal eastward-facing spine runs local +X. Orienting that same spine
        // left-to-right drives both swimming and struggle directly from the travel vector.
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        // The triangle turns by heading minus 90 degrees; the square stays unrotated.
        Quaternion orientation = Quaternion.Euler(0f, 0f, Shape == FishShape.Triangle ? angle - 90f : 0f);
        shapeRenderer.transform.localRotation = orientation;
        // Keep the visual pivot/body centre on the ocean-computed actor position.
        Vector3 visualCentre = orientation * Vector3.Scale(
            shapeRenderer.sprite.bounds.center, shapeRenderer.transform.localScale);
        // Subtracting the rotated, scaled sprite centre keeps an off-centre sprite centred on the
        // root.
        shapeRenderer.transform.localPosition = Vector3.up * waveOffset - visualCentre;
    }

    public float SampleWaveOffset(float x)
        => WaveSurface != null && WaveSurface.isActiveAndEnabled
            ? WaveSurfaceMath.Displacement(
                  x, WaveSurface.SimulationTime, WaveSurface.SimulationParameters) * WaveStrength
            : 0f;

    public void SetTravelDirection(int horizontalDirection)
    {
        // Any negative value means west; zero or positive means east.
        HorizontalTravelDirection = horizontalDirection < 0 ? -1 : 1;
        direction = Vector2.right * HorizontalTravelDirection;
        ApplyVisual();
    }

    public void FaceTowards(Vector2 worldTarget)
    {
        Vector2 toward = worldTarget - patrolPosition;
        // A target almost on the fish leaves the heading as it is.
        if (toward.sqrMagnitude > 0.00001f) direction = toward.normalized;
        ApplyVisual();
    }

    /// External pull chooses the heading; without it the fish faces the hook horizontally.
    public void FaceHookForQte()
    {
        if (State != FishState.Hooked || FishingHookCollider == null) return;
        // With a pull heading set, the fish faces the pull; otherwise it faces the lure's side.
        if (struggleHeading.sqrMagnitude > 0.001f)
        {
            direction = struggleHeading; ApplyVisual(); return;
        }
        Vector2 toward = (Vector2)FishingHookCollider.transform.position - patrolPosition;
        // A lure almost straight above or below keeps the current facing.
        if (Mathf.Abs(toward.x) <= 0.001f) return;
        direction = Vector2.right * Mathf.Sign(toward.x); ApplyVisual();
    }

    public void SetStruggleHeading(Vector2 heading)
    {
        // A zero heading normalizes to zero, which restores hook-facing.
        struggleHeading = heading.normalized;
        if (State == FishState.Hooked)
        {
            FaceHookForQte();
            AlignMouthToHook();
        }
    }

    public void SetStruggleVelocity(Vector2 velocity)
    {
        // Ignored outside Hooked, so stale pulls cannot drift a free fish.
        struggleVelocity = State == FishState.Hooked ? velocity : Vector2.zero;
    }

    private void Advance(float speed, float dt, Vector2? movementDirection = null)
    {
        // Uses the behaviour's habitat when it is active, falling back to the patrol zone if that
        // habitat is empty.
        Rect habitat = behaviour != null && behaviour.Active ? behaviour.HabitatBounds : PatrolBounds;
        if (habitat.width <= 0f || habitat.height <= 0f) habitat = PatrolBounds;
        if (OwnerSpawner != null && OwnerSpawner.UseLevelLayers)
            habitat.yMax = Mathf.Min(habitat.yMax, OwnerSpawner.MaximumFishRootY);
        Vector2 step = (movementDirection ?? direction) * Mathf.Max(0f, speed) * dt;
        // Example: an idle, non-investigating fish travelling east with step x -0.2 has x set to
        // 0, so it cannot drift backwards.
        if (State == FishState.Idle &&
            (behaviour == null || !behaviour.IsInvestigating) && step.x * HorizontalTravelDirection < 0f)
            step.x = 0f;
        Vector2 target = patrolPosition + step;
        // Only y is clamped, inset by CollisionRadius capped at 45% of height. For example, height
        // 4 with radius 2.5 gives an inset of 1.8; x is unclamped here.
        target.y = Mathf.Clamp(
            target.y, habitat.yMin + Mathf.Min(CollisionRadius, habitat.height * 0.45f),
            habitat.yMax - Mathf.Min(CollisionRadius, habitat.height * 0.45f));
        step = target - patrolPosition; patrolPosition += step;
    }

    public void SetSimulationPaused(bool paused)
    {
        // A fish fighting on the line must keep simulating and animating.
        if (State == FishState.Hooked || State == FishState.Catched) paused = false;
        if (IsSimulationPaused == paused) return;
        IsSimulationPaused = paused;
        if (paused)
        {
            FishUpdateManager.Unregister(this);
            // Saves the body's simulated state and switches it off.
            if (body != null) { simulationBeforePause = body.simulated; body.simulated = false; }
        }
        else
        {
            // A hooked body stays off, because ReleaseHook owns its restore.
            if (body != null && State != FishState.Hooked) body.simulated = simulationBeforePause;
            FishUpdateManager.Register(this);
        }
        // Without the animated visual, pausing hides the sprite.
        if (animatedVisual != null) animatedVisual.SetPaused(paused);
        else if (shapeRenderer != null) shapeRenderer.enabled = !paused;
    }

    /// <summary>
    /// The target sits 2 units ahead on the travel side, on the spawn lane.
    /// </summary>
    private void ChooseTarget() { targetPoint = new Vector2(patrolPosition.x + HorizontalTravelDirection * 2f, travelLaneY); }

    private void PollHook(float deltaTime)
    {
        if (State != FishState.Idle) return;
        // Fish with an active behaviour skip this polling.
        if (behaviour != null && behaviour.Active) return;
        // Countdown; the next attempt waits HookPollInterval.
        nextHookPoll -= deltaTime; if (nextHookPoll > 0f) return; nextHookPoll = HookPollInterval;
        if (FishingHookCollider == null && FindHookAutomatically)
        { GameObject go = GameObject.Find("FishingHook"); if (go != null) FishingHookCollider = go.GetComponent<Collider2D>(); }
        TryHook(FishingHookCollider);
    }

    private void ReleaseHook()
    {
        // Restores the lure and bodies only when attached. The velocity reset and sensor release
        // below run on every call.
        if (attachedToHook)
        {
            attachedToHook = false;
            if (FishingHookCollider != null)
            {
                Transform lure = FishingHookCollider.transform;
                lure.SetParent(hookParentBeforeBite, true);
                if (ownedHookBody != null)
                {
                    // The lure body is moved to the lure's world position before simulation
                    // resumes, so it does not snap back.
                    ownedHookBody.position = lure.position;
                    ownedHookBody.linearVelocity = Vector2.zero;
                    ownedHookBody.simulated = hookBodyWasSimulated;
                }
            }
            if (hookSensor != null && hookSensor.Cast != null)
                hookSensor.Cast.SetFishPull(null, Vector2.zero);
            hookParentBeforeBite = null;
            ownedHookBody = null;
            if (body != null) body.simulated = bodyWasSimulated;
        }
        struggleVelocity = Vector2.zero;
        if (hookSensor != null) hookSensor.Release(this);
        hookSensor = null;
    }
    private void CacheComponents()
    {
        // Only null fields are looked up, so assigned references are kept.
        if (body == null) body = GetComponent<Rigidbody2D>();
        if (behaviour == null) behaviour = GetComponent<FishBehaviour>();
        if (animatedVisual == null) animatedVisual = GetComponentInChildren<FishAnimatedVisual>(true);
        if (animatedVisual != null && animatedVisual.PrimaryRenderer != null)
            shapeRenderer = animatedVisual.PrimaryRenderer;
        if (shapeRenderer == null) shapeRenderer = GetComponentInChildren<SpriteRenderer>(true);
    }

    private void AlignMouthToHook()
    {
        if (State != FishState.Hooked || FishingHookCollider == null) return;
        // When attached, the lure follows the mouth. Before attaching, the fish moves so its mouth
        // meets the lure.
        if (attachedToHook)
        {
            // The mouth replaces the hook anchor while the line remains connected.
            FishingHookCollider.transform.position = MouthPosition;
            FishingCastController cast = hookSensor != null ? hookSensor.Cast : null;
            if (cast != null)
            {
                Vector3 lure = FishingHookCollider.transform.position;
                // If the line-depth limit puts the lure higher, the whole fish rises by the
                // difference. For example, a lure at y 60 with a limit of 61.5 lifts it 1.5.
                float minimumLureY = cast.ConstrainToLineDepth(lure).y;
                float requiredLift = minimumLureY - lure.y;
                if (requiredLift > 0f)
                {
                    // The constraint is enforced before every presentation frame.
                    patrolPosition = (Vector2)transform.position + Vector2.up * requiredLift;
                    SetBodyPosition(patrolPosition);
                    FishingHookCollider.transform.position = MouthPosition;
                }
            }
            return;
        }
        // The root is shifted by the gap between lure and mouth.
        Vector2 rootPosition = (Vector2)transform.position +
            (Vector2)FishingHookCollider.transform.position - MouthPosition;
        SetBodyPosition(rootPosition);
        patrolPosition = rootPosition;
    }

    private void SetBodyPosition(Vector2 position)
    {
        // Body and transform are written together so both agree within the frame, with z taken
        // from depth.
        body.position = position;
        transform.position = new Vector3(position.x, position.y, depth);
    }
    private void ConfigureBody()
    { if (body == null) return; body.bodyType = RigidbodyType2D.Kinematic; body.gravityScale = 0f; body.linearVelocity = Vector2.zero; body.angularVelocity = 0f; }

    private Vector2 Clamp(Vector2 position)
    {
        // Each axis is clamped into the zone independently.
        return new Vector2(Mathf.Clamp(position.x, ZoneMin.x, ZoneMax.x), Mathf.Clamp(position.y, ZoneMin.y, ZoneMax.y));
    }

    /// <summary>
    /// Zero-size, negative, NaN or infinite bounds are rejected.
    /// </summary>
    private static bool ValidBounds(Rect r) => r.width > 0f && r.height > 0f && IsFinite(r.xMin) && IsFinite(r.xMax) && IsFinite(r.yMin) && IsFinite(r.yMax);
    private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    private void Raise(Action<Fish> callback)
    {
        if (callback == null) return;
        // Each listener is called on its own; an exception is logged and the remaining listeners
        // still run.
        foreach (Action<Fish> listener in callback.GetInvocationList())
        {
            try { listener(this); }
            catch (Exception exception) { Debug.LogException(exception, this); }
        }
    }

    private void OnDrawGizmosSelected()
    {
        // Draws the patrol zone in cyan and the current target in yellow.
        Gizmos.color = Color.cyan;
        Rect b = PatrolBounds;
        Gizmos.DrawWireCube(new Vector3(b.center.x, b.center.y, transform.position.z), new Vector3(b.width, b.height));
        Gizmos.color = Color.yellow;
        if (IsSpawned) Gizmos.DrawWireSphere(targetPoint, ArrivalDistance);
    }
}

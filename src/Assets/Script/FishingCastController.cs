/*
 * Runs a fishing cast as a state machine over CastState. A key press or an animation event starts
 * the cast clip. LateUpdate then reads the animator's normalized time to hold the rod at its raise
 * point and to release the hook, and FixedUpdate moves the loose hook through air, water entry,
 * settling and WASD control. On release the hook and line are reparented under a runtime root.
 * Initialize captures their original parents, local transforms and Rigidbody2D settings once, and
 * ResetCast puts them back. Recall parks the hook at the surface, waits for the camera, plays the
 * recall clip and then resets. Movement and animator-speed locks carry ownership flags so that
 * only changes made here are undone.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

/// <summary>
/// Fishing cast choreography.
/// Keeps the existing player/FishingPole/Hook/line scene objects; this component
/// owns the cast state and only changes their transforms during flight.
/// </summary>
[DefaultExecutionOrder(500)]
[DisallowMultipleComponent]
public sealed class FishingCastController : MonoBehaviour
{
    /// <summary>
    /// States are mostly tested in groups: IsReleased covers Accelerating, Airborne, WaterSettling
    /// and Underwater, and IsRecalling covers ReturningToPlayer and ReelingIn, so a new member must
    /// be added to the right group property.
    /// </summary>
    public enum CastState
    {
        Ready,
        Animating,
        Accelerating,   // retained for scene serialization; no extra curve now
        Airborne,
        Underwater,
        Charging,
        RaisingRod,
        RodRaised,
        WaterSettling,
        ReturningToPlayer,
        ReelingIn
    }

    [Header("Existing scene references")]
    public Animator PlayerAnimator;

    [Header("收竿动画")]
    public AnimationClip RecallAnimationClip;
    /// <summary>
    /// Hashed with Animator.StringToHash and compared against fullPathHash in AdvanceRecall, so it
    /// must be the full layer-qualified state path, not the bare state name.
    /// </summary>
    public string RecallStateName = "Base Layer.shougan";
    [Tooltip("镜头进入玩家附近后开始收竿动画，不等待随船起伏的玩家位置完全静止。")]
    [Min(0.01f)] public float RecallAnimationStartDistance = 0.65f;
    public Transform Hook;
    public Rigidbody2D HookBody;
    public FishingLineLink FishingLine;
    public HookCameraFollow2D HookCamera;
    public MapZoneManager ZoneManager;
    public WaveSurfaceController WaterSurface;
    public Transform RuntimeRoot;
    public UnderwaterHookBoundary WaterBoundary;
    public FishingFloatRig FloatRig;
    /// <summary>
    /// When left empty, Initialize looks for the component on this object; if none is found,
    /// MaximumFishingDepth is infinite and every line-depth clamp has no effect.
    /// </summary>
    [Tooltip("Uses the equipped fishing line; reserves 12 metres before determining maximum water depth.")]
    public FishingEquipment Equipment;
    /// <summary>
    /// When empty, UpdateReleaseTiming searches the controller's clips for one named after the text
    /// that follows the last dot in CastStateName.
    /// </summary>
    public AnimationClip CastAnimationClip;
    [Header("Cast animation")]
    public string CastStateName = "Base Layer.paogan";
    public string ReadyStateName = "Base Layer.idel2";
    [Tooltip("只保留 paogan 动画与入水后的流程，不执行额外的弹道飞行。")]
    public bool AnimationOnlyCast = true;
    /// <summary>
    /// Converted by UpdateReleaseTiming into a normalized release point: a 1.5 s clip with 0.5 here
    /// gives (1.5 - 0.5) / 1.5 ≈ 0.667.
    /// </summary>
    [Min(0f)] public float ReleaseBeforeEnd = 0.5f;
    /// <summary>
    /// Once a RaisingRod cast passes this normalized time, LateUpdate calls PauseAtRodRaised, which
    /// freezes the animator only if the cast key is still held.
    /// </summary>
    [Range(0.01f, 0.9f)] public float RaiseHoldNormalizedTime = 0.3888889f;
    [Tooltip("Derived from CastAnimationClip and ReleaseBeforeEnd.")]
    [Range(0.01f, 1f)] public float ReleaseNormalizedTime = 1f;
    [HideInInspector] public float ChargeSeconds;
    public bool EnableKeyboardInput = true;
    public Key CastKey = Key.Space;

    [Header("Launch (world units)")]
    public Vector2 LaunchDirection = new Vector2(1f, 0.35f);
    public bool MirrorWithPlayerFacing = true;
    /// <summary>
    /// Serialized privately so the property setter and OnValidate can both clamp it;
    /// FormerlySerializedAs keeps values saved under the old public name.
    /// </summary>
    [FormerlySerializedAs("ReleaseSpeed"), Min(0f), Tooltip("Initial hook launch speed in world units per second.")]
    [SerializeField] private float releaseSpeed = 11f;
    [FormerlySerializedAs("AirGravityScale"), Min(0f), Tooltip("Airborne gravity multiplier. The cast script applies gravity; Rigidbody2D gravity stays zero to avoid applying it twice.")]
    [SerializeField] private float airGravityScale = 1.4f;

    public float ReleaseSpeed { get => releaseSpeed; set => releaseSpeed = Mathf.Max(0f, value); }

    public float AirGravityScale { get => airGravityScale; set => airGravityScale = Mathf.Max(0f, value); }
    /// <summary>
    /// Fraction of the hook's animated forward speed, itself clamped to plus or minus half of
    /// releaseSpeed, added to the launch velocity.
    /// </summary>
    [Range(0f, 0.35f)] public float AnimationVelocityInfluence = 0.18f;

    [Header("Water entry and sinking")]
    [Tooltip("World Y of the still waterline; wave displacement is added to this baseline.")]
    public float WaterlineY = 83.36f;
    /// <summary>
    /// The hook is held at least max(0.01, EntryDepth) below the sampled surface while underwater,
    /// and water entry triggers once it is EntryDepth below the surface.
    /// </summary>
    [Min(0f)] public float EntryDepth = 0.05f;

    [FormerlySerializedAs("SinkSpeed"), Min(0.1f), Tooltip("Passive underwater sinking speed after hook controls unlock.")]
    [SerializeField] private float sinkSpeed = 6f;
    /// <summary>
    /// Exponential smoothing rate toward the sink target: with 2.2 and a 0.02 s step, each step
    /// closes 1 - e^-0.044 ≈ 4.3% of the gap.
    /// </summary>
    [Min(0f)] public float WaterVelocityResponse = 2.2f;
    /// <summary>
    /// Seconds spent in WaterSettling before WASD control unlocks; zero or less makes EnterWater
    /// switch to Underwater immediately.
    /// </summary>
    [Min(0f)] public float WaterControlDelay = 2f;
    [FormerlySerializedAs("EntrySinkSpeed"), Min(0f), Tooltip("Slow sinking speed during the water-entry control delay.")]
    [SerializeField] private float entrySinkSpeed = 0.8f;

    [Header("Underwater WASD control")]
    [FormerlySerializedAs("UnderwaterMoveSpeed"), Min(0f), Tooltip("WASD hook movement speed in world units per second.")]
    [SerializeField] private float underwaterMoveSpeed = 8f;

    public float SinkSpeed { get => sinkSpeed; set => sinkSpeed = Mathf.Max(0.1f, value); }
    public float EntrySinkSpeed { get => entrySinkSpeed; set => entrySinkSpeed = Mathf.Max(0f, value); }
    public float UnderwaterMoveSpeed { get => underwaterMoveSpeed; set => underwaterMoveSpeed = Mathf.Max(0f, value); }
    /// <summary>
    /// Smoothing rate used instead of WaterVelocityResponse while WASD input is active: 12 at a
    /// 0.02 s step closes 1 - e^-0.24 ≈ 21% of the gap per step.
    /// </summary>
    [Min(0.01f)] public float UnderwaterControlResponse = 12f;

    public bool KeepInsideStreamedMap = true;
    /// <summary>
    /// Inset from the union of zone edges; ConstrainToStreamedMap caps the horizontal inset at a
    /// quarter of the map width so narrow maps keep a valid range.
    /// </summary>
    [Min(0.01f)] public float MapEdgePadding = 1f;

    [Header("Hook collisions")]
    [Tooltip("Solid scene layers that stop the hook. Existing stones use Default.")]
    public LayerMask HookCollisionLayers = 1 << 0;
    /// <summary>
    /// Gap left between the hook and a hit surface; the sweep also casts this much further than the
    /// requested move.
    /// </summary>
    [Min(0f)] public float HookCollisionSkin = 0.015f;
    /// <summary>
    /// When true, the sweep runs up to three passes and slides the leftover motion along each
    /// contact; when false it stops at the first hit.
    /// </summary>
    public bool SlideAlongColliders = true;

    [Header("Integration events")]
    [Tooltip("有效抛竿中松开空格时触发一次，与鱼钩最终离竿/入水事件分开。")]
    public UnityEvent CastButtonReleased = new UnityEvent();
    [Tooltip("由 paogan 最高点的动画事件触发抛竿声音，每次抛竿最多一次。")]
    public UnityEvent CastRodPeakReached = new UnityEvent();
    [Tooltip("镜头回位后真正开始播放 shougan 动画时触发一次。")]
    public UnityEvent RecallAnimationStarted = new UnityEvent();
    /// <summary>
    /// Plain C# events: RecallStarted fires inside BeginRecall, and RecallCompleted fires after
    /// ResetCast has already returned the state to Ready.
    /// </summary>
    public event Action RecallStarted;
    public event Action RecallCompleted;
    /// <summary>
    /// HookReleased and MaximumSpeedReached both fire during release; in animation-only mode
    /// WaterEntered follows in the same call.
    /// </summary>
    public UnityEvent HookReleased = new UnityEvent();
    public UnityEvent MaximumSpeedReached = new UnityEvent();
    public UnityEvent WaterEntered = new UnityEvent();
    /// <summary>
    /// Raised right after the WaterEntered UnityEvent and passes this controller to the listener.
    /// </summary>
    public event Action<FishingCastController> OnWaterEntered;
    public UnityEvent CastReset = new UnityEvent();
    public UnityEvent UnderwaterControlStarted = new UnityEvent();

    public CastState State { get; private set; } = CastState.Ready;

    /// <summary>
    /// The script's own hook velocity. The Rigidbody2D's linearVelocity is kept at zero, so the
    /// physics engine never moves the hook by itself.
    /// </summary>
    public Vector2 Velocity { get; private set; }
    public Vector2 UnderwaterMoveInput { get; private set; }
    /// <summary>
    /// Set by SetQteInputLocked and by BeginRecall, and cleared by ResetCast; while true Update
    /// zeroes WASD input and skips the cast key.
    /// </summary>
    public bool QteInputLocked { get; private set; }
    public bool IsCatchSummaryOpen { get; private set; }
    public void SetCatchSummaryOpen(bool open) => IsCatchSummaryOpen = open;

    /// <summary>
    /// When the pulling fish changes, the simulated position is resynced to the hook's current
    /// world position and Velocity is zeroed, so flight resumes from wherever the fish left the
    /// hook. Passing the same fish again only updates the pull velocity.
    /// </summary>
    public void SetFishPull(Fish fish, Vector2 velocity)
    {
        if (pullingFish != fish && Hook != null) { flightPosition = Hook.position; Velocity = Vector2.zero; }
        if (hookCollider != null)
        {
            // The pre-pull trigger flag is saved only on the first non-null fish, so switching
            // directly from one fish to another keeps the original flag for the final restore.
            if (fish != null && !fishPullCollisionOverride)
            {
                hookTriggerBeforeFishPull = hookCollider.isTrigger;
                hookCollider.isTrigger = true;
                fishPullCollisionOverride = true;
            }
            else if (fish == null && fishPullCollisionOverride)
            {
                hookCollider.isTrigger = hookTriggerBeforeFishPull;
                fishPullCollisionOverride = false;
            }
        }
        // A hook can be captured by one fish, then released from the FSM before
        // FishHookSensor gets another OnDestroy opportunity. Never let that stale
        // previous fish keep applying its own struggle velocity.
        if (pullingFish != null && pullingFish != fish) pullingFish.SetStruggleVelocity(Vector2.zero);
        pullingFish = fish;
        fishPullVelocity = velocity;
        if (fish != null) fish.SetStruggleVelocity(velocity);
    }

    /// <summary>
    /// All four checks are needed because a fish can still be referenced after it has despawned or
    /// let go; the hook counts as fish-driven only while it is actually parented under that fish.
    /// </summary>
    public bool IsHookFishDriven => pullingFish != null && pullingFish.IsSpawned && pullingFish.IsAttachedToHook
                                    && Hook != null && Hook.IsChildOf(pullingFish.transform);

    public bool IsUnderwater => State == CastState.WaterSettling || State == CastState.Underwater;
    public bool CanControlHook => State == CastState.Underwater;
    public float MaximumFishingDepth => Equipment != null ? Equipment.MaximumFishingDepth : Mathf.Infinity;
    /// <summary>
    /// Example: WaterlineY 83.36 with a 30-unit maximum depth gives 53.36. With no equipment the
    /// depth is infinite, this becomes negative infinity, and the Max in ConstrainToLineDepth never
    /// raises the hook.
    /// </summary>
    public float MinimumHookY => WaterlineY - MaximumFishingDepth;
    /// <summary>
    /// The 0.03 tolerance lets SimulateFlight treat a hook resting on the limit as blocked and drop
    /// its downward fish-pull velocity.
    /// </summary>
    public bool IsAtLineDepthLimit =>
        IsUnderwater && Hook != null && Equipment != null && Hook.position.y <= MinimumHookY + 0.03f;
    /// <summary>
    /// Only raises y, and only while underwater with equipment present; airborne positions pass
    /// through unchanged.
    /// </summary>
    public Vector3 ConstrainToLineDepth(Vector3 position)
    {
        if (IsUnderwater && Equipment != null) position.y = Mathf.Max(position.y, MinimumHookY);
        return position;
    }
    public bool IsReleased => State == CastState.Accelerating || State == CastState.Airborne || IsUnderwater;
    public float ChargeElapsed { get; private set; }
    public bool IsRecalling => State == CastState.ReturningToPlayer || State == CastState.ReelingIn;

    public bool IsFishGuideOpen { get; private set; }
    /// <summary>
    /// Opening locks player movement and remembers the previous lock state; closing restores that
    /// state only if this method took the lock. A close while in Ready also ignores the cast key
    /// until it has been released once.
    /// </summary>
    public void SetFishGuideOpen(bool open)
    {
        if (IsFishGuideOpen == open) return;
        IsFishGuideOpen = open;
        UnderwaterMoveInput = Vector2.zero;
        if (open && playerMovement != null)
        {
            guideMovementWasLocked = playerMovement.MovementLocked;
            guideOwnedMovementLock = true;
            playerMovement.SetMovementLocked(true);
        }
        else if (!open)
        {
            if (guideOwnedMovementLock && playerMovement != null)
                playerMovement.SetMovementLocked(guideMovementWasLocked);
            guideOwnedMovementLock = false;
            // Keep guide-driven key presses out of the first charge of the resumed
            // idle stance.
            if (State == CastState.Ready) suppressCastUntilRelease = true;
        }
    }

    public bool IsSessionEnded { get; private set; }
    /// <summary>
    /// Allowed only from Ready with no guide open. The movement lock taken here is not recorded in
    /// ownsMovementLock, so ResetCast does not lift it, and nothing in this class clears
    /// IsSessionEnded.
    /// </summary>
    public bool EndFishingSession()
    {
        if (!isActiveAndEnabled || IsSessionEnded || IsFishGuideOpen || State != CastState.Ready) return false;
        IsSessionEnded = true;
        castButtonHeld = false;
        UnderwaterMoveInput = Vector2.zero;
        if (playerMovement != null) playerMovement.SetMovementLocked(true);
        return true;
    }

    public bool IsCastButtonHeld => castButtonHeld;

    public float WaterSettlingElapsed { get; private set; }
    public int CurrentUnderwaterZoneId { get; private set; }

    private void Awake() => Initialize();

    /// <summary>
    /// Serialized fields edited in the inspector bypass the property setters, so the same floors
    /// are applied here.
    /// </summary>
    private void OnValidate()
    {
        releaseSpeed = Mathf.Max(0f, releaseSpeed);
        airGravityScale = Mathf.Max(0f, airGravityScale);
        sinkSpeed = Mathf.Max(0.1f, sinkSpeed);
        entrySinkSpeed = Mathf.Max(0f, entrySinkSpeed);
        underwaterMoveSpeed = Mathf.Max(0f, underwaterMoveSpeed);
    }

    /// <summary>
    /// Retries the idle pose, because during Awake the Animator may not yet be active and
    /// PlayReadyAnimation returns without playing.
    /// </summary>
    private void Start()
    {
        if (initialized && State == CastState.Ready) PlayReadyAnimation();
    }

    /// <summary>
    /// Idempotent via the initialized flag. It must capture the hook's parent, local pose and body
    /// settings before changing the body. The hook body is then made kinematic, gravity-free and
    /// unsimulated, so it rides the rod until release. A missing hook or line disables the
    /// component, and initialized stays false.
    /// </summary>
    private void Initialize()
    {
        if (initialized) return;
        if (Equipment == null) Equipment = GetComponent<FishingEquipment>();
        if (PlayerAnimator == null) PlayerAnimator = GetComponent<Animator>();
        UpdateReleaseTiming();
        playerMovement = GetComponent<PlayerController2D>();
        if (Hook == null || FishingLine == null)
        {
            Debug.LogError("FishingCastController requires the existing hook and FishingLineLink.", this);
            enabled = false; return;
        }
        if (HookBody == null) HookBody = Hook.GetComponent<Rigidbody2D>();
        // A Rigidbody2D is added if the hook has none, so HookBody is non-null after a successful
        // Initialize.
        if (HookBody == null) HookBody = Hook.gameObject.AddComponent<Rigidbody2D>();

        originalHookBodyType = HookBody.bodyType;
        originalHookConstraints = HookBody.constraints;
        originalHookGravityScale = HookBody.gravityScale;
        originalHookInterpolation = HookBody.interpolation;
        originalHookCollisionMode = HookBody.collisionDetectionMode;
        hookParent = Hook.parent;
        hookLocalPosition = Hook.localPosition;
        hookLocalRotation = Hook.localRotation;
        hookLocalScale = Hook.localScale;
        lineParent = FishingLine.transform.parent;
        lineLocalPosition = FishingLine.transform.localPosition;
        lineLocalRotation = FishingLine.transform.localRotation;
        lineLocalScale = FishingLine.transform.localScale;
        hookCollider = Hook.GetComponent<Collider2D>();
        if (hookCollider != null) hookWasTrigger = hookCollider.isTrigger;
        HookBody.bodyType = RigidbodyType2D.Kinematic;
        HookBody.gravityScale = 0f;
        HookBody.simulated = false;
        castStateHash = Animator.StringToHash(CastStateName);
        initialized = true;
    }

    /// <summary>
    /// The clip lookup uses the text after the last dot. If there is no dot, LastIndexOf returns -1
    /// and the whole name is used. A missing or zero-length clip leaves ReleaseNormalizedTime at
    /// its current value.
    /// </summary>
    public void UpdateReleaseTiming()
    {
        if (CastAnimationClip == null && PlayerAnimator != null && PlayerAnimator.runtimeAnimatorController != null)
        {
            var key = CastStateName.Substring(CastStateName.LastIndexOf('.') + 1);
            foreach (var candidate in PlayerAnimator.runtimeAnimatorController.animationClips)
                if (candidate.name == key) { CastAnimationClip = candidate; break; }
        }
        if (CastAnimationClip != null && CastAnimationClip.length > 0f)
            ReleaseNormalizedTime = AnimationOnlyCast ? 1f
                : Mathf.Clamp01((CastAnimationClip.length - Mathf.Max(0f, ReleaseBeforeEnd)) / CastAnimationClip.length);
    }

    /// <summary>
    /// Polls the keyboard every frame. The early-outs run in priority order, so session end,
    /// recall, catch summary and guide all zero input before the QTE lock or focus checks are
    /// reached.
    /// </summary>
    private void Update()
    {
        if (IsSessionEnded || IsRecalling || IsCatchSummaryOpen || IsFishGuideOpen) { UnderwaterMoveInput = Vector2.zero; return; }
        if (!EnableKeyboardInput) return;
        if (QteInputLocked) { SetUnderwaterMoveInput(Vector2.zero); return; }

        var keyboard = Keyboard.current;
        // Mouse focus alone must not produce input; read the keyboard only
        // while Application.isFocused.
        if (!Application.isFocused || keyboard == null)
        {
            SetUnderwaterMoveInput(Vector2.zero);
            CancelChargeOnFocusLoss();
            return;
        }
        // The raw held state is passed every frame; HandleCastButton finds press and release edges
        // itself by comparing against castButtonHeld.
        HandleCastButton(keyboard[CastKey].isPressed, Time.deltaTime);
        // Each axis is in -1..1 from opposing keys cancelling; the diagonal (1, 1) is clamped to
        // length 1 in SetUnderwaterMoveInput.
        var axes = new Vector2(
            (keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f),
            (keyboard.wKey.isPressed ? 1f : 0f) - (keyboard.sKey.isPressed ? 1f : 0f));
        SetUnderwaterMoveInput(axes);
    }

    /// <summary>
    /// Input is kept only in the Underwater state, so during WaterSettling the hook always sinks
    /// regardless of keys held.
    /// </summary>
    public void SetUnderwaterMoveInput(Vector2 input)
    {
        UnderwaterMoveInput = State == CastState.Underwater && !QteInputLocked && !IsFishGuideOpen ? Vector2.ClampMagnitude(input, 1f) : Vector2.zero;
    }

    /// <summary>
    /// Unlocking also clears the fish pull, which restores the hook collider's trigger flag and
    /// zeroes the fish's struggle velocity.
    /// </summary>
    public void SetQteInputLocked(bool locked)
    {
        QteInputLocked = locked;
        if (!locked) SetFishPull(null, Vector2.zero);
        UnderwaterMoveInput = Vector2.zero;
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus) { UnderwaterMoveInput = Vector2.zero; CancelChargeOnFocusLoss(); }
    }

    /// <summary>
    /// Edge-driven: a cast starts only on the frame the key goes from up to down while Ready. While
    /// suppression is active a held key returns before castButtonHeld is updated, and the first
    /// unheld frame clears suppression and continues normally.
    /// </summary>
    public void HandleCastButton(bool held, float deltaTime)
    {
        if (IsSessionEnded || IsRecalling || IsCatchSummaryOpen || IsFishGuideOpen) return;
        if (suppressCastUntilRelease)
        {
            if (held) return;
            suppressCastUntilRelease = false;
        }
        if (!initialized) Initialize();
        if (!initialized) return;
        var wasHeld = castButtonHeld;
        castButtonHeld = held;
        // Fixed-power cast: begin charge on press; non-holding repeats do not accumulate.
        if (State == CastState.Ready && held && !wasHeld)
        {
            // castButtonHeld is already true here, so if the cast state is missing, another
            // attempt needs a full release and a new press.
            if (!CanPlayCast()) return;
            ChargeElapsed = 0f;
            AcquireMovementLock();
            ignoreCastUntilExit = false;
            castRodPeakNotified = false;
            if (FloatRig != null) FloatRig.BeginCastLineLock();
            State = CastState.RaisingRod;
            StartCastCameraFollow();
            PlayerAnimator.Play(castStateHash, 0, 0f);
        }
        // Key-up may interrupt only an actually started cast (not Ready).
        if (wasHeld && !held && (State == CastState.RaisingRod || State == CastState.RodRaised || State == CastState.Animating))
            CastButtonReleased.Invoke();
        if (!held && State == CastState.RodRaised)
            ResumeCastAnimation();
    }

    /// <summary>
    /// Called from LateUpdate once the raise point is reached. If the key is already up, the cast
    /// continues straight into the forward swing. Otherwise the animator is frozen at speed 0 and
    /// the previous speed is saved for RestoreAnimatorSpeed.
    /// </summary>
    public void PauseAtRodRaised()
    {
        if (State != CastState.RaisingRod) return;
        if (!castButtonHeld)
        {
            // Tap cast: the rod raise remains acknowledged, but the full
            // forward swing plays before the hook is released.
            State = CastState.Animating;
            return;
        }
        State = CastState.RodRaised;
        animatorSpeedBeforePause = PlayerAnimator.speed;
        ownsAnimatorPause = true;
        PlayerAnimator.speed = 0f;
    }

    public void ResumeCastAnimation()
    {
        if (State != CastState.RodRaised) return;
        RestoreAnimatorSpeed();
        State = CastState.Animating;
    }

    /// <summary>
    /// Meant for an animation event. The guards allow at most one notification per cast and only
    /// while layer 0 is really in the cast state, so stray events from other clips or during recall
    /// are dropped.
    /// </summary>
    public void PlayCastSoundAtRodPeak()
    {
        if (!isActiveAndEnabled || castRodPeakNotified || IsRecalling ||
            (State != CastState.Animating && State != CastState.RaisingRod && State != CastState.RodRaised) ||
            PlayerAnimator == null || !PlayerAnimator.isActiveAndEnabled ||
            PlayerAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash != castStateHash)
            return;
        castRodPeakNotified = true;
        CastRodPeakReached.Invoke();
    }

    /// <summary>
    /// Restores only a pause this component made, so an animator speed changed elsewhere is not
    /// overwritten.
    /// </summary>
    private void RestoreAnimatorSpeed()
    {
        if (!ownsAnimatorPause) return;
        if (PlayerAnimator != null) PlayerAnimator.speed = animatorSpeedBeforePause;
        ownsAnimatorPause = false;
    }

    /// <summary>
    /// Casts that have not released the hook are reset. An Animating cast is left to finish, and
    /// the held flag is cleared so the next focus gain needs a fresh press.
    /// </summary>
    private void CancelChargeOnFocusLoss()
    {
        if (State == CastState.Charging || State == CastState.RaisingRod || State == CastState.RodRaised) ResetCast();
        castButtonHeld = false;
    }

    /// <summary>
    /// Remembers whether movement was already locked so ResetCast can restore that exact state; the
    /// ownership flag makes repeated calls within one cast harmless.
    /// </summary>
    private void AcquireMovementLock()
    {
        // Animation event/deferred object activation can invoke a cast before
        // PlayerController2D has been enabled.
        if (playerMovement == null || !playerMovement.isActiveAndEnabled || ownsMovementLock) return;
        movementWasLocked = playerMovement.MovementLocked;
        ownsMovementLock = true;
        playerMovement.SetMovementLocked(true);
    }

    /// <summary>
    /// All three checks must pass; HasState on layer 0 prevents Play being called with a hash the
    /// controller does not contain.
    /// </summary>
    private bool CanPlayCast() =>
        PlayerAnimator != null && PlayerAnimator.isActiveAndEnabled && PlayerAnimator.HasState(0, castStateHash);

    private void PlayReadyAnimation()
    {
        // Initialize may run while this controller or Animator is still inactive.
        // The player's scene ready state is idle2, not the zero-clip Animator default
        // idle. The later Start retry performs the standby pose.
        if (PlayerAnimator == null || !PlayerAnimator.isActiveAndEnabled) return;
        var hash = Animator.StringToHash(ReadyStateName);
        if (PlayerAnimator.HasState(0, hash)) PlayerAnimator.Play(hash, 0, 0f);
    }

    /// <summary>
    /// Runs after the animator each frame. During recall it only advances the recall. Once
    /// released, it reapplies the simulated pose over anything else that moved the hook. Before
    /// release it samples the hook for launch velocity and drives the transitions by normalized
    /// time.
    /// </summary>
    private void LateUpdate()
    {
        if (!initialized) return;
        if (IsRecalling) { AdvanceRecall(Time.deltaTime); return; }
        if (IsReleased)
        {
            // Fish control mutates the hook's local position. Do not write world
            // transforms on top of that parent motion in the same frame.
            if (IsHookFishDriven)
            {
                flightPosition = Hook.position;
                flightRotation = Hook.rotation;
            }
            else
            {
                Hook.SetPositionAndRotation(flightPosition, flightRotation);
                Hook.localScale = flightScale;
            }
            return;
        }
        if (PlayerAnimator == null || !PlayerAnimator.isActiveAndEnabled) return;
        AnimatorStateInfo state = PlayerAnimator.GetCurrentAnimatorStateInfo(0);
        if (state.fullPathHash == castStateHash)
        {
            // The sample feeds the animation-velocity estimate in ReleaseHook and the fallback
            // release when the cast clip is interrupted.
            lastAnimatedHookPosition = Hook.position;
            lastAnimationSampleTime = Time.time;
            hasAnimationSample = true;
            // An interrupted cast is a new invocation. While the animator remains
            // inside the player's shared cast state for the final frames, ignore those
            // frames until it actually leaves and the script re-enters
            // Animating/RaisingRod. Otherwise an immediately following idle2 charge
            // can be hijacked into RodRaised while the old clip is still
            // visible but the script has already returned to idle.
            if (ignoreCastUntilExit) return;
            // A cast clip started by anything other than HandleCastButton or TryCast is adopted
            // here as an Animating cast with the same line lock and camera setup.
            if (State == CastState.Ready)
            {
                castRodPeakNotified = false;
                if (FloatRig != null) FloatRig.BeginCastLineLock();
                State = CastState.Animating;
                StartCastCameraFollow();
            }
            // Both checks can run in the same frame: a tap cast that reaches the raise point after
            // the release point switches to Animating and releases at once.
            if (State == CastState.RaisingRod && state.normalizedTime >= RaiseHoldNormalizedTime) PauseAtRodRaised();
            if (State == CastState.Animating && state.normalizedTime >= ReleaseNormalizedTime) ReleaseHook();
        }
        else
        {
            // Leaving the cast state clears the ignore flag, so the next entry into the cast state
            // is treated as a new cast.
            ignoreCastUntilExit = false;
            if (State == CastState.Animating && AnimationOnlyCast && hasAnimationSample)
            {
                // A player charge/state transition may interrupt the animation on
                // the release frame. In animation-only mode, retain that pose:
                // convert the last animated hook world position to loose flight
                // instead of dropping an already-begun cast.
                Hook.position = lastAnimatedHookPosition;
                ReleaseHook();
            }
            else if (State == CastState.Animating) State = CastState.Ready;
        }
    }

    /// <summary>Entry point for Animation Events already attached to the playback clip.</summary>
    public bool TryCast()
    {
        Initialize(); if (!initialized || IsCatchSummaryOpen || IsFishGuideOpen || State != CastState.Ready || !CanPlayCast()) return false;
        AcquireMovementLock();
        ignoreCastUntilExit = false;
        if (FloatRig != null) FloatRig.BeginCastLineLock();
        castRodPeakNotified = false;
        State = CastState.Animating; StartCastCameraFollow();
        PlayerAnimator.Play(castStateHash, 0, 0f); return true;
    }

    /// <summary>
    /// Accepts Ready as well as Animating, so it can be called directly. The runtime root is
    /// created in this object's scene so the reparented hook and line unload with it.
    /// </summary>
    public void ReleaseHook()
    {
        Initialize(); if (!initialized || (State != CastState.Ready && State != CastState.Animating)) return;
        if (RuntimeRoot == null)
        {
            GameObject root = new GameObject("FishingCastRuntime");
            SceneManager.MoveGameObjectToScene(root, gameObject.scene);
            RuntimeRoot = root.transform;
        }
        if (AnimationOnlyCast) { ReleaseAnimatedHookToWater(); return; }

        // Example: (1, 0.35) normalizes to about (0.944, 0.330). Facing left with a negative
        // lossyScale.x gives (-0.944, 0.330), which at speed 11 launches at about (-10.38, 3.63).
        castDirection = LaunchDirection.sqrMagnitude > 0.0001f ? LaunchDirection.normalized : Vector2.right;
        if (MirrorWithPlayerFacing) castDirection.x *= Mathf.Sign(transform.lossyScale.x);

        Vector2 launchVelocity = castDirection * Mathf.Max(0f, ReleaseSpeed);
        float animationTime = Time.time - lastAnimationSampleTime;
        // The animated velocity counts only if the last sample is under 0.15 s old, its speed
        // exceeds 0.5 (squared magnitude over 0.25) and it points forward. Example: forward speed
        // 8 with influence 0.18 adds 1.44 along the cast direction.
        if (AnimationVelocityInfluence > 0f && hasAnimationSample && animationTime > 0.0001f && animationTime < 0.15f)
        {
            Vector2 animationVelocity = ((Vector2)Hook.position - (Vector2)lastAnimatedHookPosition) / animationTime;
            if (animationVelocity.sqrMagnitude > 0.25f && Vector2.Dot(animationVelocity, castDirection) > 0f)
            {
                float forward = Mathf.Clamp(Vector2.Dot(animationVelocity, castDirection), -releaseSpeed * 0.5f, releaseSpeed * 0.5f);
                launchVelocity += castDirection * forward * AnimationVelocityInfluence;
            }
        }

        // Reparenting with worldPositionStays keeps the hook's current pose while cutting it loose
        // from the rod's animated hierarchy.
        Hook.SetParent(RuntimeRoot, true);
        FishingLine.transform.SetParent(RuntimeRoot, true);
        flightPosition = Hook.position;
        flightRotation = Hook.rotation;
        flightScale = Hook.localScale;
        Velocity = launchVelocity;
        // The body is made dynamic and simulated so contacts and triggers register, but gravity
        // and linear velocity stay zero because SimulateFlight positions it explicitly each step.
        HookBody.bodyType = RigidbodyType2D.Dynamic;
        HookBody.gravityScale = 0f;
        HookBody.interpolation = RigidbodyInterpolation2D.None;
        HookBody.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        HookBody.constraints = RigidbodyConstraints2D.FreezeRotation;
        HookBody.simulated = true;
        HookBody.position = flightPosition;
        HookBody.linearVelocity = Vector2.zero;
        if (hookCollider != null) hookCollider.isTrigger = false;
        // Marks the camera as started so BeginCameraFollow cannot fire MaximumSpeedReached a
        // second time for this cast.
        State = CastState.Airborne; cameraStarted = true;
        FishingLine.BeginSoftRope(Velocity);
        HookReleased.Invoke(); StartCastCameraFollow(); MaximumSpeedReached.Invoke();
    }

    /// <summary>Animation-only entry: the full paogan animation is the projectile.
    /// The loose hook starts at its released world position, no higher than the
    /// water surface, and enters the water immediately.</summary>
    private void ReleaseAnimatedHookToWater()
    {
        Hook.SetParent(RuntimeRoot, true);
        FishingLine.transform.SetParent(RuntimeRoot, true);
        flightPosition = Hook.position;
        // Example: a sampled surface of 83.5 with EntryDepth 0.05 puts the hook at y 83.45 or
        // lower; a hook already deeper keeps its y.
        flightPosition.y = Mathf.Min(flightPosition.y, SampleWaterHeight(flightPosition.x) - Mathf.Max(0.01f, EntryDepth));
        flightRotation = Quaternion.identity;
        flightScale = Hook.localScale;
        Velocity = Vector2.zero;
        HookBody.bodyType = RigidbodyType2D.Dynamic;
        HookBody.gravityScale = 0f;
        HookBody.interpolation = RigidbodyInterpolation2D.None;
        HookBody.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        HookBody.constraints = RigidbodyConstraints2D.FreezeRotation;
        HookBody.simulated = true;
        HookBody.position = flightPosition;
        HookBody.linearVelocity = Vector2.zero;
        Hook.SetPositionAndRotation(flightPosition, flightRotation);
        if (hookCollider != null) hookCollider.isTrigger = false;
        State = CastState.Airborne;
        HookReleased.Invoke();
        cameraStarted = true;
        StartCastCameraFollow();
        MaximumSpeedReached.Invoke();
        // The state was just set to Airborne, so EnterWater's IsReleased guard passes and the hook
        // is in WaterSettling before this method returns.
        EnterWater();
    }

    private void FixedUpdate()
    {
        if (!initialized || !IsReleased || Hook == null) return;
        SimulateFlight(Time.fixedDeltaTime);
    }

    /// <summary>
    /// Public so it can be stepped with any positive delta. The fish-driven branch only mirrors the
    /// fish's pull into Velocity for the line, drops downward pull at the depth limit and updates
    /// the zone. Collision and the water ceiling are skipped in that branch.
    /// </summary>
    public void SimulateFlight(float deltaTime)
    {
        if (!IsReleased || IsFishGuideOpen || deltaTime <= 0f) return;
        if (IsHookFishDriven)
        {
            flightPosition = Hook.position;
            Velocity = fishPullVelocity;
            if (IsAtLineDepthLimit && Velocity.y < 0f) Velocity = new Vector2(Velocity.x, 0f);
            HookBody.linearVelocity = Vector2.zero;
            FishingLine.SetHookVelocity(Velocity);
            UpdateUnderwaterZone();
            return;
        }
        // Keep collision deterministic after a debugger/window pause.
        float dt = Mathf.Min(deltaTime, 0.05f);
        Vector2 displacement;

        if (State == CastState.Airborne)
        {
            Vector2 gravity = Physics2D.gravity * AirGravityScale;
            // Constant-acceleration step: with default gravity (0, -9.81) scaled by 1.4, a 0.02 s
            // step adds about -0.0027 to y on top of Velocity * dt.
            displacement = Velocity * dt + gravity * (0.5f * dt * dt);
            Velocity += gravity * dt;
        }
        else
        {
            if (State == CastState.WaterSettling)
            {
                WaterSettlingElapsed += dt;
                // The epsilon absorbs float drift, so a 2 s delay reached as 100 steps of 0.02
                // still unlocks on the hundredth step.
                if (WaterSettlingElapsed + 0.0001f >= WaterControlDelay) EnableUnderwaterControl();
            }
            Vector2 waterCurrent = FishingLine != null ? FishingLine.WaterCurrent : Vector2.zero;
            bool controlled = CanControlHook && UnderwaterMoveInput.sqrMagnitude > 0.0001f;
            // Example: input (1, 0), speed 8 and a current of (0.5, 0) target (8.5, 0); without
            // input the target is the current plus a straight sink.
            Vector2 targetVelocity = waterCurrent + (controlled
                ? UnderwaterMoveInput * Mathf.Max(0f, UnderwaterMoveSpeed)
                : Vector2.down * (State == CastState.WaterSettling ? EntrySinkSpeed : SinkSpeed));
            float response = controlled ? Mathf.Max(0.01f, UnderwaterControlResponse) : WaterVelocityResponse;
            // Using 1 - exp(-rate * dt) makes the approach independent of step size.
            Velocity = Vector2.Lerp(Velocity, targetVelocity, 1f - Mathf.Exp(-response * dt));
            displacement = Velocity * dt;
        }

        Vector3 start = flightPosition;
        flightPosition += (Vector3)displacement;
        if (IsUnderwater)
        {
            flightRotation = Quaternion.identity;
            HookBody.rotation = 0f;
            Hook.rotation = flightRotation;
            // Keep the hook below the wave surface and, once armed, below the
            // underwater boundary's ceiling.
            float waterLimitY = SampleWaterHeight(flightPosition.x) - Mathf.Max(0.01f, EntryDepth);
            // Once armed, the boundary can lower the ceiling below the wave line; the lower of the
            // two limits wins, and upward speed is removed when the hook is clamped.
            if (WaterBoundary != null && WaterBoundary.IsArmed)
                waterLimitY = Mathf.Min(waterLimitY, WaterBoundary.MaximumHookY(hookCollider));
            if (flightPosition.y > waterLimitY) { flightPosition.y = waterLimitY; Velocity = new Vector2(Velocity.x, Mathf.Min(0f, Velocity.y)); }
            ConstrainToStreamedMap();
        }
        // While a fish pulls the hook its collider is a trigger; skip solid
        // collision so the pull is not blocked.
        if (!fishPullCollisionOverride) flightPosition = ResolveHookCollision(start, flightPosition);
        if (IsUnderwater)
        {
            flightPosition = ConstrainToLineDepth(flightPosition);
            if (flightPosition.y <= MinimumHookY + 0.0001f && Velocity.y < 0f)
                Velocity = new Vector2(Velocity.x, 0f);
        }
        // Body and transform are both set to the same point, and body velocity is zeroed again so
        // the physics step adds no motion of its own.
        HookBody.position = flightPosition;
        HookBody.linearVelocity = Vector2.zero;
        Hook.position = flightPosition;
        FishingLine.SetHookVelocity(Velocity);

        if (!IsUnderwater)
        {
            // Entry needs the hook EntryDepth below the surface and either a downward crossing or
            // non-upward motion. Example: surface 83.36, start 84.0 gives 0.69 > 0, and new y
            // 83.30 gives -0.01, so the hook enters.
            float beforeSurface = start.y - SampleWaterHeight(start.x) + EntryDepth;
            if (flightPosition.y - SampleWaterHeight(flightPosition.x) + EntryDepth <= 0f &&
                (beforeSurface > 0f || Velocity.y <= 0f)) EnterWater();
        }

        if (IsUnderwater) UpdateUnderwaterZone();
    }

    /// <summary>
    /// Deterministic kinematic sweep. Each translation is cast and capped before
    /// penetration; only the tangential component is retained that frame, so no
    /// post-contact correction can create a hook-tunneling jitter.
    /// </summary>
    private Vector3 ResolveHookCollision(Vector3 start, Vector3 target)
    {
        // Without an enabled collider or a simulated body, the target is returned unchanged and
        // the hook passes through geometry.
        if (hookCollider == null || !hookCollider.enabled || !HookBody.simulated) return target;
        var requested = (Vector2)(target - start);
        if (requested.sqrMagnitude < 0.000001f) return target;

        var position = (Vector2)start;
        // The cast starts from the collider's bounds centre, not the transform pivot, so the
        // offset is carried through each pass.
        var localCenter = (Vector2)(hookCollider.bounds.center - start);
        // The circle radius is the larger half-extent of the collider's bounds.
        float radius = Mathf.Max(hookCollider.bounds.extents.x, hookCollider.bounds.extents.y);
        var filter = new ContactFilter2D { useLayerMask = true, useTriggers = false, layerMask = HookCollisionLayers };
        float skin = Mathf.Max(0f, HookCollisionSkin);

        for (int pass = 0; pass < (SlideAlongColliders ? 3 : 1) && requested.sqrMagnitude > 0.000001f; pass++)
        {
            float distance = requested.magnitude;
            Vector2 direction = requested / distance;
            // Only the first 16 hits fit in hookCastHits; any further hits in one cast are not
            // examined.
            int hitCount = Physics2D.CircleCast(position + localCenter, radius, direction,
                filter, hookCastHits, distance + skin);
            int nearest = -1;
            float nearestDistance = Mathf.Infinity;
            for (int i = 0; i < hitCount; i++)
            {
                var candidate = hookCastHits[i].collider;
                // Triggers, the hook itself and anything on or under this object are ignored, so
                // the rod and player never block their own hook.
                if (candidate == null || candidate == hookCollider || candidate.isTrigger) continue;
                if (candidate.attachedRigidbody == HookBody || candidate.transform == transform ||
                    candidate.transform.IsChildOf(transform)) continue;
                if (hookCastHits[i].distance >= nearestDistance) continue;
                nearestDistance = hookCastHits[i].distance;
                nearest = i;
            }
            if (nearest < 0) return position + requested;

            var hit = hookCastHits[nearest];
            // Example: a hit at 0.30 with skin 0.015 advances 0.285 along the direction; a hit
            // inside the skin advances 0.
            float advance = Mathf.Clamp(hit.distance - skin, 0f, distance);
            position += direction * advance;
            var remainder = requested - direction * advance;

            // Cancel motion along the contact normal for both velocity and
            // underwater WASD input.
            Velocity -= hit.normal * Vector2.Dot(Velocity, hit.normal);
            if (CanControlHook) UnderwaterMoveInput -= hit.normal * Vector2.Dot(UnderwaterMoveInput, hit.normal);
            requested = remainder - hit.normal * Vector2.Dot(remainder, hit.normal);
            if (!SlideAlongColliders) break;
        }
        // Any motion still left after the last pass is discarded rather than applied.
        return position;
    }

    private void StartCastCameraFollow()
    {
        // Skipped when the camera already targets the hook, so repeated calls during one cast do
        // not restart the follow.
        if (HookCamera != null && Hook != null && HookCamera.Target != Hook)
            HookCamera.BeginFollow(Hook, false);
    }

    /// <summary>
    /// Guarded by cameraStarted, which every release path sets to true.
    /// </summary>
    private void BeginCameraFollow()
    {
        if (cameraStarted) return;
        cameraStarted = true;
        if (State == CastState.Accelerating) State = CastState.Airborne;
        if (HookCamera != null) HookCamera.BeginFollow(Hook, true);
        MaximumSpeedReached.Invoke();
    }

    /// <summary>
    /// Baseline plus wave displacement at that x; an inactive wave surface yields the flat
    /// waterline.
    /// </summary>
    public float SampleWaterHeight(float worldX) =>
        WaterlineY + (WaterSurface != null && WaterSurface.isActiveAndEnabled ? WaterSurface.SampleDisplacement(worldX) : 0f);

    /// <summary>
    /// Requires a released hook that is not yet underwater. The velocity is seeded with the current
    /// plus the entry sink, so smoothing starts from a sinking motion rather than the flight speed.
    /// The zone check uses the hook camera's view size.
    /// </summary>
    public void EnterWater()
    {
        if (!IsReleased || IsUnderwater) return;
        State = CastState.WaterSettling;
        flightPosition = ConstrainToLineDepth(flightPosition);
        HookBody.position = flightPosition;
        // Enable the camera's map boundary.
        if (HookCamera != null) HookCamera.SetMapConstraint(true);
        flightRotation = Quaternion.identity;
        HookBody.rotation = 0f; HookBody.angularVelocity = 0f;
        Hook.SetPositionAndRotation(flightPosition, flightRotation);
        WaterSettlingElapsed = 0f; UnderwaterMoveInput = Vector2.zero;
        AcquireMovementLock();
        Velocity = (FishingLine != null ? FishingLine.WaterCurrent : Vector2.zero) + Vector2.down * EntrySinkSpeed;
        if (FloatRig != null) FloatRig.RefreshPose();
        FishingLine.BeginSurfaceTether(Velocity, WaterSurface, WaterlineY);
        if (ZoneManager == null) ZoneManager = MapZoneManager.Instance;
        if (ZoneManager != null)
        {
            // Evaluate zones at the hook using the hook camera's view size.
            if (HookCamera != null) ZoneManager.TargetCamera = HookCamera.GetComponent<Camera>();
            Camera c = ZoneManager.TargetCamera;
            // Example: orthographicSize 5 at a 16:9 aspect gives a half-view of about (8.89, 5); a
            // perspective or missing camera gives zero.
            Vector2 viewHalf = c != null && c.orthographic
                ? new Vector2(c.orthographicSize * c.aspect, c.orthographicSize)
                : Vector2.zero;
            ZoneManager.EvaluateAtPosition(Hook.position, viewHalf);
        }
        UpdateUnderwaterZone();
        WaterEntered.Invoke();
        OnWaterEntered?.Invoke(this);
        if (WaterControlDelay <= 0f) EnableUnderwaterControl();
    }

    /// <summary>
    /// Only promotes from WaterSettling. The UnderwaterControlStarted event is sent once per cast,
    /// and ResetCast clears the flag.
    /// </summary>
    private void EnableUnderwaterControl()
    {
        if (State != CastState.WaterSettling) return;
        State = CastState.Underwater;
        UnderwaterMoveInput = Vector2.zero;
        if (WaterBoundary != null) WaterBoundary.Arm(this);
        if (underwaterControlEventSent) return;
        underwaterControlEventSent = true;
        UnderwaterControlStarted.Invoke();
    }

    /// <summary>Called by the water trigger after Physics2D has processed the
    /// submerged hook. This catches fast upward motion from spill locations that
    /// can otherwise cross the trigger between two FixedUpdate simulation steps.</summary>
    public void EnforceUnderwaterBoundary()
    {
        // A hooked fish owns the hook locally and may move it above the still
        // waterline.
        if (IsHookFishDriven) return;
        if (!CanControlHook || WaterBoundary == null || !WaterBoundary.IsArmed) return;

        // Same ceiling as the underwater clamp in SimulateFlight: the lower of the wave line less
        // the entry depth and the boundary's maximum.
        float surface = Mathf.Min(SampleWaterHeight(flightPosition.x) - Mathf.Max(0.01f, EntryDepth),
            WaterBoundary.MaximumHookY(hookCollider));
        if (flightPosition.y <= surface) return;

        flightPosition.y = surface;
        Velocity = new Vector2(Velocity.x, Mathf.Min(0f, Velocity.y));
        HookBody.position = flightPosition;
        Hook.position = flightPosition;
        FishingLine.SetHookVelocity(Velocity);
    }

    /// <summary>
    /// A zone ID of 0 means no zone was found or no zone manager exists.
    /// </summary>
    private void UpdateUnderwaterZone()
    {
        if (ZoneManager == null) ZoneManager = MapZoneManager.Instance;
        MapZone zone = ZoneManager != null ? ZoneManager.FindZoneForPivot(Hook.position) : null;
        CurrentUnderwaterZoneId = zone != null ? zone.ZoneID : 0;
    }

    /// <summary>
    /// Takes the union of all zone rectangles. Example: zones spanning x 0..20 with padding 1 clamp
    /// x to 1..19, while a 2-wide map caps the padding at 0.5. Velocity on a clamped axis is
    /// zeroed.
    /// </summary>
    private void ConstrainToStreamedMap()
    {
        if (!KeepInsideStreamedMap) return;
        if (ZoneManager == null) ZoneManager = MapZoneManager.Instance;
        if (ZoneManager == null || ZoneManager.Zones.Count == 0) return;

        float minX = float.PositiveInfinity, maxX = float.NegativeInfinity, minY = float.PositiveInfinity;
        foreach (MapZone zone in ZoneManager.Zones)
        {
            minX = Mathf.Min(minX, zone.xMin); maxX = Mathf.Max(maxX, zone.xMax); minY = Mathf.Min(minY, zone.yMin);
        }
        float pad = Mathf.Min(Mathf.Max(0.01f, MapEdgePadding), (maxX - minX) * 0.25f);
        float x = Mathf.Clamp(flightPosition.x, minX + pad, maxX - pad);
        // Do not block the raised lure at the loaded-map ceiling: the map max
        // Y is often the sky/cloud extent.  Maintain only the hook preview's own
        // minimum boundary; its horizontal edge constraint remains separate.
        float y = Mathf.Max(flightPosition.y, minY + Mathf.Max(0.01f, MapEdgePadding));
        if (x != flightPosition.x) Velocity = new Vector2(0f, Velocity.y);
        if (y != flightPosition.y) Velocity = new Vector2(Velocity.x, 0f);
        flightPosition = new Vector3(x, y, flightPosition.z);
    }

    public bool BeginRecall()
    {
        Initialize();
        if (!initialized || IsFishGuideOpen || !IsUnderwater || Hook == null || RecallAnimationClip == null ||
            PlayerAnimator == null || !PlayerAnimator.isActiveAndEnabled ||
            !PlayerAnimator.HasState(0, Animator.StringToHash(RecallStateName))) return false;

        // The parking point is the float's position, or the wave surface directly above the hook
        // when no float rig exists.
        recallSurfacePosition = FloatRig != null
            ? FloatRig.transform.position
            : new Vector3(Hook.position.x, SampleWaterHeight(Hook.position.x), Hook.position.z);
        // Order matters: state and locks first, then the fish is released and the pull cleared,
        // and then the hook is parked. QteInputLocked stays set so WASD input remains zero until
        // ResetCast.
        State = CastState.ReturningToPlayer;
        // ignoreCastUntilExit keeps a lingering cast-state frame from being adopted as a new cast
        // during recall.
        castButtonHeld = false; ignoreCastUntilExit = true; hasAnimationSample = false;
        UnderwaterMoveInput = Vector2.zero; RestoreAnimatorSpeed();
        AcquireMovementLock();
        RecallStarted?.Invoke();
        FishHookSensor fishSensor = Hook.GetComponent<FishHookSensor>();
        if (fishSensor != null && fishSensor.CurrentFish != null) fishSensor.CurrentFish.CancelHook();
        SetFishPull(null, Vector2.zero); QteInputLocked = true;
        if (WaterBoundary != null) WaterBoundary.Disarm();

        if (HookBody != null)
        {
            HookBody.linearVelocity = Vector2.zero;
            HookBody.angularVelocity = 0f;
            HookBody.simulated = false;
        }
        if (FloatRig != null) FloatRig.BeginRecall();
        // The hook may still sit under a fish's transform, so it is moved back under the runtime
        // root before it is parked.
        if (Hook.parent != RuntimeRoot) Hook.SetParent(RuntimeRoot, true);
        Hook.SetPositionAndRotation(recallSurfacePosition, Quaternion.identity);
        if (FloatRig != null) FloatRig.transform.position = recallSurfacePosition;
        flightPosition = recallSurfacePosition;
        Velocity = Vector2.zero;
        if (FishingLine != null) { FishingLine.DisconnectWaterSurface(); FishingLine.ResetLine(); }

        recallAnimationElapsed = 0f;
        if (HookCamera != null) HookCamera.BeginReturnToPlayer(transform);
        else StartRecallAnimation();
        return true;
    }

    /// <summary>
    /// Called from LateUpdate while recalling. In ReturningToPlayer it holds the hook and float
    /// still; in ReelingIn it blends the hook from the surface toward the recall animation.
    /// </summary>
    public void AdvanceRecall(float deltaTime)
    {
        if (State == CastState.ReturningToPlayer)
        {
            // Hold the hook and float at the surface while the camera returns.
            Hook.SetPositionAndRotation(recallSurfacePosition, Quaternion.identity);
            if (FloatRig != null) FloatRig.transform.position = recallSurfacePosition;
            // Start the recall animation once the camera is near the player, or
            // immediately if no returning camera is available.
            bool proceed = HookCamera == null || !HookCamera.isActiveAndEnabled || !HookCamera.IsReturningToPlayer ||
                Vector2.Distance(HookCamera.transform.position, transform.position) <= Mathf.Max(0.01f, RecallAnimationStartDistance);
            if (proceed) StartRecallAnimation();
            return;
        }
        if (State != CastState.ReelingIn || deltaTime <= 0f) return;
        var currentState = PlayerAnimator.GetCurrentAnimatorStateInfo(0);
        if (currentState.fullPathHash != Animator.StringToHash(RecallStateName)) return;

        recallAnimationElapsed += Mathf.Max(0f, deltaTime);
        float progress = Mathf.Clamp01(currentState.normalizedTime);
        // Adds the recorded offset scaled by 1 - SmoothStep(progress): the full offset at progress
        // 0, half at 0.5, none at 1.
        Hook.position += recallAnimationWorldOffset * (1f - Mathf.SmoothStep(0f, 1f, progress));
        if (progress >= 1f)
        {
            // ResetCast runs first, so RecallCompleted listeners already see the Ready state and
            // restored transforms.
            ResetCast();
            RecallCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Reparents the hook and line to their original parents while keeping world pose. It forces
    /// the animator to always animate at speed 1, saving both settings for ResetCast. The existing
    /// comment's offset example: surface (10, 83) with an animated hook at (2, 86) records (8, -3).
    /// </summary>
    private void StartRecallAnimation()
    {
        if (State != CastState.ReturningToPlayer) return;
        State = CastState.ReelingIn;
        Hook.SetParent(hookParent, true);
        Hook.localScale = hookLocalScale;
        if (FishingLine != null) FishingLine.transform.SetParent(lineParent, true);
        animatorSpeedBeforeRecall = PlayerAnimator.speed;
        animatorCullingBeforeRecall = PlayerAnimator.cullingMode;
        ownsRecallAnimatorSpeed = true;
        PlayerAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        PlayerAnimator.speed = 1f;
        PlayerAnimator.Play(Animator.StringToHash(RecallStateName), 0, 0f);
        // Evaluate the first recall frame, then record the hook's offset
        // from the shared surface start.
        PlayerAnimator.Update(0f);
        recallAnimationWorldOffset = recallSurfacePosition - Hook.position;
        Hook.position = recallSurfacePosition;
        if (FloatRig != null) FloatRig.transform.position = recallSurfacePosition;
        recallAnimationElapsed = 0f;
        RecallAnimationStarted.Invoke();
    }

    public void ResetCast()
    {
        if (!initialized) return;
        // Captured before the state changes so the camera is restored only for a cancel, not after
        // a completed recall.
        bool recallStarted = IsRecalling;
        QteInputLocked = false; SetFishPull(null, Vector2.zero);
        RestoreAnimatorSpeed();
        if (FishingLine != null) FishingLine.DisconnectWaterSurface();
        if (WaterBoundary != null) WaterBoundary.Disarm();
        // The recall camera must stay on the float while the return animation
        // advances. Restore to the player only for cancellation before that.
        if (HookCamera != null && !recallStarted) HookCamera.RestoreCamera();
        if (ownsRecallAnimatorSpeed && PlayerAnimator != null)
        {
            PlayerAnimator.speed = animatorSpeedBeforeRecall;
            PlayerAnimator.cullingMode = animatorCullingBeforeRecall;
        }
        ownsRecallAnimatorSpeed = false;
        if (FloatRig != null) FloatRig.EndRecall();
        if (Hook != null)
        {
            // Never destroy a scene fish, but a hook that left FSM Hooked must not
            // remain parented to the fish or re-enter gameplay when it unloads.
            var fishSensor = Hook.GetComponent<FishHookSensor>();
            // The fish's hook is cancelled before reparenting, so the hook is restored from a
            // known parent.
            if (fishSensor != null && fishSensor.CurrentFish != null) fishSensor.CurrentFish.CancelHook();
            // Reparenting without keeping the world pose, followed by the saved local values,
            // returns the hook exactly to its rest pose under the rod.
            Hook.SetParent(hookParent, false);
            Hook.localPosition = hookLocalPosition;
            Hook.localRotation = hookLocalRotation;
            Hook.localScale = hookLocalScale;
            if (hookCollider != null) hookCollider.isTrigger = hookWasTrigger;
        }
        if (HookBody != null)
        {
            HookBody.linearVelocity = Vector2.zero;
            HookBody.angularVelocity = 0f;
            HookBody.bodyType = originalHookBodyType;
            HookBody.gravityScale = originalHookGravityScale;
            HookBody.interpolation = originalHookInterpolation;
            HookBody.collisionDetectionMode = originalHookCollisionMode;
            HookBody.constraints = originalHookConstraints;
            HookBody.simulated = false;
        }
        if (FishingLine != null)
        {
            FishingLine.transform.SetParent(lineParent, false);
            FishingLine.transform.localPosition = lineLocalPosition;
            FishingLine.transform.localRotation = lineLocalRotation;
            FishingLine.transform.localScale = lineLocalScale;
            FishingLine.ResetLine();
        }
        State = CastState.Ready;
        // Release the cast line lock so the resting rod line shows again.
        if (FloatRig != null) FloatRig.EndCastLineLock();
        Velocity = Vector2.zero; UnderwaterMoveInput = Vector2.zero;
        ChargeElapsed = WaterSettlingElapsed = 0f; hasAnimationSample = false; underwaterControlEventSent = false;
        castButtonHeld = false;
        // Restores the movement lock only if AcquireMovementLock took it, putting back whatever
        // lock state existed before.
        if (ownsMovementLock) { if (playerMovement != null) playerMovement.SetMovementLocked(movementWasLocked); ownsMovementLock = false; }
        cameraStarted = false; castRodPeakNotified = false; CurrentUnderwaterZoneId = 0;
        // Ignore the animator's cast state until it has left it once, so a
        // lingering cast frame cannot start a new cast from Ready.
        ignoreCastUntilExit = true;
        PlayReadyAnimation();
        // Zones are refreshed after the hook returns to the rod.
        if (ZoneManager != null) ZoneManager.RefreshNow();
        CastReset.Invoke();
    }

    /// <summary>
    /// Disabling mid-cast resets everything, so the hook, line, camera and locks are not left in a
    /// flight or recall state.
    /// </summary>
    private void OnDisable() { if (initialized && State != CastState.Ready) ResetCast(); }

    /// <summary>
    /// Set only through SetFishPull; IsHookFishDriven and SimulateFlight read them.
    /// </summary>
    private Fish pullingFish;
    private Vector2 fishPullVelocity;
    /// <summary>
    /// The override flag marks that the collider was made a trigger for a fish pull; the saved flag
    /// is what it had before.
    /// </summary>
    private bool fishPullCollisionOverride, hookTriggerBeforeFishPull;
    private bool guideOwnedMovementLock, guideMovementWasLocked, suppressCastUntilRelease;
    /// <summary>
    /// Rest hierarchy and local pose captured once in Initialize and reapplied by ResetCast and
    /// StartRecallAnimation.
    /// </summary>
    private Transform hookParent, lineParent;
    private Vector3 hookLocalPosition, hookLocalScale, lineLocalPosition, lineLocalScale;
    private Quaternion hookLocalRotation, lineLocalRotation;
    /// <summary>
    /// Authoritative hook pose while released: SimulateFlight writes it and LateUpdate reapplies it
    /// unless a fish is driving the hook.
    /// </summary>
    private Quaternion flightRotation;
    private Vector3 flightPosition, flightScale;
    private Vector2 castDirection;
    /// <summary>
    /// ignoreCastUntilExit is set by ResetCast and BeginRecall and cleared when the animator leaves
    /// the cast state or a new cast starts.
    /// </summary>
    private bool initialized, cameraStarted, ignoreCastUntilExit;
    private bool hookWasTrigger, castRodPeakNotified;
    private Collider2D hookCollider;
    private int castStateHash;
    /// <summary>
    /// Both saves default to 1, so a restore without a recorded save still leaves the animator
    /// running.
    /// </summary>
    private float animatorSpeedBeforePause = 1f, animatorSpeedBeforeRecall = 1f;
    private PlayerController2D playerMovement;
    private bool ownsMovementLock, movementWasLocked, castButtonHeld;
    private bool ownsAnimatorPause;
    private Vector3 lastAnimatedHookPosition;
    private float lastAnimationSampleTime;
    private bool hasAnimationSample;
    /// <summary>
    /// Reused buffer for the non-allocating CircleCast; its length of 16 caps how many hits one
    /// cast can report.
    /// </summary>
    private readonly RaycastHit2D[] hookCastHits = new RaycastHit2D[16];
    private Vector3 recallSurfacePosition;
    /// <summary>
    /// Difference between the parking point and the first evaluated recall-animation hook position,
    /// consumed by AdvanceRecall.
    /// </summary>
    private Vector3 recallAnimationWorldOffset;
    private float recallAnimationElapsed;
    private AnimatorCullingMode animatorCullingBeforeRecall;
    private bool ownsRecallAnimatorSpeed;
    private bool underwaterControlEventSent;
    private RigidbodyType2D originalHookBodyType;
    private RigidbodyConstraints2D originalHookConstraints;
    private float originalHookGravityScale;
    private RigidbodyInterpolation2D originalHookInterpolation;
    private CollisionDetectionMode2D originalHookCollisionMode;
}

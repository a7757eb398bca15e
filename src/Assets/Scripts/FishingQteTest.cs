/*
 * Runs the fight with a hooked fish as a quick-time sequence and schedules the hook's water-entry
 * splash and struggle bursts. Cast and spawner events reach HandleWaterEntry and BeginForFish.
 * BeginForFish binds one fish, builds a FishingQteSession and alternates timed rage phases, where
 * only holding W matters, with input windows where arrow presses also count. Update reads the
 * keyboard into SimulateInput, which steps the session. FixedUpdate pushes the fish's pull every
 * physics step. All of this hangs on presentationActive and the bound fish plus its spawn version,
 * and it lasts until Finish or CancelQte releases them.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Fishing.Shop;

[DisallowMultipleComponent]
public sealed class FishingQteTest : MonoBehaviour
{
    /// <summary>
    /// Both delays count from the same HandleWaterEntry call, so with the defaults of 1 and 2 the
    /// splash plays one second before the struggle burst; both are dropped if the hook leaves the
    /// water before they fire.
    /// </summary>
    [Tooltip("鱼钩入水后，等待多少游戏秒再播放 Particle System 入水粒子。")]
    [Min(0f)]
    public float WaterEntryParticleDelay = 1f;

    [Tooltip("鱼钩入水后，等待多少游戏秒再播放 Struggle 粒子。")]
    [Min(0f)]
    public float WaterEntryStruggleDelay = 2f;

    /// <summary>
    /// After this many seconds the entry burst is stopped, unless rage presentation has taken over
    /// the struggle emitter by then.
    /// </summary>
    [Tooltip("入水触发的 Struggle 粒子播放时长（秒）。")]
    [Min(0f)]
    public float WaterEntryStruggleDuration = 5f;

    [Header("Existing scene references")]
    public FishingCastController Cast;
    public FishingQteView View;
    public ParticleSystem WaterEntryParticles;
    public ParticleSystem StruggleParticles;
    public FishZoneSpawner FishSpawner;

    [Header("Species and equipment difficulty")]
    public FishingEquipment Equipment;
    public bool ListenForDebugFishBites = true;
    public bool ReadKeyboard = true;
    public bool ApplyEquipmentRules = true;
    [HideInInspector] public float BiteDelay;
    [HideInInspector] public float AutomaticCatchSeconds;
    [HideInInspector] public float SlowWindowSeconds;
    [HideInInspector] public float UnderpoweredEscapeSeconds;
    [HideInInspector] public float UncatchableQteSeconds;

    [Header("Rage and valid input windows")]
    public Vector2 RushSeconds = new Vector2(8f, 12f);
    public Vector2 InputWindowSeconds = new Vector2(4f, 5f);
    public Vector2 RushDirectionSeconds = new Vector2(2f, 3f);
    /// <summary>
    /// The count is clamped to 1..2 where it is used; with 2 the cycle is rush, window, rush,
    /// window, and a session still running when the last window expires resolves as a failure.
    /// </summary>
    [Range(1,2)] public int MaximumRages = 2;
    [Min(0.1f)] public float RushSpeedMultiplier = 2f;
    [Min(0.1f)] public float SlowSpeedMultiplier = 1f;

    [Header("Tension lost per second during rage")]
    [Min(0.001f)] public float RushHeldWDrain = 0.015f;
    [Min(0.001f)] public float RushReleasedWDrain = 0.08f;
    [Min(0.18f)] public float UnderpoweredDrain = 0.18f;

    [Header("QTE tuning")]
    public FishingQteSession.Settings Rules = new FishingQteSession.Settings();

    [Header("Decoupled integration events")]
    public UnityEvent QteStarted = new UnityEvent();
    public UnityEvent QteSucceeded = new UnityEvent();
    public UnityEvent QteFailed = new UnityEvent();
    public UnityEvent<Vector2> EscapeDirectionChanged = new UnityEvent<Vector2>();
    /// <summary>
    /// Raised after QteSucceeded or QteFailed with the same success flag, and only from Finish;
    /// CancelQte raises nothing.
    /// </summary>
    public event System.Action<bool> Completed;
    public event System.Action InputWindowOpened;

    public FishingQteSession Session { get; private set; }
    /// <summary>
    /// Reports Idle until a session exists, so callers never need a null check.
    /// </summary>
    public FishingQteSession.QteState State => Session == null ? FishingQteSession.QteState.Idle : Session.State;
    public bool IsActive => presentationActive && Session != null && Session.IsActive;
    public bool IsStruggling => presentationActive;
    public bool HasHookedFish => presentationActive && HasValidFish;
    public bool IsRushing { get; private set; }
    /// <summary>
    /// False during rage and while an automatic catch is pending, which also blocks session
    /// direction changes from steering the fish.
    /// </summary>
    public bool IsInputWindow => IsActive && !IsRushing && !automaticCatchPending;
    public int RageCount { get; private set; }
    /// <summary>
    /// Time left in whichever phase is current, never negative.
    /// </summary>
    public float PhaseRemaining => Mathf.Max(0f, IsRushing ? rushRemaining : slowRemaining);
    public Vector2 SwimDirection => pullDirection;
    public float CurrentSwimMultiplier =>
        presentationActive ? (IsRushing ? RushSpeedMultiplier : SlowSpeedMultiplier) : 0f;
    /// <summary>
    /// Fixed values: this component never waits for a bite itself, and BeginForFish accepts only a
    /// fish that is already Hooked.
    /// </summary>
    public bool IsWaitingForBite => false;
    public float BiteDelayRemaining => 0f;
    public bool IsAutomaticCatchPending => automaticCatchPending;
    public float AutomaticCatchRemaining => automaticCatchPending ? PhaseRemaining : 0f;
    /// <summary>
    /// True while an encounter classified as a guaranteed escape is still being presented.
    /// </summary>
    public bool IsGearEscapePending => forceFailure && presentationActive;
    public bool? LastSucceeded { get; private set; }
    public FishingEquipment.EncounterMode LastEncounter { get; private set; }
    public float LastPower { get; private set; }
    public int LastFishLevel { get; private set; }

    /// <summary>
    /// presentationActive marks that this component owns the fish, camera focus, input lock and
    /// struggle emitter; forceFailure and automaticCatchPending come from the encounter
    /// classification.
    /// </summary>
    bool presentationActive, forceFailure, automaticCatchPending;
    float rushRemaining, slowRemaining, turnRemaining;
    float encounterRushMultiplier = 1f;
    Vector2 pullDirection;
    /// <summary>
    /// The cast's lock state saved when presentation starts, so releasing restores it instead of
    /// always unlocking.
    /// </summary>
    bool hasInputLock, previousInputLock;
    Fish boundFish;
    /// <summary>
    /// A fish whose SpawnVersion differs from this value is treated as a different fish, even if it
    /// is the same object.
    /// </summary>
    int boundSpawnVersion;
    FishHookSensor sensor;
    ParticleSystemRenderer struggleRenderer;
    /// <summary>
    /// The emitter's authored start size, read once, so the doubled rage size can be undone
    /// exactly.
    /// </summary>
    bool hasStruggleBaseStartSize;
    float struggleBaseStartSizeMultiplier = 1f;
    /// <summary>
    /// Water-entry timers, all compared with Time.time; the pending flags wait for a play time, and
    /// the active flag marks a struggle burst until its stop time.
    /// </summary>
    bool waterEntryEffectPending;
    float waterEntryEffectPlayTime;
    bool waterEntryStrugglePending;
    bool waterEntryStruggleActive;
    float waterEntryStrugglePlayTime;
    float waterEntryStruggleStopTime;

    /// <summary>
    /// The bound fish counts only while it is spawned, keeps the bound version and is still Hooked;
    /// any change cancels the QTE on the next Update or input step.
    /// </summary>
    bool HasValidFish =>
        boundFish != null && boundFish.IsSpawned &&
        boundFish.SpawnVersion == boundSpawnVersion && boundFish.State == Fish.FishState.Hooked;

    /// <summary>
    /// Creates the session before any other component can read State, and caches the struggle base
    /// size before anything doubles it.
    /// </summary>
    void Awake()
    {
        EnsureSession();
        CacheStruggleSettings();
    }

    void EnsureSession()
    {
        if (Session == null) BindSession(Rules.Copy());
    }

    /// <summary>
    /// Each call replaces Session with a new instance and subscribes a fresh handler to it.
    /// </summary>
    void BindSession(FishingQteSession.Settings rules)
    {
        Session = new FishingQteSession(rules);
        Session.DirectionChanged += direction =>
        {
            // During rage the heading comes from ChooseSwimDirection, so session direction changes
            // steer the fish only in the input window, while listeners always hear them.
            if (IsInputWindow) pullDirection = direction;
            EscapeDirectionChanged.Invoke(direction);
        };
    }

    void OnEnable()
    {
        EnsureSession();
        // Falls back to a cast controller on a parent object, and to equipment on that cast's
        // object.
        if (Cast == null) Cast = GetComponentInParent<FishingCastController>();
        if (Equipment == null && Cast != null) Equipment = Cast.GetComponent<FishingEquipment>();
        CacheStruggleSettings();
        if (FishSpawner == null) FishSpawner = Object.FindAnyObjectByType<FishZoneSpawner>();
        sensor = GetComponent<FishHookSensor>();
        if (Cast != null)
        {
            Cast.OnWaterEntered += HandleWaterEntry;
            Cast.CastReset.AddListener(HandleCastReset);
            Cast.RecallStarted += HandleCastReset;
        }
        // Spawner hooks are subscribed only if the debug flag is set at enable time; OnDisable
        // removes them unconditionally, which does nothing when they were never added.
        if (ListenForDebugFishBites && FishSpawner != null)
        {
            FishSpawner.OnFishHooked += HandleFishHooked;
            FishSpawner.OnQteCancelled += HandleFishQteCancelled;
        }
        // Starts with the view hidden and no water-entry or struggle effect playing.
        if (View != null) View.Hide();
        CancelWaterEntryEffect();
        StopStruggle();
    }

    void OnDisable()
    {
        CancelWaterEntryEffect();
        if (Cast != null)
        {
            Cast.OnWaterEntered -= HandleWaterEntry;
            Cast.CastReset.RemoveListener(HandleCastReset);
            Cast.RecallStarted -= HandleCastReset;
        }
        if (FishSpawner != null)
        {
            FishSpawner.OnFishHooked -= HandleFishHooked;
            FishSpawner.OnQteCancelled -= HandleFishQteCancelled;
        }
        // Disabling mid-fight cancels the hook rather than resolving a success or failure.
        CancelQte();
    }

    void Update()
    {
        // Opening the fish guide freezes this component entirely.
        if (Cast != null && Cast.IsFishGuideOpen) return;
        // Water-entry timers run even when no fight is in progress.
        UpdateWaterEntryEffects();
        if (!presentationActive) return;
        // The fish despawned, was respawned or left the Hooked state, so the fight is abandoned.
        if (!HasValidFish) { CancelQte(); return; }
        EnsureStruggleParticlesPlaying();
        if (!ReadKeyboard) return;
        Keyboard keyboard = Keyboard.current;
        bool readable = Application.isFocused && keyboard != null;
        // Arrow presses form a bit mask: right 1, down 2, left 4, up 8; pressing left and up in
        // the same frame gives 12.
        int pressedArrows = 0;
        if (readable && IsInputWindow)
        {
            if (keyboard.rightArrowKey.wasPressedThisFrame) pressedArrows |= 1;
            if (keyboard.downArrowKey.wasPressedThisFrame) pressedArrows |= 1 << 1;
            if (keyboard.leftArrowKey.wasPressedThisFrame) pressedArrows |= 1 << 2;
            if (keyboard.upArrowKey.wasPressedThisFrame) pressedArrows |= 1 << 3;
        }
        // W is read as held state, while arrows are edge presses; without focus or a keyboard, W
        // counts as released and drain continues.
        SimulateInput(Time.deltaTime, readable && keyboard.wKey.isPressed, pressedArrows);
    }

    void LateUpdate()
    {
        // Reassert the effect after other components have updated this frame.
        if (presentationActive && HasValidFish) EnsureStruggleParticlesPlaying();
    }

    void HandleWaterEntry(FishingCastController source)
    {
        // Only the cast this component is wired to may start entry effects.
        if (source == null || source != Cast) return;
        CancelWaterEntryEffect();
        if (WaterEntryParticles != null)
        {
            waterEntryEffectPending = true;
            waterEntryEffectPlayTime = Time.time + Mathf.Max(0f, WaterEntryParticleDelay);
        }
        if (StruggleParticles != null)
        {
            waterEntryStrugglePending = true;
            waterEntryStrugglePlayTime = Time.time + Mathf.Max(0f, WaterEntryStruggleDelay);
        }
        // Runs once right away so that zero delays play in the same frame.
        UpdateWaterEntryEffects();
        if (FishSpawner != null) FishSpawner.NotifyWaterEntry(transform.position);
    }

    void UpdateWaterEntryEffects()
    {
        // Anything scheduled or playing from the entry is dropped as soon as the hook is not
        // underwater or the component is inactive.
        if (!isActiveAndEnabled || Cast == null || !Cast.IsUnderwater)
        {
            if (waterEntryEffectPending || waterEntryStrugglePending || waterEntryStruggleActive)
                CancelWaterEntryEffect();
            return;
        }

        if (waterEntryEffectPending && Time.time >= waterEntryEffectPlayTime)
        {
            waterEntryEffectPending = false;
            if (WaterEntryParticles != null) WaterEntryParticles.Play(true);
        }

        if (waterEntryStrugglePending && Time.time >= waterEntryStrugglePlayTime)
        {
            waterEntryStrugglePending = false;
            waterEntryStruggleActive = true;
            waterEntryStruggleStopTime = Time.time + Mathf.Max(0f, WaterEntryStruggleDuration);
            // If rage already owns the emitter, it keeps its looping rage setup instead of being
            // restarted as a one-shot burst.
            if (presentationActive) EnsureStruggleParticlesPlaying();
            else PlayWaterEntryStruggle();
        }

        // If the fish has not been hooked during the burst, avoid keeping
        // the struggle effect alive forever. Rage presentation takes precedence.
        if (waterEntryStruggleActive && Time.time >= waterEntryStruggleStopTime)
        {
            waterEntryStruggleActive = false;
            waterEntryStruggleStopTime = 0f;
            // Rage presentation keeps the emitter running past the burst's end.
            if (!presentationActive) StopStruggle();
        }
    }

    /// <summary>
    /// Stopping and clearing before Play restarts the burst from the beginning even if particles
    /// are still alive; the loop is turned off so the emitter's own duration ends it.
    /// </summary>
    void PlayWaterEntryStruggle()
    {
        if (StruggleParticles == null) return;
        ParticleSystem.MainModule main = StruggleParticles.main;
        main.loop = false; // Use the configured duration for the one-shot variant.
        ParticleSystem.EmissionModule emission = StruggleParticles.emission;
        emission.enabled = true;
        StruggleParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        StruggleParticles.Play(true);
    }

    /// <summary>
    /// The active flag is cleared before StopStruggle runs, so a burst in flight is stopped
    /// outright rather than left to finish.
    /// </summary>
    void CancelWaterEntryEffect()
    {
        waterEntryEffectPending = false;
        waterEntryEffectPlayTime = 0f;
        waterEntryStrugglePending = false;
        waterEntryStruggleActive = false;
        waterEntryStrugglePlayTime = 0f;
        waterEntryStruggleStopTime = 0f;
        if (WaterEntryParticles != null)
            WaterEntryParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (!presentationActive) StopStruggle();
    }
    /// <summary>
    /// The flag is checked again because it may be switched off after the subscription was made.
    /// </summary>
    void HandleFishHooked(Fish fish) { if (ListenForDebugFishBites) BeginForFish(fish); }
    void HandleFishQteCancelled(Fish fish) { if (boundFish == fish) CancelQte(); }

    [ContextMenu("Begin QTE For Hooked Fish (Play Mode)")]
    public void BeginTestQte()
    {
        // Starts a fight only for the fish the hook sensor currently holds; BeginForFish performs
        // the remaining checks.
        if (sensor != null && sensor.CurrentFish != null) BeginForFish(sensor.CurrentFish);
    }

    /// <summary>
    /// Returns false for a missing, unspawned or unhooked fish, for a hook out of water, or for a
    /// fish other than the sensor's; while a fight runs, it returns true only for the same fish and
    /// version and does not restart.
    /// </summary>
    public bool BeginForFish(Fish fish)
    {
        if (!Application.isPlaying || fish == null || !fish.IsSpawned || fish.State != Fish.FishState.Hooked ||
            (Cast != null && !Cast.IsUnderwater) || (sensor != null && sensor.CurrentFish != fish)) return false;
        if (presentationActive) return boundFish == fish && boundSpawnVersion == fish.SpawnVersion;

        boundFish = fish;
        boundSpawnVersion = fish.SpawnVersion;
        LastSucceeded = null;
        LastFishLevel = fish.Level;
        LastPower = 0f;
        LastEncounter = FishingEquipment.EncounterMode.Qte;
        // Equipment rules need both equipment and a fish definition; otherwise the fight is a
        // plain QTE at unit rush length.
        bool useEquipmentRules = ApplyEquipmentRules && Equipment != null && fish.Definition != null;
        encounterRushMultiplier = useEquipmentRules
            ? Mathf.Clamp(Equipment.RushDurationMultiplier, 0.1f, 1f) : 1f;
        if (useEquipmentRules)
        {
            float length = Equipment.RequiredLineLength(fish);
            LastPower = Equipment.CalculatePower(length);
            LastEncounter = FishingEquipment.Classify(LastPower, fish.Level);
        }
        // A guaranteed escape still plays out with heavier drain, while an automatic catch skips
        // the fight entirely.
        forceFailure = LastEncounter == FishingEquipment.EncounterMode.GuaranteedEscape;
        automaticCatchPending = LastEncounter == FishingEquipment.EncounterMode.AutomaticCatch;

        FishingQteSession.Settings current = useEquipmentRules
            ? Equipment.BuildQteSettings(Rules, fish, LastPower)
            : Rules.Copy();
        // These values override whatever Rules or the equipment settings contain, for every fish.
        current.Mode = FishingQteSession.InputMode.HoldWAndMashArrows;
        current.EscapeThreshold = 0.3f;
        current.GuaranteedFailure = forceFailure;
        Scene4EquipmentLoadoutPanel loadout = Scene4EquipmentLoadoutPanel.Active;
        // A guaranteed meal from the active loadout panel applies only to ordinary encounters,
        // never on top of a forced result.
        current.GuaranteedSuccess =
            !automaticCatchPending && !forceFailure &&
            loadout != null && loadout.TryGuaranteeMeal(fish, LastPower);
        // Without equipment, the escape direction keeps changing during a round at 0.9–1.4 s
        // intervals.
        if (!useEquipmentRules)
        {
            current.ChangeDirectionDuringRound = true;
            current.DirectionChangeSeconds = new Vector2(0.9f, 1.4f);
        }
        // Cleared so the first ChooseSwimDirection has no previous heading to steer away from.
        pullDirection = Vector2.zero;
        BindSession(current);
        Session.Begin(DirectionToLine(), 1);
        // Reset after binding; EnterRush raises it to 1 for the first rage.
        RageCount = 0;
        if (automaticCatchPending)
        {
            // An automatic catch never opens the player-input rage window;
            // it is resolved immediately.
            Session.Resolve(true);
            // The fight resolves without presentation ever being acquired; Finish's release then
            // leaves the cast input lock untouched, because none was taken.
            Finish();
            return true;
        }
        // Presentation must come first, because EnterRush's pull update and swim multiplier read
        // zero while presentationActive is false.
        AcquirePresentation();
        EnterRush();
        if (View != null) View.Show(this);
        if (FishSpawner != null) FishSpawner.NotifyQteDisturbance(fish);
        QteStarted.Invoke();
        return true;
    }

    /// <summary>
    /// The bounds are ordered and floored at 0.1 s; for example (12, 8) draws from 8–12, and (0, 0)
    /// always gives 0.1.
    /// </summary>
    static float RandomSeconds(Vector2 range)
    {
        float low = Mathf.Max(0.1f, Mathf.Min(range.x, range.y));
        return Random.Range(low, Mathf.Max(low, Mathf.Max(range.x, range.y)));
    }

    /// <summary>
    /// The camera drops its QTE focus during rage and regains it in BeginSlowWindow; a new heading
    /// is picked at every rush start.
    /// </summary>
    void EnterRush()
    {
        IsRushing = true;
        RageCount += 1;
        rushRemaining = RandomSeconds(RushSeconds) * encounterRushMultiplier;
        turnRemaining = RandomSeconds(RushDirectionSeconds);
        if (Cast != null && Cast.HookCamera != null) Cast.HookCamera.EndQteFocus(this);
        ChooseSwimDirection();
        UpdateFishPull();
    }

    /// <summary>
    /// The session is told the fish's current direction to the rod tip when the window opens;
    /// listeners learn of it through InputWindowOpened.
    /// </summary>
    void BeginSlowWindow()
    {
        IsRushing = false;
        slowRemaining = RandomSeconds(InputWindowSeconds);
        Session.BeginInputWindow(DirectionToLine());
        if (Cast != null && Cast.HookCamera != null) Cast.HookCamera.BeginQteFocus(this);
        UpdateFishPull();
        if (View != null) View.Refresh();
        InputWindowOpened?.Invoke();
    }

    /// <summary>
    /// A unit vector from the fish's patrol position to the rod tip; it falls back to up when the
    /// tip is missing or lies within 0.01 units (squared length 0.0001).
    /// </summary>
    Vector2 DirectionToLine()
    {
        if (boundFish == null) return Vector2.up;
        Transform tip = Cast != null && Cast.FishingLine != null ? Cast.FishingLine.RodTip : null;
        Vector2 toLine = tip != null ? (Vector2)tip.position - boundFish.PatrolPosition : Vector2.up;
        return toLine.sqrMagnitude > 0.0001f ? toLine.normalized : Vector2.up;
    }

    bool CanSwim(Vector2 direction)
    {
        // Asks FishStruggleMotion whether one probe step along the direction stays inside the
        // fish's struggle bounds.
        return boundFish != null && FishStruggleMotion.CanTravel(
            boundFish.PatrolPosition, direction, DirectionToLine(),
            boundFish.StruggleMovementBounds, MovementProbeDistance());
    }

    /// <summary>
    /// The distance covered in one physics step; for example cruise speed 2, rush multiplier 2 and
    /// a fixed step of 0.02 s give 0.08, floored at 0.001.
    /// </summary>
    float MovementProbeDistance()
    {
        float baseSpeed = boundFish.Definition != null
            ? boundFish.Definition.CruiseSpeed : boundFish.SwimSpeed;
        return Mathf.Max(0.001f, baseSpeed * CurrentSwimMultiplier * Time.fixedDeltaTime);
    }

    /// <summary>
    /// Tries 48 random headings; during the first 32, valid ones within about 32° of the old
    /// heading (dot product above 0.85) are skipped, to force a visible turn.
    /// </summary>
    void ChooseSwimDirection()
    {
        Vector2 previous = pullDirection;
        for (int attempt = 0; attempt < 48; attempt++)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            var candidate = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            if (!CanSwim(candidate)) continue;
            // Prefer a real heading change for the first attempts, then accept
            // any valid direction, including staying nearly straight.
            if (attempt < 32 && previous.sqrMagnitude > 0.001f &&
                Vector2.Dot(candidate, previous) > 0.85f) continue;
            pullDirection = candidate;
            return;
        }
        // A single-point probe can reject every unit direction in the middle of
        // a very small tank. Keep struggling while respecting the bounds.
        pullDirection = FishStruggleMotion.ChooseDirection(
            boundFish.PatrolPosition, previous, DirectionToLine(),
            boundFish.StruggleMovementBounds, MovementProbeDistance());
    }

    /// <summary>
    /// Reapplies the pull every physics step so the fish keeps its struggle velocity between input
    /// steps.
    /// </summary>
    void FixedUpdate() { UpdateFishPull(); }

    void UpdateFishPull()
    {
        if (!presentationActive || !HasValidFish) return;
        // A heading that would leave the bounds is replaced before it is applied.
        if (!CanSwim(pullDirection)) ChooseSwimDirection();
        float baseSpeed = boundFish.Definition != null
            ? boundFish.Definition.CruiseSpeed : boundFish.SwimSpeed;
        Vector2 desired = pullDirection * baseSpeed * CurrentSwimMultiplier;
        boundFish.SetStruggleHeading(pullDirection);
        // With a cast, the pull goes through the cast controller; otherwise the fish's velocity is
        // set directly.
        if (Cast != null) Cast.SetFishPull(boundFish, desired);
        else boundFish.SetStruggleVelocity(desired);
    }

    /// <summary>
    /// Takes the fish, cast input, camera follow and sensor reservation together;
    /// ReleasePresentation undoes each of these.
    /// </summary>
    void AcquirePresentation()
    {
        presentationActive = true;
        boundFish.SetQtePresentation(true);
        if (Cast != null)
        {
            previousInputLock = Cast.QteInputLocked;
            hasInputLock = true;
            Cast.SetQteInputLocked(true);
            Cast.SetFishPull(boundFish, Vector2.zero);
            if (Cast.HookCamera != null) Cast.HookCamera.BeginFollow(Cast.Hook, true);
        }
        if (sensor != null) sensor.SetQteReservation(this, true);
        // Presentation always owns the matching visual exclusively.
        if (StruggleParticles != null) StruggleParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        EnsureStruggleParticlesPlaying();
    }

    /// <summary>
    /// Called from Update, LateUpdate and each input step; it re-parents, reactivates and
    /// reconfigures the emitter, but restarts it only when it is not already playing and emitting.
    /// </summary>
    public void EnsureStruggleParticlesPlaying()
    {
        ParticleSystem struggle = StruggleParticles;
        if (!presentationActive || struggle == null) return;

        // Keep the emitter on the hook transform across re-entry/re-casts.
        if (Cast != null && Cast.Hook != null &&
            !struggle.transform.IsChildOf(Cast.Hook))
            struggle.transform.SetParent(Cast.Hook, true);
        // The emitter object is switched on again if it was turned off.
        if (!struggle.gameObject.activeSelf) struggle.gameObject.SetActive(true);

        ParticleSystem.MainModule main = struggle.main;
        main.loop = true; // Fish rage uses its own continuous effect, not a burst.
        // Never keep an authored stop action such as Destroy: the reusable
        // emitter would disappear after the first pulse.
        main.stopAction = ParticleSystemStopAction.None;
        // Caching runs before the doubling below, and it captures the base only once, so the
        // stored size is never a doubled one.
        CacheStruggleSettings();
        // Make the effect visibly more vigorous while the fish is actively struggling.
        main.startSizeMultiplier = struggleBaseStartSizeMultiplier * 2f;
        ParticleSystem.EmissionModule emission = struggle.emission;
        emission.enabled = true;

        // Re-enable the renderer explicitly so a hidden saved state cannot survive into Play mode.
        if (struggleRenderer != null)
        {
            struggleRenderer.enabled = true;
            struggleRenderer.forceRenderingOff = false;
        }

        if (!struggle.isPlaying || !struggle.isEmitting) struggle.Play(true);
    }

    /// <summary>
    /// Records the authored start size only the first time it runs; later calls can only fill in a
    /// missing renderer reference.
    /// </summary>
    void CacheStruggleSettings()
    {
        if (StruggleParticles == null) return;
        if (!hasStruggleBaseStartSize)
        {
            struggleBaseStartSizeMultiplier = StruggleParticles.main.startSizeMultiplier;
            hasStruggleBaseStartSize = true;
        }
        if (struggleRenderer == null) struggleRenderer = StruggleParticles.GetComponent<ParticleSystemRenderer>();
    }

    // Deterministic seam for headless tests and custom device glue.
    public void SimulateInput(float deltaTime, bool holdingW, int pressedArrows, bool spacePressed = false)
    {
        // Advances time in substeps of at most 0.05 s that never cross a phase end; for example
        // 0.12 s with 0.03 s of rush left steps 0.03 of rage, then 0.05 and 0.04 in the window.
        if (!presentationActive || deltaTime <= 0f) return;
        if (!HasValidFish) { CancelQte(); return; }
        EnsureStruggleParticlesPlaying();
        float remaining = deltaTime;
        // Arrows are counted only in the first substep and zeroed afterwards, so one press is
        // never counted twice; outside an input window they are ignored.
        int effectiveArrows = IsInputWindow ? pressedArrows : 0;
        while (remaining > 0.000001f && IsActive)
        {
            float phase = Mathf.Max(0.000001f, IsRushing ? rushRemaining : slowRemaining);
            float step = Mathf.Min(0.05f, Mathf.Min(remaining, phase));
            if (IsRushing)
            {
                // Rage ignores all directional events.
                float heldDrain = forceFailure ? Mathf.Max(UnderpoweredDrain, RushHeldWDrain) : RushHeldWDrain;
                float releasedDrain = forceFailure
                    ? Mathf.Max(UnderpoweredDrain, RushReleasedWDrain) : RushReleasedWDrain;
                Session.StepRage(step, holdingW, heldDrain, releasedDrain);
                rushRemaining -= step;
                turnRemaining -= step;
                if (Session.State == FishingQteSession.QteState.Fail) { Finish(); return; }
                if (turnRemaining <= 0.00001f)
                {
                    ChooseSwimDirection();
                    turnRemaining = RandomSeconds(RushDirectionSeconds);
                }
                // When a rush ends, the input window opens, and its timer starts on the next
                // substep.
                if (rushRemaining <= 0.00001f)
                {
                    if (automaticCatchPending) { Session.Resolve(true); Finish(); return; }
                    BeginSlowWindow();
                }
            }
            else
            {
                // In a forced-failure window, arrows are ignored and tension keeps draining at no
                // less than 0.18 per second, so the session runs down rather than succeeding.
                if (forceFailure)
                    Session.StepRage(step, holdingW,
                        Mathf.Max(0.18f, UnderpoweredDrain),
                        Mathf.Max(0.18f, UnderpoweredDrain, RushReleasedWDrain));
                else Session.Step(step, holdingW, effectiveArrows, false);
                slowRemaining -= step;
                if (!Session.IsActive) { Finish(); return; }
                if (slowRemaining <= 0.00001f)
                {
                    // The last allowed window expired with the session unresolved, which counts as
                    // a failure.
                    if (RageCount >= Mathf.Clamp(MaximumRages, 1, 2)) { Session.Resolve(false); Finish(); return; }
                    EnterRush();
                }
            }
            effectiveArrows = 0;
            remaining -= step;
        }
        // Applies the latest heading once after all substeps and refreshes the view with the new
        // state.
        UpdateFishPull();
        if (View != null) View.Refresh();
    }

    /// <summary>
    /// Success needs a Success state and no forced failure; the fish and version are captured
    /// before boundFish is cleared, so ReleasePresentation and any handler that reenters see no
    /// bound fish.
    /// </summary>
    void Finish()
    {
        // Forced shortfall failures are guaranteed terminal results, not catches.
        bool success = !forceFailure && State == FishingQteSession.QteState.Success;
        LastSucceeded = success;
        Fish fish = boundFish;
        int spawnVersion = boundSpawnVersion;
        bool resolvedAutomatically = success && automaticCatchPending;
        boundFish = null;
        ReleasePresentation();
        // Release the presentation visual before host work can run.
        if (fish != null && fish.IsSpawned && fish.SpawnVersion == spawnVersion)
            fish.SetQtePresentation(false);
        try
        {
            // Results reach the fish only if it is still the same spawn; the spawner may take over
            // the resolution, otherwise the fish handles success or failure itself.
            if (fish != null && fish.IsSpawned && fish.SpawnVersion == spawnVersion)
            {
                bool handled = FishSpawner != null &&
                               FishSpawner.ResolveQte(fish, spawnVersion, success);
                if (!handled)
                {
                    if (success) fish.OnQteSuccess(); else fish.OnQteFail();
                }
                if (success && Equipment != null) Equipment.RecordCatch(fish);
            }
            if (success) QteSucceeded.Invoke();
            else
            {
                if (Cast != null && Cast.HookCamera != null) Cast.HookCamera.PlayFailureShake();
                QteFailed.Invoke();
            }
            Completed?.Invoke(success);
        }
        finally
        {
            // The session is reset even if a listener throws.
            Session.Reset();
            // A fish caught automatically is reset when it is still in the Catched state.
            if (resolvedAutomatically && fish != null && fish.IsSpawned &&
                fish.SpawnVersion == spawnVersion && fish.State == Fish.FishState.Catched)
                fish.ResetFish();
        }
    }

    /// <summary>
    /// Always undoes the doubled size; while an entry burst is active, it only stops the loop so
    /// the burst can finish.
    /// </summary>
    void StopStruggle()
    {
        RestoreStruggleStartSize();
        if (waterEntryStruggleActive)
        {
            // Preserve an in-flight entry burst but remove automatic rearming.
            if (StruggleParticles != null)
            {
                ParticleSystem.MainModule main = StruggleParticles.main;
                main.loop = false;
            }
            return;
        }
        if (StruggleParticles != null)
            StruggleParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    void RestoreStruggleStartSize()
    {
        if (StruggleParticles == null || !hasStruggleBaseStartSize) return;
        ParticleSystem.MainModule main = StruggleParticles.main;
        main.startSizeMultiplier = struggleBaseStartSizeMultiplier;
    }

    /// <summary>
    /// Clears all phase state, unhooks the cast pull, camera focus, view and sensor reservation,
    /// then restores the input lock saved in AcquirePresentation.
    /// </summary>
    void ReleasePresentation()
    {
        presentationActive = false;
        IsRushing = automaticCatchPending = false;
        rushRemaining = slowRemaining = turnRemaining = 0f;
        if (Cast != null) Cast.SetFishPull(null, Vector2.zero);
        if (Cast != null && Cast.HookCamera != null) Cast.HookCamera.EndQteFocus(this);
        if (View != null) View.Hide();
        StopStruggle();
        if (sensor != null) sensor.SetQteReservation(this, false);
        if (hasInputLock && Cast != null) Cast.SetQteInputLocked(previousInputLock);
        hasInputLock = false;
    }
    /// <summary>
    /// Abandons the fight without raising any result event or changing LastSucceeded; a fish of the
    /// same spawn has its hook cancelled.
    /// </summary>
    public void CancelQte()
    {
        Fish fish = boundFish;
        int spawnVersion = boundSpawnVersion;
        boundFish = null;
        ReleasePresentation();
        if (Session != null) Session.Reset();
        if (fish != null && fish.IsSpawned && fish.SpawnVersion == spawnVersion)
        {
            fish.SetQtePresentation(false);
            fish.CancelHook();
        }
        forceFailure = false;
    }
    /// <summary>
    /// Used for both cast reset and recall start, so pulling the line back ends both the fight and
    /// any pending entry effects.
    /// </summary>
    void HandleCastReset()
    {
        CancelQte();
        CancelWaterEntryEffect();
    }
}

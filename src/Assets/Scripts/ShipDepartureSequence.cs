/*
 * Moves a boat from idle, through a boarding animation, to a leftward departure under kinematic
 * physics, with an engine loop whose volume follows speed. BeginBoarding is the only way out of
 * Waiting. Update then times the shake and splash effects against their clip lengths and switches
 * to Departing once departureDelay has passed. FixedUpdate accelerates and moves the body, and
 * LateUpdate drives the engine audio from CurrentSpeed, fading it out for good once the boat
 * leaves the camera view. Nothing here returns State to Waiting or clears the finished flags, so
 * the sequence plays once per instance.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D))]
public sealed class ShipDepartureSequence : MonoBehaviour
{
    public enum DepartureState { Waiting, Boarding, Departing }
    [Header("动画与特效")][SerializeField] private Transform boatVisual;
    [SerializeField] private Animator shakeAnimator, boardingSplashAnimator, boatSplashAnimator, forwardSplashAnimator, propellerAnimator;
    [SerializeField] private AnimationClip shakeClip, boardingSplashClip, boatSplashClip;
    [SerializeField] private ParticleSystem propellerParticles;
    [Header("出发参数")][SerializeField, Min(0f)] private float departureDelay = 1f;
    [SerializeField, Min(.01f)] private float acceleration = .35f, maximumSpeed = 2.5f;

    [Range(0f, 1f)]
    public float EngineMaximumVolume = .6f;
    [Min(0f)]
    public float EngineVolumeSmoothTime = .5f;
    [Min(.01f)]
    public float EngineOffscreenFadeSeconds = 2f;
    [Header("行驶音效")]
    public AudioSource EngineSource;
    private Rigidbody2D body;
    private SpriteRenderer boardingSplashRenderer, boatRenderer;
    private Sprite originalBoatSprite;
    private Vector3 originalVisualPosition;
    private Quaternion originalVisualRotation;
    private float boardingElapsed, departureElapsed;
    private bool shakeFinished, overlayFinished, boatSplashFinished;
    private bool engineStarted, engineLeftCamera;
    private float engineVolumeVelocity, engineFadeElapsed, engineFadeStartVolume;
    private readonly Plane[] engineCameraPlanes = new Plane[6];
    private Camera engineCamera;

    public DepartureState State { get; private set; }
    public float CurrentSpeed { get; private set; }
    public float BoardingElapsed => boardingElapsed;
    public float DepartureElapsed => departureElapsed;
    public bool CanAcceptPassenger => enabled && gameObject.activeInHierarchy && State == DepartureState.Waiting;

    private void Awake()
    {
        // Camera.main is cached here and looked up again in IsBoatInEngineCamera whenever the
        // cached camera becomes null or inactive.
        body = GetComponent<Rigidbody2D>(); engineCamera = Camera.main;
        // Kinematic with zero gravity, so only the MovePosition call in FixedUpdate moves the
        // boat.
        body.bodyType = RigidbodyType2D.Kinematic; body.gravityScale = 0f; body.linearVelocity = Vector2.zero;
        // The rest pose is stored so that Update can undo whatever offset the shake animation
        // leaves when it is stopped.
        originalVisualPosition = boatVisual.localPosition; originalVisualRotation = boatVisual.localRotation;
        boatRenderer = boatVisual.GetComponent<SpriteRenderer>();
        originalBoatSprite = boatRenderer.sprite;
        // boatVisual and boardingSplashAnimator are used without null checks, so both must be
        // assigned.
        boardingSplashRenderer = boardingSplashAnimator.GetComponent<SpriteRenderer>();
        // Animators are disabled rather than paused; Play re-enables each one and restarts it from
        // its first frame.
        StopAnimator(shakeAnimator); StopAnimator(boardingSplashAnimator); StopAnimator(boatSplashAnimator);
        StopAnimator(forwardSplashAnimator); StopAnimator(propellerAnimator); boardingSplashRenderer.enabled = false;
        SetRenderer(forwardSplashAnimator, false);
        // With playOnAwake off and the particles cleared, nothing is emitted until StartDeparture
        // calls Play.
        if (propellerParticles != null) { ParticleSystem.MainModule main = propellerParticles.main; main.playOnAwake = false; propellerParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
        if (EngineSource != null)
        {
            // Forces a looping, non-spatial sound with no Doppler shift, so the volume set in
            // AdvanceEngineAudio alone controls loudness.
            EngineSource.playOnAwake = false; EngineSource.loop = true; EngineSource.pitch = 1f;
            EngineSource.dopplerLevel = 0f; EngineSource.spatialBlend = 0f;
        }
        StopEngineAudio();
    }

    /// <summary>
    /// Returns false without any side effect unless the ship is Waiting, enabled and active, and
    /// the passenger reports IsAboard, so a caller may try again later.
    /// </summary>
    public bool BeginBoarding(PlayerBoardingController passenger)
    {
        if (!CanAcceptPassenger || passenger == null || !passenger.IsAboard) return false;
        // The overlay renderer is shown here and hidden by Update after boardingSplashClip.length
        // seconds.
        State = DepartureState.Boarding; boardingElapsed = 0f; boardingSplashRenderer.enabled = true;
        Play(shakeAnimator, "Base Layer.ship_shaking");
        Play(boardingSplashAnimator, "Base Layer.BoardingSplash");
        return true;
    }

    private void Update()
    {
        if (State == DepartureState.Waiting) return;
        // boardingElapsed keeps growing after departure, so effects longer than departureDelay
        // still end on time: with a delay of 1 s and a 1.5 s shake clip, departure starts at 1 s
        // and the shake stops at 1.5 s.
        boardingElapsed += Time.deltaTime;
        // shakeClip, boardingSplashClip and boatSplashClip are read without null checks and must
        // be assigned.
        if (!shakeFinished && boardingElapsed >= shakeClip.length)
        {
            StopAnimator(shakeAnimator); boatVisual.localPosition = originalVisualPosition;
            boatVisual.localRotation = originalVisualRotation; shakeFinished = true;
        }
        if (!overlayFinished && boardingElapsed >= boardingSplashClip.length)
        {
            StopAnimator(boardingSplashAnimator); boardingSplashRenderer.enabled = false; overlayFinished = true;
        }
        // This check follows the effect timers, so departure starts in the same frame the delay is
        // reached; with a delay of 0 it starts on the first Update after boarding.
        if (State == DepartureState.Boarding && boardingElapsed >= departureDelay)
            StartDeparture();
        if (State != DepartureState.Departing) return;
        departureElapsed += Time.deltaTime;
        // departureElapsed starts at StartDeparture, so the boat splash is timed from departure,
        // not from boarding.
        if (!boatSplashFinished && departureElapsed >= boatSplashClip.length)
        {
            StopAnimator(boatSplashAnimator);
            // Puts the stored hull sprite back after the boat splash animator is stopped.
            boatRenderer.sprite = originalBoatSprite;
            boatSplashFinished = true;
        }
    }

    private void StartDeparture()
    {
        // This runs once, because Update calls it only while State is Boarding.
        State = DepartureState.Departing; departureElapsed = 0f;
        Play(propellerAnimator, "Base Layer.PropellerSpin");
        if (propellerParticles != null) propellerParticles.Play(true);
        Play(boatSplashAnimator, "Base Layer.BoardingSplash_Boat");
        SetRenderer(forwardSplashAnimator, true);
        Play(forwardSplashAnimator, "Base Layer.Startup");
    }

    private void FixedUpdate()
    {
        if (State != DepartureState.Departing) return;
        // Speed ramps linearly toward maximumSpeed. With acceleration 0.35 and a maximum of 2.5,
        // top speed is reached after about 7.1 s.
        CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, maximumSpeed, acceleration * Time.fixedDeltaTime);
        body.MovePosition(body.position + Vector2.left * CurrentSpeed * Time.fixedDeltaTime);
    }

    private void LateUpdate()
    {
        // Runs after this frame's Update and FixedUpdate, so it sees the current State and
        // CurrentSpeed.
        AdvanceEngineAudio(Time.deltaTime);
    }

    private void AdvanceEngineAudio(float deltaTime)
    {
        // On the first LateUpdate after StartDeparture, CurrentSpeed may still be 0, so the audio
        // is stopped here and starts on a later frame once FixedUpdate has raised the speed.
        if (State != DepartureState.Departing || CurrentSpeed <= 0f) { StopEngineAudio(); return; }
        // After the off-screen fade ends, engineStarted is false while engineLeftCamera stays
        // true, so this guard keeps the engine silent for good.
        if (EngineSource == null || EngineSource.clip == null || deltaTime <= 0f ||
            (engineLeftCamera && !engineStarted)) return;
        if (!engineStarted)
        {
            // Starting at zero lets SmoothDamp ramp the volume in rather than jump.
            EngineSource.volume = 0f;
            EngineSource.loop = true;
            EngineSource.Play();
            engineStarted = true;
        }
        // Visibility is tested only until the boat first leaves the view; returning to view does
        // not restore the volume.
        if (!engineLeftCamera && !IsBoatInEngineCamera())
        {
            engineLeftCamera = true;
            engineFadeElapsed = 0f;
            engineFadeStartVolume = EngineSource.volume;
            engineVolumeVelocity = 0f;
        }
        if (engineLeftCamera)
        {
            engineFadeElapsed += deltaTime;
            // Progress runs from 0 to 1 over the fade time (at least 0.01 s), eased by SmoothStep.
            // With a 2 s fade, after 1 s the progress is 0.5 and the volume is half the starting
            // volume.
            float delayedProgress = Mathf.Clamp01(engineFadeElapsed / Mathf.Max(.01f, EngineOffscreenFadeSeconds));
            EngineSource.volume = Mathf.Lerp(engineFadeStartVolume, 0f, Mathf.SmoothStep(0f, 1f, delayedProgress));
            if (delayedProgress >= 1f) StopEngineAudio();
            return;
        }
        float safeMaximumSpeed = Mathf.Max(.01f, maximumSpeed);
        // The target volume is the speed fraction times the maximum volume: a speed of 1.25 of 2.5
        // with a maximum of 0.6 gives 0.3.
        float targetVolume = Mathf.Clamp01(CurrentSpeed / safeMaximumSpeed) * Mathf.Clamp01(EngineMaximumVolume);
        EngineSource.volume = EngineVolumeSmoothTime <= 0f ? targetVolume :
            Mathf.SmoothDamp(EngineSource.volume, targetVolume, ref engineVolumeVelocity,
                EngineVolumeSmoothTime, Mathf.Infinity, deltaTime);
        // Snaps away the tiny remaining gap that SmoothDamp leaves so the volume settles exactly
        // on target.
        if (Mathf.Abs(EngineSource.volume - targetVolume) < .0001f) EngineSource.volume = targetVolume;
    }

    private bool IsBoatInEngineCamera()
    {
        // Treat a missing current camera as non-authoritative instead of suddenly muting
        // the vessel around a single-frame camera handoff.
        if (engineCamera == null || !engineCamera.isActiveAndEnabled) engineCamera = Camera.main;
        if (engineCamera == null || !engineCamera.isActiveAndEnabled) return true;
        // Fills the preallocated six-plane array in place instead of allocating new planes each
        // frame.
        GeometryUtility.CalculateFrustumPlanes(engineCamera, engineCameraPlanes);
        // Without a boat renderer, a zero-size box at the transform position stands in for the
        // hull.
        Bounds visibilityBounds = boatRenderer != null ? boatRenderer.bounds :
            new Bounds(transform.position, Vector3.zero);
        return GeometryUtility.TestPlanesAABB(engineCameraPlanes, visibilityBounds);
    }

    private void StopEngineAudio()
    {
        // The started flag and the damping velocity are cleared even with no source, but
        // engineLeftCamera is left as it is.
        engineStarted = false;
        engineVolumeVelocity = 0f;
        if (EngineSource == null) return;
        EngineSource.volume = 0f; if (EngineSource.isPlaying) EngineSource.Stop();
    }

    private static void StopAnimator(Animator target)
    {
        if (target != null) target.enabled = false;
    }
    private static void Play(Animator target, string state)
    {
        if (target == null) return;
        // Restarts the state on layer 0 at time 0; Update(0) applies its first frame at once, so
        // the previous pose is not shown for a frame.
        target.enabled = true; target.Play(state, 0, 0f); target.Update(0f);
    }
    private static void SetRenderer(Animator target, bool visible)
    {
        // Toggles only a SpriteRenderer on the animator's own object; objects without one are
        // ignored.
        if (target != null && target.TryGetComponent(out SpriteRenderer renderer)) renderer.enabled = visible;
    }
    private void OnDisable()
    {
        // State is not changed, so re-enabling a departing ship resumes acceleration from zero
        // with the animators still disabled.
        CurrentSpeed = 0f; if (body != null) body.linearVelocity = Vector2.zero;
        if (propellerParticles != null) propellerParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        StopEngineAudio();
        StopAnimator(propellerAnimator); StopAnimator(forwardSplashAnimator); StopAnimator(shakeAnimator);
        StopAnimator(boardingSplashAnimator); StopAnimator(boatSplashAnimator);
    }
}

/*
 * Moves a kinematic boat in from off the left side of an orthographic camera's view and brings it
 * to rest near the right side, while driving its sway, propeller, splash and engine sound. Awake
 * derives all path positions from the camera extents and the hull bounds, then parks the boat at
 * the start. FixedUpdate advances the motion through AdvanceArrival: constant acceleration up to
 * BrakeX, then a timed ease into StopX that switches the state to Docked. Once docked, Update
 * loops the docking clips and LateUpdate fades out the sailing splash. The engine volume in
 * LateUpdate rises with how much of the hull has entered the view.
 */
using UnityEngine;

/// <summary>
/// Runs before components with default execution order, so the boat is repositioned in Awake before
/// their Awake and Update calls.
/// </summary>
[DefaultExecutionOrder(-150)]
[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D))]
public sealed class Scene3ArrivalSequence : MonoBehaviour
{
    public enum ArrivalState { Approaching, Braking, Docked }

    [Header("视口中的入港路径")]
    [Min(0.01f)] public float IncomingSpeed = 2.5f;
    [Min(0.01f)] public float Acceleration = 0.35f;
    [Range(0.1f, 0.7f)] public float BrakeViewportX = 0.5f;
    [Range(0.55f, 0.9f)] public float StopViewportX = 0.83f;
    [Min(0.01f)] public float OffscreenPadding = 0.8f;
    [Min(0f)] public float RightEdgePadding = 0.45f;

    [Header("引擎接近时渐强，完整入画后保持")]
    [Range(0f, 1f)] public float EngineVolume = 0.6f;
    public string SailingShakeState = "Base Layer.SailingShake";
    [Min(0.01f)] public float SplashStopFadeSeconds = 0.25f;
    public Animator PlayerAnimator;
    public Animator PropellerAnimator;
    public Transform BoatVisual;
    public Transform CopiedScene1Ship;
    public Animator SailingShakeAnimator;
    public ParticleSystem PropellerParticles;
    public Animator SailingSplashAnimator;
    public SpriteRenderer SailingSplashRenderer;
    [Header("停船后循环播放船只静止表现")]
    public AnimationClip DockingShakeClip;
    public Animator DockingSplashAnimator;
    public AnimationClip DockingSplashClip;
    public SpriteRenderer DockingSplashRenderer;
    public AudioSource EngineSource;
    public SpriteRenderer Hull;
    public Camera ViewCamera;

    /// <summary>
    /// Moves only forward through Approaching, Braking, Docked; nothing here sets it back.
    /// </summary>
    public ArrivalState State { get; private set; }
    public float CurrentSpeed { get; private set; }
    public float StartX { get; private set; }
    public float BrakeX { get; private set; }
    public float StopX { get; private set; }
    public float BrakingSeconds { get; private set; }
    public bool HasReachedEngineVolume { get; private set; }
    public bool IsDockingAnimationPlaying { get; private set; }
    public int DockingAnimationPlayCount { get; private set; }
    public float DockingAnimationElapsed { get; private set; }
    public Vector3 VisualRestPosition => visualRestPosition;
    public Quaternion VisualRestRotation => visualRestRotation;

    private Rigidbody2D body;
    private Vector3 visualRestPosition;
    private Quaternion visualRestRotation;
    /// <summary>
    /// Speed at the moment braking began, which sets both BrakingSeconds and the braking speed
    /// curve.
    /// </summary>
    private float brakingStartSpeed;
    private float brakingElapsed;
    /// <summary>
    /// Boat x at which the hull's left side is 0.15 units inside the left edge, where the engine
    /// reaches full volume.
    /// </summary>
    private float fullAppearanceX;
    private bool initialized;
    private float splashFadeElapsed;
    /// <summary>
    /// Splash colour captured in Awake, restored after each fade so the alpha loss does not
    /// persist.
    /// </summary>
    private Color splashRestColor = Color.white;
    private bool hasDockingShake;
    private bool hasDockingSplash;

    private void Awake()
    {
        if (ViewCamera == null) { ViewCamera = Camera.main; }
        if (Hull == null) { Hull = GetComponentInChildren<SpriteRenderer>(); }
        if (ViewCamera == null || Hull == null)
        {
            Debug.LogError("Scene3 arrival requires the scene camera and hull.", this);
            enabled = false;
            return;
        }

        body = GetComponent<Rigidbody2D>();
        body.bodyType = RigidbodyType2D.Kinematic;
        body.gravityScale = 0f;
        body.linearVelocity = Vector2.zero;
        if (BoatVisual != null)
        {
            visualRestPosition = BoatVisual.localPosition;
            visualRestRotation = BoatVisual.localRotation;
        }
        if (SailingShakeAnimator != null) { SailingShakeAnimator.enabled = false; }
        // Uses orthographicSize, so the extents are only meaningful for an orthographic camera.
        float halfHeight = ViewCamera.orthographicSize;
        float halfWidth = halfHeight * ViewCamera.aspect;
        float leftEdge = ViewCamera.transform.position.x - halfWidth;
        float rightEdge = ViewCamera.transform.position.x + halfWidth;
        float halfSpriteWidth = Hull.bounds.extents.x;
        // Positions below are computed for the hull's bounds centre and then shifted by this
        // offset to become transform positions.
        float spritePivotToBoatPivot = Hull.bounds.center.x - transform.position.x;

        // Places the hull's right side OffscreenPadding (at least 0.01) beyond the left edge, so
        // it starts fully out of view.
        StartX = leftEdge - halfSpriteWidth - Mathf.Max(0.01f, OffscreenPadding)
            - spritePivotToBoatPivot;
        BrakeX = Mathf.Lerp(leftEdge, rightEdge, BrakeViewportX) - spritePivotToBoatPivot;
        // The stop point is the lesser of the viewport fraction and the point where the hull's
        // right side stays RightEdgePadding inside the right edge.
        StopX = Mathf.Min(Mathf.Lerp(leftEdge, rightEdge, StopViewportX),
            rightEdge - halfSpriteWidth - RightEdgePadding) - spritePivotToBoatPivot;
        // Keeps at least 0.1 units of braking distance even if the viewport settings put BrakeX
        // past StopX.
        BrakeX = Mathf.Min(BrakeX, StopX - 0.1f);
        fullAppearanceX = leftEdge + halfSpriteWidth + 0.15f - spritePivotToBoatPivot;
        // Provisional value from IncomingSpeed; AdvanceArrival recomputes it from the speed
        // actually reached at BrakeX.
        BrakingSeconds = Mathf.Max(0.1f, 2f * (StopX - BrakeX)
            / Mathf.Max(0.01f, IncomingSpeed));

        Vector3 position = transform.position;
        position.x = StartX;
        transform.position = position;
        body.position = position;
        State = ArrivalState.Approaching;
        CurrentSpeed = 0f;
        HasReachedEngineVolume = false;
        initialized = true;

        if (SailingSplashRenderer == null && SailingSplashAnimator != null)
        {
            SailingSplashRenderer = SailingSplashAnimator.GetComponent<SpriteRenderer>();
        }
        if (SailingSplashRenderer != null)
        {
            splashRestColor = SailingSplashRenderer.color;
            SailingSplashRenderer.enabled = false;
        }
        if (SailingSplashAnimator != null) { SailingSplashAnimator.enabled = false; }
        if (DockingSplashRenderer == null && DockingSplashAnimator != null)
        {
            DockingSplashRenderer = DockingSplashAnimator.GetComponent<SpriteRenderer>();
        }
        if (DockingSplashAnimator != null) { DockingSplashAnimator.enabled = false; }
        if (DockingSplashRenderer != null) { DockingSplashRenderer.enabled = false; }
        if (EngineSource != null)
        {
            EngineSource.Stop();
            EngineSource.volume = 0f;
            EngineSource.pitch = 1f;
            EngineSource.dopplerLevel = 0f;
            EngineSource.spatialBlend = 0f;
            EngineSource.playOnAwake = false;
            EngineSource.loop = true;
        }
    }

    private void Start()
    {
        // Awake may have disabled the component without computing the path, so every callback
        // checks this flag.
        if (!initialized) { return; }
        if (SailingShakeAnimator != null)
        {
            SailingShakeAnimator.enabled = true;
            SailingShakeAnimator.Play(SailingShakeState, 0, 0f);
            // Update(0) samples the first frame immediately, so the sway pose is applied before
            // the first render.
            SailingShakeAnimator.Update(0f);
        }
        if (PlayerAnimator != null)
        {
            PlayerAnimator.speed = 1f;
            PlayerAnimator.SetFloat("Speed", 0f);
            PlayerAnimator.Play("Base Layer.idle", 0, 0f);
        }
        if (PropellerAnimator != null)
        {
            PropellerAnimator.enabled = true;
            PropellerAnimator.Play("Base Layer.PropellerSpin", 0, 0f);
        }
        if (PropellerParticles != null)
        {
            PropellerParticles.gameObject.SetActive(true);
            var main = PropellerParticles.main;
            main.loop = true;
            PropellerParticles.Play(true);
        }
        if (SailingSplashAnimator != null)
        {
            if (SailingSplashRenderer != null)
            {
                SailingSplashRenderer.color = splashRestColor;
                SailingSplashRenderer.enabled = true;
            }
            SailingSplashAnimator.enabled = true;
            SailingSplashAnimator.speed = 1f;
            SailingSplashAnimator.Play("Base Layer.Startup", 0, 0f);
            SailingSplashAnimator.Update(0f);
        }
        if (EngineSource != null && EngineSource.clip != null)
        {
            EngineSource.Play();
        }
    }

    private void Update()
    {
        if (!initialized) { return; }
        if (State == ArrivalState.Docked)
        {
            UpdateDockingAnimation(Time.deltaTime);
            return;
        }

        // Only the sailing sway is maintained here; a missing or disabled animator leaves it
        // alone.
        if (SailingShakeAnimator == null || !SailingShakeAnimator.enabled) { return; }
        AnimatorStateInfo shakeState = SailingShakeAnimator.GetCurrentAnimatorStateInfo(0);
        // If the sway clip is not marked to loop, it is restarted at the fractional part of its
        // time, e.g. 1.04 restarts at 0.04, so the phase carries over without a pause.
        if (!shakeState.loop && shakeState.normalizedTime >= 1f)
        {
            SailingShakeAnimator.Play(
                SailingShakeState,
                0,
                shakeState.normalizedTime % 1f);
        }
    }

    private void FixedUpdate()
    {
        AdvanceArrival(Time.fixedDeltaTime);
    }

    public void AdvanceArrival(float deltaTime)
    {
        // Returns early for zero or negative steps, which keeps the divisions below well defined.
        if (!initialized || State == ArrivalState.Docked || deltaTime <= 0f) { return; }
        float remaining = deltaTime;
        Vector2 position = body.position;

        if (State == ArrivalState.Approaching)
        {
            // Speed starts at 0 and rises by Acceleration per second; at 0.35 it needs about 7.1 s
            // to reach 2.5, so braking may begin below IncomingSpeed.
            CurrentSpeed = Mathf.MoveTowards(
                CurrentSpeed, IncomingSpeed, Acceleration * remaining);
            // Time left until BrakeX at the current speed; zero if the boat already stands at or
            // past BrakeX.
            float travelToBrake = Mathf.Max(0f, BrakeX - position.x)
                / Mathf.Max(0.00001f, CurrentSpeed);
            if (remaining < travelToBrake)
            {
                position.x += CurrentSpeed * remaining;
                body.MovePosition(position);
                return;
            }

            // When the step crosses BrakeX, the boat snaps there and the leftover time flows into
            // braking in the same call.
            position.x = BrakeX;
            remaining -= travelToBrake;
            State = ArrivalState.Braking;
            brakingElapsed = 0f;
            brakingStartSpeed = CurrentSpeed;
            // The closed-form velocity reaches exactly the cruise speed at the
            // brake threshold, so the visible braking period is continuous.
            BrakingSeconds = Mathf.Max(0.1f, 2f * (StopX - BrakeX)
                / Mathf.Max(0.01f, brakingStartSpeed));
        }

        // Braking position is a function of elapsed time, not integrated speed, so the boat lands
        // exactly on StopX regardless of step size.
        brakingElapsed += remaining;
        float brakingProgress = Mathf.Clamp01(brakingElapsed / BrakingSeconds);
        // The quartic ease starts at the cruise speed and has zero slope at the dock.
        float ease = 2f * brakingProgress - 2f * brakingProgress * brakingProgress
            * brakingProgress + brakingProgress * brakingProgress * brakingProgress
            * brakingProgress;
        // Example: distance 3 at 2.5 units/s gives 2.4 s; at progress 0.5 the ease is 0.8125, so
        // the boat is 2.4375 past BrakeX.
        position.x = Mathf.Lerp(BrakeX, StopX, ease);
        // Matches the derivative of the ease when BrakingSeconds was not raised to its 0.1 s
        // minimum: at progress 0.5 it gives 1.25 of 2.5.
        CurrentSpeed = brakingStartSpeed * (1f - brakingProgress * brakingProgress
            * (3f - 2f * brakingProgress));

        if (brakingProgress >= 1f)
        {
            position.x = StopX;
            CurrentSpeed = 0f;
            State = ArrivalState.Docked;
            // The sway animator is disabled and the visual returned to its rest pose before the
            // docking clips take over.
            ResetSailingShake();
            if (PropellerAnimator != null) { PropellerAnimator.enabled = false; }
            if (PropellerParticles != null)
            {
                PropellerParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (SailingSplashAnimator != null) { SailingSplashAnimator.enabled = false; }
            // Keep the final trace visible briefly; LateUpdate fades it out.
            splashFadeElapsed = 0f;
            // Runs only once because BeginDockingAnimation returns when the play count is already
            // positive.
            BeginDockingAnimation();
        }

        body.MovePosition(position);
    }

    private void LateUpdate()
    {
        if (!initialized) { return; }
        if (State == ArrivalState.Docked && SailingSplashRenderer != null
            && SailingSplashRenderer.enabled)
        {
            splashFadeElapsed += Time.deltaTime;
            // Despite its name this is fade progress; the alpha applied is the rest alpha times
            // one minus its SmoothStep.
            float alpha = Mathf.Clamp01(splashFadeElapsed
                / Mathf.Max(0.01f, SplashStopFadeSeconds));
            Color faded = splashRestColor;
            faded.a *= 1f - Mathf.SmoothStep(0f, 1f, alpha);
            SailingSplashRenderer.color = faded;
            if (alpha >= 1f)
            {
                SailingSplashRenderer.enabled = false;
                // Colour is restored after disabling so the renderer shows full alpha if enabled
                // again.
                SailingSplashRenderer.color = splashRestColor;
            }
        }
        if (EngineSource == null) { return; }

        EngineSource.pitch = 1f;
        if (!HasReachedEngineVolume)
        {
            // Example: with the default 0.6, a boat halfway from StartX to fullAppearanceX gets
            // SmoothStep(0.5) = 0.5, so volume 0.3.
            float appearanceProgress = Mathf.InverseLerp(
                StartX, fullAppearanceX, transform.position.x);
            // Max keeps the volume from dropping if the position moves back or the volume was
            // already higher.
            EngineSource.volume = Mathf.Max(
                EngineSource.volume,
                EngineVolume * Mathf.SmoothStep(0f, 1f, appearanceProgress));
            if (appearanceProgress >= 1f) { HasReachedEngineVolume = true; }
        }
        // After full appearance the volume is pinned to EngineVolume each frame, so changes to
        // that field take effect at once.
        if (HasReachedEngineVolume) { EngineSource.volume = EngineVolume; }
    }

    private void OnDisable()
    {
        CurrentSpeed = 0f;
        if (body != null) { body.linearVelocity = Vector2.zero; }
        ResetSailingShake();
        IsDockingAnimationPlaying = false;
        if (DockingSplashAnimator != null) { DockingSplashAnimator.enabled = false; }
        if (DockingSplashRenderer != null) { DockingSplashRenderer.enabled = false; }
        if (EngineSource != null)
        {
            EngineSource.Stop();
            EngineSource.volume = 0f;
        }
        if (PropellerParticles != null)
        {
            PropellerParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (SailingSplashAnimator != null) { SailingSplashAnimator.enabled = false; }
        if (SailingSplashRenderer != null)
        {
            SailingSplashRenderer.enabled = false;
            // The captured colour is written back only once Awake has recorded it; before that the
            // field still holds white.
            if (initialized) { SailingSplashRenderer.color = splashRestColor; }
        }
    }

    private void ResetSailingShake()
    {
        // Disabling the animator stops the sway, and the recorded rest pose is written back to
        // undo its last sampled offset.
        if (SailingShakeAnimator != null) { SailingShakeAnimator.enabled = false; }
        if (initialized && BoatVisual != null)
        {
            BoatVisual.localPosition = visualRestPosition;
            BoatVisual.localRotation = visualRestRotation;
        }
    }

    private void BeginDockingAnimation()
    {
        // DockingAnimationPlayCount doubles as a started flag, so docking clips start at most
        // once.
        if (DockingAnimationPlayCount > 0) { return; }
        hasDockingShake = SailingShakeAnimator != null && DockingShakeClip != null;
        hasDockingSplash = DockingSplashAnimator != null && DockingSplashClip != null;
        // With neither clip pair assigned, nothing plays and IsDockingAnimationPlaying stays
        // false.
        if (!hasDockingShake && !hasDockingSplash) { return; }
        DockingAnimationPlayCount++;
        DockingAnimationElapsed = 0f;
        IsDockingAnimationPlaying = true;
        if (hasDockingShake)
        {
            SailingShakeAnimator.enabled = true;
            SailingShakeAnimator.speed = 1f;
            // The docking sway reuses the sailing animator and needs a state named after the clip.
            SailingShakeAnimator.Play(DockingShakeClip.name, 0, 0f);
            SailingShakeAnimator.Update(0f);
        }
        if (hasDockingSplash)
        {
            if (DockingSplashRenderer != null) { DockingSplashRenderer.enabled = true; }
            DockingSplashAnimator.enabled = true;
            DockingSplashAnimator.speed = 1f;
            DockingSplashAnimator.Play("Base Layer.BoardingSplash", 0, 0f);
            DockingSplashAnimator.Update(0f);
        }
    }

    private void UpdateDockingAnimation(float deltaTime)
    {
        if (!IsDockingAnimationPlaying) { return; }
        DockingAnimationElapsed += deltaTime;
        // Each completed cycle counts one play; the sway clip is the counter when present.
        if (hasDockingShake && ReplayFinishedDockingClip(SailingShakeAnimator, DockingShakeClip.name))
        {
            DockingAnimationPlayCount++;
        }
        // The splash still loops when the sway exists, but it counts plays only when there is no
        // sway clip.
        if (hasDockingSplash
            && ReplayFinishedDockingClip(DockingSplashAnimator, "Base Layer.BoardingSplash")
            && !hasDockingShake)
        {
            DockingAnimationPlayCount++;
        }
    }

    /// <summary>
    /// Restarts a finished state at the fractional part of its time and returns true once per wrap,
    /// e.g. 2.1 restarts at 0.1.
    /// </summary>
    private static bool ReplayFinishedDockingClip(
        Animator animator,
        string stateName)
    {
        AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
        if (current.normalizedTime < 1f) { return false; }
        animator.Play(stateName, 0, Mathf.Repeat(current.normalizedTime, 1f));
        return true;
    }
}

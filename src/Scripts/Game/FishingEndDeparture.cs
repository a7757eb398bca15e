/*
 * Moves the ship along a fixed direction once fishing is ended, accelerating it in physics steps,
 * and plays a looping engine sound whose volume follows that speed. BeginDeparture is the only way
 * in: it checks CanBeginDeparture, asks the cast controller to end its session, locks the follow
 * camera and starts the propeller animation and particles. After that, FixedUpdate advances
 * CurrentSpeed and the position, and LateUpdate reads CurrentSpeed to set the engine volume. The
 * first time the hull bounds fall outside the gameplay camera frustum, HasLeftCameraView latches,
 * and the engine fades out and stays stopped while the ship keeps moving.
 */
using System;
using UnityEngine;

// 玩家按下结束按钮后，结束钓鱼并开始船体离场。引擎声在船体首次离开
// 游戏镜头后淡出并停止；船体继续加速离场。
[DefaultExecutionOrder(-150)]
[DisallowMultipleComponent]
public sealed class FishingEndDeparture : MonoBehaviour
{
    public FishingCastController Cast;
    public HookCameraFollow2D CameraFollow;
    public Animator PropellerAnimator;
    public ParticleSystem PropellerParticles;

    [Header("随船速渐强的引擎循环声")]
    public AudioSource EngineSource;
    [Range(0f, 1f)] public float EngineMaximumVolume = 0.6f;
    [Min(0f)] public float EngineVolumeSmoothTime = 0.5f;
    [Min(0.01f)] public float EngineOffscreenFadeSeconds = 2f;
    [Header("船体完全离开游戏镜头后淡出")]
    public SpriteRenderer ShipHull;

    [Header("离场运动（世界单位）")]
    public Vector2 Direction = Vector2.right;
    [Min(0.01f)] public float Acceleration = 3.15f;
    [Min(0.01f)] public float MaximumSpeed = 18f;

    /// <summary>
    /// SmoothDamp velocity for the engine volume. It is zeroed whenever the engine stops or the
    /// offscreen fade starts, so an old velocity cannot push the next ramp.
    /// </summary>
    private float engineVolumeVelocity;
    private bool engineStarted;
    /// <summary>
    /// Reused buffer for the six frustum planes, refilled on each check so the per-frame test
    /// allocates nothing.
    /// </summary>
    private readonly Plane[] cameraPlanes = new Plane[6];
    private Camera departureCamera;
    private float offscreenFadeElapsed;
    /// <summary>
    /// Volume captured at the moment the hull leaves view; the fade interpolates from this value
    /// down to zero.
    /// </summary>
    private float offscreenStartVolume;

    public bool HasLeftCameraView { get; private set; }
    public bool HasDeparted { get; private set; }
    public float CurrentSpeed { get; private set; }
    public float DistanceTravelled { get; private set; }

    // 等待玩家或回收中、镜头未锁定且跟随船、船在镜头视野内时，才算清晰的玩家镜头。
    public bool IsPlayerView =>
        Cast != null && Cast.isActiveAndEnabled && !Cast.IsSessionEnded &&
        (Cast.State == FishingCastController.CastState.Ready || Cast.IsRecalling) &&
        CameraFollow != null && CameraFollow.isActiveAndEnabled && !CameraFollow.IsLockedInPlace &&
        !CameraFollow.HasQteFocus && (!CameraFollow.IsFollowing || CameraFollow.Target == Cast.transform) &&
        (Cast.State != FishingCastController.CastState.ReturningToPlayer ||
         Vector2.Distance(CameraFollow.transform.position, Cast.transform.position) <=
             Mathf.Max(0.01f, Cast.RecallAnimationStartDistance)) &&
        CameraFollow.GetComponent<Camera>() is Camera gameplayCamera && gameplayCamera != null &&
        gameplayCamera.isActiveAndEnabled && gameplayCamera.WorldToViewportPoint(Cast.transform.position) is var position &&
        position.z > 0f && position.x >= 0f && position.x <= 1f && position.y >= 0f && position.y <= 1f;

    /// <summary>
    /// Stricter than IsPlayerView: the line must be fully Ready (not recalling), no summary or
    /// guide may be open, and the propeller animator, its controller and the particles must exist,
    /// because BeginDeparture uses them without null checks.
    /// </summary>
    public bool CanBeginDeparture =>
        isActiveAndEnabled && !HasDeparted && IsPlayerView && Cast.State == FishingCastController.CastState.Ready &&
        !Cast.IsCatchSummaryOpen && !Cast.IsFishGuideOpen && PropellerAnimator != null && PropellerAnimator.runtimeAnimatorController != null &&
        PropellerParticles != null;

    private void Awake()
    {
        if (ShipHull == null) ShipHull = GetComponent<SpriteRenderer>();
        if (CameraFollow != null) departureCamera = CameraFollow.GetComponent<Camera>();
        if (EngineSource != null)
        {
            EngineSource.playOnAwake = false;
            EngineSource.loop = true;
            EngineSource.pitch = 1f;
            EngineSource.dopplerLevel = 0f;
        }
        StopEngineAudio();
        // Animator 默认基础层自动播放；离场开始前它不应影响船的稳定停泊姿态。
        if (PropellerAnimator != null) PropellerAnimator.enabled = false;
        if (PropellerParticles != null)
        {
            ParticleSystem.MainModule main = PropellerParticles.main;
            main.playOnAwake = false;
            // Stopping with clear also removes any particles that are already alive, so nothing is
            // visible before departure.
            PropellerParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    public bool BeginDeparture()
    {
        // EndFishingSession is only called after every other check passes, and a false result
        // returns before any state changes, so a refused end leaves the ship docked.
        if (!Application.isPlaying || !CanBeginDeparture || !Cast.EndFishingSession()) return false;
        HasDeparted = true;
        CurrentSpeed = DistanceTravelled = 0f;
        HasLeftCameraView = false;
        offscreenFadeElapsed = offscreenStartVolume = 0f;
        CameraFollow.LockInPlace();
        PropellerAnimator.enabled = true;
        PropellerAnimator.speed = 1f;
        PropellerAnimator.Play("Base Layer.PropellerSpin", 0, 0f);
        // Update(0) applies the first frame of the spin state right away instead of waiting for
        // the animator's next update.
        PropellerAnimator.Update(0f);
        PropellerParticles.Play(true);
        return true;
    }

    private void FixedUpdate() => AdvanceDeparture(Time.fixedDeltaTime);

    /// <summary>
    /// Audio runs in LateUpdate with the frame delta, so it reads the speed that the fixed steps
    /// produced this frame.
    /// </summary>
    private void LateUpdate() => AdvanceEngineAudio(Time.deltaTime);

    private void AdvanceEngineAudio(float deltaTime)
    {
        // Before departure, or while speed is still zero between BeginDeparture and the first
        // fixed step, the engine is held stopped, which also clears engineStarted.
        if (!HasDeparted || CurrentSpeed <= 0f)
        {
            StopEngineAudio();
            return;
        }
        if (EngineSource == null || EngineSource.clip == null || deltaTime <= 0f) return;
        if (!Mathf.Approximately(EngineSource.pitch, 1f)) EngineSource.pitch = 1f;

        // 船体包围盒第一次离开镜头视锥后，引擎就不会重新出现。
        if (!HasLeftCameraView && !IsHullInDepartureCamera())
        {
            HasLeftCameraView = true;
            offscreenFadeElapsed = 0f;
            offscreenStartVolume = EngineSource.volume;
            engineVolumeVelocity = 0f;
        }
        if (HasLeftCameraView)
        {
            // 视野外不会再播放引擎，但在淡出时长内释放当时保有的音量，
            // 避免一个瞬间切掉正在发声的循环波形导致不连续爆音。
            offscreenFadeElapsed += deltaTime;
            // Example: with a 2 s fade, after 1 s fadeT is 0.5, SmoothStep gives 0.5, and the
            // volume is half the captured start volume.
            float fadeT = Mathf.Clamp01(offscreenFadeElapsed /
                Mathf.Max(0.01f, EngineOffscreenFadeSeconds));
            EngineSource.volume = Mathf.Lerp(
                offscreenStartVolume, 0f, Mathf.SmoothStep(0f, 1f, fadeT));
            // StopEngineAudio clears engineStarted, but HasLeftCameraView stays true, so the
            // return above keeps the engine from starting again.
            if (fadeT >= 1f) StopEngineAudio();
            return;
        }
        if (!engineStarted)
        {
            // Starting silent lets the SmoothDamp below ramp up from zero instead of jumping.
            EngineSource.volume = 0f;
            EngineSource.loop = true;
            EngineSource.Play();
            engineStarted = true;
        }
        // 目标音量与船速成正比，并平滑过渡。
        float target = Mathf.Clamp01(CurrentSpeed / Mathf.Max(0.01f, MaximumSpeed)) *
                       Mathf.Clamp01(EngineMaximumVolume);
        EngineSource.volume = EngineVolumeSmoothTime <= 0f ? target :
            Mathf.SmoothDamp(EngineSource.volume, target, ref engineVolumeVelocity,
                EngineVolumeSmoothTime, Mathf.Infinity, deltaTime);
        // Snaps the last tiny gap so SmoothDamp does not creep toward the target forever.
        if (Mathf.Abs(EngineSource.volume - target) < 0.0001f) EngineSource.volume = target;
    }

    private bool IsHullInDepartureCamera()
    {
        if (departureCamera == null && CameraFollow != null)
            departureCamera = CameraFollow.GetComponent<Camera>();
        // If there is no usable camera, the hull counts as in view, so the engine never fades for
        // that reason.
        if (departureCamera == null || !departureCamera.isActiveAndEnabled) return true;
        GeometryUtility.CalculateFrustumPlanes(departureCamera, cameraPlanes);
        // Without a hull renderer, a zero-size box at the transform makes this a point-in-frustum
        // test.
        Bounds bounds = ShipHull != null ? ShipHull.bounds : new Bounds(transform.position, Vector3.zero);
        return GeometryUtility.TestPlanesAABB(cameraPlanes, bounds);
    }

    private void StopEngineAudio()
    {
        engineStarted = false;
        engineVolumeVelocity = 0f;
        if (EngineSource == null) return;
        EngineSource.volume = 0f;
        if (EngineSource.isPlaying) EngineSource.Stop();
    }

    /// <summary>
    /// HasDeparted is kept, so if the component is re-enabled, speed-driven audio resumes unless
    /// the hull has already left view.
    /// </summary>
    private void OnDisable() => StopEngineAudio();

    public void AdvanceDeparture(float deltaTime)
    {
        if (!HasDeparted || deltaTime <= 0f) return;
        float previous = CurrentSpeed;
        // Example: with Acceleration 3.15 and a 0.02 s step, speed rises 0.063 per step and
        // reaches 18 after about 5.7 s.
        CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, Mathf.Max(0.01f, MaximumSpeed),
            Mathf.Max(0.01f, Acceleration) * deltaTime);
        // Averaging the start and end speed (trapezoid rule) gives the exact distance for constant
        // acceleration within a step.
        float distance = (previous + CurrentSpeed) * 0.5f * deltaTime;
        // A near-zero Direction falls back to right, so the ship never sits in place at full
        // speed.
        Vector2 direction = Direction.sqrMagnitude > 0.0001f ? Direction.normalized : Vector2.right;
        transform.position += (Vector3)(direction * distance);
        DistanceTravelled += distance;
    }
}

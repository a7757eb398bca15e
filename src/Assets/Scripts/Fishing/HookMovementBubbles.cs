/*
 * Detects when the hook is genuinely moving underwater and starts the bubble particles when
 * movement begins. Each LateUpdate derives speed from the hook's previous position. That speed
 * counts only while the player steers with input or a fish drives the hook. A start threshold, a
 * lower stop threshold and a still period give hysteresis. Leaving the water clears the particles,
 * and the first underwater frame only records a baseline position.
 */
using UnityEngine;

[DefaultExecutionOrder(1600)]
[DisallowMultipleComponent]
public sealed class HookMovementBubbles : MonoBehaviour
{
    public FishingCastController Cast;
    public Transform Hook;
    public ParticleSystem Bubbles;
    [Header("静止 / 移动判定（世界单位 / 秒）")]
    [Min(0.001f)] public float StartSpeed = 0.12f;
    [Min(0f)] public float StopSpeed = 0.04f;
    [Tooltip("持续低于停止阈值一段时间才确认静止，避免轻微抖动重复触发。")]
    [Min(0f)] public float StillSeconds = 0.2f;

    private bool wasUnderwater;
    private bool hasPosition;
    private Vector2 previousPosition;
    private float stillElapsed;

    public bool IsMoving { get; private set; }
    public float MeasuredSpeed { get; private set; }

    private void OnEnable()
    {
        // Falls back to the cast controller's hook when none is assigned.
        if (Hook == null && Cast != null) Hook = Cast.Hook;
        ResetTracking();
    }

    private void LateUpdate()
    {
        AdvanceMovement(Time.deltaTime);
    }

    public void AdvanceMovement(float deltaTime)
    {
        if (Hook == null) return;
        Vector2 currentPosition = Hook.position;
        // Recalling counts as not underwater, so a hook being reeled in never emits bubbles.
        bool underwater = Cast != null && Cast.isActiveAndEnabled
                          && Cast.IsUnderwater && !Cast.IsRecalling;
        if (!underwater)
        {
            // Particles are cleared only on the frame the hook leaves the water.
            if (wasUnderwater) ClearParticles();
            wasUnderwater = false;
            hasPosition = true;
            IsMoving = false;
            stillElapsed = 0f;
            MeasuredSpeed = 0f;
            previousPosition = currentPosition;
            return;
        }
        // The first underwater frame only stores a baseline, so the jump from the surface position
        // does not read as a burst of speed.
        if (!wasUnderwater || !hasPosition)
        {
            wasUnderwater = hasPosition = true;
            previousPosition = currentPosition;
            IsMoving = false;
            stillElapsed = 0f;
            MeasuredSpeed = 0f;
            return;
        }
        if (deltaTime <= 0f)
        {
            previousPosition = currentPosition;
            return;
        }

        MeasuredSpeed = Vector2.Distance(currentPosition, previousPosition) / deltaTime;
        previousPosition = currentPosition;
        // Manual-control speed is expressed by explicit input, while a hooked
        // fish moves the hook while player input is locked.
        // Treat either as real hook locomotion so QTE emits bubbles too.
        float trackedSpeed = ((Cast.CanControlHook && Cast.UnderwaterMoveInput.sqrMagnitude > 0.0001f)
                              || Cast.IsHookFishDriven)
            ? MeasuredSpeed : 0f;
        if (!IsMoving)
        {
            if (trackedSpeed < Mathf.Max(0.001f, StartSpeed)) return;
            IsMoving = true;
            stillElapsed = 0f;

            if (Bubbles != null){
                // Restarts only when the system is fully idle, so bubbles already playing or
                // emitting are not cut off.
                if (Bubbles.particleCount == 0 && !Bubbles.isPlaying && !Bubbles.isEmitting)
                {
                    Bubbles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    Bubbles.Play(true);
                }
            
            }

            return;
        }

        // Hysteresis prevents hard oscillation around one threshold.
        float stopThreshold = Mathf.Min(StopSpeed, Mathf.Max(0.001f, StartSpeed));
        if (trackedSpeed <= stopThreshold)
        {
            // Movement ends only after StillSeconds of low speed in a row, about 12 frames at 60
            // fps for 0.2 s; any faster frame resets the count.
            stillElapsed += deltaTime;
            if (stillElapsed >= StillSeconds)
            {
                IsMoving = false;
                stillElapsed = 0f;
            }
        }
        else
        {
            stillElapsed = 0f;
        }
    }

    /// <summary>
    /// Clears all state and particles, then reseeds the position from the hook. The next underwater
    /// frame still sets a baseline, because wasUnderwater is false.
    /// </summary>
    public void ResetTracking()
    {
        wasUnderwater = false;
        hasPosition = false;
        IsMoving = false;
        stillElapsed = 0f;
        MeasuredSpeed = 0f;
        if (Hook != null)
        {
            previousPosition = Hook.position;
            hasPosition = true;
        }
        ClearParticles();
    }

    private void ClearParticles()
    {
        if (Bubbles != null)
            Bubbles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private void OnDisable()
    {
        ResetTracking();
    }
}

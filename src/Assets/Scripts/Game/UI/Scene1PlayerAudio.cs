/*
 * Plays the scene-1 player sounds: a looping water ambience on WaterSource, footsteps on
 * EffectsSource while the movement controller reports walking on the bridge, and a jump sound when
 * PlayShipJump is called. Awake fills missing references from the same object and configures both
 * sources as non-spatial. Disabling stops both sources.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class Scene1PlayerAudio : MonoBehaviour
{
    [Range(0f, 1f)] public float WaterVolume = 0.12f;
    [Range(0f, 1f)] public float JumpVolume = 0.65f;
    [Range(0f, 1f)] public float FootstepVolume = 0.45f;
    [Min(0.1f)] public float FootstepInterval = 0.38f;
    public PlayerController2D Movement;
    public AudioSource EffectsSource;
    public AudioSource WaterSource;
    public AudioClip WaterClip;
    public AudioClip JumpClip;
    public AudioClip FootstepClip;

    private float footstepTimer;
    private bool playedShipJump;

    private void Awake()
    {
        if (Movement == null) Movement = GetComponent<PlayerController2D>();
        if (EffectsSource == null) EffectsSource = GetComponent<AudioSource>();
        ConfigureSources();
    }

    /// <summary>
    /// EnsureWaterPlayback only calls Play when the source isn't already playing, so calling it
    /// from both OnEnable and Start never restarts the loop.
    /// </summary>
    private void OnEnable() => EnsureWaterPlayback();

    private void Start() => EnsureWaterPlayback();

    private void Update()
    {
        if (Movement == null || !Movement.IsWalkingOnBridge || FootstepClip == null || EffectsSource == null)
        { footstepTimer = 0f; return; }

        footstepTimer -= Time.deltaTime;
        if (footstepTimer > 0f) return;

        EffectsSource.PlayOneShot(FootstepClip, FootstepVolume);
        // With the default 0.38 seconds this gives about 2.6 steps per second; the 0.1 floor
        // matches the Min attribute.
        footstepTimer = Mathf.Max(0.1f, FootstepInterval);
    }

    public void PlayShipJump()
    {
        if (playedShipJump || JumpClip == null || EffectsSource == null) return;
        // The flag is never cleared, so the jump sound plays at most once per component instance.
        playedShipJump = true;
        EffectsSource.PlayOneShot(JumpClip, JumpVolume);
    }

    private void ConfigureSources()
    {
        if (EffectsSource != null)
        {
            EffectsSource.playOnAwake = false;
            EffectsSource.loop = false;
            EffectsSource.spatialBlend = 0f;
        }

        if (WaterSource != null)
        {
            WaterSource.clip = WaterClip;
            WaterSource.playOnAwake = false;
            WaterSource.loop = true;
            WaterSource.volume = WaterVolume;
            WaterSource.spatialBlend = 0f;
        }
    }

    private void EnsureWaterPlayback()
    {
        if (WaterSource == null || WaterClip == null) return;
        if (WaterSource.clip != WaterClip) WaterSource.clip = WaterClip;
        WaterSource.loop = true;
        WaterSource.volume = WaterVolume;
        if (!WaterSource.isPlaying) WaterSource.Play();
    }

    private void OnDisable()
    {
        if (WaterSource != null && WaterSource.isPlaying) WaterSource.Stop();
        if (EffectsSource != null && EffectsSource.isPlaying) EffectsSource.Stop();
    }
}

/*
 * Plays a set of surface loops and one underwater loop, and crossfades their volumes by how far
 * the view camera sits below the water height sampled at its x position. OnEnable fills in missing
 * references, snaps the blend to the camera's current side, and then starts the loops in play
 * mode. LateUpdate advances the fade every frame using unscaled time. A dead band around the
 * surface decides when to switch sides, and the surface volume is shared among the sources that
 * have clips. OnDisable stops every source and clears hasEnvironment, so the next enable snaps
 * again instead of fading.
 */
using UnityEngine;

/// <summary>
/// Keeps surface and underwater ambience loops active and crossfades them
/// according to the view camera's depth below the water surface.
/// </summary>
[DefaultExecutionOrder(1500)]
[DisallowMultipleComponent]
public sealed class FishingAmbienceAudio : MonoBehaviour
{
    [Range(0f, 1f)] public float SurfaceVolume = 0.28f;
    [Range(0f, 1f)] public float UnderwaterVolume = 0.35f;
    [Min(0f)] public float CrossfadeSeconds = 1.2f;
    /// <summary>
    /// The side switches only once the depth passes this margin on the other side. With 0.5, going
    /// under needs a depth above 0.5 and surfacing needs a depth below -0.5, so depths within ±0.5
    /// never toggle.
    /// </summary>
    [Min(0f), Tooltip("镜头需越过此距离才切换，防止水面起伏造成音效来回跳变。")]
    public float SurfaceHysteresis = 0.5f;

    public FishingCastController Cast;
    public Camera ViewCamera;
    public AudioSource UnderwaterSource;
    public AudioSource[] SurfaceSources = System.Array.Empty<AudioSource>();

    /// <summary>
    /// While false, the next AdvanceAmbience sets the side and blend directly instead of fading.
    /// </summary>
    private bool hasEnvironment;
    /// <summary>
    /// 0 is fully surface and 1 is fully underwater.
    /// </summary>
    private float waterBlend;

    public bool IsUnderwater { get; private set; }
    public float UnderwaterBlend => waterBlend;

    private void OnEnable()
    {
        if (Cast == null)
            Cast = FindAnyObjectByType<FishingCastController>();
        if (ViewCamera == null)
            ViewCamera = Cast != null && Cast.HookCamera != null
                ? Cast.HookCamera.GetComponent<Camera>()
                : Camera.main;

        hasEnvironment = false;
        // A zero step with hasEnvironment cleared sets the final volumes before the loops start
        // playing.
        AdvanceAmbience(0f);

        // In edit mode, volumes are updated but nothing plays.
        if (!Application.isPlaying)
            return;

        foreach (AudioSource source in SurfaceSources)
            StartLoop(source);
        StartLoop(UnderwaterSource);
    }

    private static void StartLoop(AudioSource source)
    {
        if (source == null || source.clip == null)
            return;
        source.loop = true;
        if (!source.isPlaying)
            source.Play();
    }

    private void LateUpdate()
    {
        AdvanceAmbience(Time.unscaledDeltaTime);
    }

    /// <summary>Advances the depth comparison and volume fade by the given time step.</summary>
    public void AdvanceAmbience(float deltaTime)
    {
        if (Cast == null || ViewCamera == null)
            return;

        Vector3 viewPosition = ViewCamera.transform.position;
        // Positive when the camera is below the water surface at its x position.
        float viewDepth = Cast.SampleWaterHeight(viewPosition.x) - viewPosition.y;

        if (!hasEnvironment)
        {
            // The first sample compares against 0 with no hysteresis.
            IsUnderwater = viewDepth > 0f;
            waterBlend = IsUnderwater ? 1f : 0f;
            hasEnvironment = true;
        }
        else if (IsUnderwater && viewDepth < -SurfaceHysteresis)
        {
            IsUnderwater = false;
        }
        else if (!IsUnderwater && viewDepth > SurfaceHysteresis)
        {
            IsUnderwater = true;
        }

        float target = IsUnderwater ? 1f : 0f;
        // Moves the blend by the full range over CrossfadeSeconds. With 1.2 s and a 0.1 s step,
        // the blend moves by about 0.083. A zero crossfade snaps to the target, and negative steps
        // do not move it.
        waterBlend = CrossfadeSeconds <= 0f ? target : Mathf.MoveTowards(waterBlend, target,
            Mathf.Max(0f, deltaTime) / CrossfadeSeconds);

        // Only sources with clips are counted, so the combined surface level stays at
        // SurfaceVolume. Two configured sources at 0.28 get 0.14 each at blend 0, and Max(1, …)
        // prevents division by zero when none are configured.
        int configured = 0;
        foreach (AudioSource source in SurfaceSources)
            if (source != null && source.clip != null)
                ++configured;
        foreach (AudioSource source in SurfaceSources)
            if (source != null)
                source.volume = (1f - waterBlend) * SurfaceVolume / Mathf.Max(1, configured);

        if (UnderwaterSource != null)
            UnderwaterSource.volume = waterBlend * UnderwaterVolume;
    }

    private void OnDisable()
    {
        foreach (AudioSource source in SurfaceSources)
            if (source != null)
                source.Stop();
        if (UnderwaterSource != null)
            UnderwaterSource.Stop();
        hasEnvironment = false;
    }
}

/*
 * Drives a wave shader on a dense surface mesh and publishes the same wave state for CPU sampling.
 * Each FixedUpdate first advances any calm or windy weather blend. PublishSimulation then
 * snapshots Time.fixedTime and the parameters into SimulationTime and SimulationParameters, which
 * SampleDisplacement passes to WaveSurfaceMath. While visual streaming is active, it also copies
 * them into the renderer's property block and widens its bounds. Because the shader receives
 * _WaveTime from this snapshot, CPU samples and rendered waves share one time and one parameter
 * set, and the early execution order publishes ahead of default-order scripts.
 */
using UnityEngine;

/// <summary>
/// Controls the shared surface mesh wave shader from inspector values.
/// Each layer may use its own high-resolution copy of the surface mesh.
/// </summary>
[DefaultExecutionOrder(-200)]
[DisallowMultipleComponent]
[RequireComponent(typeof(MeshRenderer), typeof(MeshFilter))]
public sealed class WaveSurfaceController : MonoBehaviour
{
    /// <summary>
    /// While false, the simulation still publishes every step, but the material is not updated.
    /// </summary>
    public bool IsVisualStreamingActive { get; private set; } = true;

    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int TintColorId = Shader.PropertyToID("_TintColor");
    private static readonly int WaveAmplitudeId = Shader.PropertyToID("_WaveAmplitude");
    private static readonly int WaveFrequencyId = Shader.PropertyToID("_WaveFrequency");
    private static readonly int WaveSpeedId = Shader.PropertyToID("_WaveSpeed");
    private static readonly int NoiseAmplitudeId = Shader.PropertyToID("_NoiseAmplitude");
    private static readonly int NoiseScaleId = Shader.PropertyToID("_NoiseScale");
    private static readonly int NoiseSpeedId = Shader.PropertyToID("_NoiseSpeed");
    private static readonly int SecondaryAmplitudeId = Shader.PropertyToID("_SecondaryWaveAmplitude");
    private static readonly int SecondaryFrequencyId = Shader.PropertyToID("_SecondaryWaveFrequency");
    private static readonly int SecondarySpeedId = Shader.PropertyToID("_SecondaryWaveSpeed");
    private static readonly int SpecularColorId = Shader.PropertyToID("_SpecularColor");
    private static readonly int SpecularIntensityId = Shader.PropertyToID("_SpecularIntensity");
    private static readonly int WaveTimeId = Shader.PropertyToID("_WaveTime");
    private static readonly int GaussianAmplitudeId = Shader.PropertyToID("_GaussianAmplitude");
    private static readonly int GaussianWidthId = Shader.PropertyToID("_GaussianWidth");
    private static readonly int GaussianSpacingId = Shader.PropertyToID("_GaussianSpacing");
    private static readonly int GaussianSpeedId = Shader.PropertyToID("_GaussianSpeed");
    private static readonly int GaussianOffsetId = Shader.PropertyToID("_GaussianOffset");

    [Header("主波浪")]
    [Min(0f)] public float WaveAmplitude = 0.18f;
    [Min(0.0001f)] public float WaveFrequency = 0.06f;
    public float WaveSpeed = 0.8f;
    [Header("同源 Perlin 扰动（CPU / GPU 共用算法）")]
    [Min(0f)] public float NoiseAmplitude;
    [Min(0.0001f)] public float NoiseScale = 0.2f;
    public float NoiseSpeed = 0.3f;

    [Header("次级波纹")]
    [Min(0f)] public float SecondaryWaveAmplitude = 0.045f;
    [Min(0.0001f)] public float SecondaryWaveFrequency = 0.19f;
    public float SecondaryWaveSpeed = 1.35f;

    [Header("高斯波峰（仅前景波浪开启）")]
    [Tooltip("在双层正弦波上叠加高斯波峰；关闭后保持原来的海浪。")]
    public bool EnableGaussianWaves;
    [Tooltip("高斯波峰强度，单位为世界单位。")]
    [Min(0f)] public float GaussianAmplitude = 1f;
    [Tooltip("高斯曲线标准差，越小浪峰越尖；Shader 上限为波峰间距的 20%。")]
    [Min(0.01f)] public float GaussianWidth = 4f;
    [Tooltip("相邻高斯波峰的世界距离。")]
    [Min(0.01f)] public float GaussianSpacing = 48f;
    [Tooltip("波峰移动速度，世界单位/秒；负值反向移动。")]
    public float GaussianSpeed = 3f;
    [Tooltip("第一个波峰的世界 X 坐标。")]
    public float GaussianOffset;

    [Header("颜色与高光")]
    public Color TintColor = Color.white;
    public Color SpecularColor = new Color(0.65f, 0.94f, 1f, 1f);
    [Min(0f)] public float SpecularIntensity = 0.25f;
    /// <summary>
    /// When set, Awake applies the windy preset instantly, before the first publish.
    /// </summary>
    [SerializeField] private bool startWindy;

    [Header("天气切换")]
    [SerializeField, Min(0f)] private float calmWaveAmplitude = 0.025f;
    [SerializeField] private float calmWaveSpeed = 0.18f;
    [SerializeField, Min(0f)] private float calmSecondaryAmplitude = 0.008f;
    [SerializeField] private float calmSecondarySpeed = 0.3f;
    [SerializeField, Min(0f)] private float windyWaveAmplitude = 0.55f;
    [SerializeField] private float windyWaveSpeed = 1.1f;
    [SerializeField, Min(0f)] private float windySecondaryAmplitude = 0.14f;
    [SerializeField] private float windySecondarySpeed = 1.8f;
    /// <summary>
    /// Sets the blend time used when SetWindy is passed a negative duration.
    /// </summary>
    [SerializeField, Min(0f)] private float weatherTransitionSeconds = 2f;
    [SerializeField, Min(0f)] private float calmGaussianAmplitude = 0.08f;
    [SerializeField, Min(0f)] private float windyGaussianAmplitude = 1.2f;

    [Header("资源（由 Wave Surface Setup 自动配置）")]
    [Tooltip("本层独立使用的海浪 Sprite；留空时使用原始 SpriteRenderer 的贴图。更换裁切区域后需同步网格 UV。")]
    [SerializeField] private Sprite baseMapSprite;
    [SerializeField] private SpriteRenderer sourceSpriteRenderer;
    [SerializeField] private MeshRenderer waveRenderer;
    [SerializeField] private Material waveMaterial;

    /// <summary>
    /// This block is reused. ApplyMaterialProperties reads the renderer's current block into it
    /// before overwriting the wave values.
    /// </summary>
    private MaterialPropertyBlock properties;
    private MeshFilter meshFilter;
    /// <summary>
    /// These are the endpoints of the active weather blend; the from values are snapshots of the
    /// live fields taken at the SetWindy call.
    /// </summary>
    private float transitionStartTime;
    private float transitionDuration;
    private float fromAmplitude;
    private float fromSpeed;
    private float fromSecondaryAmplitude;
    private float fromSecondarySpeed;
    private float toAmplitude;
    private float toSpeed;
    private float toSecondaryAmplitude;
    private float toSecondarySpeed;
    private float fromGaussianAmplitude;
    private float toGaussianAmplitude;
    private bool transitioning;

    public float SimulationTime { get; private set; }
    public WaveSurfaceParameters SimulationParameters { get; private set; }
    /// <summary>
    /// Counts property-block pushes: one per published step while streaming is active, plus one on
    /// each reactivation.
    /// </summary>
    public int MaterialUpdateCount { get; private set; }

    public void SetVisualStreamingActive(bool active)
    {
        if (IsVisualStreamingActive == active)
            return;

        IsVisualStreamingActive = active;
        // Pushes at once on reactivation so the renderer catches up before the next fixed step;
        // properties stays null until Awake runs.
        if (active && properties != null)
            ApplyMaterialProperties();
    }

    /// <summary>
    /// Reports Gaussian amplitude as 0 when crests are disabled, matching what
    /// ApplyMaterialProperties sends the shader, so CPU and GPU displacement agree.
    /// </summary>
    public WaveSurfaceParameters CaptureParameters()
    {
        return new WaveSurfaceParameters
        {
            WaveAmplitude = WaveAmplitude,
            WaveFrequency = WaveFrequency,
            WaveSpeed = WaveSpeed,
            NoiseAmplitude = NoiseAmplitude,
            NoiseScale = NoiseScale,
            NoiseSpeed = NoiseSpeed,
            SecondaryWaveAmplitude = SecondaryWaveAmplitude,
            SecondaryWaveFrequency = SecondaryWaveFrequency,
            SecondaryWaveSpeed = SecondaryWaveSpeed,
            GaussianAmplitude = EnableGaussianWaves ? Mathf.Max(0f, GaussianAmplitude) : 0f,
            GaussianWidth = GaussianWidth,
            GaussianSpacing = GaussianSpacing,
            GaussianSpeed = GaussianSpeed,
            GaussianOffset = GaussianOffset
        };
    }

    public float SampleDisplacement(float worldX)
    {
        // Uses the last published snapshot, so reads between fixed steps reflect the most recent
        // FixedUpdate, not the current frame time.
        return WaveSurfaceMath.Displacement(worldX, SimulationTime, SimulationParameters);
    }

    /// <summary>
    /// Prefers the per-layer sprite and falls back to the source SpriteRenderer's sprite; it is
    /// null when neither is available.
    /// </summary>
    public Sprite BaseMapSprite => baseMapSprite != null
        ? baseMapSprite
        : sourceSpriteRenderer != null ? sourceSpriteRenderer.sprite : null;

    public void SetWindy(bool windy, float transitionSeconds = -1f)
    {
        // Starting from the live values lets a switch made during an unfinished blend continue
        // from where the waves are now.
        fromAmplitude = WaveAmplitude;
        fromSpeed = WaveSpeed;
        fromSecondaryAmplitude = SecondaryWaveAmplitude;
        fromSecondarySpeed = SecondaryWaveSpeed;
        fromGaussianAmplitude = GaussianAmplitude;

        toAmplitude = windy ? windyWaveAmplitude : calmWaveAmplitude;
        toSpeed = windy ? windyWaveSpeed : calmWaveSpeed;
        toSecondaryAmplitude = windy ? windySecondaryAmplitude : calmSecondaryAmplitude;
        toSecondarySpeed = windy ? windySecondarySpeed : calmSecondarySpeed;
        toGaussianAmplitude = windy ? windyGaussianAmplitude : calmGaussianAmplitude;

        // A negative value means weatherTransitionSeconds is used, and 0 applies the target
        // immediately. Example: SetWindy(true) with the default 2 s blends over two seconds of
        // fixed time.
        transitionDuration = transitionSeconds < 0f
            ? weatherTransitionSeconds
            : Mathf.Max(0f, transitionSeconds);
        // Uses fixedTime because FixedUpdate measures progress against it.
        transitionStartTime = Time.fixedTime;
        transitioning = transitionDuration > 0f;
        if (!transitioning)
            ApplyWeatherTarget();
    }

    /// <summary>
    /// These setters change the live values directly, but during a weather blend the next
    /// FixedUpdate overwrites amplitude and speed again.
    /// </summary>
    public void SetWaveAmplitude(float amplitude)
    {
        WaveAmplitude = Mathf.Max(0f, amplitude);
    }

    public void SetWaveSpeed(float speed)
    {
        WaveSpeed = speed;
    }

    public void SetSecondaryWaveAmplitude(float amplitude)
    {
        SecondaryWaveAmplitude = Mathf.Max(0f, amplitude);
    }

    public void SetSecondaryWaveSpeed(float speed)
    {
        SecondaryWaveSpeed = speed;
    }

    private void Awake()
    {
        properties = new MaterialPropertyBlock();
        meshFilter = GetComponent<MeshFilter>();
        if (sourceSpriteRenderer == null)
            sourceSpriteRenderer = GetComponentInParent<SpriteRenderer>();
        if (waveRenderer == null)
            waveRenderer = GetComponent<MeshRenderer>();
        if (waveMaterial == null && waveRenderer != null)
            waveMaterial = waveRenderer.sharedMaterial;

        // Without these the shader has nothing to draw, so the component logs an error and
        // disables itself, which also stops FixedUpdate.
        if (BaseMapSprite == null || waveRenderer == null || waveMaterial == null || meshFilter.sharedMesh == null)
        {
            Debug.LogError("WaveSurfaceController needs the configured Sprite, dense mesh, and wave material.", this);
            enabled = false;
            return;
        }

        // Hides the original sprite, since the wave mesh draws its texture in its place.
        if (sourceSpriteRenderer != null)
            sourceSpriteRenderer.enabled = false;
        if (startWindy)
            SetWindy(true, 0f);
        // Publishes once in Awake so SampleDisplacement has valid state before the first fixed
        // step.
        PublishSimulation();
    }

    private void FixedUpdate()
    {
        if (transitioning)
        {
            // transitionDuration is positive whenever transitioning is set, so this never divides
            // by zero. Example: 1 s into a 2 s blend, progress 0.5 eases to 0.5, which puts the
            // values halfway between the endpoints.
            float progress = Mathf.Clamp01((Time.fixedTime - transitionStartTime) / transitionDuration);
            float eased = Mathf.SmoothStep(0f, 1f, progress);
            WaveAmplitude = Mathf.Lerp(fromAmplitude, toAmplitude, eased);
            WaveSpeed = Mathf.Lerp(fromSpeed, toSpeed, eased);
            SecondaryWaveAmplitude = Mathf.Lerp(fromSecondaryAmplitude, toSecondaryAmplitude, eased);
            SecondaryWaveSpeed = Mathf.Lerp(fromSecondarySpeed, toSecondarySpeed, eased);
            GaussianAmplitude = Mathf.Lerp(fromGaussianAmplitude, toGaussianAmplitude, eased);
            if (progress >= 1f)
                transitioning = false;
        }
        PublishSimulation();
    }

    private void PublishSimulation()
    {
        SimulationTime = Time.fixedTime;
        SimulationParameters = CaptureParameters();
        if (IsVisualStreamingActive)
            ApplyMaterialProperties();
    }

    private void ApplyWeatherTarget()
    {
        WaveAmplitude = toAmplitude;
        WaveSpeed = toSpeed;
        SecondaryWaveAmplitude = toSecondaryAmplitude;
        SecondaryWaveSpeed = toSecondarySpeed;
        GaussianAmplitude = toGaussianAmplitude;
    }

    private void ApplyMaterialProperties()
    {
        Sprite spriteAsset = BaseMapSprite;
        if (waveRenderer == null || waveMaterial == null || spriteAsset == null)
            return;

        MaterialUpdateCount++;
        // Reading the existing block first keeps any other properties already set on this
        // renderer's block.
        waveRenderer.GetPropertyBlock(properties);
        properties.SetTexture(BaseMapId, spriteAsset.texture);
        properties.SetColor(TintColorId, TintColor);
        properties.SetFloat(WaveAmplitudeId, WaveAmplitude);
        properties.SetFloat(WaveFrequencyId, WaveFrequency);
        properties.SetFloat(WaveSpeedId, WaveSpeed);
        properties.SetFloat(NoiseAmplitudeId, NoiseAmplitude);
        properties.SetFloat(NoiseScaleId, NoiseScale);
        properties.SetFloat(NoiseSpeedId, NoiseSpeed);
        properties.SetFloat(SecondaryAmplitudeId, SecondaryWaveAmplitude);
        properties.SetFloat(SecondaryFrequencyId, SecondaryWaveFrequency);
        properties.SetFloat(SecondarySpeedId, SecondaryWaveSpeed);
        properties.SetColor(SpecularColorId, SpecularColor);
        properties.SetFloat(SpecularIntensityId, SpecularIntensity);
        properties.SetFloat(WaveTimeId, SimulationTime);
        properties.SetFloat(GaussianAmplitudeId, EnableGaussianWaves ? Mathf.Max(0f, GaussianAmplitude) : 0f);
        properties.SetFloat(GaussianWidthId, GaussianWidth);
        properties.SetFloat(GaussianSpacingId, GaussianSpacing);
        properties.SetFloat(GaussianSpeedId, GaussianSpeed);
        properties.SetFloat(GaussianOffsetId, GaussianOffset);

        waveRenderer.SetPropertyBlock(properties);
        // Refreshes the bounds with each push because amplitudes can change from step to step
        // during a weather blend.
        UpdateDisplacementBounds();
    }

    /// <summary>
    /// Widens the renderer's culling bounds past the static mesh bounds by the largest total
    /// displacement the amplitudes allow, counting Gaussian crests twice.
    /// </summary>
    private void UpdateDisplacementBounds()
    {
        if (meshFilter == null || meshFilter.sharedMesh == null) return;
        float amplitude = Mathf.Abs(WaveAmplitude) + Mathf.Abs(SecondaryWaveAmplitude) + Mathf.Abs(NoiseAmplitude)
            + (EnableGaussianWaves ? Mathf.Max(0f, GaussianAmplitude) * 2f : 0f);
        // Converts the world-space height to local space so a scaled or rotated object still gets
        // the right margin.
        Vector3 localUp = transform.InverseTransformVector(Vector3.up * amplitude);
        Bounds bounds = meshFilter.sharedMesh.bounds;
        // Expand grows the size by the given amount, half on each side, so doubling adds the full
        // amplitude to each side. Example: 0.18 + 0.045 under a y scale of 2 gives 0.1125 local,
        // which grows the size by 0.225.
        bounds.Expand(new Vector3(Mathf.Abs(localUp.x), Mathf.Abs(localUp.y), Mathf.Abs(localUp.z)) * 2f);
        waveRenderer.localBounds = bounds;
    }
}

/*
 * Each physics step places the pivot at the sampled wave height and tilts it by the wave slope
 * measured between two points SampleDistance apart. Both height and tilt can be smoothed with
 * SmoothDamp. When Surface is bound, both the wave parameters and the time come from it. Its
 * vertical movement since OnEnable is added to BaseHeight. SetStreamingActive(false) skips the
 * whole step and leaves the ship where it is.
 */
using UnityEngine;

/// <summary>
/// 使船体枢轴跟随海面公式 y = base + amplitude · sin(freq·x + t·speed),
/// 噪声项（amplitude_noise · Perlin(x·noiseScale, t·noiseSpeed)）作为非平稳调制叠加。
/// 当场景绑定了前景海面控制器时，波浪参数逐物理帧从该控制器读取，
/// 以便两者保持相位连贯——在海面组件上调参即可同步驱动船舶。
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(-100)]
public sealed class ShipWaveFollower2D : MonoBehaviour
{
    public bool IsStreamingActive { get; private set; } = true;

    [Header("海面同源参数")]
    [Tooltip("绑定前景 WaveSurfaceController。绑定时以下六项每个物理帧从海面同步，请在海面组件上调参。")]
    public WaveSurfaceController Surface;

    [Min(0f)] public float WaveAmplitude = 0.18f;
    [Min(0.0001f)] public float WaveFrequency = 0.06f;
    public float WaveSpeed = 0.8f;
    [Min(0f)] public float NoiseAmplitude = 0.03f;
    [Min(0.0001f)] public float NoiseScale = 0.2f;
    public float NoiseSpeed = 0.3f;

    [Header("水线、倾斜与阻尼")]
    [Tooltip("零波动时船体枢轴的世界 Y（水线高度加吃水偏移）。场景配置会保留当前船高，不读取网格。")]
    public float BaseHeight;
    [Min(0f)] public float TiltScale = 0.35f;
    [Tooltip("SmoothDamp 的平滑时间（秒）；0 = 不平滑，严格跟随。大于 0 会有柔和的跟随延迟。")]
    [Min(0f)] public float Damping = 0.1f;
    [Tooltip("船头与船尾采样点间距，世界单位；与船体缩放无关。")]
    [Min(0.01f)] public float SampleDistance = 4f;
    [Min(0f)] public float MaxTilt = 6f;

    public float TargetHeight { get; private set; }
    public float TargetTilt { get; private set; }
    /// <summary>
    /// Counts only the physics steps that actually ran, not the skipped ones.
    /// </summary>
    public int SimulationStepCount { get; private set; }

    private Quaternion restRotation;
    private bool hasRestRotation;
    private float surfaceOriginY;
    private float heightVelocity, tiltVelocity, currentTilt;

    public void SetStreamingActive(bool active)
    {
        IsStreamingActive = active;
    }

    private void OnEnable()
    {
        // The rest rotation is captured only on the first enable, so later tilts always build on
        // the same base pose.
        if (!hasRestRotation) { restRotation = transform.rotation; hasRestRotation = true; }
        // 记录海面的初始高度：海面组件在相机适配/流式中被平移时，船保持在其水线上。
        // 运行时该偏移是恒定的，因此这只是纯参考点，而非振幅取样。
        surfaceOriginY = Surface != null ? Surface.transform.position.y : 0f;
        heightVelocity = tiltVelocity = currentTilt = 0f;
    }

    public float SampleHeight(float worldX, float time)
    {
        // 绑定时直接读取前景海面：其偏移为单一权威来源，且与图层组合自动匹配。
        WaveSurfaceParameters wave = Surface != null
            ? Surface.SimulationParameters
            : LocalParameters();
        // If the surface has moved up 0.5 since OnEnable, every sampled height is raised by 0.5.
        return BaseHeight + (Surface != null ? Surface.transform.position.y - surfaceOriginY : 0f) +
               WaveSurfaceMath.Displacement(worldX, time, wave);
    }

    private WaveSurfaceParameters LocalParameters() =>
        new WaveSurfaceParameters
        {
            WaveAmplitude = WaveAmplitude,
            WaveFrequency = WaveFrequency,
            WaveSpeed = WaveSpeed,
            NoiseAmplitude = NoiseAmplitude,
            NoiseScale = NoiseScale,
            NoiseSpeed = NoiseSpeed
        };

    private void FixedUpdate()
    {
        if (!IsStreamingActive) return;
        // A bound but disabled surface freezes the ship instead of falling back to the local
        // parameters.
        if (Surface != null && !Surface.isActiveAndEnabled) return;
        SimulationStepCount++;
        float time = Surface != null ? Surface.SimulationTime : Time.fixedTime;
        if (Surface != null)
        {
            // The copied values are shown in the inspector and stay in use by LocalParameters if
            // Surface is later unbound.
            WaveSurfaceParameters wave = Surface.SimulationParameters;
            WaveAmplitude = wave.WaveAmplitude;
            WaveFrequency = wave.WaveFrequency;
            WaveSpeed = wave.WaveSpeed;
            NoiseAmplitude = wave.NoiseAmplitude;
            NoiseScale = wave.NoiseScale;
            NoiseSpeed = wave.NoiseSpeed;
        }
        // Only y and rotation are rewritten, so x movement from other components is kept.
        Vector3 baseline = transform.position;

        float safeSampleDistance = Mathf.Max(SampleDistance, 0.01f);
        TargetHeight = SampleHeight(baseline.x, time);
        // The two samples sit half the distance on either side of the pivot. A height difference
        // of 0.1 over 4 units gives atan2 ≈ 1.43°, which times 0.35 gives about 0.50° of tilt.
        float heightAtPrev = SampleHeight(baseline.x - safeSampleDistance * 0.5f, time);
        float heightAtNext = SampleHeight(baseline.x + safeSampleDistance * 0.5f, time);
        // 沿运动方向（+X）的倾斜：atan2(Δheight, Δx)，乘以 360/(2π) ≈ 57.2958° 将弧度转换为角度
        TargetTilt = Mathf.Clamp(
            Mathf.Atan2(heightAtNext - heightAtPrev, safeSampleDistance) * Mathf.Rad2Deg * TiltScale,
            -MaxTilt, MaxTilt);

        if (Damping <= 0f)
        {
            // Snapping also clears both velocities, so turning damping back on starts from rest.
            baseline.y = TargetHeight; currentTilt = TargetTilt;
            heightVelocity = tiltVelocity = 0f;
        }
        else
        {
            baseline.y = Mathf.SmoothDamp(baseline.y, TargetHeight, ref heightVelocity, Damping, Mathf.Infinity, Time.fixedDeltaTime);
            // SmoothDampAngle takes the shortest way around when angles wrap.
            currentTilt = Mathf.SmoothDampAngle(currentTilt, TargetTilt, ref tiltVelocity, Damping, Mathf.Infinity, Time.fixedDeltaTime);
        }

        // The tilt about Z is applied on top of the stored rest rotation, not on top of the
        // current rotation.
        transform.SetPositionAndRotation(baseline, Quaternion.AngleAxis(currentTilt, Vector3.forward) * restRotation);
    }

    private void OnDisable()
    {
        // Only the rotation is restored; the wave-driven height is left in place.
        if (hasRestRotation && Application.isPlaying) transform.rotation = restRotation;
        heightVelocity = tiltVelocity = currentTilt = 0f;
    }
}

/*
 * Serializable set of float settings for a primary wave, noise, a secondary wave and a Gaussian
 * bulge; it holds no logic or defaults, so every field starts at zero.
 */
using System;

/// <summary>
/// 单一浮游物请求携带的完整水面响应。
/// </summary>
[Serializable]
public struct WaveSurfaceParameters
{
    public float WaveAmplitude;
    public float WaveFrequency;
    public float WaveSpeed;

    public float NoiseAmplitude;
    public float NoiseScale;
    public float NoiseSpeed;

    public float SecondaryWaveAmplitude;
    public float SecondaryWaveFrequency;
    public float SecondaryWaveSpeed;

    // Gaussian bulge fields.
    public float GaussianAmplitude;
    public float GaussianWidth;
    public float GaussianSpacing;
    public float GaussianSpeed;

    public float GaussianOffset;
}

using UnityEngine;

/// <summary>
/// 水面高度：与波浪 Shader 同一算法（CPU / GPU 共用），由 WaveSurfaceParameters 决定。
/// Height of the surface above its rest line at worldX; the same inputs give the same height.
/// </summary>
public static class WaveSurfaceMath
{
    public static float Displacement(float worldX, float time, WaveSurfaceParameters p)
    {
        float height = p.WaveAmplitude * Mathf.Sin(worldX * p.WaveFrequency + time * p.WaveSpeed)
            + p.SecondaryWaveAmplitude * Mathf.Sin(worldX * p.SecondaryWaveFrequency + time * p.SecondaryWaveSpeed);
        if (p.NoiseAmplitude != 0f)
            height += p.NoiseAmplitude * Perlin(worldX * p.NoiseScale + time * p.NoiseSpeed);
        if (p.GaussianAmplitude > 0f)
        {
            // Crests every GaussianSpacing from GaussianOffset, moving at GaussianSpeed; the nearest one counts.
            float spacing = p.GaussianSpacing;
            float distance = Mathf.Repeat(worldX - p.GaussianOffset - p.GaussianSpeed * time + spacing * 0.5f, spacing) - spacing * 0.5f;
            float width = Mathf.Min(p.GaussianWidth, spacing * 0.2f);
            height += p.GaussianAmplitude * Mathf.Exp(-distance * distance / (2f * width * width));
        }
        return height;
    }

    // Signed 1D gradient (Perlin) noise in [-1, 1].
    static float Perlin(float x)
    {
        int cell = Mathf.FloorToInt(x);
        float t = x - cell;
        float fade = t * t * t * (t * (t * 6f - 15f) + 10f);
        float a = Gradient(cell) * t, b = Gradient(cell + 1) * (t - 1f);
        return Mathf.Clamp(2f * Mathf.LerpUnclamped(a, b, fade), -1f, 1f);
    }

    static float Gradient(int cell)
    {
        unchecked
        {
            uint h = (uint)cell * 747796405u + 2891336453u;
            h = ((h >> (int)((h >> 28) + 4u)) ^ h) * 277803737u;
            h = (h >> 22) ^ h;
            return (h & 0xFFFF) / 32767.5f - 1f;
        }
    }
}

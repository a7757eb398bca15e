/*
 * Plays a one-shot scale bounce with light positional jitter on a UI text's RectTransform.
 * PlayTextBounce captures the current scale and anchored position as the rest pose and starts
 * Animate. Each frame, Animate scales by EvaluateScale and offsets by a fading jitter, then
 * restores that pose at the end. IsPlaying blocks overlapping runs, and OnDisable restores a pose
 * that was cut short.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// 在触发时播放文本放大反弹与微小随机震动的动画组件；可直接用于触发按钮或绑定 UnityEvent。
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(TMPro.TMP_Text), typeof(RectTransform))]
public sealed class TextBounce : MonoBehaviour
{
    private RectTransform rect;
    private Vector3 restingScale;
    private Vector2 restingPosition;
    private Coroutine routine;

    public bool IsPlaying { get; private set; }

    [Header("相对于触发前缩放的倍率")] [Min(0.01f)] public float PeakScale = 2.5f;
    [Min(0.01f)] public float ReboundScale = 0.8f;
    [Min(0.01f)] public float Duration = 0.35f;
    [Range(0.05f, 0.8f)] public float PeakTimeRatio = 0.3f;
    [Range(0.1f, 0.95f)] public float ReboundTimeRatio = 0.7f;

    [Header("微小随机震动（UI 单位）")]
    public Vector2 ShakeAmplitude = new Vector2(1.5f, 1f);
    [Min(0.1f)] public float ShakeFrequency = 28f;
    public bool UseUnscaledTime = true;

    public void PlayTextBounce()
    {
        // Ignoring triggers during a run stops a mid-bounce pose from being saved as the rest
        // pose.
        if (IsPlaying || !isActiveAndEnabled) return;
        if (rect == null) rect = GetComponent<RectTransform>();
        restingScale = rect.localScale;
        restingPosition = rect.anchoredPosition;
        IsPlaying = true;
        routine = StartCoroutine(Animate());
    }

    private IEnumerator Animate()
    {
        float elapsed = 0f;
        float duration = Mathf.Max(0.01f, Duration);
        // At the default 28 per second, a new jitter target is drawn about every 0.036 s.
        float sampleInterval = 1f / Mathf.Max(0.1f, ShakeFrequency);
        float nextSample = 0f;
        Vector2 previousShake = Vector2.zero;
        Vector2 nextShake = Vector2.zero;

        while (elapsed < duration)
        {
            float time = Mathf.Clamp01(elapsed / duration);
            if (elapsed >= nextSample)
            {
                previousShake = nextShake;
                nextShake = new Vector2(
                    Random.Range(-Mathf.Abs(ShakeAmplitude.x), Mathf.Abs(ShakeAmplitude.x)),
                    Random.Range(-Mathf.Abs(ShakeAmplitude.y), Mathf.Abs(ShakeAmplitude.y)));
                nextSample = elapsed + sampleInterval;
            }

            // Rises from 0 right after a draw toward 1 as elapsed reaches nextSample, so the
            // offset glides between targets instead of jumping.
            float shakeT = 1f - Mathf.Clamp01((nextSample - elapsed) / sampleInterval);
            // 震动只在反弹过程中发生，动画结束时严格回到触发前位置。
            float shakeStrength = Mathf.Sin(time * Mathf.PI) * (1f - time);
            rect.anchoredPosition = restingPosition + Vector2.Lerp(previousShake, nextShake, shakeT) * shakeStrength;

            float scale = EvaluateScale(time, PeakScale, ReboundScale, PeakTimeRatio, ReboundTimeRatio);
            rect.localScale = new Vector3(restingScale.x * scale, restingScale.y * scale, restingScale.z);
            yield return null;
            // Elapsed grows only after the yield, so the first frame shows time 0.
            elapsed += UseUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        }

        RestorePose();
        routine = null;
        IsPlaying = false;
    }

    /// <summary>
    /// Eases from 1 to peak by peakAt, from peak to rebound by reboundAt, then from rebound back to
    /// 1 at time 1. Example: time 0.15, peak 2.5 and peakRatio 0.3 give t/peakAt 0.5, SmoothStep
    /// 0.5 and scale 1.75.
    /// </summary>
    public static float EvaluateScale(float time, float peak, float rebound, float peakRatio, float reboundRatio)
    {
        float t = Mathf.Clamp01(time);
        float peakAt = Mathf.Clamp(peakRatio, 0.05f, 0.8f);
        // Keeps reboundAt at least 0.05 past peakAt so no segment divides by zero.
        float reboundAt = Mathf.Clamp(reboundRatio, peakAt + 0.05f, 0.95f);
        if (t < peakAt)
        {
            return Mathf.Lerp(1f, Mathf.Max(0.01f, peak), Mathf.SmoothStep(0f, 1f, t / peakAt));
        }
        else if (t < reboundAt)
        {
            return Mathf.Lerp(Mathf.Max(0.01f, peak), Mathf.Max(0.01f, rebound),
                Mathf.SmoothStep(0f, 1f, (t - peakAt) / (reboundAt - peakAt)));
        }
        return Mathf.Lerp(Mathf.Max(0.01f, rebound), 1f, Mathf.SmoothStep(0f, 1f, (t - reboundAt) / (1f - reboundAt)));
    }

    private void RestorePose()
    {
        if (rect == null) return;
        rect.localScale = restingScale;
        rect.anchoredPosition = restingPosition;
    }

    private void OnDisable()
    {
        if (routine != null) StopCoroutine(routine);
        routine = null;
        if (IsPlaying) RestorePose();
        IsPlaying = false;
    }
}

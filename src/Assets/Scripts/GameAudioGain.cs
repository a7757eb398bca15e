/*
 * Multiplies every sample this AudioSource outputs by the player's music or effects gain on the
 * audio thread, skipping the loop at unity gain.
 */
using UnityEngine;

/// <summary>把所在 AudioSource 的输出乘以玩家设置的音乐或音效增益。</summary>
[RequireComponent(typeof(AudioSource)), DisallowMultipleComponent,
 DefaultExecutionOrder(30000)]
public sealed class GameAudioGain : MonoBehaviour
{
    public bool Music;

    void OnAudioFilterRead(float[] samples, int channels)
    {
        float gain = Music ? GamePreferences.MusicGain
                           : GamePreferences.EffectsGain;
        if (gain >= 0.9999f) return;
        for (int i = 0; i < samples.Length; i++) samples[i] *= gain;
    }
}

/*
 * Plays the assigned clip as a looping, non-spatial music track and fades its volume from 0 up to
 * TargetVolume after Start. The GameAudioGain on the same object is marked as music, and is
 * created if missing. The fade runs on unscaled time, so it keeps progressing while the game's
 * time scale is zero. Playback stops when the object is destroyed.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
[DisallowMultipleComponent]
public sealed class Scene4BackgroundMusic : MonoBehaviour
{
    public AudioClip Clip;
    [Range(0f, 1f)] public float TargetVolume = 0.12f;
    [Min(0f)] public float FadeInSeconds = 2f;
    private AudioSource source;

    private void Awake()
    {
        source = GetComponent<AudioSource>();
        source.clip = Clip;
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.volume = 0f;
        GameAudioGain gain = GetComponent<GameAudioGain>();
        if (gain == null) { gain = gameObject.AddComponent<GameAudioGain>(); }
        gain.Music = true;
    }

    private void Start()
    {
        if (source.clip != null) { source.Play(); }
        // The fade runs even without a clip, so the volume still ends at TargetVolume.
        StartCoroutine(FadeIn());
    }

    private IEnumerator FadeIn()
    {
        // The 0.01 s floor avoids dividing by zero when FadeInSeconds is 0, making the fade
        // effectively instant.
        float duration = Mathf.Max(0.01f, FadeInSeconds);
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            source.volume = Mathf.Lerp(0f, TargetVolume,
                Mathf.SmoothStep(0f, 1f, elapsed / duration));
            yield return null;
        }
        // Sets the exact target once the loop ends.
        source.volume = TargetVolume;
    }

    private void OnDestroy()
    {
        if (source != null) { source.Stop(); }
    }
}

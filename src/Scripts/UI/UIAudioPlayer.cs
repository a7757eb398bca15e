/*
 * Plays short UI sound effects through static calls served by one scene instance. The static
 * methods resolve the registered instance or search for one. Play then takes a voice from a pool
 * of up to eight lazily created child AudioSources, preferring an idle one, and starts the clip at
 * a random pitch.
 */
using UnityEngine;

/// <summary>
/// 播放 UI 文本的两种音效：独立文本运动/变化、数字滚动。
/// 按 Label -> Play UI Label、Numbers -> Play UI Numbers 配置，不跟随任何文本组件。
/// </summary>
[DisallowMultipleComponent]
public sealed class UIAudioPlayer : MonoBehaviour
{
    [Range(0f, 1f)] public float SettlementVolume = 0.5f;
    [Range(0f, 1f)] public float BombVolume = 0.65f;
    [Range(0f, 1f)] public float LabelVolume = 0.25f;
    [Range(0f, 1f)] public float NumberVolume = 0.3f;
    [Range(0f, 1f)] public float ClickVolume = 0.3f;
    public Vector2 PitchRange = new Vector2(0.94f, 1.06f);

    public AudioClip LabelClip;
    public AudioClip HoverClip;
    public AudioClip NumberClip;
    public AudioClip SettlementClip;
    public AudioClip BombClip;
    public AudioClip ClickClip;

    private static UIAudioPlayer instance;
    private readonly AudioSource[] voices = new AudioSource[8];
    /// <summary>
    /// Marks where the idle-voice search starts; it moves past each used voice so plays rotate
    /// through the pool.
    /// </summary>
    private int nextVoice;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetInstance() => instance = null;

    private void OnEnable()
    {
        // The first enabled instance is kept, and later ones do not replace it.
        if (instance == null) instance = this;
    }

    private void OnDisable()
    {
        if (instance == this) instance = null;
    }

    public static void PlayLabel() => Resolve()?.PlayLabelSound();
    public static void PlayNumber() => Resolve()?.PlayNumberSound();
    public static void PlaySettlement()
    {
        UIAudioPlayer player = Resolve();
        if (player != null) player.Play(player.SettlementClip, player.SettlementVolume);
    }
    public static void PlayBomb()
    {
        UIAudioPlayer player = Resolve();
        if (player != null) player.Play(player.BombClip, player.BombVolume);
    }
    public static void PlayClick() => Resolve()?.PlayClickSound();

    private static UIAudioPlayer Resolve()
    {
        if (instance == null) instance = FindAnyObjectByType<UIAudioPlayer>();
        // Yields null when no active, enabled instance exists, so the static calls then play
        // nothing.
        return instance != null && instance.isActiveAndEnabled ? instance : null;
    }

    public void PlayLabelSound() => Play(HoverClip != null ? HoverClip : LabelClip, LabelVolume);
    public void PlayNumberSound() => Play(NumberClip, NumberVolume);
    public void PlayClickSound() => Play(ClickClip, ClickVolume);

    private void Play(AudioClip clip, float volume)
    {
        if (clip == null || !isActiveAndEnabled || volume <= 0f) return;

        int selected = nextVoice;
        // If every voice is busy, selected stays at nextVoice, and that voice is stopped and
        // reused.
        for (int step = 0; step < voices.Length; step++)
        {
            int index = (nextVoice + step) % voices.Length;
            if (voices[index] == null || !voices[index].isPlaying)
            {
                selected = index;
                break;
            }
        }

        AudioSource source = voices[selected];
        if (source == null)
        {
            GameObject voice = new GameObject("UIAudioVoice_" + selected);
            voice.transform.SetParent(transform, false);
            source = voice.AddComponent<AudioSource>();
            voice.AddComponent<GameAudioGain>().Music = false;
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            // Keeps UI sounds audible while AudioListener.pause is set. Priority 32 sits near the
            // high end of the scale, where 0 is highest.
            source.ignoreListenerPause = true;
            source.priority = 32;
            voices[selected] = source;
        }
        nextVoice = (selected + 1) % voices.Length;
        source.Stop();
        source.clip = clip;
        source.volume = Mathf.Clamp01(volume);
        // Ordering and then clamping to 0.1–3 accepts a reversed range: (1.06, 0.94) still picks
        // between 0.94 and 1.06.
        float minimum = Mathf.Clamp(Mathf.Min(PitchRange.x, PitchRange.y), 0.1f, 3f);
        float maximum = Mathf.Clamp(Mathf.Max(PitchRange.x, PitchRange.y), minimum, 3f);
        source.pitch = Random.Range(minimum, maximum);
        source.Play();
    }
}

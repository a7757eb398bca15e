/*
 * Layers struggle audio while WantsPlayback holds. OriginalStruggleSource loops as a base, and
 * only while W is held a one-shot bite clip plays alongside two sources that take turns scheduling
 * random struggle clips. Each LateUpdate, AdvancePlayback rebinds to Qte and its Cast and stops
 * everything when playback is unwanted. It also scales every layer by a gain that drops to zero
 * over the last PhaseFadeOutSeconds of the phase. Releasing W stops only the bite layer. Start,
 * input-window, completion, cast-reset and recall events all call StopPlayback.
 */
using System;
using UnityEngine;

/// <summary>
/// 仅在 <see cref="FishingQteTest"/> 的狂暴阶段播放挣扎音。
/// 原始挣扎音循环作底噪；按住 W 时播放咬钩音，并由两个独立音源
/// 交替预约随机素材，彼此重叠 OverlapSeconds。
/// 阶段剩余时间不足 PhaseFadeOutSeconds 时整体淡出；两套音频都用 dspTime 调度。
/// </summary>
[DefaultExecutionOrder(1700)]
[DisallowMultipleComponent]
public sealed class FishingStruggleAudio : MonoBehaviour
{
    public FishingQteTest Qte;

    /// <summary>
    /// Null slots are allowed; PickClip skips them.
    /// </summary>
    public AudioClip[] StruggleClips = new AudioClip[] { null, null };
    public AudioClip BiteClip;

    [Header("独立音源")]
    public AudioSource Source;
    public AudioSource AlternateSource;
    public AudioSource BiteSource;
    public AudioSource OriginalStruggleSource;

    [Header("音量与包络")]
    [Range(0f, 1f)] public float Volume = 0.22f;
    [Range(0f, 1f)] public float BiteVolume = 0.50f;
    [Range(0f, 1f)] public float OriginalStruggleVolume = 0.45f;
    [Min(0f)] public float OriginalLoopFadeInSeconds = 0.15f;
    [Min(0f)] public float BiteFadeOutSeconds = 0.2f;
    [Min(0f)] public float FadeInSeconds = 0.12f;
    [Min(0f)] public float FadeOutSeconds = 0.12f;
    [Min(0f)] public float OverlapSeconds = 0.12f;
    [Tooltip("在狂暴结束前预先淡出，真正 QTE 窗口不保留尾声。")]
    [Min(0f)] public float PhaseFadeOutSeconds = 0.18f;

    /// <summary>
    /// Two voices leapfrog: each stores the dsp-time start and end of the clip it has scheduled.
    /// </summary>
    readonly Voice[] voices = new Voice[] { new Voice(), new Voice() };
    readonly System.Random random = new System.Random();
    FishingQteTest boundQte;
    FishingCastController boundCast;
    bool rushStarted;
    bool bitePlaying;
    /// <summary>
    /// Cleared only in HandleStart, so the bite plays at most once per QTE start, even if W is
    /// released and pressed again.
    /// </summary>
    bool bitePlayed;
    bool originalLoopStarted;
    double originalLoopStart;
    /// <summary>
    /// nextStart is the dsp time the next queued clip should begin. notBefore holds back the first
    /// chained clip until the bite is nearly over.
    /// </summary>
    double nextStart, notBefore;
    double biteStart, biteEnd;

    sealed class Voice
    {
        public AudioSource Source;
        public double Start, End;
        public bool Scheduled;
    }

    /// <summary>
    /// Playback also requires the input window to be closed. With no Cast assigned, the cast
    /// conditions are skipped entirely.
    /// </summary>
    public bool WantsPlayback =>
        isActiveAndEnabled && Qte != null && Qte.isActiveAndEnabled
        && Qte.HasHookedFish && Qte.IsActive && Qte.IsRushing
        && !Qte.IsInputWindow
        && (Qte.Cast == null || (Qte.Cast.isActiveAndEnabled
            && Qte.Cast.IsUnderwater && !Qte.Cast.IsRecalling));

    /// <summary>
    /// 按住 W 时才播放咬钩音和两路交替的挣扎音。
    /// </summary>
    public bool WantsBitePlayback => WantsPlayback && HoldingW;

    bool HoldingW
    {
        get
        {
            // Without keyboard reading the session's HoldingW is used; otherwise the Input System
            // W key is read, and only while the application has focus.
            if (!Qte.ReadKeyboard)
                return Qte.Session != null && Qte.Session.HoldingW;
            return Application.isFocused && UnityEngine.InputSystem.Keyboard.current != null
                && UnityEngine.InputSystem.Keyboard.current.wKey.isPressed;
        }
    }

    void OnEnable()
    {
        Bind();
        StopPlayback();
    }

    void Start() => Bind();

    void LateUpdate() => AdvancePlayback(Time.deltaTime);

    void Bind()
    {
        var nextCast = Qte != null ? Qte.Cast : null;
        // Returning early when neither Qte nor its Cast changed makes it cheap to call Bind every
        // frame. Unbinding first keeps handlers from piling up on replaced objects.
        if (boundQte == Qte && boundCast == nextCast)
            return;
        Unbind();
        boundQte = Qte;
        boundCast = nextCast;
        if (boundQte != null)
        {
            boundQte.QteStarted.AddListener(HandleStart);
            boundQte.InputWindowOpened += StopPlayback;
            boundQte.Completed += HandleCompleted;
        }
        if (boundCast != null)
        {
            boundCast.CastReset.AddListener(StopPlayback);
            boundCast.RecallStarted += StopPlayback;
        }
    }

    void Unbind()
    {
        if (boundQte != null)
        {
            boundQte.QteStarted.RemoveListener(HandleStart);
            boundQte.InputWindowOpened -= StopPlayback;
            boundQte.Completed -= HandleCompleted;
        }
        if (boundCast != null)
        {
            boundCast.CastReset.RemoveListener(StopPlayback);
            boundCast.RecallStarted -= StopPlayback;
        }
        boundQte = null;
        boundCast = null;
    }

    void HandleStart()
    {
        StopPlayback();
        // Advancing immediately lets the bite start in the same frame as the QTE instead of at the
        // next LateUpdate.
        bitePlayed = false;
        AdvancePlayback(0f);
    }

    void StartBite()
    {
        bitePlayed = true;
        if (BiteSource != null && BiteClip != null)
        {
            biteStart = AudioSettings.dspTime;
            biteEnd = biteStart + BiteClip.length;
            bitePlaying = true;
            BiteSource.clip = BiteClip;
            BiteSource.loop = false;
            BiteSource.volume = BiteVolume;
            BiteSource.Play();
            // The first struggle clip may start min(FadeInSeconds, 40% of the bite) before the
            // bite ends. With a 1 s bite and 0.12 fade-in, it starts 0.12 s early and fades in
            // under the bite's tail.
            notBefore = biteEnd - Mathf.Min(FadeInSeconds, BiteClip.length * 0.4f);
        }
    }

    void HandleCompleted(bool success) => StopPlayback();

    public void AdvancePlayback(float deltaTime)
    {
        Bind();
        if (!WantsPlayback) { StopPlayback(); return; }
        double now = AudioSettings.dspTime;
        // Phase gain: with 0.18 s fade and 0.09 s remaining the gain is 0.5; at 0.18 s or more
        // remaining it is 1.
        float phaseGain = PhaseFadeOutSeconds <= 0f ? 1f :
            Mathf.Clamp01(Qte.PhaseRemaining / PhaseFadeOutSeconds);
        UpdateOriginalLoop(now, phaseGain);
        if (!WantsBitePlayback) { StopBitePlayback(); return; }
        if (!bitePlayed) StartBite();
        UpdateBite(now);
        if (!rushStarted)
        {
            rushStarted = true;
            voices[0].Source = Source;
            voices[1].Source = AlternateSource;
            // A lead of at least 30 ms keeps the PlayScheduled time in the future.
            nextStart = Math.Max(now + 0.03, notBefore);
            Queue(voices[0], now);
            // The second voice chains off the first, starting one overlap before the first ends.
            Queue(voices[1], now);
        }

        foreach (var voice in voices)
        {
            // A finished voice is stopped and immediately requeued after the other voice's clip.
            if (voice.Scheduled && now >= voice.End)
            {
                voice.Source.Stop();
                voice.Scheduled = false;
            }
            if (!voice.Scheduled) Queue(voice, now);
        }

        foreach (var voice in voices)
        {
            if (voice.Source == null) continue;
            // Voices stay silent until their scheduled start because volume is set every frame
            // here.
            if (!voice.Scheduled || now < voice.Start) { voice.Source.volume = 0f; continue; }
            // Quarter-sine fades, combined as Volume × min(fadeIn, fadeOut) × phaseGain. For
            // example, 0.06 s into a 0.12 s fade-in gives sin(π/4) ≈ 0.71.
            float fadeIn = FadeInSeconds <= 0f ? 1f :
                Mathf.Sin(Mathf.Clamp01((float)(now - voice.Start) / FadeInSeconds) * Mathf.PI * 0.5f);
            float fadeOut = FadeOutSeconds <= 0f ? 1f :
                Mathf.Sin(Mathf.Clamp01((float)(voice.End - now) / FadeOutSeconds) * Mathf.PI * 0.5f);
            voice.Source.volume = Mathf.Clamp01(Volume) * Mathf.Min(fadeIn, fadeOut) * phaseGain;
        }
    }

    void UpdateOriginalLoop(double now, float phaseGain)
    {
        if (OriginalStruggleSource == null || OriginalStruggleSource.clip == null) return;
        // The loop starts at volume 0 once per StopPlayback cycle and then fades in from
        // originalLoopStart.
        if (!originalLoopStarted)
        {
            originalLoopStarted = true;
            originalLoopStart = now;
            OriginalStruggleSource.volume = 0f;
            OriginalStruggleSource.loop = true;
            OriginalStruggleSource.Play();
        }
        float fadeIn = OriginalLoopFadeInSeconds <= 0f ? 1f :
            Mathf.Sin(Mathf.Clamp01((float)(now - originalLoopStart)
                / OriginalLoopFadeInSeconds) * Mathf.PI * 0.5f);
        OriginalStruggleSource.volume = Mathf.Clamp01(OriginalStruggleVolume)
            * fadeIn * phaseGain;
    }

    AudioClip PickClip()
    {
        if (StruggleClips == null || StruggleClips.Length == 0) return null;
        // Picks a random start index and scans forward with wraparound to the first non-null clip,
        // so {null, B} always yields B.
        int first = random.Next(StruggleClips.Length);
        for (int i = 0; i < StruggleClips.Length; i++)
        {
            var clip = StruggleClips[(first + i) % StruggleClips.Length];
            if (clip != null) return clip;
        }
        return null;
    }

    void Queue(Voice voice, double now)
    {
        if (voice.Source == null) return;
        double start = Math.Max(nextStart, now + 0.03);
        // Nothing is queued if the phase ends within 30 ms after the start; the voice stays
        // unscheduled and is retried next frame.
        if (Qte.PhaseRemaining <= start - now + 0.03) return;
        var clip = PickClip();
        if (clip == null) return;
        voice.Source.clip = clip;
        voice.Source.loop = false;
        voice.Source.pitch = 1f;
        voice.Source.volume = 0f;
        voice.Start = start;
        voice.End = start + clip.length;
        voice.Scheduled = true;
        voice.Source.PlayScheduled(start);
        // Overlap is capped at 45% of the clip. With a 0.2 s clip and 0.12 s overlap, the cap
        // gives 0.09 s.
        float overlap = Mathf.Clamp(OverlapSeconds, 0f, clip.length * 0.45f);
        nextStart = voice.End - overlap;
    }

    void UpdateBite(double now)
    {
        if (!bitePlaying || BiteSource == null) return;
        if (now >= biteEnd) { BiteSource.Stop(); BiteSource.volume = 0f; bitePlaying = false; return; }
        // Ramps linearly to full over 8 ms, then a SmoothStep fade-out covers the last
        // BiteFadeOutSeconds before biteEnd.
        float activeFadeIn = Mathf.Clamp01((float)(now - biteStart) / 0.008f);
        float fadeOut = BiteFadeOutSeconds <= 0f ? 1f :
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((float)(biteEnd - now) / BiteFadeOutSeconds));
        BiteSource.volume = Mathf.Clamp01(BiteVolume) * activeFadeIn * fadeOut;
    }

    public void StopPlayback()
    {
        StopBitePlayback();
        // Resetting the loop flag makes the next playback fade in from silence again; bitePlayed
        // is deliberately left alone.
        originalLoopStarted = false;
        originalLoopStart = 0d;
        StopSource(OriginalStruggleSource);
    }

    void StopBitePlayback()
    {
        rushStarted = bitePlaying = false;
        // Clearing notBefore lets a later W press in the same QTE start its voices without waiting
        // on the bite.
        nextStart = notBefore = 0;
        foreach (var voice in voices) voice.Scheduled = false;
        StopSource(Source);
        StopSource(AlternateSource);
        StopSource(BiteSource);
    }

    static void StopSource(AudioSource source)
    {
        if (source == null) return;
        source.Stop();
        // Zeroing volume keeps a later Play silent until the next volume update.
        source.volume = 0f;
    }

    void OnDisable()
    {
        StopPlayback();
        Unbind();
    }
}

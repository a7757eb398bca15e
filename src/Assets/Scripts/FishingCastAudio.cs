/*
 * Plays Source's clip once, PlaybackDelay seconds after RequestPlay, unless the cast resets or a
 * recall starts first. Bind subscribes CancelPending to Cast's CastReset and RecallStarted and
 * rebinds whenever Cast has changed. It runs from OnEnable, Start and every request. Update counts
 * the delay down with scaled time, and a pending sound is dropped if the cast is missing,
 * disabled, recalling or Ready.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class FishingCastAudio : MonoBehaviour
{
    public FishingCastController Cast;
    public AudioSource Source;
    [Min(0f)] public float PlaybackDelay;

    private FishingCastController boundCast;
    public bool IsPending { get; private set; }
    public float RemainingDelay { get; private set; }

    private void OnEnable()
    {
        Bind();
    }

    private void Start()
    {
        Bind();
    }

    private void Bind()
    {
        // Already bound to this controller, so adding listeners again would duplicate them.
        if (boundCast == Cast)
            return;

        // Detaches from the previous controller before switching.
        Unbind();
        boundCast = Cast;
        if (boundCast == null)
            return;

        boundCast.CastReset.AddListener(CancelPending);
        boundCast.RecallStarted += CancelPending;
    }

    private void Unbind()
    {
        if (boundCast != null)
        {
            boundCast.CastReset.RemoveListener(CancelPending);
            boundCast.RecallStarted -= CancelPending;
        }
        boundCast = null;
    }

    /// <summary>Queues one cast sound; repeated requests while one is pending do not stack.</summary>
    public void RequestPlay()
    {
        Bind();
        if (!isActiveAndEnabled || IsPending || Source == null || Source.clip == null)
            return;

        IsPending = true;
        RemainingDelay = Mathf.Max(0f, PlaybackDelay);
        // A zero delay plays within this call, after the cast checks.
        if (RemainingDelay == 0f)
            AdvancePlayback(0f);
    }

    private void Update()
    {
        AdvancePlayback(Time.deltaTime);
    }

    /// <summary>Advances the pending delay by the given duration and plays once it has elapsed.</summary>
    public void AdvancePlayback(float deltaTime)
    {
        if (!IsPending)
            return;

        if (Cast == null || !Cast.isActiveAndEnabled || Cast.IsRecalling ||
            Cast.State == FishingCastController.CastState.Ready ||
            Source == null || Source.clip == null)
        {
            CancelPending();
            return;
        }

        // Negative steps are ignored. A 0.3 s delay with 0.016 s steps plays on about the 19th
        // update.
        RemainingDelay = Mathf.Max(0f, RemainingDelay - Mathf.Max(0f, deltaTime));
        // The small tolerance absorbs float rounding left by the subtraction.
        if (RemainingDelay > 0.000001f)
            return;

        IsPending = false;
        Source.Play();
    }

    public void CancelPending()
    {
        IsPending = false;
        RemainingDelay = 0f;
    }

    private void OnDisable()
    {
        CancelPending();
        // OnEnable binds again when the component returns.
        Unbind();
    }
}

/*
 * Two UI components for a shop scene, both timed on unscaled time so they keep running when
 * timeScale is zero. Scene4NpcHint shows a speech bubble that pops in with an overshoot, holds for
 * HoldSeconds, then lifts slightly and shrinks away. It hides itself when the shop has no
 * reference, plays a settlement or opens its quote, board or modal panel, and reopens on a left
 * click inside ClickArea. Scene4NumberPop shows an integer on a TMP label and animates each
 * change. A change either bounces the label's scale and swaps in the new value at the bounce peak,
 * or rolls the shown number toward the target.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Fishing.Shop
{
    [DisallowMultipleComponent]
    public sealed class Scene4NpcHint : MonoBehaviour,
        IPointerClickHandler,
        ICanvasRaycastFilter
    {
        public const string Instruction =
            "选择数量后，按住右侧商品拖到这里。\n"
            + "渔具／卡牌放好后，点击交易按钮确认。";

        /// <summary>
        /// Show enters Appearing, Update moves on to Holding and then calls Hide for Disappearing,
        /// and the shrink ends in HideImmediately, which returns to Hidden.
        /// </summary>
        enum Phase
        {
            Hidden,
            Appearing,
            Holding,
            Disappearing
        }

        public Scene4PlayableShop Shop;
        public RectTransform Bubble;
        public TMP_Text Message;

        [TextArea(2, 5)]
        public string HintText = Instruction;

        [Min(.1f)]
        public float HoldSeconds = 10f;

        [Min(.01f)]
        public float AppearSeconds = .34f;

        [Min(.01f)]
        public float DisappearSeconds = .24f;

        [Tooltip(
            "NPC-local visible character area; transparent sprite padding does not receive clicks."
        )]
        public Rect ClickArea;

        /// <summary>
        /// phaseAt is the unscaled time the current phase began, and hideAt is when Holding ends.
        /// startScale is the scale the current appear or disappear animation starts from.
        /// </summary>
        Phase phase = Phase.Hidden;
        float phaseAt;
        float hideAt;
        float startScale;
        /// <summary>
        /// Set in Start so that OnEnable can tell the first enable, where Start will show the
        /// bubble, from later re-enables.
        /// </summary>
        bool started;

        public bool Visible => Bubble
            && Bubble.gameObject.activeSelf;

        public bool IsHiding => phase == Phase.Disappearing;

        /// <summary>
        /// Also gates clicks through IsRaycastLocationValid, so the NPC cannot be clicked while an
        /// overlay is open.
        /// </summary>
        bool Blocked => !Shop
            || Shop.IsSettlementPlaying
            || Shop.QuotePanel.activeInHierarchy
            || Shop.BoardPanel.activeInHierarchy
            || Shop.ModalPanel.activeInHierarchy;

        /// <summary>
        /// On the first enable Start has not run yet, so showing is left to Start. Later re-enables
        /// in play mode reopen the bubble themselves.
        /// </summary>
        void OnEnable()
        {
            HideImmediately();
            if (started && Application.isPlaying) Show();
        }

        void Start()
        {
            started = true;
            Show();
        }

        public void Show()
        {
            if (!Bubble || !Message || Blocked) return;
            // A click on a bubble that is already showing restarts from its current scale, clamped
            // to .04–.9, so a bubble shrinking at 0.5 grows back from 0.5. A bubble at full size
            // restarts from .9 and gives a small re-pop; a hidden one starts at .04.
            startScale = Visible
                ? Mathf.Clamp(Bubble.localScale.x, .04f, .9f)
                : .04f;
            Message.gameObject.SetActive(true);
            Message.enabled = true;
            // Forces alpha back to 1 in case the text colour was faded elsewhere.
            Message.color = new Color(
                Message.color.r,
                Message.color.g,
                Message.color.b,
                1f
            );
            Message.text = HintText;
            Bubble.gameObject.SetActive(true);
            Bubble.localScale = Vector3.one * startScale;
            phase = Phase.Appearing;
            phaseAt = Time.unscaledTime;
        }

        public void Hide()
        {
            // Repeated calls during the shrink are ignored so startScale and phaseAt are not reset
            // mid-animation.
            if (!Visible || phase == Phase.Disappearing) return;
            startScale = Bubble.localScale.x;
            phase = Phase.Disappearing;
            phaseAt = Time.unscaledTime;
        }

        void Update()
        {
            // Closes the bubble as soon as any shop overlay opens.
            if (Visible && Blocked) Hide();
            float t = Time.unscaledTime - phaseAt;
            if (phase == Phase.Appearing)
            {
                float u = Mathf.Clamp01(
                    t / Mathf.Max(.01f, AppearSeconds)
                );
                // With c = u - 1, eased = 1 + 2.4c³ + 1.4c², which is 0 at u = 0 and 1 at u = 1.
                // In between it passes 1: at u = 0.8, c = -0.2 gives 1 - 0.0192 + 0.056 = 1.0368.
                // LerpUnclamped lets that overshoot through.
                float c = u - 1f;
                // Back-out ease.
                const float overshoot = 1.4f;
                float eased = 1f
                    + (overshoot + 1f) * c * c * c
                    + overshoot * c * c;
                Bubble.localScale = Vector3.one * Mathf.LerpUnclamped(
                    startScale,
                    1f,
                    eased
                );
                if (u >= 1f)
                {
                    Bubble.localScale = Vector3.one;
                    phase = Phase.Holding;
                    // The hold timer starts only once the pop-in has finished, so a re-click
                    // resets it.
                    hideAt = Time.unscaledTime + HoldSeconds;
                }
            }
            else if (phase == Phase.Holding)
            {
                if (Time.unscaledTime >= hideAt) Hide();
            }
            else if (phase == Phase.Disappearing)
            {
                float u = Mathf.Clamp01(
                    t / Mathf.Max(.01f, DisappearSeconds)
                );
                // A small lift precedes the shrink.
                const float peak = 1.06f;
                const float attack = .22f;
                // The first 22% of DisappearSeconds grows the bubble to 1.06× its starting scale,
                // and the rest eases it to zero. With the default .24 s, the lift lasts about .05
                // s.
                float value = u < attack
                    ? Mathf.Lerp(
                        startScale,
                        startScale * peak,
                        Mathf.SmoothStep(0f, 1f, u / attack)
                    )
                    : Mathf.Lerp(
                        startScale * peak,
                        0f,
                        Mathf.SmoothStep(0f, 1f, (u - attack) / (1f - attack))
                    );
                Bubble.localScale = Vector3.one * value;
                if (u >= 1f) HideImmediately();
            }
        }

        public void OnPointerClick(PointerEventData data)
        {
            // Only the left button reopens the hint.
            if (data.button == PointerEventData.InputButton.Left) Show();
        }

        /// <summary>
        /// Lets the NPC graphic accept a raycast only while the component is enabled and not
        /// blocked, and the point in its local space falls inside ClickArea. Clicks elsewhere on
        /// the rect fall through to what lies behind.
        /// </summary>
        public bool IsRaycastLocationValid(
            Vector2 screenPoint,
            Camera eventCamera
        )
        {
            return enabled && !Blocked
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)transform,
                    screenPoint,
                    eventCamera,
                    out var point
                )
                && ClickArea.Contains(point);
        }

        void HideImmediately()
        {
            phase = Phase.Hidden;
            if (Bubble)
            {
                Bubble.gameObject.SetActive(false);
                Bubble.localScale = Vector3.one;
            }
        }

        void OnDisable() => HideImmediately();
    }

    /// <summary>
    /// Keeps target (the value being moved toward) apart from displayed (the value last written).
    /// Animate watches revision so it can follow a target that changes mid-animation.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_Text))]
    public sealed class Scene4NumberPop : MonoBehaviour
    {
        /// <summary>
        /// FormerlySerializedAs keeps values saved in scenes and prefabs under the earlier field
        /// names.
        /// </summary>
        [Min(.05f), FormerlySerializedAs("PopDuration")]
        public float BounceDuration = .32f;

        [Min(.05f), FormerlySerializedAs("CountDuration")]
        public float RollDuration = .72f;

        [Min(1f), FormerlySerializedAs("PopScale")]
        public float MaxScale = 1.2f;

        TMP_Text label;
        RectTransform rect;
        string numberFormat = "{0}";
        Vector3 restingScale;
        Coroutine routine;
        int target, displayed, revision;
        /// <summary>
        /// When initialized is false, the label holds static text or was never set, so target and
        /// displayed cannot be trusted.
        /// </summary>
        bool initialized, rolling, cached;

        public bool IsAnimating => routine != null;
        public int TargetValue => target;
        public int DisplayedValue => displayed;

        void Awake() => Cache();

        void Cache()
        {
            if (cached) return;
            label = GetComponent<TMP_Text>();
            rect = transform as RectTransform;
            // The scale the label returns to after a bounce. SetTarget captures it again before
            // each new animation.
            restingScale = transform.localScale;
            cached = true;
        }

        public void SetImmediate(int value, string format = "{0}")
        {
            Cache();
            Cancel();
            numberFormat = format;
            initialized = true;
            target = value;
            Write(value);
        }

        public void SetStaticText(string text)
        {
            Cache();
            Cancel();
            // Clearing initialized makes the next numeric set re-read the label instead of
            // animating from a stale value.
            initialized = false;
            label.text = text;
        }

        public void SetNumber(int targetNum, string format = "{0}") =>
            SetTarget(targetNum, format, false);

        public void SetRollingNumber(
            int targetValue,
            bool playSound = true
        ) => SetTarget(
            targetValue,
            "{0}",
            true,
            playSound
        );

        void SetTarget(
            int value,
            string format,
            bool roll,
            bool playSound = true
        )
        {
            Cache();
            // On the first numeric set, a label that parses as an int (such as "42") becomes the
            // starting value, so the change animates from 42. Text that does not parse makes the
            // value appear at once with no animation.
            if (!initialized)
            {
                var parsed = int.TryParse(
                    label.text,
                    out var old
                );
                if (parsed) SetImmediate(old, format);
                else
                {
                    SetImmediate(value, format);
                    return;
                }
            }
            bool formatChanged = numberFormat != format;
            numberFormat = format;
            // If the target is unchanged, the label is rewritten only when idle or when the format
            // changed, so a running animation's in-between value is not overwritten.
            if (target == value)
            {
                if (!IsAnimating || formatChanged) Write(displayed);
                return;
            }
            // The sound plays for every real change, including one that only retargets an
            // animation already running.
            if (Application.isPlaying && playSound)
                UIAudioPlayer.PlayNumber();
            target = value;
            revision++;
            // A running animation keeps its mode and picks up the new target through revision.
            if (IsAnimating) return;
            // Coroutines cannot run in edit mode or on an inactive object, so the value is written
            // at once.
            if (!Application.isPlaying || !isActiveAndEnabled)
            {
                Write(target);
                return;
            }
            rolling = roll;
            restingScale = transform.localScale;
            routine = StartCoroutine(Animate());
        }

        System.Collections.IEnumerator Animate()
        {
            float total = Mathf.Max(
                .05f,
                rolling ? RollDuration : BounceDuration
            );
            float elapsed = 0;
            float segmentElapsed = 0;
            float segmentDuration = total;
            int segmentStart = displayed;
            int seenRevision = revision;
            // A rolling animation keeps looping after total until displayed reaches target.
            while (elapsed < total || (rolling && displayed != target))
            {
                yield return null;
                float dt = Time.unscaledDeltaTime;
                elapsed += dt;
                float u = Mathf.Clamp01(elapsed / total);
                if (rolling)
                {
                    // On a retarget, a new segment starts from the current displayed value over
                    // the remaining time, at least .08 s. With total .72 and a retarget at .5 s
                    // elapsed, the segment runs .22 s.
                    if (seenRevision != revision)
                    {
                        seenRevision = revision;
                        segmentStart = displayed;
                        segmentElapsed = 0;
                        segmentDuration = Mathf.Max(
                            .08f,
                            total - elapsed
                        );
                    }
                    segmentElapsed += dt;
                    double linear = Mathf.Clamp01(
                        segmentElapsed / segmentDuration
                    );
                    // A cubic ease-out: linear .5 gives .875, so most of the change lands early.
                    double eased = 1 - Math.Pow(1 - linear, 3);
                    Write((int)Math.Round(
                        segmentStart + ((double)target - segmentStart) * eased
                    ));
                }
                // A pure size bounce changes the value at the bounce peak.
                else if (u >= .30f) Write(target);
                // The bounce runs in both modes. Because u is clamped, the scale settles at
                // BounceScale(1) = 1 while a roll runs past total.
                if (rect) rect.localScale = restingScale * BounceScale(u);
            }
            Write(target);
            if (rect) rect.localScale = restingScale;
            routine = null;
        }

        /// <summary>
        /// Three smoothed pieces: it rises to MaxScale by .30, dips to .9 by .65, then returns to
        /// 1. MaxScale below 1 is treated as 1.
        /// </summary>
        float BounceScale(float t)
        {
            if (t < .30f)
                return Mathf.Lerp(
                    1f,
                    Mathf.Max(1f, MaxScale),
                    Mathf.SmoothStep(0f, 1f, t / .30f)
                );
            if (t < .65f)
                return Mathf.Lerp(
                    Mathf.Max(1f, MaxScale),
                    .9f,
                    Mathf.SmoothStep(0f, 1f, (t - .30f) / .35f)
                );
            return Mathf.Lerp(
                .9f,
                1f,
                Mathf.SmoothStep(0f, 1f, (t - .65f) / .35f)
            );
        }

        void Write(int value)
        {
            displayed = value;
            label.text = string.Format(
                numberFormat,
                value
            );
        }

        void Cancel()
        {
            bool animated = routine != null;
            if (routine != null) StopCoroutine(routine);
            routine = null;
            // Scale is restored only when a routine was actually interrupted, since restingScale
            // is refreshed only when an animation starts.
            if (rect && animated) rect.localScale = restingScale;
        }

        /// <summary>
        /// Disabling stops the coroutine. Cancel clears the routine reference so IsAnimating reads
        /// false, then the label snaps to the final target.
        /// </summary>
        void OnDisable()
        {
            if (!cached) return;
            Cancel();
            if (initialized) Write(target);
        }
    }
}

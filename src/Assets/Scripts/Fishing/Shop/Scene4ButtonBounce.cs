/*
 * Drives a hover and press "bounce" on a button's visual using unscaled time, so it keeps running
 * while the game is paused. Pointer events only arm a curve by resetting the shared elapsed time
 * and picking hover or press mode, and Update then plays that curve each frame. Leaving the
 * button, disabling the component, or the button becoming non-interactable all snap the scale back
 * to one and stop the animation.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishing.Shop
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Button))]
    public sealed class Scene4ButtonBounce : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
    {
        [Min(0.01f)] public float HoverSeconds = 0.32f;
        [Min(0.01f)] public float PressSeconds = 0.22f;
        [Min(1f)] public float HoverPeak = 1.08f;
        [Min(1f)] public float PressPeak = 1.14f;
        public RectTransform Visual;

        Button button;
        float elapsed;
        bool pressing;
        bool hovered;

        public bool IsAnimating { get; private set; }

        void OnEnable()
        {
            button = GetComponent<Button>();
            ResetScale();
        }

        /// <summary>
        /// The animation runs only while the button is interactable and a Visual target is
        /// assigned, and it is re-checked each frame in Update.
        /// </summary>
        bool Available => button != null && button.IsInteractable() && Visual != null;

        public void OnPointerEnter(PointerEventData data)
        {
            // The hovered flag keeps a repeated enter event from restarting the bounce or
            // replaying the sound until the pointer has exited.
            if (!Available || hovered) return;
            hovered = true;
            pressing = false;
            elapsed = 0f;
            IsAnimating = true;
            if (Application.isPlaying) UIAudioPlayer.PlayLabel();
        }

        public void OnPointerDown(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left || !Available) return;
            pressing = true;
            elapsed = 0f;
            IsAnimating = true;
            // The press curve starts from 1.06, so the scale jumps there at once instead of easing
            // up from its current size.
            Visual.localScale = new Vector3(1.06f, 1.06f, 1f);
        }

        public void OnPointerExit(PointerEventData data)
        {
            hovered = false;
            // Exiting also cancels a press bounce that is still running, not only the hover one.
            ResetScale();
        }

        void Update()
        {
            if (!IsAnimating) return;
            if (!Available)
            {
                ResetScale();
                return;
            }
            elapsed += Time.unscaledDeltaTime;
            // As an example, with HoverSeconds 0.32 and 0.16 s elapsed, t is 0.5, which falls in
            // the rise segment at (0.5-0.18)/0.34 ≈ 0.94 of the way from 0.96 to HoverPeak.
            float t = Mathf.Clamp01(elapsed / (pressing ? PressSeconds : HoverSeconds));
            float scale;
            // The press curve rises from 1.06 to PressPeak over the first 35% and settles to 1
            // over the rest. The hover curve dips to 0.96, overshoots to HoverPeak, undershoots to
            // 0.98, then settles at 1.
            if (pressing)
                scale = t < 0.35f ? Mathf.SmoothStep(1.06f, PressPeak, t / 0.35f) : Mathf.SmoothStep(PressPeak, 1f, (t - 0.35f) / 0.65f);
            else if (t < 0.18f)
                scale = Mathf.SmoothStep(1f, 0.96f, t / 0.18f);
            else if (t < 0.52f)
                scale = Mathf.SmoothStep(0.96f, HoverPeak, (t - 0.18f) / 0.34f);
            else if (t < 0.8f)
                scale = Mathf.SmoothStep(HoverPeak, 0.98f, (t - 0.52f) / 0.28f);
            else
                scale = Mathf.SmoothStep(0.98f, 1f, (t - 0.8f) / 0.2f);
            Visual.localScale = new Vector3(scale, scale, 1f);
            if (t >= 1f) ResetScale();
        }

        void ResetScale()
        {
            IsAnimating = false;
            elapsed = 0f;
            if (Visual != null) Visual.localScale = Vector3.one;
        }

        void OnDisable()
        {
            hovered = false;
            ResetScale();
        }
    }
}

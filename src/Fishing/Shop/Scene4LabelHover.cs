/*
 * Plays a short squash, spring, lift and wiggle on a button's visual child when the pointer
 * enters. It then returns the child to a rest pose that is captured once. Attach prepares a button
 * for this by moving its image and children into a new full-size child, leaving a clear image on
 * the button as the hit target. Update drives the animation with unscaled time. Exit, disable, a
 * missing visual or a non-interactable button restore the rest pose at once.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishing.Shop
{
    /// <summary>
    /// Small, interruptible springing hover.  The visual child is animated --
    /// never the button's/anchors layout rectangle.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Scene4LabelHover : MonoBehaviour, IPointerEnterHandler,
        IPointerExitHandler
    {
        public RectTransform Visual;
        [Min(0.05f)] public float Duration = 0.36f;
        [Min(1f)] public float PeakScale = 1.065f;
        [Range(0.8f, 1f)] public float SquashScale = 0.97f;
        public float Lift = 2f;
        public float WiggleDegrees = 0.6f;
        public bool PlaySound = true;

        public bool IsAnimating { get; private set; }
        public bool IsHovered { get; private set; }

        private Button button;
        private Vector3 restScale;
        private Vector2 restPosition;
        private Quaternion restRotation;
        /// <summary>
        /// Set once the rest pose is recorded. Later enters then cannot record a pose displaced
        /// mid-animation as the rest.
        /// </summary>
        private bool hasRest;
        private float elapsed;

        private void OnEnable()
        {
            button = GetComponent<Button>();
            CaptureRest();
        }

        private void CaptureRest()
        {
            if (Visual == null || hasRest) return;
            restScale = Visual.localScale;
            restPosition = Visual.anchoredPosition;
            restRotation = Visual.localRotation;
            hasRest = true;
        }

        public void OnPointerEnter(PointerEventData data)
        {
            // Repeated enters while hovered do not restart the animation. Exit clears IsHovered,
            // so the next enter starts again from zero.
            if (IsHovered || !isActiveAndEnabled || Visual == null ||
                (button != null && !button.IsInteractable())) return;
            CaptureRest();
            IsHovered = true;
            elapsed = 0f;
            IsAnimating = true;
            if (PlaySound && Application.isPlaying) UIAudioPlayer.PlayLabel();
        }

        public void OnPointerExit(PointerEventData data)
        {
            IsHovered = false;
            // This is intentionally an immediate rest, not an elastic settle.
            Restore();
        }

        private void Update()
        {
            if (!IsAnimating) return;
            if (Visual == null || (button != null && !button.IsInteractable()))
            {
                Restore(); return;
            }
            elapsed += Time.unscaledDeltaTime;
            // t runs from 0 to 1 over Duration; a Duration below 0.05 is treated as 0.05.
            float t = Mathf.Clamp01(elapsed / Mathf.Max(0.05f, Duration));
            float scale;
            // Four phases: squash from 1 to SquashScale until 0.18, spring to PeakScale until
            // 0.50, undershoot to 0.985 until 0.78, then back to 1. Example: t=0.34 is halfway
            // through the second phase, giving SmoothStep(0.97, 1.065, 0.5) = 1.0175.
            if (t < 0.18f) scale = Mathf.SmoothStep(1f, SquashScale, t / 0.18f);
            else if (t < 0.50f) scale = Mathf.SmoothStep(SquashScale, PeakScale, (t - 0.18f) / 0.32f);
            else if (t < 0.78f) scale = Mathf.SmoothStep(PeakScale, 0.985f, (t - 0.50f) / 0.28f);
            else scale = Mathf.SmoothStep(0.985f, 1f, (t - 0.78f) / 0.22f);
            Visual.localScale = restScale * scale;
            // The lift follows sin(t·π): zero at both ends, full Lift at t=0.5.
            Visual.anchoredPosition = restPosition + Vector2.up *
                (Mathf.Sin(t * Mathf.PI) * Lift);
            // sin(3πt) makes one and a half swings, and (1-t) fades them linearly to nothing at
            // the end.
            Visual.localRotation = restRotation *
                Quaternion.Euler(0f, 0f,
                    Mathf.Sin(t * Mathf.PI * 3f) * (1f - t) * WiggleDegrees);
            // The last frame snaps to the exact rest pose, so no easing remainder is left.
            if (t >= 1f) Restore();
        }

        private void Restore()
        {
            IsAnimating = false;
            elapsed = 0f;
            // Animation state is cleared even when no rest pose exists to apply.
            if (Visual == null || !hasRest) return;
            Visual.localScale = restScale;
            Visual.anchoredPosition = restPosition;
            Visual.localRotation = restRotation;
        }

        private void OnDisable()
        {
            IsHovered = false;
            Restore();
        }

        /// <summary>
        /// Moves a composite highlighted button face into a child and gives the
        /// parent a transparent hit target, so its old visual hover state cannot
        /// also accentuate the whole button.
        /// </summary>
        public static Scene4LabelHover Attach(RectTransform target,
            float peak = 1.065f, float duration = 0.36f, float wiggle = 0.6f)
        {
            if (target == null) return null;
            var existing = target.GetComponent<Scene4LabelHover>();
            // Returns any component already present, so calling Attach twice does not nest a
            // second visual.
            if (existing != null) return existing;

            var source = target.GetComponent<Image>();
            if (source == null) return null;
            // Children are listed before the new visual child is added, so the visual is never
            // moved into itself.
            var children = new Transform[target.childCount];
            for (int i = 0; i < children.Length; i++) children[i] = target.GetChild(i);

            var visualObject = new GameObject("HoverVisual",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var visual = visualObject.GetComponent<RectTransform>();
            visual.SetParent(target, false);
            visual.anchorMin = Vector2.zero;
            visual.anchorMax = Vector2.one;
            visual.pivot = new Vector2(0.5f, 0.5f);
            // Zero offsets with anchors 0 to 1 make the visual fill the button exactly.
            visual.offsetMin = visual.offsetMax = Vector2.zero;
            var face = visual.GetComponent<Image>();
            face.sprite = source.sprite;
            face.overrideSprite = source.overrideSprite;
            face.color = source.color;
            face.material = source.material;
            face.type = source.type;
            face.preserveAspect = source.preserveAspect;
            face.fillCenter = source.fillCenter;
            face.fillMethod = source.fillMethod;
            face.fillAmount = source.fillAmount;
            face.fillClockwise = source.fillClockwise;
            face.fillOrigin = source.fillOrigin;
            face.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            face.maskable = source.maskable;
            // The face takes no hits, so pointer events land on the button's own image and stay
            // steady while the face scales.
            face.raycastTarget = false;
            // World position is kept, so the moved children stay where they were on screen.
            foreach (var child in children) child.SetParent(visual, true);
            source.sprite = null;
            source.overrideSprite = null;
            // The button's image becomes invisible but stays a raycast target, serving as the
            // fixed hit area.
            source.color = Color.clear;
            source.raycastTarget = true;
            var button = target.GetComponent<Button>();
            // The button's colour transitions now tint the animated face instead of the cleared
            // image.
            if (button != null && button.targetGraphic == source) button.targetGraphic = face;
            var component = target.gameObject.AddComponent<Scene4LabelHover>();
            component.Visual = visual;
            component.PeakScale = peak;
            component.Duration = duration;
            component.WiggleDegrees = wiggle;
            // The rest pose is taken right after setup, before any hover can move the visual.
            component.CaptureRest();
            return component;
        }
    }
}

/*
 * Gives a category button its own art layer, with a hover tint and a scale pulse on click.
 * Configure must run first. It creates or reuses the Surface image, and turns the button's own
 * Image into an invisible hit area, so all visual feedback is drawn on Surface. Hover changes only
 * the colour, PlayClick starts a scale pulse that Update plays on unscaled time, and enable or
 * disable resets both.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishing.Shop
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Button))]
    public sealed class Scene4CategoryFeedback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Min(0.01f)] public float Duration = 0.22f;
        [Min(1f)] public float PeakScale = 1.1f;
        public Color HoverTint = new Color(0.82f, 0.79f, 0.74f, 1f);
        public Image Surface;

        Button button;
        float elapsed;

        public bool IsHovered { get; private set; }
        public bool IsAnimating { get; private set; }

        public void Configure(Button owner, Sprite sprite, bool preserveAspect)
        {
            // The owner must carry an Image, because that Image is taken as the transparent
            // raycast target below.
            button = owner;
            if (Surface == null)
            {
                Vector2 size = ((RectTransform)transform).rect.size;
                // When no Surface is assigned, one is created to fill this rect, centred. It is
                // made the first sibling so it draws behind the other children.
                Surface = Scene4PlayableUI.Art(transform, "Visual", sprite, 0f, 0f, size.x, size.y);
                RectTransform rt = Surface.rectTransform;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.SetAsFirstSibling();
            }
            button.transition = Selectable.Transition.None;
            Image target = button.GetComponent<Image>();
            target.sprite = null;
            // The button's Image stays a raycast target even though it is fully clear, so it still
            // receives pointer events while Surface ignores raycasts.
            target.color = Color.clear;
            target.raycastTarget = true;
            button.targetGraphic = target;
            foreach (Outline outline in button.GetComponents<Outline>()) outline.enabled = false;
            Surface.sprite = sprite;
            Surface.type = Image.Type.Simple;
            Surface.preserveAspect = preserveAspect;
            Surface.raycastTarget = false;
            ApplyColor();
        }

        public void PlayClick()
        {
            // The pulse starts only in play mode on an active, interactable button. A new click
            // restarts it from scale one.
            if (!Application.isPlaying || !isActiveAndEnabled || Surface == null || button == null || !button.IsInteractable()) return;
            elapsed = 0f;
            IsAnimating = true;
            Surface.rectTransform.localScale = Vector3.one;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The IsHovered check stops a repeated enter event from replaying the label sound
            // before an exit.
            if (!isActiveAndEnabled || button == null || !button.IsInteractable() || IsHovered) return;
            IsHovered = true;
            ApplyColor();
            if (Application.isPlaying) UIAudioPlayer.PlayLabel();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            IsHovered = false;
            ApplyColor();
        }

        void Update()
        {
            if (!IsAnimating || Surface == null) return;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, Duration));
            // Scale peaks at PeakScale 36% of the way through and eases back to 1. With a Duration
            // of 0.22, the peak comes after about 0.079 s.
            float scale = t < 0.36f ? Mathf.SmoothStep(1f, PeakScale, t / 0.36f) : Mathf.SmoothStep(PeakScale, 1f, (t - 0.36f) / 0.64f);
            Surface.rectTransform.localScale = new Vector3(scale, scale, 1f);
            if (t >= 1f) IsAnimating = false;
        }

        void ApplyColor()
        {
            if (Surface != null) Surface.color = IsHovered ? HoverTint : Color.white;
        }

        /// <summary>
        /// On enable, the button is re-read from this object and any hover tint or pulse is
        /// cleared.
        /// </summary>
        void OnEnable() { button = GetComponent<Button>(); ResetFeedback(); }
        void OnDisable() { ResetFeedback(); }

        void ResetFeedback()
        {
            IsHovered = false;
            IsAnimating = false;
            elapsed = 0f;
            if (Surface != null) Surface.rectTransform.localScale = Vector3.one;
            ApplyColor();
        }
    }
}

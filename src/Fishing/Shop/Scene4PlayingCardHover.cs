/*
 * Scales a card up while the pointer is over it and back down when the pointer leaves, timed with
 * unscaled time so the effect still runs while the game is paused. Entering moves the card to the
 * front of its siblings. Leaving or disabling puts it back at the sibling index recorded by
 * Configure or OnEnable. Each frame, Update eases the scale from startScale toward either
 * HoverScale or 1.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishing.Shop
{
    [DisallowMultipleComponent, RequireComponent(typeof(Image))]
    public sealed class Scene4PlayingCardHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Min(1f)] public float HoverScale = 1.08f;
        [Min(0.01f)] public float Duration = 0.18f;
        public RectTransform Card;

        public bool IsHovered { get; private set; }

        /// <summary>
        /// Sibling index, rotation and scale are captured so hover can be undone. elapsed measures
        /// how far the current tween has run.
        /// </summary>
        private int baseSiblingIndex;
        private float startScale = 1f;
        private float baseRotation;
        private float elapsed;

        public void Configure(RectTransform card, float rotation)
        {
            Card = card;
            baseRotation = rotation;
            // Configure re-records the resting sibling index and rotation and resets the scale.
            // Call it after the card has been placed among its siblings.
            baseSiblingIndex = Card != null ? Card.GetSiblingIndex() : 0;
            if (Card != null) Card.localScale = Vector3.one;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Card == null || !isActiveAndEnabled) return;
            IsHovered = true;
            // Each tween starts from the current scale, so leaving partway through a grow shrinks
            // smoothly instead of jumping.
            startScale = Card.localScale.x;
            elapsed = 0f;
            // The last sibling renders on top of the others.
            Card.SetAsLastSibling();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (Card == null) return;
            IsHovered = false;
            startScale = Card.localScale.x;
            elapsed = 0f;
            RestoreSibling();
        }

        private void Update()
        {
            if (Card == null) return;
            // elapsed stops growing once it reaches Duration. For example, with Duration .18 and
            // HoverScale 1.08, after .09s t=.5 and SmoothStep gives a scale of 1.04.
            if (elapsed < Duration) elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / Duration);
            float target = IsHovered ? HoverScale : 1f;
            float scale = Mathf.SmoothStep(startScale, target, t);
            Card.localScale = new Vector3(scale, scale, 1f);
            // The resting rotation is reapplied only after the shrink has fully finished.
            if (!IsHovered && t >= 1f) Card.localRotation = Quaternion.Euler(0f, 0f, baseRotation);
        }

        private void RestoreSibling()
        {
            if (Card == null || Card.parent == null || !Card.gameObject.activeInHierarchy
                || !Card.parent.gameObject.activeInHierarchy) return;
            // The stored index is clamped because siblings may have been removed since it was
            // recorded.
            int index = Mathf.Max(0, Card.parent.childCount - 1);
            Card.SetSiblingIndex(Mathf.Clamp(baseSiblingIndex, 0, index));
        }

        private void OnEnable()
        {
            if (Card == null) Card = transform as RectTransform;
            if (Card != null)
            {
                baseSiblingIndex = Card.GetSiblingIndex();
                baseRotation = Card.localEulerAngles.z;
                Card.localScale = Vector3.one;
            }
            IsHovered = false;
            // Setting elapsed to Duration means no tween is running when the component is enabled.
            elapsed = Duration;
        }

        private void OnDisable()
        {
            IsHovered = false;
            if (Card == null) return;
            Card.localScale = Vector3.one;
            Card.localRotation = Quaternion.Euler(0f, 0f, baseRotation);
            RestoreSibling();
        }
    }
}

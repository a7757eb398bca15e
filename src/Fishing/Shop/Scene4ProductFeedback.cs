/*
 * Gives a product card its hover and selection feedback. Entering shows a shadow and, at most once
 * per HoverCooldown seconds, plays a bounce plus a shake of random strength on an optional "Shake"
 * layer, along with a label sound. Being selected tints Surface. Configure sets the references and
 * applies the current state. OnEnable and OnDisable reset the hover state, and OnDisable also
 * resets the animated transform.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishing.Shop
{
    /// <summary>A product card's hover bounce and shadow, and its tint while selected.</summary>
    [DisallowMultipleComponent]
    public sealed class Scene4ProductFeedback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// These hashes use full state paths, so the controller must contain states with exactly
        /// these layer and state names.
        /// </summary>
        private static readonly int BounceState = Animator.StringToHash("Base Layer.HoverBounce");
        private static readonly int ShakeState = Animator.StringToHash("Shake.Shaking");

        public Image Surface;
        public Animator Motion;
        public Shadow HoverShadow;
        public Color SelectedTint = new Color(.8f, .78f, .74f);
        public float HoverCooldown = .3f;
        public TMPro.TMP_Text SelectedCount;
        public TMPro.TMP_Text InventoryCount;

        /// <summary>
        /// The selection state is serialized, so OnEnable and Configure can reapply the tint from
        /// it.
        /// </summary>
        [SerializeField] private bool selected;
        public bool IsSelected { get { return selected; } }
        public bool IsHovered { get; private set; }

        /// <summary>
        /// NegativeInfinity guarantees the first hover after enabling always bounces.
        /// </summary>
        private float nextHoverTime = float.NegativeInfinity;

        public void Configure(Image surface, Animator motion, Shadow shadow)
        {
            Surface = surface;
            Motion = motion;
            HoverShadow = shadow;
            Motion.applyRootMotion = false;
            // Root motion is off so the animation cannot move the card. Unscaled time lets it
            // animate during pauses.
            Motion.updateMode = AnimatorUpdateMode.UnscaledTime;
            SetHovered(false);
            SetSelected(selected, false);
        }

        public void SetSelected(bool value, bool animate = false)
        {
            selected = value;
            if (Surface != null) Surface.color = selected ? SelectedTint : Color.white;
            if (animate) PlayBounce();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (IsHovered || !isActiveAndEnabled) return;
            SetHovered(true);
            // The cooldown throttles only the bounce and sound; the shadow always appears. For
            // example, with a cooldown of .3, entries at 1.0 and 1.2 bounce once, and an entry at
            // 1.35 bounces again.
            if (Time.unscaledTime < nextHoverTime) return;
            // A negative HoverCooldown is treated as zero.
            nextHoverTime = Time.unscaledTime + Mathf.Max(0f, HoverCooldown);
            if (PlayBounce()) UIAudioPlayer.PlayLabel();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SetHovered(false);
        }

        private bool PlayBounce()
        {
            // Returns false without playing in edit mode or when there is no controller. In that
            // case OnPointerEnter plays no sound.
            if (!Application.isPlaying || !isActiveAndEnabled || Motion == null || !Motion.isActiveAndEnabled
                || Motion.runtimeAnimatorController == null) return false;
            Motion.Play(BounceState, 0, 0f);
            int shakeLayer = Motion.GetLayerIndex("Shake");
            if (shakeLayer >= 0)
            {
                // The random layer weight between .55 and .9 makes each shake a different
                // strength.
                Motion.SetLayerWeight(shakeLayer, UnityEngine.Random.Range(.55f, .9f));
                Motion.Play(ShakeState, shakeLayer, 0f);
            }
            return true;
        }

        private void SetHovered(bool value)
        {
            IsHovered = value;
            if (HoverShadow != null) HoverShadow.enabled = value;
        }

        private void OnEnable()
        {
            nextHoverTime = float.NegativeInfinity;
            SetHovered(false);
            SetSelected(selected, false);
        }

        private void OnDisable()
        {
            SetHovered(false);
            if (Motion == null) return;
            // Resets any scale, rotation or offset left by an animation interrupted partway, so
            // the card comes back at rest.
            var rect = (RectTransform)Motion.transform;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.anchoredPosition = Vector2.zero;
        }
    }
}

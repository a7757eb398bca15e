/*
 * Raises a UI rect by Drop units into a target anchored position over Seconds of unscaled time,
 * eased by SmoothStep, so it still moves when the time scale is zero. Show places it at the low
 * start and activates it, and Update eases it each frame. Disabling it mid-way snaps it to the
 * target.
 */
using UnityEngine;

namespace Fishing.Shop
{
    /// <summary>Slides the bargaining board in from below when it opens.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class Scene4BoardEntrance : MonoBehaviour
    {
        [Min(0.05f)] public float Seconds = 0.35f;
        [Min(0f)] public float Drop = 240f;

        RectTransform rect;
        Vector2 target;
        float elapsed;

        public bool IsAnimating { get; private set; }

        public void Show(Vector2 anchoredTarget)
        {
            rect = (RectTransform)transform;
            target = anchoredTarget;
            elapsed = 0f;
            // The start pose is set before activation, so the first visible frame is already at
            // the low point.
            rect.anchoredPosition = target - new Vector2(0f, Drop);
            gameObject.SetActive(true);
            IsAnimating = true;
        }

        void Update()
        {
            if (!IsAnimating) return;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / Seconds);
            // With Drop 240 at t 0.5, SmoothStep gives 0.5 and the board sits 120 units below the
            // target; at t 1 the offset is zero.
            rect.anchoredPosition = target - new Vector2(0f, Drop * (1f - Mathf.SmoothStep(0f, 1f, t)));
            if (t >= 1f) IsAnimating = false;
        }

        void OnDisable()
        {
            // A board hidden mid-slide is left at its target, not part way.
            if (IsAnimating && rect != null) rect.anchoredPosition = target;
            IsAnimating = false;
        }
    }
}

/*
 * Makes the shopkeeper blink by firing the animator's Blink trigger after a random wait between
 * the minimum and maximum intervals. It counts down in unscaled time, so a zero time scale does
 * not stop the blinking, and it does nothing while the animator is disabled or has no controller.
 */
using UnityEngine;

namespace Fishing.Shop
{
    [DisallowMultipleComponent, RequireComponent(typeof(Animator))]
    public sealed class Scene4ShopkeeperBlink : MonoBehaviour
    {
        private static readonly int BlinkTrigger = Animator.StringToHash("Blink");
        private const float BlinkDuration = 0.24f;

        [Min(.25f)]
        public float MinimumInterval = 3f;
        [Min(.25f)]
        public float MaximumInterval = 5f;
        private Animator motion;
        private float remaining;

        private void OnEnable()
        {
            motion = GetComponent<Animator>();
            remaining = NextInterval();
        }

        private void Update()
        {
            if (motion == null || !motion.isActiveAndEnabled || motion.runtimeAnimatorController == null) return;

            remaining -= Time.unscaledDeltaTime;
            if (remaining > 0f) return;

            motion.SetTrigger(BlinkTrigger);
            // The next wait is counted from the end of the blink, not its start.
            remaining = BlinkDuration + NextInterval();
        }

        private float NextInterval()
        {
            // Both bounds are held at 0.25 seconds or more, and a maximum below the minimum
            // collapses to the minimum, so Random.Range always gets a valid range.
            float minimum = Mathf.Max(.25f, MinimumInterval);
            return Random.Range(minimum, Mathf.Max(minimum, MaximumInterval));
        }
    }
}

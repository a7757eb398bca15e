/*
 * Drives a fish's layered sprite rig: Configure sets scale, tint and draw order once, and
 * ApplyPose then mirrors, tilts and offsets the transform each call and picks the animator speed
 * from the fish state. SetPaused stores the animator's speed and culling mode before freezing it
 * and hides every part, then restores both on resume. The struggle flag from SetQteActive raises
 * animation speed at once and keeps it raised in later ApplyPose calls. CacheComponents fills
 * missing references from the hierarchy in Awake and again in Configure, so Configure works even
 * before Awake has run.
 */
using UnityEngine;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
[RequireComponent(typeof(SortingGroup))]
public sealed class FishAnimatedVisual : MonoBehaviour
{
    public SpriteRenderer[] Parts = System.Array.Empty<SpriteRenderer>();
    public Transform Rig;
    public Animator SwimAnimator;
    public Vector2 NeutralSize = Vector2.one;

    [Tooltip("Unscaled neutral silhouette center relative to the head joint.")]
    public Vector2 NeutralCenter;

    /// <summary>
    /// The property below clamps this to at least 1 even when it is set lower outside the
    /// inspector's Min attribute.
    /// </summary>
    [SerializeField, Min(1f)] private float qteSwimSpeedMultiplier = 12f;
    public float HookedSwimSpeedMultiplier => Mathf.Max(1f, qteSwimSpeedMultiplier);

    private float visualScale = 1f;
    private float facing = 1f;
    private bool paused;
    private float speedBeforePause;
    private AnimatorCullingMode cullingBeforePause;
    private SortingGroup sortingGroup;
    public bool IsStruggling { get; private set; }

    public void SetPaused(bool value)
    {
        // Repeating a pause call returns early, so the saved speed is never overwritten with the
        // frozen speed of 0.
        if (paused == value) return;
        paused = value;
        if (SwimAnimator != null)
        {
            if (value)
            {
                // These saved values are restored on resume; culling completely stops the animator
                // from evaluating while the fish is hidden.
                speedBeforePause = SwimAnimator.speed;
                cullingBeforePause = SwimAnimator.cullingMode;
                SwimAnimator.speed = 0f;
                SwimAnimator.cullingMode = AnimatorCullingMode.CullCompletely;
            }
            else
            {
                SwimAnimator.speed = speedBeforePause;
                SwimAnimator.cullingMode = cullingBeforePause;
            }
        }
        foreach (var part in Parts)
            if (part != null) part.enabled = !value;
    }

    public SpriteRenderer PrimaryRenderer => Parts != null && Parts.Length > 0 ? Parts[0] : null;
    public Bounds WorldBounds
    {
        get
        {
            // The first non-null part seeds the bounds, so the zero-size box at the transform
            // position comes back only when no renderer exists.
            bool initialized = false;
            Bounds bounds = new Bounds(transform.position, Vector3.zero);
            if (Parts != null)
                foreach (var part in Parts)
                {
                    if (part == null) continue;
                    if (!initialized) { bounds = part.bounds; initialized = true; }
                    else bounds.Encapsulate(part.bounds);
                }
            return bounds;
        }
    }
    private void Awake() => CacheComponents();

    public void Configure(float scale, Color tint, string sortingLayer)
    {
        CacheComponents();
        // Floored at 0.1 so a zero or negative scale cannot collapse or mirror the rig; mirroring
        // comes only from facing.
        visualScale = Mathf.Max(0.1f, scale);
        if (SwimAnimator != null)
            SwimAnimator.cullingMode = AnimatorCullingMode.CullCompletely;
        if (Parts != null)
            for (int i = 0; i < Parts.Length; i++)
            {
                if (Parts[i] == null) continue;
                Parts[i].color = tint;
                Parts[i].sortingLayerName = sortingLayer;
                // Order runs in reverse of the array: with 3 parts, Parts[0] gets 2 and draws on
                // top, and Parts[2] gets 0.
                Parts[i].sortingOrder = Parts.Length - 1 - i;
            }
        if (sortingGroup != null)
        {
            sortingGroup.sortingLayerName = sortingLayer;
            sortingGroup.sortingOrder = 20;
        }
    }

    public void ApplyPose(Vector2 direction, float waveOffset, Fish.FishState state)
    {
        // The 0.02 dead zone keeps the previous facing while the fish moves almost vertically, so
        // the sprite does not flip back and forth.
        if (Mathf.Abs(direction.x) > 0.02f) facing = direction.x < 0f ? -1f : 1f;
        // The tilt uses |x| and is then signed by facing. For example, direction (-1, 1) gives
        // 45°, times -1 is -45, clamped to -25.
        float angle = direction.sqrMagnitude > 0.00001f
            ? Mathf.Clamp(Mathf.Atan2(direction.y, Mathf.Abs(direction.x)) * Mathf.Rad2Deg * facing, -25f, 25f)
            : 0f;

        Quaternion rotation = Quaternion.Euler(0f, 0f, angle);
        Vector3 scale = new Vector3(visualScale * facing, visualScale, 1f);
        transform.localRotation = rotation;
        transform.localScale = scale;
        // Subtracting the scaled, rotated neutral center keeps the silhouette center at the parent
        // origin (raised by waveOffset), whatever the facing or tilt.
        Vector3 headCenter = rotation * Vector3.Scale(new Vector3(NeutralCenter.x, NeutralCenter.y), scale);
        transform.localPosition = Vector3.up * waveOffset - headCenter;

        // Priority order: paused or caught gives 0, escaping gives 1.5, struggling gives the
        // hooked multiplier, and anything else gives 1.
        if (SwimAnimator != null)
            SwimAnimator.speed = paused || state == Fish.FishState.Catched ? 0f
                : state == Fish.FishState.Escape ? 1.5f
                : IsStruggling ? HookedSwimSpeedMultiplier
                : 1f;
    }

    public void SetQteActive(bool active)
    {
        IsStruggling = active;
        if (SwimAnimator != null)
            SwimAnimator.speed = active ? HookedSwimSpeedMultiplier : 1f;
    }

    public void RestartSwim()
    {
        // Skipped in edit mode and for inactive animators, where Play and Update would have no
        // effect.
        if (!Application.isPlaying || SwimAnimator == null || !SwimAnimator.isActiveAndEnabled) return;
        SwimAnimator.speed = 1f;
        // Rebind resets the animator state, Play at a random normalized time puts fish out of step
        // with each other, and Update(0) applies that pose at once.
        SwimAnimator.Rebind();
        SwimAnimator.Play("Swim", 0, Random.value);
        SwimAnimator.Update(0f);
    }

    public void ResetVisual()
    {
        IsStruggling = false;
        // Clearing the struggle and the pause first lets ApplyPose below set speed 1; facing then
        // resets to 1, giving an unmirrored, untilted pose.
        SetPaused(false);
        facing = 1f;
        ApplyPose(Vector2.right, 0f, Fish.FishState.Idle);
    }

    private void CacheComponents()
    {
        if (sortingGroup == null) sortingGroup = GetComponent<SortingGroup>();
        if (SwimAnimator == null) SwimAnimator = GetComponentInChildren<Animator>(true);
        if (Rig == null && SwimAnimator != null) Rig = SwimAnimator.transform;
        // Only an empty array is filled automatically, and inactive children are included.
        if (Parts == null || Parts.Length == 0) Parts = GetComponentsInChildren<SpriteRenderer>(true);
    }
}

/*
 * Turns a box trigger into a limit for a FishingCastController's hook. While armed, it calls that
 * controller's EnforceUnderwaterBoundary whenever the controller's Hook enters or stays in the
 * trigger, and MaximumHookY gives the highest Y the hook's pivot may take. It starts disarmed with
 * its collider off, and disarms again on disable.
 */
using UnityEngine;

/// <summary>
/// Marks the waterline used to stop a descending cast hook.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(BoxCollider2D))]
public sealed class UnderwaterHookBoundary : MonoBehaviour
{
    [Min(0f)] public float Clearance = 0.03f;

    private BoxCollider2D boundary;
    private FishingCastController owner;

    public bool IsArmed { get; private set; }

    public BoxCollider2D BoundaryCollider
    {
        get { return boundary != null ? boundary : boundary = GetComponent<BoxCollider2D>(); }
    }

    private void Awake()
    {
        Disarm();
    }

    public void Arm(FishingCastController controller)
    {
        owner = controller;
        BoundaryCollider.isTrigger = true;
        BoundaryCollider.enabled = true;
        IsArmed = true;
        // Enforces once at arming rather than waiting for the first trigger callback.
        if (owner != null) owner.EnforceUnderwaterBoundary();
    }

    public void Disarm()
    {
        IsArmed = false;
        owner = null;
        BoundaryCollider.enabled = false;
    }

    public float MaximumHookY(Collider2D hook)
    {
        // Measures the distance from the hook's pivot to the top of its bounds. Example: a
        // boundary bottom of 0, a hook top of 1.2 with its pivot at 1.0, and clearance 0.03 give
        // -0.23.
        float hookHalfHeight = hook != null ? Mathf.Max(0f, hook.bounds.max.y - hook.transform.position.y) : 0f;
        return BoundaryCollider.bounds.min.y - hookHalfHeight - Mathf.Max(0f, Clearance);
    }

    private void OnTriggerEnter2D(Collider2D other) => Enforce(other);
    private void OnTriggerStay2D(Collider2D other) => Enforce(other);

    private void Enforce(Collider2D other)
    {
        if (IsArmed && owner != null && other.transform == owner.Hook)
            owner.EnforceUnderwaterBoundary();
    }

    private void OnDisable()
    {
        Disarm();
    }
}

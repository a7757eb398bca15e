/*
 * Turns the object it is added to into a frozen passenger. It locks and disables
 * PlayerController2D and disables PlayerBoardingController when present. It then clears the body's
 * velocities and makes it kinematic, unsimulated and fully constrained, so only its transform can
 * move it.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D))]
[DefaultExecutionOrder(100)]
public sealed class ShipPassengerAttachment : MonoBehaviour
{
    private void Awake()
    {
        if (TryGetComponent(out PlayerController2D movement))
        {
            movement.SetMovementLocked(true);
            movement.enabled = false;
        }
        if (TryGetComponent(out PlayerBoardingController boarding)) boarding.enabled = false;
        Rigidbody2D body = GetComponent<Rigidbody2D>();
        // Velocities are cleared before simulation is switched off so no leftover motion is kept.
        body.linearVelocity = Vector2.zero; body.angularVelocity = 0f;
        body.bodyType = RigidbodyType2D.Kinematic; body.gravityScale = 0f; body.simulated = false;
        body.interpolation = RigidbodyInterpolation2D.None;
        body.constraints = RigidbodyConstraints2D.FreezeAll;
    }
}

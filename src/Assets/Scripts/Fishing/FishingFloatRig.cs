/*
 * Places the float each frame in LateUpdate, with execution order 950. While the hook is
 * underwater the float sits on the water surface straight above it; while the cast line lock is on
 * it sits at the rod tip; otherwise it sits on the hook. While recalling it returns early and
 * leaves the float where another script put it.
 */
using UnityEngine;

/// <summary>
/// 鱼线上的浮漂：静止时挂在鱼钩上方；抛竿锁线时停在竿尖；鱼钩入水后随水面起伏，位于鱼钩正上方；
/// 收竿期间由抛竿控制器摆放。
/// </summary>
[DefaultExecutionOrder(950)]
[DisallowMultipleComponent]
public sealed class FishingFloatRig : MonoBehaviour
{
    public FishingCastController Cast;
    public Transform RodTip;

    private bool castLineLocked;
    private bool recalling;

    public void BeginCastLineLock() => castLineLocked = true;
    public void EndCastLineLock() => castLineLocked = false;
    public void BeginRecall() => recalling = true;
    public void EndRecall() => recalling = false;

    public void RefreshPose()
    {
        if (recalling || Cast == null || Cast.Hook == null) return;
        Vector3 position;
        if (Cast.IsUnderwater)
            position = new Vector3(Cast.Hook.position.x, Cast.SampleWaterHeight(Cast.Hook.position.x), 0f);
        else if (castLineLocked && RodTip != null)
            position = RodTip.position;
        else
            position = Cast.Hook.position;
        // Only x and y follow the chosen point; the float keeps its own z.
        transform.position = new Vector3(position.x, position.y, transform.position.z);
    }

    private void LateUpdate() => RefreshPose();
}

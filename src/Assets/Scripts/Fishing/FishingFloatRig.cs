using UnityEngine;

/// <summary>
/// 鱼线上的浮漂：抛竿锁线时停在竿尖；鱼钩入水后随水面起伏，位于鱼钩正上方；收竿期间由抛竿控制器摆放。
/// </summary>
[DefaultExecutionOrder(950)]
[DisallowMultipleComponent]
public sealed class FishingFloatRig : MonoBehaviour
{
    public FishingCastController Cast;
    public Transform RodTip;

    public bool IsCastLineLocked { get; private set; }
    public bool IsRecalling { get; private set; }

    public void BeginCastLineLock() => IsCastLineLocked = true;
    public void EndCastLineLock() => IsCastLineLocked = false;
    public void BeginRecall() => IsRecalling = true;
    public void EndRecall() => IsRecalling = false;

    public void RefreshPose()
    {
        if (IsRecalling) return;
        if (Cast != null && Cast.IsUnderwater && Cast.Hook != null)
        {
            float x = Cast.Hook.position.x;
            transform.position = new Vector3(x, Cast.SampleWaterHeight(x), transform.position.z);
        }
        else if (RodTip != null) transform.position = new Vector3(RodTip.position.x, RodTip.position.y, transform.position.z);
    }

    private void LateUpdate() => RefreshPose();
}

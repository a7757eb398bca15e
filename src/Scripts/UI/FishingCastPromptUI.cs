/*
 * Pins the key-prompt image to the screen projection of WorldAnchor plus an offset, and plays a
 * squash-and-stretch bounce at the moment of a press. Each LateUpdate checks CanShow and
 * PositionAtAnchor. If either fails, it resets and hides the image. Otherwise it shows the image,
 * passes the held state from the boarding controller or the cast controller into SetPressed, and
 * advances the bounce with unscaled time. SetPressed starts a bounce only on the change from
 * released to held, and the bounce scales the image relative to the resting scale that CacheVisual
 * records. EvaluateScale is static and is shared with the end button.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

// 负责把按空格图标固定在船帮旁边，并用即时弹跳表现真实按下。
// 鱼饵下沉不会移动提示；玩家按下空格/左键后立即启动弹跳，按住期间图标停在按下贴图。
[DefaultExecutionOrder(1300)]
[DisallowMultipleComponent]
public sealed class FishingCastPromptUI : MonoBehaviour
{
    public FishingCastController Cast;
    [Tooltip("Scene1 复用同一套空格素材与动画；Scene2 留空。")]
    public PlayerBoardingController Boarding;
    [Tooltip("提示位置绑定的场景锚点，不要绑定鱼钩。")]
    [FormerlySerializedAs("RodAnchor")] public Transform WorldAnchor;

    public Canvas Canvas;
    public RectTransform Anchor;
    public Image KeyImage;

    [Header("船帮附近的位置和大小")]
    public Vector2 ScreenOffset = new Vector2(144.14398f, 56.187084f);
    [Min(0f)] public float ScreenPadding = 12f;

    [Header("按下瞬间的弹性缩放")]
    [Min(0.01f)] public float PeakScale = 1.5f;
    [Min(0.01f)] public float ReboundScale = 0.8f;
    [Min(0.01f)] public float BounceDuration = 0.35f;
    [Range(0f, 0.5f)] public float HorizontalStretch = 0.12f;
    [Range(0f, 0.5f)] public float VerticalSquash = 0.15f;

    public Sprite NormalSprite;
    public Sprite PressedSprite;

    private RectTransform visual;
    private Vector3 restingScale = Vector3.one;
    /// <summary>
    /// This flag stops later calls from re-reading localScale, which may then hold a value from the
    /// middle of a bounce.
    /// </summary>
    private bool hasRestingScale;
    private float elapsed;
    public bool IsBouncing { get; private set; }
    public bool IsPressed { get; private set; }

    private void OnEnable()
    {
        CacheVisual();
        ResetPresentation();
    }

    private void LateUpdate()
    {
        if (!CanShow() || !PositionAtAnchor())
        {
            ResetPresentation();
            if (KeyImage != null) KeyImage.gameObject.SetActive(false);
            return;
        }
        if (!KeyImage.gameObject.activeSelf) KeyImage.gameObject.SetActive(true);
        // Requiring focus means switching away from the window releases the pressed art.
        SetPressed(Application.isFocused &&
            (Boarding != null ? Boarding.IsBoardingButtonHeld : Cast.IsCastButtonHeld));
        // Unscaled time keeps the bounce playing even when timeScale is zero.
        AdvanceAnimation(Time.unscaledDeltaTime);
    }

    private bool CanShow()
    {
        if (Boarding != null)
            return Boarding.CanStartBoarding && KeyImage != null && Canvas != null && WorldAnchor != null;
        if (Cast == null || !Cast.isActiveAndEnabled || Cast.IsSessionEnded ||
            !Cast.EnableKeyboardInput || Cast.QteInputLocked || Cast.IsCatchSummaryOpen || KeyImage == null ||
            Canvas == null || WorldAnchor == null)
            return false;
        FishingCastController.CastState s = Cast.State;
        // Shown in these states and while the line is underwater; any other state hides the
        // prompt.
        return s == FishingCastController.CastState.Ready ||
               s == FishingCastController.CastState.RaisingRod || s == FishingCastController.CastState.RodRaised || s == FishingCastController.CastState.Animating ||
               s == FishingCastController.CastState.ReturningToPlayer ||
               Cast.IsUnderwater ||
               Cast.QteInputLocked;
    }

    private bool PositionAtAnchor()
    {
        if (Anchor == null) return false;
        // Without a hook camera, the main camera is used for the projection.
        Camera camera = Cast != null && Cast.HookCamera != null ? Cast.HookCamera.GetComponent<Camera>() : Camera.main;
        RectTransform canvas = Canvas.transform as RectTransform;
        if (camera == null || canvas == null) return false;
        Vector3 viewport = camera.WorldToViewportPoint(WorldAnchor.position);
        // An anchor behind the camera or off screen hides the prompt instead of clamping it to an
        // edge.
        if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) return false;
        Rect area = canvas.rect;
        // Maps the viewport position into the canvas rect's local space. Example: with width 1920
        // and xMin −960, viewport.x 0.25 gives −480 before the offset.
        Vector2 position = new Vector2(
            area.xMin + viewport.x * area.width,
            area.yMin + viewport.y * area.height) + ScreenOffset;
        float peak = Mathf.Max(1f, PeakScale);
        // Clamping uses the size at peak scale plus stretch, so even the largest bounce frame
        // stays padded inside the canvas. Example: a 100-wide image with peak 1.5 and stretch 0.12
        // gives a half-width of 84.
        float halfWidth = KeyImage.rectTransform.rect.width * peak * (1f + HorizontalStretch) * 0.5f;
        float halfHeight = KeyImage.rectTransform.rect.height * peak * 0.5f;
        position.x = Mathf.Clamp(position.x, area.xMin + halfWidth + ScreenPadding, area.xMax - halfWidth - ScreenPadding);
        position.y = Mathf.Clamp(position.y, area.yMin + halfHeight + ScreenPadding, area.yMax - halfHeight - ScreenPadding);
        Anchor.anchoredPosition = position;
        return true;
    }

    public void SetPressed(bool held)
    {
        CacheVisual();
        // A bounce starts only on the rising edge and never while one is playing, so holding the
        // key does not restart it.
        if (held && !IsPressed && !IsBouncing && visual != null)
        {
            IsBouncing = true;
            elapsed = 0f;
        }
        IsPressed = held;
        if (KeyImage != null) KeyImage.sprite = held ? PressedSprite : NormalSprite;
    }

    public void AdvanceAnimation(float deltaTime)
    {
        if (!IsBouncing || visual == null) return;
        elapsed += Mathf.Max(0f, deltaTime);
        float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, BounceDuration));
        float scale = EvaluateScale(t, PeakScale, ReboundScale);
        // The sine is zero at both ends and peaks at mid-bounce, widening and flattening the image
        // most there while leaving the final scale exactly at rest.
        float pulse = Mathf.Sin(t * Mathf.PI);
        visual.localScale = new Vector3(
            restingScale.x * scale * (1f + HorizontalStretch * pulse),
            restingScale.y * scale * (1f - VerticalSquash * pulse), restingScale.z);
        if (t >= 1f) { visual.localScale = restingScale; IsBouncing = false; }
    }

    /// <summary>
    /// Three eased phases of normalized time: 0–0.3 rises from 1 to peak, 0.3–0.7 falls from peak
    /// to rebound, and 0.7–1 returns to 1. Example: t = 0.5 gives lerp(1.5, 0.8, 0.5) = 1.15 with
    /// the default values.
    /// </summary>
    public static float EvaluateScale(float t, float peak, float rebound)
    {
        t = Mathf.Clamp01(t);
        if (t < 0.30f) return Mathf.Lerp(1f, peak, Mathf.SmoothStep(0f, 1f, t / 0.30f));
        if (t < 0.70f) return Mathf.Lerp(peak, rebound, Mathf.SmoothStep(0f, 1f, (t - 0.30f) / 0.40f));
        return Mathf.Lerp(rebound, 1f, Mathf.SmoothStep(0f, 1f, (t - 0.70f) / 0.30f));
    }

    private void CacheVisual()
    {
        if (KeyImage == null) return;
        // 同一个 UI 可能改绑其他按空格素材；换素材时重新记录静止缩放。
        if (visual != KeyImage.rectTransform) hasRestingScale = false;
        visual = KeyImage.rectTransform;
        if (hasRestingScale) return;
        restingScale = visual.localScale;
        hasRestingScale = true;
    }

    public void ResetPresentation()
    {
        IsBouncing = IsPressed = false;
        elapsed = 0f;
        // Restores the resting scale only if one was captured, so a never-cached image is left
        // untouched.
        if (visual != null && hasRestingScale) visual.localScale = restingScale;
        if (KeyImage != null) KeyImage.sprite = NormalSprite;
    }

    private void OnDisable() => ResetPresentation();
}

/*
 * Sizes and places a background sprite and drives the shader properties _RepeatX, _OffsetX and
 * _ScaleY through a MaterialPropertyBlock. ApplyLayout runs on enable, on each LateUpdate (also in
 * edit mode, since the component executes always) and when streaming resumes. The scroll distance
 * grows only in play mode and wraps at TileWorldWidth. UseManualPlacement turns the current auto
 * layout into a manual phase so the picture does not jump.
 */
using UnityEngine;

/// <summary>
/// 海上后景、中景、前景背景图层的通用两种模式解释器。
/// 自动：对齐主相机；横向重复在固定世界参考点处保持连续。
/// 手动：Transform 是权威状态，<see cref="TileWorldWidth"/> 决定 Sprite（或重复次数）
/// 覆盖的世界宽度，横向偏移 = 初始偏移 - 滚动距离 / 平铺宽度，纯 2D 自由变换，
/// 无隐藏数据，不发送任何用于驱动海面的统一变量。
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
[DefaultExecutionOrder(200)]
public sealed class SurfaceBackdropLayer : MonoBehaviour
{
    public bool IsStreamingActive { get; private set; } = true;
    public double ScrollDistance => scrollDistance;
    /// <summary>
    /// Counts every ApplyLayout call, including those that return early for lack of a sprite.
    /// </summary>
    public int LayoutUpdateCount { get; private set; }

    public void SetStreamingActive(bool active)
    {
        // Resuming applies the layout at once; pausing simply leaves the last layout in place.
        if (IsStreamingActive == active) return;
        IsStreamingActive = active;
        if (active) ApplyLayout();
    }
    [Tooltip("世界单位/秒；正数向右，负数向左。")]
    public float scrollSpeed = 0.1f;

    public Camera TargetCamera;
    [Tooltip("开启：按相机自动布局。关闭：不再改写 Transform，可在 Scene 窗口自由拖动、缩放和旋转。")]
    public bool AutoFitViewport = true;
    [Tooltip("原地图横向覆盖边界；相机超出时自动延伸，而不是留下空白。")]
    public float WorldLeft = -110f, WorldRight = 110f;
    public float BottomY = 82f;
    [Min(0.1f)] public float LayerHeight = 32f;
    [Min(0.1f)]
    public float TileWorldWidth = 64f;

    [Tooltip("手动摆放时的横向纹理起始相位；切换时自动保留当前画面，移动物体会连同山景一起移动。")]
    public float ManualHorizontalPhase;
    [Min(0f)] public float CameraPadding = 1f;
    [Tooltip("此世界 X 对齐纹理中部；调整覆盖宽度不会导致画面跳动。")]
    public float ReferenceX;
    public bool CoverCameraTop;

    private SpriteRenderer spriteRenderer;
    private MaterialPropertyBlock properties;
    private double scrollDistance;

    [ContextMenu("Enable Free Transform Placement")]
    public void UseManualPlacement()
    {
        if (!AutoFitViewport) return;
        ApplyLayout();
        spriteRenderer.GetPropertyBlock(properties);
        // The manual offset is phase minus s/W, so phase = current auto offset + s/W reproduces
        // the same _OffsetX.
        ManualHorizontalPhase = properties.GetFloat("_OffsetX") +
            (float)(scrollDistance / Mathf.Max(0.1f, TileWorldWidth));
        AutoFitViewport = false;
        ApplyLayout();
    }

    private void OnEnable()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        properties = new MaterialPropertyBlock();
        scrollDistance = 0d;
        ApplyLayout();
    }

    private void LateUpdate()
    {
        // 流式停止时冻结其了解的最后海面位置，
        // 因此长时间留在视口外的山景不会继续独立地每帧滚动。
        if (Application.isPlaying && !IsStreamingActive) return;
        // In edit mode the layout is refreshed with the distance held at its last value.
        if (Application.isPlaying)
            scrollDistance = (scrollDistance + (double)scrollSpeed * Time.deltaTime) %
                Mathf.Max(0.1f, TileWorldWidth);
        ApplyLayout();
    }

    public void ApplyLayout()
    {
        LayoutUpdateCount++;
        if (spriteRenderer == null) spriteRenderer = GetComponent<SpriteRenderer>();
        if (properties == null) properties = new MaterialPropertyBlock();
        // Without a sprite, nothing is changed except the counter.
        if (spriteRenderer.sprite == null) return;

        if (!AutoFitViewport)
        {
            // A sprite 32 units wide at scale 4 covers 128 units, which is 2 repeats of a 64-unit
            // tile.
            float manualWidth = spriteRenderer.sprite.bounds.size.x *
                Mathf.Abs(transform.lossyScale.x);
            float safeWidth = Mathf.Max(0.1f, TileWorldWidth);
            spriteRenderer.GetPropertyBlock(properties);
            properties.SetFloat("_RepeatX", manualWidth / safeWidth);
            properties.SetFloat("_OffsetX", ManualHorizontalPhase -
                (float)(scrollDistance / safeWidth));
            properties.SetFloat("_ScaleY", 1f);
            spriteRenderer.SetPropertyBlock(properties);
            return;
        }

        if (TargetCamera == null) TargetCamera = Camera.main;
        float left = WorldLeft, right = WorldRight;
        float height = Mathf.Max(0.1f, LayerHeight);
        // Only an orthographic camera widens the span; with a perspective camera or none,
        // WorldLeft and WorldRight are used as they are.
        if (TargetCamera != null && TargetCamera.orthographic)
        {
            float halfHeight = TargetCamera.orthographicSize;
            float halfWidth = halfHeight * TargetCamera.aspect;
            // The span is only extended to reach the camera edge plus padding, never shrunk.
            left = Mathf.Min(left, TargetCamera.transform.position.x - halfWidth - CameraPadding);
            right = Mathf.Max(right, TargetCamera.transform.position.x + halfWidth + CameraPadding);
            if (CoverCameraTop)
                height = Mathf.Max(height,
                    TargetCamera.transform.position.y + halfHeight + CameraPadding - BottomY);
        }
        float desiredWidth = Mathf.Max(0.1f, right - left);
        Bounds baseBounds = spriteRenderer.sprite.bounds;
        Vector3 parentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
        // Dividing by the parent's scale makes the world size equal desiredWidth by height.
        transform.localScale = new Vector3(
            desiredWidth / baseBounds.size.x / parentScale.x,
            height / baseBounds.size.y / parentScale.y,
            1f / parentScale.z);
        // Centred horizontally over the span, with the bottom edge on BottomY.
        transform.position = new Vector3((left + right) * 0.5f,
            BottomY + height * 0.5f, transform.position.z);
        float safeTileWidth = Mathf.Max(0.1f, TileWorldWidth);
        float repeatCount = desiredWidth / safeTileWidth;
        spriteRenderer.GetPropertyBlock(properties);
        properties.SetFloat("_RepeatX", repeatCount);
        // With left at -110, ReferenceX at 0 and a tile width of 64, the offset is -110/64 + 0.5 =
        // -1.21875; the +0.5 puts the middle of a tile at ReferenceX.
        properties.SetFloat("_OffsetX", (left - ReferenceX) / safeTileWidth + 0.5f -
            (float)(scrollDistance / safeTileWidth));
        // Equals 1 unless CoverCameraTop raised the height above LayerHeight.
        properties.SetFloat("_ScaleY", height /
            Mathf.Max(0.1f, LayerHeight));
        spriteRenderer.SetPropertyBlock(properties);
    }
}

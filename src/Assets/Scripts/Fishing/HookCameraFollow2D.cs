/*
 * Moves an orthographic camera after a target transform on every LateUpdate, smoothing both
 * position and orthographic size, and can keep the whole viewport inside a rectangle built from
 * the map zones. BeginFollow records a home pose the first time it runs. BeginReturnToPlayer eases
 * back to a player at the home size and drops the target on arrival, while RestoreCamera snaps
 * straight back to the home pose. A QTE owner can shrink the view, and a failure shake adds a
 * decaying offset that is removed before the next follow step so smoothing never sees it.
 * LockInPlace freezes the pose and overrides the other calls until the component is replaced.
 */
using UnityEngine;

/// <summary>
/// A high execution order runs this LateUpdate after scripts with lower order values in the same
/// phase, so targets they move are read at their final position for the frame.
/// </summary>
[DefaultExecutionOrder(900)]
[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public sealed class HookCameraFollow2D : MonoBehaviour
{
    [SerializeField] private MapZoneManager zoneManager;
    public Transform Target { get; private set; }

    public bool CenterOnHook = true;
    public Vector2 FollowOffset;
    [Min(0f)] public float SmoothTime = 0.14f;
    [Tooltip("镜头平移速度上限（世界单位/秒），居中跟随也使用平滑。")]
    [Min(0.01f)] public float MaximumFollowSpeed = 18f;
    [Tooltip("鱼钩位于水面附近时允许显示地图上方天空，避免入水时镜头被顶边界压低。")]
    public bool AllowSurfaceView;
    [Min(0.01f)] public float MaximumZoomSpeed = 8f;
    [Min(0.01f)] public float FollowSize = 12f;
    /// <summary>
    /// Replaces FollowSize as the requested size while a QTE owner holds focus, unless the camera
    /// is returning to the player.
    /// </summary>
    [SerializeField, Min(0.01f)] private float qteFocusSize = 8f;
    public bool IsLockedInPlace { get; private set; }
    [Min(0f)] public float SizeSmoothTime = 0.35f;
    [Header("收竿时平滑回到玩家中心")]
    [Min(0.01f)] public float ReturnSmoothTime = 0.45f;
    [Min(0.01f)] public float MaximumReturnSpeed = 30f;
    [Tooltip("从空中进入地图限制时平滑进入边界，不强制瞬移到有效区域。")]
    public bool SmoothMapBoundaryEntry;
    public bool IsReturningToPlayer { get; private set; }
    [Header("QTE 失败时的轻微屏幕震动")]
    [Min(0f)] public float FailureShakeDuration = 0.25f;
    [Min(0f)] public float FailureShakeAmplitude = 0.12f;
    [Min(0.1f)] public float FailureShakeFrequency = 24f;
    [Header("Keep the complete viewport inside the map")]
    [SerializeField] private bool constrainToMapBounds = true;
    [SerializeField, Min(0f)] private float mapEdgePadding = 0.05f;
    /// <summary>
    /// Per-follow switch set by BeginFollow and SetMapConstraint and cleared by a return; clamping
    /// needs both this and constrainToMapBounds.
    /// </summary>
    private bool constrainCurrentFollow = true;

    /// <summary>
    /// The locked position, rotation and size are reapplied every frame once IsLockedInPlace is
    /// set.
    /// </summary>
    private Vector3 lockedPosition;
    private Quaternion lockedRotation;
    private float lockedSize;
    /// <summary>
    /// Home position and size are captured only while hasHome is false, so chained follows keep the
    /// pose from before the first one.
    /// </summary>
    private Vector3 homePosition;
    /// <summary>
    /// SmoothDamp velocity state; it is zeroed whenever the target or mode changes, so the old
    /// motion does not carry over.
    /// </summary>
    private Vector3 smoothVelocity;
    private float cameraDepth;
    private bool hasHome;
    private Camera viewCamera;
    private float homeSize;
    private float sizeVelocity;
    /// <summary>
    /// Acts as an ownership token: only the object that began the focus can end it.
    /// </summary>
    private Object qteFocusOwner;
    private float failureShakeRemaining;
    private float failureShakeElapsed;
    /// <summary>
    /// The offset actually added this frame, subtracted at the start of the next update or lock.
    /// </summary>
    private Vector3 appliedShakeOffset;

    public bool IsFollowing => Target != null;
    public bool IsFailureShaking => failureShakeRemaining > 0f;
    public bool HasQteFocus => qteFocusOwner != null;

    /// <summary>
    /// Return state and the map constraint are reset before the null or same-hook check, so calling
    /// again with the current hook only changes limitToMap.
    /// </summary>
    public void BeginFollow(Transform hook, bool limitToMap = true)
    {
        if (IsLockedInPlace) return;
        IsReturningToPlayer = false;
        constrainCurrentFollow = limitToMap;
        if (hook == null || Target == hook) return;

        if (viewCamera == null) viewCamera = GetComponent<Camera>();
        // Home is captured once, so switching from one hook to another still restores the original
        // pose.
        if (!hasHome)
        {
            homePosition = transform.position;
            homeSize = viewCamera.orthographicSize;
            hasHome = true;
        }

        // The z depth is kept from the moment of the call, because desired positions are built
        // only from the target's x and y.
        cameraDepth = transform.position.z;
        smoothVelocity = Vector3.zero;
        sizeVelocity = 0f;
        Target = hook;
    }

    public void BeginReturnToPlayer(Transform player)
    {
        if (IsLockedInPlace || player == null) return;
        RemoveAppliedShake();
        failureShakeRemaining = failureShakeElapsed = 0f;
        if (viewCamera == null) viewCamera = GetComponent<Camera>();
        if (!hasHome)
        {
            homeSize = viewCamera.orthographicSize;
            homePosition = transform.position;
            hasHome = true;
        }
        cameraDepth = transform.position.z;
        Target = player;
        qteFocusOwner = null;
        // A return to the player ignores the map bounds, so the camera can reach the player even
        // outside the zone rectangle.
        constrainCurrentFollow = false;
        smoothVelocity = Vector3.zero;
        sizeVelocity = 0f;
        IsReturningToPlayer = true;
    }

    private void LateUpdate()
    {
        UpdateFollow(Time.deltaTime);
    }

    /// <summary>
    /// Public so callers can step the camera with their own deltaTime; a lock takes precedence over
    /// everything else.
    /// </summary>
    public void UpdateFollow(float deltaTime)
    {
        if (IsLockedInPlace)
        {
            ApplyLockedPose();
            return;
        }
        if (Target == null || deltaTime <= 0f) return;
        // The shake is removed first so smoothing and clamping start from the unshaken position.
        RemoveAppliedShake();

        // Caps one step at 50 ms, so after a 0.3 s hitch the smoothing advances only 0.05 s
        // instead of jumping.
        float clampedDeltaTime = Mathf.Min(deltaTime, 0.05f);
        if (viewCamera == null) viewCamera = GetComponent<Camera>();
        Rect bounds = default;
        bool bounded = constrainCurrentFollow && constrainToMapBounds
            && viewCamera.orthographic && TryGetMapBounds(out bounds);

        // Half-extent multipliers of the possibly rotated view rectangle: unrotated, right is
        // (1,0) and up is (0,1), giving X = aspect and Y = 1; at 90 degrees they swap.
        float boundingFactorX = Mathf.Abs(transform.right.x) * viewCamera.aspect
                                + Mathf.Abs(transform.up.x);
        float boundingFactorY = Mathf.Abs(transform.right.y) * viewCamera.aspect
                                + Mathf.Abs(transform.up.y);
        Vector2 boundingMultiplier = new(boundingFactorX, boundingFactorY);
        if (viewCamera.orthographic)
        {
            // Priority for the requested size: the home size while returning, then the QTE size,
            // then FollowSize.
            float requestedSize = (IsReturningToPlayer) ? homeSize
                    : (qteFocusOwner != null) ? qteFocusSize
                        : FollowSize;
            float targetSize = Mathf.Max(0.01f, requestedSize);
            float maxSizeForMap = Mathf.Infinity;

            if (bounded)
            {
                // Largest size whose full view still fits: for bounds 40×20, aspect 1.778 and no
                // rotation, width allows 40/3.556 = 11.25 and height allows 20/2 = 10, so a
                // FollowSize of 12 is capped at 10.
                maxSizeForMap = Mathf.Min(bounds.width / (2f * Mathf.Max(0.0001f, boundingMultiplier.x)),
                                 bounds.height / (2f * Mathf.Max(0.0001f, boundingMultiplier.y)));
                targetSize = Mathf.Min(targetSize, maxSizeForMap);
            }

            // With SizeSmoothTime at 0 the size jumps, except while returning, where the 0.01
            // floor forces smoothing.
            viewCamera.orthographicSize = (!IsReturningToPlayer && SizeSmoothTime <= 0f)
                ? targetSize
                : Mathf.SmoothDamp(
                    viewCamera.orthographicSize, targetSize, ref sizeVelocity,
                    IsReturningToPlayer ? Mathf.Max(0.01f, SizeSmoothTime) : SizeSmoothTime,
                    Mathf.Max(0.01f, MaximumZoomSpeed), clampedDeltaTime);
            if (Mathf.Abs(viewCamera.orthographicSize - targetSize) < 0.001f)
                viewCamera.orthographicSize = targetSize;
            // SmoothDamp can still be above the cap while it shrinks, so the cap is enforced
            // directly and the zoom velocity is dropped.
            if (viewCamera.orthographicSize > maxSizeForMap)
            {
                viewCamera.orthographicSize = maxSizeForMap;
                sizeVelocity = 0f;
            }
        }

        Vector2 halfView = boundingMultiplier * viewCamera.orthographicSize;

        // Near the surface the view's top edge would pass bounds.yMax; this lets the clamp keep
        // only the bottom limit and show the sky.
        bool allowAboveMap = AllowSurfaceView && bounded
            && Target.position.y + halfView.y > bounds.yMax;
        Vector2 followOffset = (IsReturningToPlayer || CenterOnHook)
            ? Vector2.zero : FollowOffset;
        Vector3 desired = new(
            Target.position.x + followOffset.x,
            Target.position.y + followOffset.y,
            cameraDepth);
        if (bounded)
            desired = ClampViewportCenter(desired, bounds, halfView, allowAboveMap);

        Vector3 current = transform.position;
        float smoothTime = IsReturningToPlayer ? Mathf.Max(0.01f, ReturnSmoothTime) : SmoothTime;
        Vector3 next = smoothTime <= 0f
            ? desired
            : Vector3.SmoothDamp(
                current, desired, ref smoothVelocity, smoothTime,
                Mathf.Max(0.01f, IsReturningToPlayer ? MaximumReturnSpeed : MaximumFollowSpeed), clampedDeltaTime);
        // Snaps to the goal once within 0.001 units (squared 1e-6) so SmoothDamp does not creep
        // forever.
        if ((next - desired).sqrMagnitude < 0.000001f) next = desired;

        // Keep the view inside the map, but when smooth boundary entry is on and
        // the camera starts outside the bounds, let it ease in instead of snapping.
        if (bounded)
        {
            // When the camera starts outside the bounds and smooth entry is on, the clamp is
            // skipped this frame so it eases in rather than jumping.
            Vector3 currentClamped = ClampViewportCenter(current, bounds, halfView, allowAboveMap);
            bool startsOutside = SmoothMapBoundaryEntry
                                 && (currentClamped - current).sqrMagnitude > 0.000001f;
            if (!startsOutside)
            {
                Vector3 nextClamped = ClampViewportCenter(next, bounds, halfView, allowAboveMap);
                // Velocity on a clamped axis is zeroed so stored momentum does not keep pushing
                // into the edge.
                if (!Mathf.Approximately(nextClamped.x, next.x)) smoothVelocity.x = 0f;
                if (!Mathf.Approximately(nextClamped.y, next.y)) smoothVelocity.y = 0f;
                next = nextClamped;
            }
        }

        transform.position = next;
        // The shake is applied after the final position so it rides on top of the clamped pose.
        ApplyFailureShake(deltaTime, bounded, bounds, halfView, allowAboveMap);
        if (bounded) EnsureVisibleZonesLoaded(halfView);

        // Arrival needs the camera within 0.02 units of the goal (squared 0.0004) and, for
        // orthographic cameras, the size within 0.01 of home.
        if (IsReturningToPlayer && (transform.position - desired).sqrMagnitude < 0.0004f
            && (!viewCamera.orthographic
                || Mathf.Abs(viewCamera.orthographicSize - homeSize) < 0.01f))
        {
            transform.position = desired;
            if (viewCamera.orthographic) viewCamera.orthographicSize = homeSize;
            homePosition = desired;
            // Clearing hasHome makes the next BeginFollow capture a fresh home at the player.
            hasHome = false;
            Target = null;
            smoothVelocity = Vector3.zero;
            sizeVelocity = 0f;
            IsReturningToPlayer = false;
        }
    }

    /// <summary>
    /// A shake already running is not restarted, and a shake needs an active target plus positive
    /// duration and amplitude.
    /// </summary>
    public void PlayFailureShake()
    {
        if (!isActiveAndEnabled || Target == null || IsFailureShaking
            || FailureShakeDuration <= 0f || FailureShakeAmplitude <= 0f) return;
        failureShakeElapsed = 0f;
        failureShakeRemaining = FailureShakeDuration;
    }

    private void ApplyFailureShake(float deltaTime, bool bounded, Rect bounds,
        Vector2 halfView, bool allowAboveMap)
    {
        if (!IsFailureShaking) return;
        failureShakeElapsed += Mathf.Max(0f, deltaTime);
        // Remaining time comes from elapsed time, so the last frame ends the shake without
        // applying an offset.
        failureShakeRemaining = Mathf.Max(0f, FailureShakeDuration - failureShakeElapsed);
        if (!IsFailureShaking) return;
        float amount = Mathf.Clamp01(failureShakeElapsed / Mathf.Max(0.001f, FailureShakeDuration));
        // Quadratic decay: with duration 0.25 and 0.125 s elapsed, amount is 0.5 and envelope is
        // 0.25, so an amplitude of 0.12 gives at most 0.03.
        float envelope = (1f - amount) * (1f - amount);
        // Y uses 1.23 times the X frequency at 0.6 strength, so the path wanders instead of
        // tracing a line.
        float angle = failureShakeElapsed * Mathf.Max(0.1f, FailureShakeFrequency)
            * Mathf.PI * 2f;
        Vector3 requestedOffset = new Vector3(Mathf.Sin(angle),
            Mathf.Sin(angle * 1.23f) * 0.6f, 0f)
            * Mathf.Max(0f, FailureShakeAmplitude) * envelope;
        Vector3 current = transform.position;
        Vector3 shaken = current + requestedOffset;
        if (bounded)
        {
            // The shaken position is clamped only when the camera is already inside the bounds; a
            // camera still easing in shakes freely.
            if ((ClampViewportCenter(current, bounds, halfView, allowAboveMap) - current).sqrMagnitude < 0.000001f)
                shaken = ClampViewportCenter(shaken, bounds, halfView, allowAboveMap);
        }
        // Records the offset after clamping, so removing it restores exactly the pre-shake
        // position.
        appliedShakeOffset = shaken - current;
        transform.position = shaken;
    }

    private void RemoveAppliedShake()
    {
        if (appliedShakeOffset.sqrMagnitude > 0f)
            transform.position -= appliedShakeOffset;
        appliedShakeOffset = Vector3.zero;
    }

    /// <summary>
    /// Returns false when locked, when there is no owner or target, or when the component is
    /// inactive; a new owner replaces the old one.
    /// </summary>
    public bool BeginQteFocus(Object owner)
    {
        if (IsLockedInPlace || owner == null || Target == null || !isActiveAndEnabled) return false;
        qteFocusOwner = owner;
        sizeVelocity = 0f;
        return true;
    }

    public void SetMapConstraint(bool enabled)
    {
        constrainCurrentFollow = enabled;
    }

    public void EndQteFocus(Object owner)
    {
        if (qteFocusOwner != owner) return;
        qteFocusOwner = null;
        sizeVelocity = 0f;
    }

    /// <summary>
    /// Looks for the zone manager through the singleton, then the cached field, then a scene
    /// search. Bounds are the union of every zone with positive width and height, shrunk by the
    /// padding.
    /// </summary>
    public bool TryGetMapBounds(out Rect bounds)
    {
        bounds = default;
        if (MapZoneManager.Instance != null) zoneManager = MapZoneManager.Instance;
        if (zoneManager == null)
            zoneManager = FindAnyObjectByType<MapZoneManager>();
        if (zoneManager == null) return false;

        // Prefer the runtime zones; fall back to the editable layout or the prefabs.
        System.Collections.Generic.IReadOnlyList<MapZone> knownZones = zoneManager.Zones;
        // An empty runtime list falls back to the editable layout's zones, or to the prefabs when
        // there is no layout.
        if (knownZones.Count == 0)
            knownZones = zoneManager.EditableLayout != null
                ? zoneManager.EditableLayout.GetZones()
                : zoneManager.ZonePrefabs;
        if (knownZones == null) return false;

        float left = float.PositiveInfinity, right = float.NegativeInfinity;
        float bottom = float.PositiveInfinity, top = float.NegativeInfinity;
        foreach (MapZone zone in knownZones)
        {
            if (zone == null || zone.xMax <= zone.xMin || zone.yMax <= zone.yMin) continue;
            left = Mathf.Min(left, zone.xMin);
            right = Mathf.Max(right, zone.xMax);
            bottom = Mathf.Min(bottom, zone.yMin);
            top = Mathf.Max(top, zone.yMax);
        }
        // If no valid zone was found, the infinities fail this test and no bounds are reported.
        if (!(right > left) || !(top > bottom)) return false;
        // Padding is capped at a quarter of the smaller side: on a map 0.1 wide, 0.05 becomes
        // 0.025, leaving 0.05 of width.
        float padding = Mathf.Min(Mathf.Max(0f, mapEdgePadding),
            Mathf.Min(right - left, top - bottom) * 0.25f);
        bounds = Rect.MinMaxRect(left + padding, bottom + padding,
            right - padding, top - padding);
        return true;
    }

    /// <summary>
    /// Centers an axis when the view is at least as large as the bounds on that axis; with
    /// allowAboveMap, y is only kept above the bottom limit.
    /// </summary>
    private static Vector3 ClampViewportCenter(Vector3 position, Rect bounds, Vector2 halfView,
        bool allowAboveMap = false)
    {
        position.x = halfView.x * 2f >= bounds.width ? bounds.center.x
            : Mathf.Clamp(position.x, bounds.xMin + halfView.x, bounds.xMax - halfView.x);
        position.y = allowAboveMap ? Mathf.Max(position.y, bounds.yMin + halfView.y)
            : halfView.y * 2f >= bounds.height ? bounds.center.y
            : Mathf.Clamp(position.y, bounds.yMin + halfView.y, bounds.yMax - halfView.y);
        return position;
    }

    /// <summary>
    /// Runs only in play mode when the manager drives this camera. It triggers one
    /// EvaluateAtPosition as soon as any unloaded zone overlaps the view rectangle.
    /// </summary>
    private void EnsureVisibleZonesLoaded(Vector2 halfView)
    {
        if (!Application.isPlaying || zoneManager == null || !zoneManager.isActiveAndEnabled
            || zoneManager.TargetCamera != viewCamera)
            return;
        Vector2 center = transform.position;
        foreach (MapZone zone in zoneManager.Zones)
            if (!zone.IsLoaded && center.x + halfView.x >= zone.xMin
                && center.x - halfView.x <= zone.xMax
                && center.y + halfView.y >= zone.yMin && center.y - halfView.y <= zone.yMax)
            {
                zoneManager.EvaluateAtPosition(center, halfView);
                return;
            }
    }

    /// <summary>
    /// While locked this reapplies the locked pose. Otherwise it clears all follow, QTE and shake
    /// state and snaps to the home pose, if one was captured.
    /// </summary>
    public void RestoreCamera()
    {
        if (IsLockedInPlace)
        {
            ApplyLockedPose();
            return;
        }
        IsReturningToPlayer = false;
        RemoveAppliedShake();
        failureShakeRemaining = failureShakeElapsed = 0f;
        Target = null;
        qteFocusOwner = null;
        smoothVelocity = Vector3.zero;
        sizeVelocity = 0f;
        if (hasHome)
        {
            transform.position = homePosition;
            if (viewCamera != null) viewCamera.orthographicSize = homeSize;
        }
        hasHome = false;
    }

    public void LockInPlace()
    {
        if (IsLockedInPlace) return;
        if (viewCamera == null) viewCamera = GetComponent<Camera>();
        // The shake offset is subtracted, so the frozen pose is the unshaken camera position.
        lockedPosition = transform.position - appliedShakeOffset;
        lockedRotation = transform.rotation;
        lockedSize = viewCamera.orthographicSize;
        appliedShakeOffset = Vector3.zero;
        failureShakeRemaining = failureShakeElapsed = 0f;
        smoothVelocity = Vector3.zero;
        sizeVelocity = 0f;
        Target = null;
        qteFocusOwner = null;
        IsReturningToPlayer = false;
        hasHome = false;
        IsLockedInPlace = true;
    }

    private void ApplyLockedPose()
    {
        transform.SetPositionAndRotation(lockedPosition, lockedRotation);
        if (viewCamera != null) viewCamera.orthographicSize = lockedSize;
    }

    /// <summary>
    /// Disabling the component returns the camera home, or keeps it at the locked pose.
    /// </summary>
    private void OnDisable()
    {
        RestoreCamera();
    }
}

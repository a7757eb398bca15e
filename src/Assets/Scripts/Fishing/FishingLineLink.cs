/*
 * Draws a fishing line with a LineRenderer from the hook to the rod tip, a float anchor or the
 * water surface, in one of four modes. Attached draws a straight two-point line. SoftRope redraws
 * a parabolic arc between hook and rod. UnderwaterTail runs a substepped mass-spring chain
 * trailing behind the hook. SurfaceTether bends a straight hook-to-surface line sideways with a
 * one-dimensional wave equation. The Begin methods set Mode and seed the shared nodes array,
 * FixedUpdate advances it through Simulate, and LateUpdate's RefreshLine copies the nodes into the
 * renderer, applies a minimum pixel width and enables the line only when the camera's culling mask
 * and frustum include its bounds.
 */
using UnityEngine;

/// <summary>
/// ExecuteAlways lets OnEnable and LateUpdate draw the straight preview in edit mode; the high
/// execution order runs these callbacks after default-order scripts, so endpoints they move are
/// already current.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(LineRenderer))]
[DefaultExecutionOrder(1000)]
public sealed class FishingLineLink : MonoBehaviour
{
    public enum LineMode { Attached, SoftRope, UnderwaterTail, SurfaceTether }

    [Header("Endpoints")]
    public Transform RodTip;
    public Transform HookEye;
    public Camera ViewCamera;

    [Header("Line visibility")]
    [Min(0.001f)] public float LineWidth = 0.025f;
    /// <summary>
    /// Added to the line width and doubled to grow the hand-built bounds used for frustum culling.
    /// </summary>
    [Min(0f)] public float VisibilityPadding = 0.1f;

    [Header("Float split line")]
    [Tooltip("浮漂固定保留在鱼竿层级；当前组件绘制浮漂到鱼钩的下段。")]
    public Transform FloatAnchor;
    [Tooltip("独立绘制竿尖到浮漂的上段，不参与鱼钩物理。")]
    public LineRenderer RodFloatRenderer;
    /// <summary>
    /// Used only with an orthographic camera, where it converts to world units as 2 *
    /// orthographicSize * pixels / pixelHeight; for example, size 10 at 1080 pixels and 2 pixels
    /// gives about 0.037.
    /// </summary>
    [Min(0f)] public float MinimumPixelWidth;
    /// <summary>
    /// Surface height used when there is no FloatAnchor; the wave displacement at the hook's x is
    /// added on top.
    /// </summary>
    public float SurfaceBaselineY;
    public WaveSurfaceController SurfaceWave;

    [Header("Airborne parabolic arc")]
    [SerializeField, Min(0f)] float airborneArcHeightRatio = 0.2f;
    [SerializeField, Min(0f)] float maximumAirborneArcHeight = 5f;

    [Header("Mass-spring rope")]
    [Range(4, 64)] public int NodeCount = 24;
    [Min(1f)] public float SpringStiffness = 180f;
    [Min(0f)] public float SpringDamping = 5f;
    [Min(0.01f)] public float NodeMass = 0.15f;
    [Min(0f)] public float AirDrag = 2f;
    [Tooltip("Legacy free-tail spring gravity only. The airborne parabolic line never sags.")]
    [Min(0f)] public float GravityScale = 0.45f;
    /// <summary>
    /// Multiplies the endpoint distance to get rope length, leaving room for the chain or tether to
    /// sag or bend.
    /// </summary>
    [Range(1f, 1.5f)] public float RopeSlack = 1.08f;
    [Range(0.001f, 0.01f)] public float MaximumSubstep = 0.004f;

    [Header("Underwater short tail")]
    [Min(0.1f)] public float TailLength = 1.8f;
    [Min(0f)] public float WaterDrag = 7f;
    /// <summary>
    /// In the tail simulation the whole vector is scaled by WaterDrag; the tether uses only its x
    /// part.
    /// </summary>
    public Vector2 WaterCurrent = new(0.4f, 0f);
    [Min(0f)] public float CurrentDisturbance = 1.2f;
    [Min(0.01f)] public float CurrentFrequency = 1.8f;

    [Header("Underwater inertia")]
    [Min(0f)] public float MaximumTetherBend = 2f;
    [Min(0.01f)] public float TetherStiffness = 3.8f;
    [Min(0f)] public float TetherDamping = 1.1f;
    [Range(0f, 1f)] public float TetherInertia = 0.9f;
    [Min(0f)] public float TetherCoupling = 28f;
    [Min(0f)] public float TetherCurrentStrength = 3.5f;
    [Min(0f)] public float TetherDisturbanceStrength = 2.5f;

    public float AirborneArcHeightRatio
    {
        get => airborneArcHeightRatio;
        // Negative values are stored as zero, matching the inspector Min attribute.
        set => airborneArcHeightRatio = Mathf.Max(0f, value);
    }

    public float MaximumAirborneArcHeight
    {
        get => maximumAirborneArcHeight;
        set => maximumAirborneArcHeight = Mathf.Max(0f, value);
    }

    public LineMode Mode { get; private set; }
    public int SimulatedNodeCount => nodes != null ? nodes.Length : 0;
    /// <summary>
    /// Fetches the LineRenderer on first use and caches it in the same field RefreshLine uses.
    /// </summary>
    public LineRenderer Renderer => line != null ? line : line = GetComponent<LineRenderer>();

    /// <summary>
    /// Valid only while nodes exist, that is, after a Begin method and before ResetLine.
    /// </summary>
    public Vector3 GetNode(int index) => nodes[index];

    LineRenderer line;
    Vector3[] nodes, velocities, forces;
    Vector3 previousAnchor;
    Vector2 hookVelocity;
    float ropeLength;
    float simulationTime;
    readonly Plane[] frustum = new Plane[6];

    /// <summary>
    /// Draws once right away, so the line shows before the first LateUpdate.
    /// </summary>
    void OnEnable() => RefreshLine();

    void OnDisable()
    {
        if (line != null) line.enabled = false;
        if (RodFloatRenderer != null) RodFloatRenderer.enabled = false;
    }

    /// <summary>
    /// Runs only in play mode; edit mode keeps the straight preview from RefreshLine.
    /// </summary>
    void FixedUpdate() { if (Application.isPlaying) Simulate(Time.fixedDeltaTime); }
    void LateUpdate() => RefreshLine();

    /// <summary>
    /// Seeds the chain with a velocity gradient, then immediately replaces the node positions with
    /// the airborne arc.
    /// </summary>
    public void BeginSoftRope(Vector2 releaseVelocity)
    {
        if (HookEye == null || RodTip == null) return;
        Mode = LineMode.SoftRope;
        hookVelocity = releaseVelocity;
        ropeLength = Mathf.Max(.1f, Vector3.Distance(HookEye.position, RodTip.position) * RopeSlack);
        InitializeNodes(HookEye.position, RodTip.position, releaseVelocity);
        RebuildAirborneArc();
        RefreshLine();
    }

    public void BeginUnderwaterTail(Vector2 velocity)
    {
        // Returns if the tail is already running, so repeated water contacts do not restart it.
        if (HookEye == null || Mode == LineMode.UnderwaterTail) return;
        Mode = LineMode.UnderwaterTail;
        hookVelocity = velocity;
        // It starts from the actual impact point and extends backward along the previous motion.
        var backward = velocity.sqrMagnitude > .0001f ? -velocity.normalized : Vector2.up;
        // The tail has a fixed length, independent of how far the hook is from the rod.
        ropeLength = Mathf.Max(.1f, TailLength);
        InitializeNodes(HookEye.position, HookEye.position + (Vector3)(backward * ropeLength), velocity);
        RefreshLine();
    }

    /// <summary>
    /// Recreates the tether arrays at zero on every call, so any earlier bend is discarded.
    /// </summary>
    public void BeginSurfaceTether(Vector2 velocity, WaveSurfaceController surface, float baselineY)
    {
        if (HookEye == null) return;
        SurfaceWave = surface;
        SurfaceBaselineY = baselineY;
        Mode = LineMode.SurfaceTether;
        hookVelocity = velocity;
        var surfacePoint = CurrentSurfacePoint(HookEye.position.x, HookEye.position.z);
        ropeLength = Mathf.Max(.1f, Vector3.Distance(HookEye.position, surfacePoint) * RopeSlack);
        InitializeNodes(HookEye.position, surfacePoint, velocity);
        tetherOffsets = new float[nodes.Length];
        tetherVelocities = new float[nodes.Length];
        tetherAccelerations = new float[nodes.Length];
        RefreshLine();
    }

    public void DisconnectWaterSurface()
    {
        SurfaceWave = null;
        SurfaceBaselineY = 0f;
    }

    Vector3 CurrentSurfacePoint(float x, float z)
    {
        // A FloatAnchor overrides the computed surface point completely, ignoring x and z.
        if (FloatAnchor != null) return FloatAnchor.position;

        var y = SurfaceBaselineY;
        if (SurfaceWave != null && SurfaceWave.isActiveAndEnabled) y += SurfaceWave.SampleDisplacement(x);
        return new Vector3(x, y, z);
    }

    public void SetHookVelocity(Vector2 velocity) => hookVelocity = velocity;

    public void ResetLine()
    {
        Mode = LineMode.Attached;
        // Dropping the arrays makes Simulate return early and RefreshLine draw the straight
        // two-point line.
        nodes = velocities = forces = null;
        hookVelocity = Vector2.zero;
        simulationTime = 0f;
        DisconnectWaterSurface();
        tetherOffsets = tetherVelocities = tetherAccelerations = null;
        RefreshLine();
    }

    /// <summary>
    /// Node 0 is the start (the hook) and the last node is the end. The arrays are reused when the
    /// count is unchanged.
    /// </summary>
    void InitializeNodes(Vector3 start, Vector3 end, Vector2 velocity)
    {
        int count = Mathf.Clamp(NodeCount, 4, 64);
        if (nodes == null || nodes.Length != count)
        {
            nodes = new Vector3[count];
            velocities = new Vector3[count];
            forces = new Vector3[count];
        }
        for (int i = 0; i < count; i++)
        {
            // In SoftRope the velocity fades linearly along the chain: with 24 nodes, node 12 gets
            // 1 - 12/23, about 0.48, of the release velocity.
            float t = i / (float)(count - 1);
            nodes[i] = Vector3.Lerp(start, end, t);
            // A slight gradient makes the first segment unravel instead of stretching artificially.
            velocities[i] = (Vector3)velocity * (Mode == LineMode.UnderwaterTail || Mode == LineMode.SurfaceTether ? 1f : (1f - t));
        }
        // The next Simulate call interpolates the first node from this point toward the hook's new
        // position.
        previousAnchor = start;
    }

    public void Simulate(float deltaTime)
    {
        // After the SoftRope and SurfaceTether early returns, only UnderwaterTail reaches the
        // mass-spring loop below.
        if (Mode == LineMode.Attached || HookEye == null || nodes == null || deltaTime <= 0f) return;
        if (Mode == LineMode.SoftRope) { RebuildAirborneArc(); return; }
        if (Mode == LineMode.SurfaceTether) { SimulateSurfaceTether(deltaTime); return; }

        bool anchored = Mode == LineMode.UnderwaterTail || Mode == LineMode.SurfaceTether;
        bool surfaceEnd = Mode == LineMode.SurfaceTether;
        if (!anchored && RodTip == null) return;
        // Limits one call to 50 ms of simulated time, so a long frame hitch cannot push the
        // springs unstable.
        float duration = Mathf.Min(deltaTime, .05f);
        // Takes the smaller of the clamped MaximumSubstep and 0.2 * sqrt(mass / stiffness). With
        // the defaults, 0.2 * sqrt(0.15 / 180) is about 0.0058, so 0.004 wins; a 0.02 s step then
        // runs 5 substeps of 0.004 s.
        float substep = Mathf.Min(Mathf.Clamp(MaximumSubstep, .001f, .01f), .2f * Mathf.Sqrt(Mathf.Max(.01f, NodeMass) / Mathf.Max(1f, SpringStiffness)));
        int iterations = Mathf.Clamp(Mathf.CeilToInt(duration / substep), 1, 128);
        float h = duration / iterations;
        var hook = HookEye.position;
        var anchor = surfaceEnd ? CurrentSurfacePoint(hook.x, hook.z) : anchored ? Vector3.zero : RodTip.position;
        ropeLength = surfaceEnd ? Mathf.Max(.1f, Vector3.Distance(hook, anchor) * RopeSlack) : Mode == LineMode.UnderwaterTail ? Mathf.Max(.1f, TailLength) : Mathf.Max(ropeLength, Vector3.Distance(hook, anchor) * RopeSlack);
        // With the default 1.8 tail and 24 nodes, each segment rests at about 0.078.
        float restLength = ropeLength / (nodes.Length - 1);
        for (int step = 0; step < iterations; step++)
        {
            // Moves the head node from the last anchor toward the hook across the substeps, so a
            // large hook move is spread out instead of applied in one jump.
            var interpolatedAnchor = Vector3.Lerp(previousAnchor, hook, (step + 1) / (float)iterations);
            nodes[0] = interpolatedAnchor;
            velocities[0] = hookVelocity;
            // Pins the far end only when the chain is not free-tailed.
            if (!anchored || surfaceEnd) { nodes[^1] = anchor; velocities[^1] = Vector3.zero; }

            for (int i = 0; i < nodes.Length; i++) forces[i] = Vector3.zero;

            // elastic segment spring around their rest length
            for (int i = 0; i < nodes.Length - 1; i++)
            {
                var delta = nodes[i + 1] - nodes[i];
                float distance = delta.magnitude;
                if (distance < 1e-5f) continue;

                var direction = delta / distance;
                float stretchVelocity = Vector3.Dot(velocities[i + 1] - velocities[i], direction);
                // Hooke spring on the stretch beyond rest length plus damping on the relative
                // speed along the segment, applied equal and opposite to both nodes.
                var force = direction * (Mathf.Max(1f, SpringStiffness) * (distance - restLength) + Mathf.Max(0f, SpringDamping) * stretchVelocity);
                forces[i] += force;
                forces[i + 1] -= force;
            }

            // For UnderwaterTail this equals the node count, so the last node swings freely;
            // otherwise it stays pinned.
            int lastMutable = surfaceEnd ? nodes.Length - 1 : anchored ? nodes.Length : nodes.Length - 1;
            for (int i = 1; i < lastMutable; i++)
            {
                var acceleration = forces[i] / Mathf.Max(.01f, NodeMass);
                // Anchored lines get only 6% of 2D gravity so the tail drifts rather than sinks.
                acceleration += (Vector3)Physics2D.gravity * (anchored ? .06f : GravityScale);
                if (Mode == LineMode.UnderwaterTail)
                {
                    // tiny deterministic current oscillation to keep the small tail alive underwater
                    float phase = simulationTime * CurrentFrequency + i * .67f;
                    acceleration += (Vector3)(WaterCurrent * WaterDrag + CurrentDisturbance * new Vector2(Mathf.Sin(phase + nodes[i].y * .13f), Mathf.Cos(phase * .83f) * .5f));
                }

                // Semi-implicit drag divides by 1 + drag * h, which cannot reverse the velocity;
                // with WaterDrag 7 and h 0.004 the divisor is 1.028. The result is capped at 100.
                velocities[i] = Vector3.ClampMagnitude((velocities[i] + acceleration * h) / (1f + (anchored ? WaterDrag : AirDrag) * h), 100f);
                nodes[i] += velocities[i] * h;
                // Keeps the chain in the hook's z plane.
                nodes[i].z = hook.z;
            }

            for (int i = 1; i < lastMutable; i++)
            {
                // A short direct relaxation prevents rare numeric spinning without becoming an every-frame snap.
                var offset = nodes[i] - nodes[i - 1];
                // Limits each segment to 1.25 times its rest length, measured from the node before
                // it.
                float maximum = restLength * 1.25f;
                if (offset.sqrMagnitude > maximum * maximum) nodes[i] = nodes[i - 1] + offset.normalized * maximum;

                // underwater tail may lag behind below the lure but cannot stretch into a long spear
                if (anchored)
                {
                    var fromHook = nodes[i] - interpolatedAnchor;
                    // Keeps every node within one rope length of the head.
                    if (fromHook.sqrMagnitude > ropeLength * ropeLength) nodes[i] = interpolatedAnchor + fromHook.normalized * ropeLength;
                    var backward = hookVelocity.sqrMagnitude > .01f ? -(Vector3)hookVelocity.normalized : Vector3.up;
                    float behind = Vector3.Dot(nodes[i] - interpolatedAnchor, backward);
                    // Projects out any component ahead of the hook's motion, so the tail always
                    // trails behind it, or lies above it when the hook is nearly still.
                    if (behind < 0f) nodes[i] -= backward * behind;
                }
            }
            simulationTime += h;
        }

        // Stored so the next call starts its interpolation from this frame's hook position.
        previousAnchor = hook;
    }

    /// <summary>
    /// Places the nodes on a parabola from hook to rod whose lift 4 * height * t * (1 - t) is zero
    /// at both ends and peaks at the full height halfway.
    /// </summary>
    void RebuildAirborneArc()
    {
        if (nodes == null || HookEye == null || RodTip == null) return;

        var hook = HookEye.position;
        var rod = RodTip.position;
        // Only the horizontal gap sets the height, so a purely vertical line stays straight.
        float height = Mathf.Min(Mathf.Abs(hook.x - rod.x) * Mathf.Max(0f, airborneArcHeightRatio), Mathf.Max(0f, maximumAirborneArcHeight));
        for (int i = 0; i < nodes.Length; i++)
        {
            float t = i / (float)(nodes.Length - 1);
            nodes[i] = Vector3.Lerp(hook, rod, t) + Vector3.up * (4f * height * t * (1f - t));
        }
    }

    /// <summary>
    /// Per-node sideways offsets along world x, their velocities and their accelerations for the
    /// surface tether; the two end entries are never written and stay zero.
    /// </summary>
    float[] tetherOffsets, tetherVelocities, tetherAccelerations;

    void SimulateSurfaceTether(float deltaTime)
    {
        float duration = Mathf.Min(deltaTime, .05f);
        // Fixed 0.004 s substeps: a 0.02 s frame runs 5 of them.
        int iterations = Mathf.Max(1, Mathf.CeilToInt(duration / .004f));
        float fixedStep = duration / iterations;
        if (tetherOffsets == null || tetherOffsets.Length != nodes.Length)
        {
            tetherOffsets = new float[nodes.Length];
            tetherVelocities = new float[nodes.Length];
            tetherAccelerations = new float[nodes.Length];
        }

        var hook = HookEye.position;
        float depth = Vector3.Distance(hook, CurrentSurfacePoint(hook.x, hook.z));
        // Example: depth 2.5 with MaximumTetherBend 2 allows at most 1 unit of bend.
        float maximum = Mathf.Max(0f, MaximumTetherBend) * Mathf.Clamp01(depth / 5f);
        var anchorMotion = hook - previousAnchor;
        // With the defaults the threshold is max(8, 8), so a hook move longer than 8 units clears
        // the offsets.
        if (anchorMotion.sqrMagnitude > Mathf.Pow(Mathf.Max(8f, MaximumTetherBend * 4f), 2f))
        {
            // Large repositions reset instead of simulating an artificial whip across the water.
            System.Array.Clear(tetherOffsets, 0, tetherOffsets.Length);
            System.Array.Clear(tetherVelocities, 0, tetherVelocities.Length);
            anchorMotion = Vector3.zero;
        }

        // The hook's horizontal movement is split over the substeps and pushes the offsets the
        // opposite way, scaled by a sine that peaks mid-line, so the middle lags most.
        float lureShiftX = anchorMotion.x / iterations;
        for (int step = 0; step < iterations; step++)
        {
            simulationTime += fixedStep;
            for (int i = 1; i < nodes.Length - 1; i++)
            {
                float heightFactor = Mathf.Sin(i / (float)(nodes.Length - 1) * Mathf.PI);
                tetherOffsets[i] -= lureShiftX * TetherInertia * heightFactor;
            }

            // Discrete wave equation for both left and right bounded motion, with clamped ends.
            for (int i = 1; i < nodes.Length - 1; i++)
            {
                float along = i / (float)(nodes.Length - 1);
                float heightFactor = Mathf.Sin(along * Mathf.PI);
                float disturbancePhase = simulationTime * CurrentFrequency + along * 5f;
                float currentAcceleration = WaterCurrent.x * TetherCurrentStrength;
                // Hook vertical speed, capped at 10, raises the disturbance by up to 80%.
                float disturbanceAcceleration = CurrentDisturbance * TetherDisturbanceStrength * (1f + Mathf.Min(Mathf.Abs(hookVelocity.y), 10f) * .08f) * Mathf.Sin(disturbancePhase);
                // Discrete Laplacian of the neighbouring offsets; with TetherCoupling it spreads
                // the bend along the line.
                float propagation = tetherOffsets[i - 1] + tetherOffsets[i + 1] - 2f * tetherOffsets[i];
                tetherAccelerations[i] = (currentAcceleration + disturbanceAcceleration) * heightFactor + propagation * TetherCoupling - tetherOffsets[i] * TetherStiffness;
            }

            for (int i = 1; i < nodes.Length - 1; i++)
            {
                float heightLimit = Mathf.Sin(i / (float)(nodes.Length - 1) * Mathf.PI);
                float localMaximum = maximum * heightLimit;
                // Same drag division as the tail, so damping only slows each node.
                tetherVelocities[i] = (tetherVelocities[i] + tetherAccelerations[i] * fixedStep) / (1f + Mathf.Max(0f, TetherDamping) * fixedStep);
                float updated = tetherOffsets[i] + tetherVelocities[i] * fixedStep;
                tetherOffsets[i] = Mathf.Clamp(updated, -localMaximum, localMaximum);
                // A node pushed past its limit has its outward velocity zeroed, so speed cannot
                // build up against the clamp.
                if ((updated > localMaximum && tetherVelocities[i] > 0f) || (updated < -localMaximum && tetherVelocities[i] < 0f))
                    tetherVelocities[i] = 0f;
            }
        }

        previousAnchor = hook;
        // The offsets become node positions here, and RefreshLine repeats this every frame.
        RebuildSurfaceTether();
    }

    /// <summary>
    /// Rebuilds the straight hook-to-surface line and adds the offsets along world x, re-clamping
    /// them against the current length because the depth may have changed since the last step.
    /// </summary>
    void RebuildSurfaceTether()
    {
        var hook = HookEye.position;
        var surface = CurrentSurfacePoint(hook.x, hook.z);
        ropeLength = Vector3.Distance(hook, surface);
        for (int i = 0; i < nodes.Length; i++)
        {
            float t = i / (float)(nodes.Length - 1);
            float heightFactor = Mathf.Sin(t * Mathf.PI);
            float maximum = Mathf.Max(0f, MaximumTetherBend) * Mathf.Clamp01(ropeLength / 5f) * heightFactor;
            float offset = tetherOffsets != null ? Mathf.Clamp(tetherOffsets[i], -maximum, maximum) : 0f;
            nodes[i] = Vector3.Lerp(hook, surface, t) + Vector3.right * offset;
        }
    }

    public void RefreshLine()
    {
        if (line == null) line = GetComponent<LineRenderer>();
        // Tail and tether modes do not need RodTip, so only they can still draw without one.
        if (HookEye == null || (Mode != LineMode.UnderwaterTail && Mode != LineMode.SurfaceTether && RodTip == null))
        {
            line.positionCount = 0;
            line.enabled = false;
            if (RodFloatRenderer != null) RodFloatRenderer.enabled = false;
            return;
        }

        line.useWorldSpace = true;
        if (ViewCamera == null) ViewCamera = Camera.main;

        // World-space meter width can become subpixel after far zoom-out; compute the orthographic size
        // width only at render/camera update time while preserving the configured meter width near play.
        float visualWidth = Mathf.Max(.001f, LineWidth);
        // Only orthographic cameras get the minimum pixel width; perspective cameras keep
        // LineWidth.
        if (ViewCamera != null && ViewCamera.orthographic && ViewCamera.pixelHeight > 0)
            visualWidth = Mathf.Max(visualWidth, 2f * ViewCamera.orthographicSize * MinimumPixelWidth / ViewCamera.pixelHeight);
        line.widthMultiplier = visualWidth;

        // In edit mode, in Attached mode, or with no nodes, draws a straight line from the float,
        // or the rod tip if there is none, to the hook.
        if (!Application.isPlaying || Mode == LineMode.Attached || nodes == null)
        {
            line.positionCount = 2;
            line.SetPosition(0, FloatAnchor != null ? FloatAnchor.position : RodTip.position);
            line.SetPosition(1, HookEye.position);
        }
        else
        {
            // Rewritten every frame so the visible line always starts at the hook, even between
            // fixed steps.
            nodes[0] = HookEye.position; // HookEye is the visual point; the deterministic anchor remains simulated separately.
            if (Mode == LineMode.SoftRope) RebuildAirborneArc();
            if (Mode == LineMode.SurfaceTether) RebuildSurfaceTether();
            line.positionCount = nodes.Length;
            line.SetPositions(nodes);
        }

        // Bounds are built by hand from the drawn points and assigned to the renderer, and the
        // culling test below uses them.
        var bounds = new Bounds(line.GetPosition(0), Vector3.zero);
        for (int i = 1; i < line.positionCount; i++) bounds.Encapsulate(line.GetPosition(i));
        bounds.Expand((visualWidth + Mathf.Max(0f, VisibilityPadding)) * 2f);
        line.bounds = bounds;
        RefreshRodFloatLine(visualWidth);

        // Runtime-only camera visibility/scene guard: preserve editor preview and authored visibility.
        if (!Application.isPlaying)
        {
            // Edit mode always shows the line so it can be previewed.
            line.enabled = true;
            return;
        }
        if (ViewCamera == null || !ViewCamera.isActiveAndEnabled)
        {
            line.enabled = false;
            return;
        }

        GeometryUtility.CalculateFrustumPlanes(ViewCamera, frustum);
        // Visible only if the camera renders this object's layer and the padded bounds touch the
        // view frustum.
        line.enabled = (ViewCamera.cullingMask & (1 << gameObject.layer)) != 0 && GeometryUtility.TestPlanesAABB(frustum, bounds);
    }

    /// <summary>
    /// Draws the upper rod-tip-to-float segment with the same width, padding and culling rules,
    /// reusing the frustum plane array.
    /// </summary>
    void RefreshRodFloatLine(float width)
    {
        if (RodFloatRenderer == null) return;
        // Hidden whenever this component is inactive or either endpoint is missing.
        if (FloatAnchor == null || RodTip == null || !isActiveAndEnabled)
        {
            RodFloatRenderer.enabled = false;
            return;
        }

        RodFloatRenderer.useWorldSpace = true;
        RodFloatRenderer.widthMultiplier = width;
        RodFloatRenderer.positionCount = 2;
        RodFloatRenderer.SetPosition(0, RodTip.position);
        RodFloatRenderer.SetPosition(1, FloatAnchor.position);

        var bounds = new Bounds(RodTip.position, Vector3.zero);
        bounds.Encapsulate(FloatAnchor.position);
        bounds.Expand((width + Mathf.Max(0f, VisibilityPadding)) * 2f);
        RodFloatRenderer.bounds = bounds;

        if (!Application.isPlaying) { RodFloatRenderer.enabled = true; return; }
        if (ViewCamera == null || !ViewCamera.isActiveAndEnabled) { RodFloatRenderer.enabled = false; return; }
        GeometryUtility.CalculateFrustumPlanes(ViewCamera, frustum);
        RodFloatRenderer.enabled = (ViewCamera.cullingMask & (1 << RodFloatRenderer.gameObject.layer)) != 0 && GeometryUtility.TestPlanesAABB(frustum, bounds);
    }
}

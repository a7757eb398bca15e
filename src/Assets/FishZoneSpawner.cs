/*
 * Maintains a capped fish population across every zone of the bound MapZoneManager. On the first
 * refill it queues one spawn request per zone preset (or 12 defaults per zone), loaded zones
 * first. Update then drains that queue a few requests per frame within a millisecond budget. Each
 * spawned fish is rented from the ObjectPool, placed in its zone's vertical tier below the surface
 * ceiling, and tracked in the active list, zone-resident, school and birth-zone maps. When a fish
 * resets, HandleReset clears that bookkeeping and queues a replacement for its birth zone. Hooking
 * goes through a single pending fish whose spawn version ResolveQte must match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Keeps fish as a persistent population anchored to the current map window.
/// Caught fish enter ObjectPool through Fish.
/// </summary>
[DefaultExecutionOrder(-50), DisallowMultipleComponent]
public sealed class FishZoneSpawner : MonoBehaviour
{
    /// <summary>
    /// UnityEvent subclass so inspector-bound QTE callbacks receiving the fish can be serialized.
    /// </summary>
    [Serializable]
    public sealed class FishEvent : UnityEvent<Fish> { }

    /// <summary>
    /// Per-species spawn settings. SpawnResident copies them onto each rented fish. When Definition
    /// is set, its CruiseSpeed and FleeSpeed replace SwimSpeed and EscapeSpeed.
    /// </summary>
    [Serializable]
    public sealed class FishProfile
    {
        public string SpeciesName;
        /// <summary>
        /// When this is null, SpawnResident falls back to FishPrefab; MaximumFishRootY skips such
        /// profiles when sizing the surface swing.
        /// </summary>
        [Tooltip("Animated species actor prefab. Leave empty to use the legacy FishPrefab.")]
        public GameObject Prefab;
        public FishSpeciesDefinition Definition;
        public Fish.FishShape Shape;
        public Color Color = Color.white;
        [Min(0.1f)] public float VisualSize = 2.5f;
        [Min(0f)] public float SwimSpeed = 1.4f;
        [Min(0f)] public float EscapeSpeed = 4.5f;
    }

    public enum TravelDirectionMode
    {
        RandomPerSchool = 0,
        Left = 1,
        Right = 2
    }

    [Header("Persistent zone population")]
    public GameObject FishPrefab;
    /// <summary>
    /// Caps both the number of initial spawn requests queued and the number of fish alive at once.
    /// </summary>
    [Min(1)] public int MaximumAliveFish = 108;
    /// <summary>
    /// Union of all zone rectangles. It is recomputed while its width is zero and cleared whenever
    /// a new manager is bound.
    /// </summary>
    Rect cachedMapBounds;
    [Tooltip("Legacy field. Fixed resident headings are configured on each MapZone fish preset.")]
    [HideInInspector] public TravelDirectionMode TravelDirection = TravelDirectionMode.RandomPerSchool;
    [HideInInspector, Min(1)] public int FishPerLoadedZone = 12;
    [HideInInspector] public int DebugZoneId;
    /// <summary>
    /// Radius around the hook used by NotifyQteDisturbance. It is floored at 0.1 when used.
    /// </summary>
    [Min(0.1f)] public float QteDisturbanceRadius = 10f;
    [Header("Level layers and water clearance")]
    public bool UseLevelLayers;
    [Header("Species profiles")]
    public FishProfile[] FishProfiles = new FishProfile[] {
        new FishProfile { SpeciesName = "Atlantic Cod", Shape = Fish.FishShape.Triangle, Color = new Color(0.68f, 0.78f, 0.61f), VisualSize = 2.5f, SwimSpeed = 1.25f },
        new FishProfile { SpeciesName = "Atlantic Herring", Shape = Fish.FishShape.Square, Color = new Color(0.58f, 0.78f, 0.86f), VisualSize = 2.5f, SwimSpeed = 2.0f },
        new FishProfile { SpeciesName = "Haddock", Shape = Fish.FishShape.Triangle, Color = new Color(0.83f, 0.72f, 0.58f), VisualSize = 2.5f, SwimSpeed = 1.55f },
        new FishProfile { SpeciesName = "Pollock", Shape = Fish.FishShape.Square, Color = new Color(0.73f, 0.79f, 0.46f), VisualSize = 2.5f, SwimSpeed = 1.8f },
        new FishProfile { SpeciesName = "Rainbow Trout", Shape = Fish.FishShape.Triangle, Color = new Color(0.88f, 0.56f, 0.48f), VisualSize = 2.5f, SwimSpeed = 1.9f },
        new FishProfile { SpeciesName = "Arctic Char", Shape = Fish.FishShape.Square, Color = new Color(0.86f, 0.55f, 0.62f), VisualSize = 2.5f, SwimSpeed = 1.6f }
    };
    public FishingEquipment Equipment;

    [Header("Existing scene references")]
    public MapZoneManager ZoneManager;
    public WaveSurfaceController WaveSurface;
    public Collider2D FishingHookCollider;
    [Tooltip("Legacy mode only: fish stay below this world Y.")]
    public float SurfaceZoneMaximumY = 22.3f;
    /// <summary>
    /// Vertical gap kept between the waterline and the highest fish root, subtracted in
    /// MaximumFishRootY.
    /// </summary>
    [FormerlySerializedAs("SurfaceClearance"), SerializeField, Min(0f)] float surfaceClearance = 6f;
    /// <summary>
    /// Minimum wave allowance; MaximumFishRootY raises it to the summed wave amplitudes when those
    /// are larger.
    /// </summary>
    [SerializeField, Min(0f)] float waveSafetyMargin = 3.5f;
    [Header("Resident spacing and random replacement")]
    [SerializeField, Min(0.01f)] float schoolSpacingPadding = 0.25f;
    /// <summary>
    /// Number of candidate positions SpawnResident tries before giving the instance back to the
    /// pool; treated as at least 1.
    /// </summary>
    [SerializeField, Min(1)] int spawnPositionAttempts = 16;
    /// <summary>
    /// Upper bound on spawn requests processed per frame. Failed requests count toward it too.
    /// </summary>
    [Min(1)] public int SpawnPerFrame = 2;
    /// <summary>
    /// Wall-clock time after which ProcessSpawnBudget stops for this frame, even if SpawnPerFrame
    /// is not reached.
    /// </summary>
    [Min(0.1f)] public float SpawnBudgetMilliseconds = 2f;
    /// <summary>
    /// Frame in which ProcessSpawnBudget last ran, so repeated refills in one frame spawn nothing
    /// extra.
    /// </summary>
    int lastSpawnFrame = -1;

    [Header("Caught fish presentation")]
    public bool RecycleCaughtFish = true;
    /// <summary>
    /// Delay between HandleCaught and RecycleCaughtNow resetting the fish; checked at most every
    /// 0.25 s from Update.
    /// </summary>
    [Min(0f)] public float CaughtDisplaySeconds = 0.8f;

    [Header("External QTE integration")]
    public FishEvent QteRequested = new FishEvent();
    public FishEvent FishCaught = new FishEvent();
    public FishEvent QteCancelled = new FishEvent();

    ObjectPool pool;
    readonly List<Fish> activeFish = new List<Fish>();
    /// <summary>
    /// Zone each fish is currently registered in; kept in step with zoneResidents by
    /// SetCurrentZone.
    /// </summary>
    readonly Dictionary<Fish, MapZone> currentZones = new Dictionary<Fish, MapZone>();
    /// <summary>
    /// Fish per zone id, used by HandleZoneChanged to pause or resume residents when a zone loads
    /// or unloads.
    /// </summary>
    readonly Dictionary<int, List<Fish>> zoneResidents = new Dictionary<int, List<Fish>>();
    /// <summary>
    /// School members by group id, kept in step with schoolIds by RegisterSchool and RemoveSchool;
    /// empty groups are removed.
    /// </summary>
    readonly Dictionary<int, List<Fish>> schools = new Dictionary<int, List<Fish>>();
    readonly Dictionary<Fish, int> schoolIds = new Dictionary<Fish, int>();
    /// <summary>
    /// Reused buffer so RecycleCaughtNow can collect due fish before removing them from
    /// caughtReturnTimes.
    /// </summary>
    readonly List<Fish> recycleScratch = new List<Fish>();
    public FishRockGeometry RockGeometry { get; } = new FishRockGeometry();

    /// <summary>
    /// Time.time at which each caught fish should be reset; entries are removed on recycle or
    /// reset.
    /// </summary>
    readonly Dictionary<Fish, float> caughtReturnTimes = new Dictionary<Fish, float>();
    Transform fishRoot;
    MapZoneManager subscribedManager;
    /// <summary>
    /// A queued spawn request. Heading is used only when Initial is true. Initial requests skip the
    /// off-camera check that replacements need.
    /// </summary>
    sealed class Replacement { public int ZoneId; public FishProfile Profile; public Vector2? Preferred; public int Heading; public bool Initial; }
    readonly Queue<Replacement> replacements = new Queue<Replacement>();
    /// <summary>
    /// Zone id each fish was spawned for; HandleReset uses it to queue a same-zone replacement.
    /// </summary>
    readonly Dictionary<Fish, int> birthZones = new Dictionary<Fish, int>();
    /// <summary>
    /// The fish currently in a QTE, paired with its SpawnVersion at hook time. A reused pooled
    /// instance with a new version is treated as stale.
    /// </summary>
    Fish pendingFish;
    int pendingVersion;
    int nextSchoolId;
    /// <summary>
    /// Unscaled time of the next housekeeping pass in Update.
    /// </summary>
    float nextRefresh;
    public int PendingSpawnCount => replacements.Count;
    public int LastFrameSpawnCount { get; private set; }
    /// <summary>
    /// Set once the initial requests are queued. OnDisable clears it so re-enabling queues a fresh
    /// population.
    /// </summary>
    bool initializedPopulation;
    /// <summary>
    /// True only during OnDisable, so resets raised while tearing down queue no replacements.
    /// </summary>
    bool shuttingDown;
    /// <summary>
    /// Setters clamp negative values to zero, matching the Min attributes on the backing fields.
    /// </summary>
    public float SurfaceClearance { get => surfaceClearance; set => surfaceClearance = Mathf.Max(0f, value); }
    public float WaveSafetyMargin { get => waveSafetyMargin; set => waveSafetyMargin = Mathf.Max(0f, value); }
    /// <summary>
    /// Frame stamp and value for the per-frame cache of MaximumFishRootY.
    /// </summary>
    int surfaceCeilingFrame = -1;
    float cachedSurfaceCeiling;

    public event Action<Fish> OnFishHooked;
    public event Action<Fish> OnFishCaught;
    public event Action<Fish> OnQteCancelled;

    public int ActiveFishCount => activeFish.Count;
    public ObjectPool Pool => pool;
    public Fish PendingFish => pendingFish;
    public int PendingVersion => pendingVersion;
    public IEnumerable<Fish> ActiveFish => activeFish;

    /// <summary>
    /// Highest world Y a fish root may spawn at. It returns positive infinity without equipment or
    /// cast, which leaves the tier top uncapped in SpawnResident.
    /// </summary>
    public float MaximumFishRootY
    {
        get
        {
            if (Equipment == null || Equipment.Cast == null)
                return float.PositiveInfinity;
            // The cache is only trusted in play mode; outside it the value is recomputed on every
            // call.
            if (Application.isPlaying && surfaceCeilingFrame == Time.frameCount)
                return cachedSurfaceCeiling;

            float surfaceMargin = waveSafetyMargin;
            // The wave allowance is the larger of the configured margin and the summed absolute
            // wave amplitudes; the Gaussian amplitude counts double when enabled.
            if (WaveSurface != null)
                surfaceMargin = Mathf.Max(surfaceMargin,
                    Mathf.Abs(WaveSurface.WaveAmplitude) +
                    Mathf.Abs(WaveSurface.SecondaryWaveAmplitude) +
                    Mathf.Abs(WaveSurface.NoiseAmplitude) +
                    (WaveSurface.EnableGaussianWaves ? WaveSurface.GaussianAmplitude * 2f : 0f));

            // Largest half-size plus wave-scaled margin over all animated profiles, so the tallest
            // species still clears the surface.
            float largestVisualSwing = 0f;
            if (FishProfiles != null)
                foreach (FishProfile profile in FishProfiles)
                {
                    if (profile == null || profile.Prefab == null)
                        continue;
                    Fish animated = profile.Prefab.GetComponent<Fish>();
                    if (animated == null)
                        continue;
                    // The half-size is the neutral visual diagonal times VisualSize, halved;
                    // without an animated visual it is just half of VisualSize.
                    float visualHalfSize = animated.AnimatedVisual != null
                        ? animated.AnimatedVisual.NeutralSize.magnitude * profile.VisualSize * 0.5f
                        : profile.VisualSize * 0.5f;
                    largestVisualSwing = Mathf.Max(largestVisualSwing, visualHalfSize + surfaceMargin * animated.WaveStrength);
                }

            // Example: waterline 30, clearance 6, margin 3.5, one profile with half-size 1.25 and
            // WaveStrength 1 gives swing 4.75, so the ceiling is 30 - 6 - 3.5 - 4.75 = 15.75.
            cachedSurfaceCeiling = Equipment.Cast.WaterlineY - surfaceClearance - surfaceMargin - largestVisualSwing;
            surfaceCeilingFrame = Time.frameCount;
            return cachedSurfaceCeiling;
        }
    }

    void Awake()
    {
        // The pool and fish root must exist before any refill rents an instance.
        EnsurePool();
    }

    void OnEnable()
    {
        // Outside play mode nothing is bound, so editor enables do not subscribe to zone events.
        if (Application.isPlaying)
            BindManager();
    }

    void Start()
    {
        BindManager();
        FillMapPopulation();
    }

    void Update()
    {
        // Binding every frame picks up a manager singleton that appears later; it is a no-op when
        // unchanged.
        BindManager();
        RefillMapPopulation();
        // The spawn budget runs every frame; recycling and the pending check run at most every
        // 0.25 s of unscaled time.
        if (Time.unscaledTime < nextRefresh)
            return;
        nextRefresh = Time.unscaledTime + 0.25f;
        RecycleCaughtNow(Time.time);
        // A pending fish that was despawned, respawned with a new version, or left the Hooked
        // state no longer owns the QTE, so listeners get a cancel.
        if (pendingFish != null && (!pendingFish.IsSpawned || pendingFish.SpawnVersion != pendingVersion || pendingFish.State != Fish.FishState.Hooked))
            CancelPending();
    }

    void OnDisable()
    {
        shuttingDown = true;
        Unsubscribe();
        // Iterates over a copy because resetting a fish can raise OnFishReset, whose handler
        // removes it from activeFish.
        foreach (Fish fish in ActiveFish.ToArray())
            fish.ResetFish();
        activeFish.Clear();
        replacements.Clear();
        birthZones.Clear();
        currentZones.Clear();
        zoneResidents.Clear();
        schools.Clear();
        schoolIds.Clear();
        initializedPopulation = false;
        shuttingDown = false;
        lastSpawnFrame = -1;
        caughtReturnTimes.Clear();
        // Runs after the fish resets, so any QTE still pending raises its cancel events once here.
        CancelPending();
    }

    /// <summary>Test/external compatibility: first satisfies minimum population.</summary>
    public Fish SpawnForZone(int zoneId)
    {
        // Delegates to RefillMapPopulation and returns the first fish it spawned this frame, or
        // null.
        return RefillMapPopulation();
    }

    /// <summary>Keeps the world population complete while zone streaming determines active residents.</summary>
    public Fish RefillMapPopulation()
    {
        BindManager();
        EnsurePool();
        // Without a manager or zones nothing is queued. The population flag stays false, so the
        // initial queue is built once zones exist.
        if (subscribedManager == null || subscribedManager.Zones.Count == 0)
            return null;

        if (!initializedPopulation)
        {
            ResolveReferences();
            initializedPopulation = true;

            int spawned = 0;
            // Loaded zones come first, so they receive requests before MaximumAliveFish stops
            // queueing.
            foreach (MapZone zone in subscribedManager.Zones.OrderByDescending(z => z.IsLoaded))
            {
                // Zones with presets queue one request per preset; zones without presets queue 12
                // requests with profiles from ProfileForZone.
                int count = zone.FishSpawns != null && zone.FishSpawns.Length > 0
                    ? zone.FishSpawns.Length
                    : 12;
                // spawned counts queued requests, not living fish. Queueing stops for all zones
                // once MaximumAliveFish requests exist.
                for (int presetIndex = 0; presetIndex < count && spawned < MaximumAliveFish; presetIndex++, spawned++)
                {
                    MapZone.FishSpawn preset = zone.FishSpawns != null && presetIndex < zone.FishSpawns.Length ? zone.FishSpawns[presetIndex] : null;
                    // A preset with a species uses the first profile with that Definition;
                    // otherwise profiles are cycled by preset index.
                    FishProfile profile = preset?.Species != null
                        ? FishProfiles.FirstOrDefault(p => p != null && p.Definition == preset.Species)
                        : ProfileForZone(zone, presetIndex);
                    // Presets give their own position and direction. Default slots alternate
                    // headings: index 0 heads 1, index 1 heads -1, and so on.
                    replacements.Enqueue(new Replacement { ZoneId = zone.ZoneID, Profile = profile, Preferred = preset?.WorldPosition, Heading = preset != null ? preset.Direction : presetIndex % 2 == 0 ? 1 : -1, Initial = true });
                }
            }
        }
        return ProcessSpawnBudget();
    }

    /// <summary>
    /// Round-robin profile choice for a zone slot. Example: six eligible profiles and index 7 give
    /// candidates[1]. Returns null when none are eligible.
    /// </summary>
    FishProfile ProfileForZone(MapZone zone, int index)
    {
        if (FishProfiles == null)
            return null;

        FishProfile[] candidates = FishProfiles
            .Where(p => p != null && (!UseLevelLayers || (p.Definition != null && p.Definition.Tier == GetZoneTier(zone))))
            .ToArray();
        return candidates.Length == 0 ? null : candidates[index % candidates.Length];
    }

    /// <summary>
    /// Rents a fish, configures it from the profile and searches for a free position. On success it
    /// subscribes to its events, spawns it and registers it. It returns null on a cap, missing data
    /// or no free spot.
    /// </summary>
    Fish SpawnResident(MapZone zone, FishProfile profile, Vector2? preferred, int heading, bool replacement)
    {
        if (zone == null || profile == null || ActiveFishCount >= MaximumAliveFish)
            return null;

        GameObject prefab = profile.Prefab != null ? profile.Prefab : FishPrefab;
        if (prefab == null)
            return null;

        // The instance is rented inactive and must be handed back with pool.Return on every
        // failure path below.
        GameObject instance = pool.RentInactive(prefab, fishRoot, prefab.transform.localScale);
        Fish fish = instance.GetComponent<Fish>();
        if (fish == null)
        {
            pool.Return(instance);
            // The instance is returned first so the pool does not lose it when the exception
            // propagates.
            throw new InvalidOperationException("Fish prefab requires Fish on its root.");
        }

        fish.SpawnOnEnable = false;
        fish.Definition = profile.Definition;
        fish.OwnerSpawner = this;
        fish.SpeciesName = profile.SpeciesName;
        fish.Shape = profile.Shape;
        fish.VisualColor = profile.Color;
        fish.VisualSize = profile.VisualSize;
        fish.SwimSpeed = profile.Definition != null ? profile.Definition.CruiseSpeed : profile.SwimSpeed;
        fish.EscapeSpeed = profile.Definition != null ? profile.Definition.FleeSpeed : profile.EscapeSpeed;
        fish.WaveSurface = WaveSurface;
        fish.FishingHookCollider = FishingHookCollider;
        fish.ApplyShape();

        Rect map = GetMapBounds();
        // Fish roam the zone's vertical tier, which spans the whole map width, capped below the
        // surface ceiling.
        Rect tier = GetTierBounds(GetZoneTier(zone), map);
        tier.yMax = Mathf.Min(tier.yMax, MaximumFishRootY);
        // Spawn inside the fish root's collision/centre rectangle.
        float collisionMargin = fish.CollisionRadius;
        // Example: zone x 0..40, tier y -30..-5 after the ceiling cap, radius 1 gives a root
        // rectangle of x 1..39, y -29..-6.
        Rect root = Rect.MinMaxRect(
            zone.xMin + collisionMargin,
            tier.yMin + collisionMargin,
            zone.xMax - collisionMargin,
            tier.yMax - collisionMargin);
        bool accepted = false;
        Vector2 position = default;
        // A rectangle collapsed by the margins gets no attempts at all, so the spawn fails and the
        // request is retried later.
        if (root.width > 0f && root.height > 0f)
            for (int attempt = 0; attempt < Mathf.Max(1, spawnPositionAttempts); attempt++)
            {
                // Only the first attempt uses the preset position; later ones, or all when there
                // is none, come from the least crowded grid cell.
                position = attempt == 0 && preferred.HasValue ? preferred.Value : LeastOccupiedPoint(root, attempt);
                if (!root.Contains(position))
                    continue;
                // Replacement spawns must appear fully off-screen. The test box adds 3 units
                // beyond the collision diameter.
                if (replacement && !IsOutsideCameraView(new Bounds(position, Vector3.one * (collisionMargin * 2f + 3f))))
                    continue;
                bool tooClose = false;
                foreach (Fish other in activeFish)
                {
                    // Spacing compares squared distances against the summed radii plus padding,
                    // avoiding a square root per fish.
                    float minimumDistance = other.CollisionRadius + collisionMargin + schoolSpacingPadding;
                    if ((other.PatrolPosition - position).sqrMagnitude >= minimumDistance * minimumDistance)
                        continue;
                    tooClose = true;
                    break;
                }
                if (!tooClose)
                {
                    accepted = true;
                    break;
                }
            }
        if (!accepted)
        {
            pool.Return(instance);
            return null;
        }

        // Handlers are attached before Spawn, and HandleReset detaches them on every reset path.
        fish.OnFishHooked += HandleHooked;
        fish.OnFishCaught += HandleCaught;
        fish.OnFishReset += HandleReset;
        fish.Spawn(position, tier, pool);
        activeFish.Add(fish);
        // Direction is applied after Spawn and before school assignment, which receives the final
        // position and tier.
        fish.SetTravelDirection(heading);
        // Each resident starts in a new school id, so schools only merge if the fish behaviour
        // later calls RegisterSchool with a shared id.
        fish.Behaviour?.AssignSchool(++nextSchoolId, position, tier);
        birthZones[fish] = zone.ZoneID;
        // Registers the fish in the zone that contains it and sets its pause state from that
        // zone's load state.
        RefreshFishLoading(fish);
        return fish;
    }

    Fish ProcessSpawnBudget()
    {
        // Only one batch per frame, even when both Update and an external caller refill.
        if (lastSpawnFrame == Time.frameCount)
            return null;
        LastFrameSpawnCount = 0;
        if (replacements.Count == 0)
            return null;
        lastSpawnFrame = Time.frameCount;
        // Example: SpawnPerFrame 2 with 5 queued requests handles 2; with 1 queued it handles 1.
        int target = Mathf.Min(Mathf.Max(1, SpawnPerFrame), replacements.Count);
        long start = Stopwatch.GetTimestamp();
        Fish first = null;
        for (int spawned = 0; spawned < target && ActiveFishCount < MaximumAliveFish; spawned++)
        {
            Replacement request = replacements.Dequeue();
            // Initial requests keep their heading; replacements get a random heading of -1 or 1
            // and must spawn off-camera.
            Fish fish = SpawnResident(subscribedManager.GetZone(request.ZoneId), request.Profile, request.Preferred, request.Initial ? request.Heading : Random.value < 0.5f ? -1 : 1, !request.Initial);
            if (fish == null)
            {
                // Failed requests go to the back of the queue, so other requests are tried first
                // on later frames.
                replacements.Enqueue(request);
            }
            else
            {
                LastFrameSpawnCount++;
                first ??= fish;
            }
            // Elapsed milliseconds are stopwatch ticks times 1000 divided by the tick frequency.
            // The check runs after each request, so at least one request is always processed.
            if ((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency >= SpawnBudgetMilliseconds)
                break;
        }
        return first;
    }

    /// <summary>
    /// Splits the bounds into a 4 by 3 grid and picks the cell holding the fewest fish roots. It
    /// returns that cell's centre with random jitter, measured in cell units.
    /// </summary>
    Vector2 LeastOccupiedPoint(Rect bounds, int attempt)
    {
        int bestCell = -1;
        int best = int.MaxValue;
        // Scanning starts at a random cell, and only strictly smaller counts replace the best, so
        // ties go to the first cell reached from that random start.
        int cellOffset = Random.Range(0, 12);
        for (int offset = 0; offset < 12; offset++)
        {
            int cell = (cellOffset + offset) % 12;
            int count = 0;
            int column = cell % 4;
            int row = cell / 4;
            Rect cellBounds = new Rect(
                bounds.xMin + column * bounds.width / 4f,
                bounds.yMin + row * bounds.height / 3f,
                bounds.width / 4f,
                bounds.height / 3f);
            foreach (Fish fish in activeFish)
                if (cellBounds.Contains(fish.PatrolPosition))
                    count++;
            if (count >= best)
                continue;
            best = count;
            bestCell = cell;
        }

        // The first attempt stays near the cell centre (±0.15 cells); retries spread wider (±0.4
        // cells) but still stay inside the cell.
        float jitter = attempt == 0 ? 0.15f : 0.4f;
        return new Vector2(
            bounds.xMin + (bestCell % 4 + 0.5f + Random.Range(-jitter, jitter)) * bounds.width / 4f,
            bounds.yMin + (bestCell / 4 + 0.5f + Random.Range(-jitter, jitter)) * bounds.height / 3f);
    }

    /// <summary>
    /// Visible world rectangle of the hook camera, or the main camera when none is set. It returns
    /// false for a missing or perspective camera.
    /// </summary>
    bool IsWithinCameraBounds(out Rect view)
    {
        view = default;
        Camera camera = Equipment != null && Equipment.Cast != null && Equipment.Cast.HookCamera != null
            ? Equipment.Cast.HookCamera.GetComponent<Camera>()
            : Camera.main;
        if (camera == null || !camera.orthographic)
            return false;
        Vector3 center = camera.transform.position;
        float height = camera.orthographicSize;
        float width = height * camera.aspect;
        // Orthographic size is the half-height. Example: size 10 and aspect 1.6 give a view 32
        // wide and 20 tall around the camera.
        view = Rect.MinMaxRect(center.x - width, center.y - height, center.x + width, center.y + height);
        return true;
    }

    public bool IsOutsideCameraView(Bounds visual)
    {
        // With no usable camera, every bounds counts as outside, so replacement spawns are not
        // blocked.
        return !IsWithinCameraBounds(out Rect view) ||
               visual.max.x < view.xMin || visual.min.x > view.xMax ||
               visual.max.y < view.yMin || visual.min.y > view.yMax;
    }

    public bool IsBelowCameraView(Bounds visual)
    {
        return !IsWithinCameraBounds(out Rect view) || visual.max.y < view.yMin;
    }

    public void DestroyEscapedFish(Fish fish)
    {
        if (fish == null)
            return;
        // Prepares the fish before it leaves play; the pool may take it, and otherwise the
        // GameObject is destroyed.
        fish.PrepareForDestruction();
        if (pool == null || !pool.Discard(fish.gameObject))
            Object.Destroy(fish.gameObject);
    }

    public bool ResolveQte(Fish fish, int version, bool success)
    {
        // The call is ignored unless it matches the pending fish, its recorded version and its
        // current spawn, and the fish is still hooked.
        if (fish == null || fish != pendingFish || version != pendingVersion || version != fish.SpawnVersion || !fish.IsSpawned || fish.State != Fish.FishState.Hooked)
            return false;
        // Pending state is cleared before the fish reacts, so callbacks raised from OnQteSuccess
        // or OnQteFail find no pending QTE to cancel.
        pendingFish = null;
        pendingVersion = 0;
        if (success)
            fish.OnQteSuccess();
        else
            fish.OnQteFail();
        return true;
    }

    /// <summary>
    /// Inspector-friendly overloads that resolve whichever fish is pending; the Fish overloads do
    /// nothing for any other fish.
    /// </summary>
    public void OnQteSuccess() { ResolveQte(pendingFish, pendingVersion, true); }
    public void OnQteFail() { ResolveQte(pendingFish, pendingVersion, false); }
    public void OnQteSuccess(Fish fish) { if (fish == pendingFish) ResolveQte(fish, pendingVersion, true); }
    public void OnQteFail(Fish fish) { if (fish == pendingFish) ResolveQte(fish, pendingVersion, false); }

    /// <summary>Called by Fish when line tension releases the hook.</summary>
    public void NotifyHookReleased(Fish fish)
    {
        if (pendingFish == fish)
            CancelPending();
    }

    public void ReturnFish(Fish fish)
    {
        if (activeFish.Contains(fish))
            fish.ResetFish();
    }


    // Bind both the assigned inspector reference and the discovered authority;
    // zones can appear later, before or after fish Start in a lazily loaded map.
    void BindManager()
    {
        // The manager singleton takes priority over the inspector reference. Rebinding only
        // happens when the chosen manager changes.
        MapZoneManager next = MapZoneManager.Instance != null ? MapZoneManager.Instance : ZoneManager;
        if (next == subscribedManager)
            return;
        Unsubscribe();
        subscribedManager = next;
        if (subscribedManager == null)
            return;
        // Zones can become valid after Awake; never cache an empty/transient
        // bounds rectangle before the owning manager has indexed its tiles.
        cachedMapBounds = default;
        // Recomputes bounds right away; an empty result keeps width zero and is computed again on
        // the next request.
        GetMapBounds();
        subscribedManager.OnZoneLoaded += HandleZoneChanged;
        subscribedManager.OnZoneUnloaded += HandleZoneChanged;
    }
    void Unsubscribe()
    {
        if (subscribedManager != null)
        {
            subscribedManager.OnZoneLoaded -= HandleZoneChanged;
            subscribedManager.OnZoneUnloaded -= HandleZoneChanged;
        }
        // Cleared even when nothing was subscribed, so the next BindManager always rebinds.
        subscribedManager = null;
    }
    void HandleZoneChanged(int id)
    {
        // Only zones with registered residents are affected; zones nobody lives in are ignored.
        if (!zoneResidents.TryGetValue(id, out List<Fish> residents))
            return;
        bool loaded = subscribedManager.GetZone(id).IsLoaded;
        for (int i = 0; i < residents.Count; i++)
            residents[i].SetSimulationPaused(!loaded);
    }

    void FillMapPopulation()
    {
        RefillMapPopulation();
    }

    /// <summary>
    /// Moves the fish from its previous zone's resident list to the new one. A null zone only
    /// removes it. Setting the same zone again does nothing.
    /// </summary>
    void SetCurrentZone(Fish fish, MapZone zone)
    {
        if (currentZones.TryGetValue(fish, out MapZone previous) && previous == zone)
            return;
        if (previous != null && zoneResidents.TryGetValue(previous.ZoneID, out List<Fish> oldResidents))
            oldResidents.Remove(fish);

        if (zone == null)
        {
            currentZones.Remove(fish);
            return;
        }
        currentZones[fish] = zone;
        if (!zoneResidents.TryGetValue(zone.ZoneID, out List<Fish> residents))
            zoneResidents[zone.ZoneID] = residents = new List<Fish>();
        residents.Add(fish);
    }

    /// <summary>
    /// Keeps a fish's zone registration and pause state in step with its position. It returns false
    /// only when the fish left the map entirely and was destroyed.
    /// </summary>
    public bool RefreshFishLoading(Fish fish)
    {
        if (fish == null || !fish.IsSpawned || subscribedManager == null)
            return true;
        // Never move an actor while it may own the hook/player line.
        if (fish.State == Fish.FishState.Hooked || fish.State == Fish.FishState.Catched)
        {
            fish.SetSimulationPaused(false);
            return true;
        }

        Vector2 position = fish.PatrolPosition;
        // Staying inside the current zone only needs the pause state refreshed, skipping the
        // manager lookup.
        if (currentZones.TryGetValue(fish, out MapZone current) && current.ContainsPivot(position, false))
        {
            fish.SetSimulationPaused(!current.IsLoaded);
            return true;
        }

        Rect mapBounds = GetMapBounds();
        // A pivot outside the map is tolerated while any part of the visual bounds still overlaps
        // it; only a fully outside fish is destroyed.
        if (!mapBounds.Contains(position))
        {
            Bounds visual = fish.VisualBounds;
            if (visual.max.x < mapBounds.xMin || visual.min.x > mapBounds.xMax || visual.max.y < mapBounds.yMin || visual.min.y > mapBounds.yMax)
            {
                DestroyEscapedFish(fish);
                return false;
            }
        }

        // If no zone holds the exact pivot, it is clamped 0.001 inside the map edges and looked up
        // again; a null result leaves the fish unregistered and paused.
        MapZone target = subscribedManager.FindZoneForPivot(position);
        if (target == null)
            target = subscribedManager.FindZoneForPivot(new Vector2(
                Mathf.Clamp(position.x, mapBounds.xMin + 0.001f, mapBounds.xMax - 0.001f),
                Mathf.Clamp(position.y, mapBounds.yMin + 0.001f, mapBounds.yMax - 0.001f)));
        SetCurrentZone(fish, target);
        fish.SetSimulationPaused(target == null || !target.IsLoaded);
        return true;
    }

    Rect GetMapBounds()
    {
        if (cachedMapBounds.width > 0f)
            return cachedMapBounds;
        // The empty Rect returned here has zero width, so it never counts as a cached value.
        if (subscribedManager == null || subscribedManager.Zones.Count == 0)
            return new Rect();
        float left = float.PositiveInfinity, bottom = float.PositiveInfinity;
        float right = float.NegativeInfinity, top = float.NegativeInfinity;
        foreach (MapZone zone in subscribedManager.Zones)
        {
            if (zone == null)
                continue;
            left = Mathf.Min(left, zone.xMin);
            right = Mathf.Max(right, zone.xMax);
            bottom = Mathf.Min(bottom, zone.yMin);
            top = Mathf.Max(top, zone.yMax);
        }
        // Degenerate unions, such as all zones null, also leave the cache empty so the next call
        // tries again.
        cachedMapBounds = right > left && top > bottom ? Rect.MinMaxRect(left, bottom, right, top) : new Rect();
        return cachedMapBounds;
    }

    /// <summary>Mining Sea and elevation are vertical levels, not horizontal groups.</summary>
    Rect GetTierBounds(int tier, Rect mapBounds)
    {
        if (subscribedManager == null)
            return mapBounds;
        float bottom = float.PositiveInfinity;
        float top = float.NegativeInfinity;
        foreach (MapZone zone in subscribedManager.Zones)
        {
            if (zone == null || GetZoneTier(zone) != tier)
                continue;
            bottom = Mathf.Min(bottom, zone.yMin);
            top = Mathf.Max(top, zone.yMax);
        }
        return top > bottom
            ? Rect.MinMaxRect(mapBounds.xMin, bottom, mapBounds.xMax, top)
            : mapBounds;
    }

    void HandleHooked(Fish fish)
    {
        // Only one QTE runs at a time: a second fish hooked meanwhile fails immediately and
        // requests nothing.
        if (pendingFish != null && pendingFish != fish)
        {
            fish.OnQteFail();
            return;
        }
        pendingFish = fish;
        pendingVersion = fish.SpawnVersion;
        // C# listeners run first, each isolated by InvokeSafely, then the serialized UnityEvent.
        InvokeSafely(OnFishHooked, fish);
        QteRequested.Invoke(fish);
    }

    void HandleCaught(Fish fish)
    {
        if (pendingFish == fish)
        {
            pendingFish = null;
            pendingVersion = 0;
        }
        // Fish hides its own visual; this short grace period lets finish FX
        // play before the spawner returns it to the compatible pool.
        if (RecycleCaughtFish)
            caughtReturnTimes[fish] = Time.time + CaughtDisplaySeconds;
        InvokeSafely(OnFishCaught, fish);
        FishCaught.Invoke(fish);
    }

    void HandleReset(Fish fish)
    {
        caughtReturnTimes.Remove(fish);
        if (fish == pendingFish)
            CancelPending();
        activeFish.Remove(fish);
        SetCurrentZone(fish, null);
        RemoveSchool(fish);
        // Replacements use the birth zone, not the current one. Fish reset during OnDisable, or
        // never registered, get none.
        if (!shuttingDown && birthZones.TryGetValue(fish, out int zoneId))
        {
            // Matches the profile by Definition; profiles without a Definition must also match the
            // species name. A null result is queued as is.
            FishProfile profile = FishProfiles.FirstOrDefault(p => p != null && p.Definition == fish.Definition && (p.Definition != null || p.SpeciesName == fish.SpeciesName));
            replacements.Enqueue(new Replacement { ZoneId = zoneId, Profile = profile });
        }
        birthZones.Remove(fish);
        // Completed, escaped and pool/disable paths all pass through Reset.
        fish.OnFishHooked -= HandleHooked;
        fish.OnFishCaught -= HandleCaught;
        fish.OnFishReset -= HandleReset;
    }

    /// <summary>
    /// Clears pending state before notifying, so listeners that call back into the spawner see no
    /// pending fish.
    /// </summary>
    void CancelPending()
    {
        Fish previous = pendingFish;
        pendingFish = null;
        pendingVersion = 0;
        if (previous == null)
            return;
        InvokeSafely(OnQteCancelled, previous);
        QteCancelled.Invoke(previous);
    }

    /// <summary>
    /// Runs once, when the initial population is queued; references assigned in the inspector are
    /// kept.
    /// </summary>
    void ResolveReferences()
    {
        if (Equipment == null)
            Equipment = FindAnyObjectByType<FishingEquipment>();
        if (WaveSurface == null)
            WaveSurface = FindObjectsByType<WaveSurfaceController>()
                .FirstOrDefault(w => w.name == "WaveSurfaceMesh");
        if (FishingHookCollider == null)
        {
            GameObject hook = GameObject.Find("FishingHook");
            if (hook != null)
                FishingHookCollider = hook.GetComponent<Collider2D>();
        }
    }

    /// <summary>
    /// Tier is the number of distinct zone tops (merged within 0.1) lying above this zone's top,
    /// clamped to 0..2. Example: tops 0, -20, -40 and -60 give the -40 zone tier 2 and the -60 zone
    /// tier 2 as well.
    /// </summary>
    public int GetZoneTier(MapZone zone)
    {
        if (zone == null)
            return 0;
        MapZoneManager manager = subscribedManager != null ? subscribedManager : ZoneManager;
        if (manager == null)
            return Mathf.Clamp((zone.ZoneID - 1) / 3, 0, 2);
        List<float> upperBoundaries = new List<float>();
        foreach (MapZone other in manager.Zones)
        {
            // Every mapped zone ABOVE this one marks a real level boundary.
            // Mining Sea zones have different X ranges, so comparing X cannot
            // distinguish which deep levels they share.
            if (other != null && other.yMax > zone.yMax + 0.1f &&
                !upperBoundaries.Any(y => Mathf.Abs(y - other.yMax) < 0.1f))
                upperBoundaries.Add(other.yMax);
        }
        return Mathf.Clamp(upperBoundaries.Count, 0, 2);
    }

    /// <summary>
    /// Returns the first zone whose edges, inclusive, contain the patrol position, or 0 when the
    /// fish is not spawned or no zone matches.
    /// </summary>
    public int GetFishZoneId(Fish fish)
    {
        if (fish == null || !fish.IsSpawned)
            return 0;

        if (subscribedManager != null)
        {
            foreach (MapZone zone in subscribedManager.Zones)
            {
                if (zone != null &&
                    fish.PatrolPosition.x >= zone.xMin &&
                    fish.PatrolPosition.x <= zone.xMax &&
                    fish.PatrolPosition.y >= zone.yMin &&
                    fish.PatrolPosition.y <= zone.yMax)
                    return zone.ZoneID;
            }
        }
        return 0;
    }

    /// <summary>Returns a comfortable cruise point and avoids inter-fish overlap.</summary>
    public Vector2 GetSchoolTarget(Fish fish)
    {
        FishSpeciesDefinition species = fish.Definition;
        Rect bounds = fish.PatrolBounds;
        // The habitat falls back to the patrol bounds when the behaviour has none with positive
        // width.
        Rect habitat = fish.Behaviour != null && fish.Behaviour.HabitatBounds.width > 0f
            ? fish.Behaviour.HabitatBounds
            : bounds;
        float travelY = fish.Behaviour != null
            ? fish.Behaviour.TravelLaneY
            : fish.PatrolPosition.y;
        // The base target lies ahead in the travel direction by the school radius (at least 2) on
        // the behaviour's travel lane.
        Vector2 target = new Vector2(
            fish.PatrolPosition.x + fish.HorizontalTravelDirection *
                Mathf.Max(2f, species != null ? species.SchoolRadius : 2f),
            travelY);

        // Without a species, a behaviour or at least one other member in the school, the plain
        // forward target is returned.
        if (species == null || fish.Behaviour == null ||
            !schools.TryGetValue(fish.Behaviour.SchoolGroupId, out List<Fish> group) ||
            group.Count < 2)
            return target;

        foreach (Fish other in group)
        {
            if (other == fish || !other.IsSpawned ||
                other.State != Fish.FishState.Idle ||
                other.Definition != species || other.Behaviour == null ||
                fish.Behaviour == null ||
                other.Behaviour.SchoolGroupId != fish.Behaviour.SchoolGroupId)
                continue;
            Vector2 delta = fish.PatrolPosition - other.PatrolPosition;
            float distance = delta.magnitude;
            // Required spacing is the larger of the species separation and both visual radii plus
            // padding.
            float minimumDistance = Mathf.Max(
                species.SeparationDistance,
                fish.EstimatedVisualRadius() + other.EstimatedVisualRadius() +
                    schoolSpacingPadding);
            if (distance >= minimumDistance)
                continue;
            // Each close mate pushes the target vertically by its overlap. Example: spacing 3,
            // distance 1 and a positive delta.y raise it by 2. Level pairs split by sibling order.
            float lateralSign = Mathf.Abs(delta.y) > 0.001f
                ? Mathf.Sign(delta.y)
                : fish.transform.GetSiblingIndex() < other.transform.GetSiblingIndex() ? -1f : 1f;
            target.y += lateralSign * (minimumDistance - distance);
        }
        // Clamped last, so accumulated pushes never send the target outside the habitat's vertical
        // range.
        target.y = Mathf.Clamp(target.y, habitat.yMin, habitat.yMax);
        return target;
    }

    // School membership is maintained by Fish at the moment each behaviour
    // component is assigned, so every actor always has a valid group.
    public void RegisterSchool(Fish fish, int groupId)
    {
        // Leaving the old group first keeps each fish in at most one school list.
        RemoveSchool(fish);
        if (!schools.TryGetValue(groupId, out List<Fish> members))
            schools[groupId] = members = new List<Fish>();
        members.Add(fish);
        schoolIds[fish] = groupId;
    }

    void RemoveSchool(Fish fish)
    {
        if (!schoolIds.TryGetValue(fish, out int groupId))
            return;
        if (schools.TryGetValue(groupId, out List<Fish> members))
        {
            members.Remove(fish);
            if (members.Count == 0)
                schools.Remove(groupId);
        }
        schoolIds.Remove(fish);
    }

    public void NotifyDisturbance(Fish source, float amount)
    {
        // Solitary species and fish without a definition spread no alarm.
        if (source == null || source.Definition == null || source.Definition.SchoolStyle == FishSchoolStyle.Solitary)
            return;
        float radius = source.Definition.AlarmPropagationRadius;
        // Only fish of the same species and school within the source's AlarmPropagationRadius
        // receive the alarm at full amount.
        foreach (Fish other in ActiveFish)
            if (other != source &&
                other.Definition == source.Definition &&
                other.Behaviour != null && source.Behaviour != null &&
                other.Behaviour.SchoolGroupId == source.Behaviour.SchoolGroupId &&
                Vector2.Distance(source.PatrolPosition, other.PatrolPosition) <= radius)
                other.Behaviour.ReceiveAlarm(amount, source.PatrolPosition, true);
    }

    public void NotifyWaterEntry(Vector2 position)
    {
        foreach (Fish fish in ActiveFish)
        {
            if (fish.Definition == null || fish.Behaviour == null)
                continue;
            // Alarm falls off linearly with distance. Example: radius 8 and distance 2 give 0.75
            // times Caution, marked strong because it is inside half the radius.
            float radius = Mathf.Max(1f, fish.Definition.AlarmPropagationRadius);
            float distance = Vector2.Distance(position, fish.PatrolPosition);
            if (distance > radius)
                continue;
            fish.Behaviour.ReceiveAlarm(fish.Definition.Caution * (1f - distance / radius), position, distance < radius * 0.5f);
        }
    }

    public void NotifyQteDisturbance(Fish source)
    {
        if (source == null || !source.IsSpawned)
            return;
        // The hook's position is the disturbance centre when a hook collider is known, otherwise
        // the fish's own patrol position.
        Vector2 sourcePosition = source.FishingHookCollider != null
            ? (Vector2)source.FishingHookCollider.transform.position
            : source.PatrolPosition;
        float radius = Mathf.Max(0.1f, QteDisturbanceRadius);
        // Iterates a copy so alarm reactions that change the active list cannot break the loop;
        // only idle fish receive the fixed 0.9 alarm.
        foreach (Fish candidate in ActiveFish.ToArray())
        {
            if (candidate == null || candidate == source || !candidate.IsSpawned ||
                candidate.State != Fish.FishState.Idle || candidate.Behaviour == null)
                continue;
            if (Vector2.Distance(sourcePosition, candidate.PatrolPosition) > radius)
                continue;
            candidate.Behaviour.ReceiveAlarm(0.9f, sourcePosition, true);
        }
    }

    public void RecycleCaughtNow(float time)
    {
        recycleScratch.Clear();
        // Due fish are collected first because removing entries while enumerating the dictionary
        // would throw.
        foreach (KeyValuePair<Fish, float> pair in caughtReturnTimes)
            if (time >= pair.Value)
                recycleScratch.Add(pair.Key);
        foreach (Fish fish in recycleScratch)
        {
            caughtReturnTimes.Remove(fish);
            if (fish != null && fish.IsSpawned && fish.State == Fish.FishState.Catched)
                fish.ResetFish();
        }
    }

    void EnsurePool()
    {
        // Runs once per component; the pool object and the parent for rented fish are both created
        // as children of this spawner.
        if (pool != null)
            return;
        GameObject poolObject = new GameObject("FishPool");
        poolObject.transform.SetParent(transform, false);
        pool = poolObject.AddComponent<ObjectPool>();

        GameObject root = new GameObject("ActiveFish");
        root.transform.SetParent(transform, false);
        fishRoot = root.transform;
    }

    void InvokeSafely(Action<Fish> callbacks, Fish fish)
    {
        if (callbacks == null)
            return;
        // Each handler runs in its own try block, so one throwing listener is logged and the rest
        // still run.
        foreach (Action<Fish> handler in callbacks.GetInvocationList())
        {
            try
            {
                handler(fish);
            }
            catch (Exception error)
            {
                Debug.LogException(error, this);
            }
        }
    }
}

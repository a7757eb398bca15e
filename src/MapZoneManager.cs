/*
 * Streams map zones around the camera through a single instance that survives scene loads. Awake
 * resolves definitions from an authored layout or ZonePrefabs, and Configure validates them and
 * reuses or instantiates one root per definition. Configure also gives each distinct rock a single
 * owner zone chosen by pivot. At a throttled interval, Update calls RefreshNow, and
 * EvaluateAtPosition loads zones the camera's buffered rectangle reaches and unloads those it has
 * left. Loading rents pooled objects into a zone's groups; unloading returns them, and both raise
 * C# and inspector events. A manager in a later scene hands its map to the existing instance and
 * destroys itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

/// <summary>
/// Loads zones from the camera's current world position plus an AABB distance buffer.
/// No DOTS/ECS entities and no prefab instantiation per frame: hidden authored objects live under a pool.
/// </summary>
[DefaultExecutionOrder(-500)]
[DisallowMultipleComponent] public sealed class MapZoneManager : MonoBehaviour {
    public static MapZoneManager Instance { get; private set; }

    [Tooltip("可选：场景内直接编辑的完整区块布局。填写后优先使用其中的子物体，运行时隐藏布局并由对象池加载。")]
    public MapZoneAuthoring EditableLayout;

    [Header("地图定义与鱼钩跟随相机")]
    public MapZone[] ZonePrefabs = Array.Empty<MapZone>();

    [Tooltip("不填写时每次检测重新查找 Camera.main；不修改相机跟随逻辑。")]
    public Camera TargetCamera;
    [Header("AABB 预加载 / 卸载滞回（世界单位）")]
    [Min(0f)] public float PreloadBufferDistance = 10f;
    [Min(0f)] public float UnloadBufferDistance = 25f;
    [Min(0.01f)] public float CameraCheckInterval = 0.2f;
    [Tooltip("正交相机把视口半宽/半高加到检测余量，避免相机中心还未跨区而画面边缘已露空。")]
    public bool IncludeCameraViewport = true;
    [Serializable] public sealed class ZoneEvent : UnityEvent<int> { }
    [Header("Inspector 事件（可选，C# 订阅使用上面的同名事件）")]
    public ZoneEvent ZoneLoaded = new(); public ZoneEvent ZoneUnloaded = new();
    public event Action<int> OnZoneLoaded; public event Action<int> OnZoneUnloaded;
    public ObjectPool BackgroundPool => backgroundPool;
    public ObjectPool RockPool => rockPool;
    public IReadOnlyList<MapZone> Zones => zones;
    public int LoadedZoneCount { get; private set; }

    private readonly List<MapZone> zones = new();
    private readonly Dictionary<int, MapZone> zonesByID = new();
    /// <summary>
    /// Keyed by definition and kept across Configure calls, so switching back to a map reuses its
    /// hidden roots; a destroyed root gets instantiated again.
    /// </summary>
    private readonly Dictionary<MapZone, MapZone> cachedRoots = new();
    /// <summary>
    /// Rock spawns per owning root in world space; each distinct spawn appears under one zone only.
    /// </summary>
    private readonly Dictionary<MapZone, List<MapZone.Spawn>> rocksByZone = new();
    /// <summary>
    /// Caches runtime definitions by scene path and LayoutID, so reusing a layout does not build a
    /// second set of templates.
    /// </summary>
    private readonly Dictionary<string, MapZone[]> authoredLayouts = new();
    private Transform zoneRoot;
    private ObjectPool backgroundPool, rockPool;
    private Scene mapScene;
    private bool mapSceneAttached;
    private float nextCameraCheck;
    /// <summary>
    /// checking is true during evaluation: nested RefreshNow and EvaluateAtPosition calls return at
    /// once, and Configure throws.
    /// </summary>
    private bool initialized, checking;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void ResetSingleton() => Instance = null;
    private void Awake() {
        if (Instance != null && Instance != this) {
            // A second manager carrying map data reconfigures the existing instance for its map.
            if (EditableLayout != null || (ZonePrefabs != null && ZonePrefabs.Length != 0)) {
                Instance.PreloadBufferDistance = PreloadBufferDistance;
                Instance.UnloadBufferDistance = UnloadBufferDistance;
                Instance.CameraCheckInterval = CameraCheckInterval;
                Instance.IncludeCameraViewport = IncludeCameraViewport;
                // Runs on the surviving instance so new templates are parented under the
                // persistent object.
                var replacementZones = Instance.ResolveDefinitions(this);
                Instance.EditableLayout = EditableLayout;
                Instance.Configure(replacementZones, TargetCamera, gameObject.scene);
            }
            // Deactivating first keeps this duplicate from getting Start or Update before the
            // deferred Destroy; OnDisable and OnDestroy skip it because it is not Instance.
            gameObject.SetActive(false);
            Destroy(gameObject);
            return;
        }
        Instance = this;
        var ownerScene = gameObject.scene;
        // DontDestroyOnLoad applies only to root objects; the identity transform keeps the
        // children's local coordinates equal to world ones.
        transform.SetParent(null); transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity); transform.localScale = Vector3.one;
        DontDestroyOnLoad(gameObject);
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        var definitions = ResolveDefinitions(this);
        Configure(definitions, TargetCamera, ownerScene);
    }
    private MapZone[] ResolveDefinitions(MapZoneManager configuration) {
        // With an empty LayoutID nothing is cached, so each call builds new templates.
        var layout = configuration.EditableLayout; if (layout == null) return configuration.ZonePrefabs;
        layout.gameObject.SetActive(false);
        var layoutKey = layout.gameObject.scene.path + "|" + layout.LayoutID;
        if (!string.IsNullOrEmpty(layout.LayoutID) && authoredLayouts.TryGetValue(layoutKey, out var cached)) return cached;
        var created = layout.CreateRuntimeDefinitions(transform);
        if (!string.IsNullOrEmpty(layout.LayoutID)) authoredLayouts.Add(layoutKey, created);
        return created;
    }
    private void Start() => RefreshNow();
    /// <summary>
    /// Tears down the current map, hides its roots and clears lookups before validating. If
    /// validation throws, no zones remain and initialized stays false, so RefreshNow does nothing.
    /// An invalid sourceScene falls back to the active scene.
    /// </summary>
    public void Configure(MapZone[] prefabs, Camera camera = null, Scene sourceScene = default) {
        if (checking) throw new InvalidOperationException("请在区块事件结束后再切换整张地图。");
        EnsureContainers(); UnloadAllZones(); foreach (var zone in zones) if (zone != null) zone.gameObject.SetActive(false); zones.Clear(); zonesByID.Clear(); rocksByZone.Clear(); initialized = false;
        ZonePrefabs = prefabs ?? Array.Empty<MapZone>(); TargetCamera = camera; mapScene = sourceScene.IsValid() ? sourceScene : SceneManager.GetActiveScene(); mapSceneAttached = true;
        var ids = new HashSet<int>();
        foreach (var prefab in ZonePrefabs) {
            if (prefab == null) throw new InvalidOperationException("ZonePrefabs 存在空引用。");
            if (!ids.Add(prefab.ZoneID)) throw new InvalidOperationException($"重复 ZoneID：{prefab.ZoneID}");
            if (!prefab.ValidateDefinition(out var reason)) throw new InvalidOperationException($"{prefab.name}: {reason}");
            // Groups must start empty because content is rented from the arrays at load time.
            if (prefab.BackgroundGroup.childCount != 0 || prefab.RockGroup.childCount != 0) throw new InvalidOperationException($"{prefab.name}：预制体分组必须为空，资源由数组和对象池生成。");
        }
        foreach (var prefab in ZonePrefabs) {
            if (!cachedRoots.TryGetValue(prefab, out var cached) || cached == null) {
                cached = Instantiate(prefab, zoneRoot, false);
                // D2 pads the ID, e.g. ZoneID 3 gives Zone_03.
                cached.name = $"Zone_{prefab.ZoneID:D2}";
                cachedRoots[prefab] = cached;
            }
            cached.gameObject.SetActive(true);
            zones.Add(cached); zonesByID.Add(cached.ZoneID, cached); rocksByZone.Add(cached, new List<MapZone.Spawn>());
        }
        // ID order makes FindZoneForPivot prefer the lowest ID where zones overlap.
        zones.Sort((a, b) => a.ZoneID.CompareTo(b.ZoneID));
        BuildRockOwnership(); initialized = true; nextCameraCheck = 0f;
    }
    private void EnsureContainers() {
        if (zoneRoot == null) { zoneRoot = new GameObject("ZoneRoots").transform; zoneRoot.SetParent(transform, false); }
        if (backgroundPool == null) { var go = new GameObject("BackgroundPool"); go.transform.SetParent(transform, false); backgroundPool = go.AddComponent<ObjectPool>(); }
        if (rockPool == null) { var go = new GameObject("RockPool"); go.transform.SetParent(transform, false); rockPool = go.AddComponent<ObjectPool>(); }
    }
    /// <summary>
    /// A rock's owner comes from its world pivot, not from the zone that lists it, so it loads with
    /// whichever zone contains it. Duplicates collapse through Spawn equality, and rocks outside
    /// every zone only log a warning.
    /// </summary>
    private void BuildRockOwnership() {
        var seen = new HashSet<MapZone.Spawn>();
        foreach (var zone in zones) {
            var prefabs = zone.RockPrefabs ?? Array.Empty<GameObject>();
            for (int i = 0; i < prefabs.Length; i++) if (prefabs[i] != null) {
                var spawn = zone.GetSpawn(true, i); if (!seen.Add(spawn)) continue;
                var owner = FindZoneForPivot(spawn.Position);
                if (owner != null) rocksByZone[owner].Add(spawn);
                else Debug.LogWarning("岩石 Pivot 在地图所有 AABB 外，未加载：" + spawn.Prefab.name, this);
            }
        }
    }
    public MapZone GetZone(int zoneID) => zonesByID.TryGetValue(zoneID, out var zone) ? zone : null;
    /// <summary>
    /// The half-open pass settles shared edges first; the closed pass also catches points on a max
    /// edge no zone starts at. With [0,10) and [10,20), x = 20 matches only in the second pass.
    /// </summary>
    public MapZone FindZoneForPivot(Vector2 pivot) {
        foreach (var zone in zones) if (zone.ContainsPivot(pivot)) return zone;
        foreach (var zone in zones) if (zone.ContainsPivot(pivot, true)) return zone;
        return null;
    }
    /// <summary>
    /// Unscaled time keeps streaming even when timeScale is 0.
    /// </summary>
    private void Update() { if (Time.unscaledTime < nextCameraCheck) return; nextCameraCheck = Time.unscaledTime + Mathf.Max(0.01f, CameraCheckInterval); RefreshNow(); }
    public void RefreshNow() {
        if (!initialized || checking || !mapSceneAttached) return;
        if (TargetCamera == null || !TargetCamera.isActiveAndEnabled) TargetCamera = Camera.main;
        if (TargetCamera == null || !TargetCamera.isActiveAndEnabled) return;
        var half = Vector2.zero;
        // orthographicSize is the half height and half width is that times aspect: size 5 at 16:9
        // gives (8.89, 5). Perspective cameras add no extra margin.
        if (IncludeCameraViewport && TargetCamera.orthographic) half = new Vector2(TargetCamera.orthographicSize * TargetCamera.aspect, TargetCamera.orthographicSize);
        EvaluateAtPosition(TargetCamera.transform.position, half);
    }
    public void EvaluateAtPosition(Vector2 cameraPosition, Vector2 halfViewport) {
        if (!initialized || checking) return;
        checking = true;
        float preload = Mathf.Max(0f, PreloadBufferDistance);
        // Hysteresis: loaded zones test against the larger unload margin. With bounds x [0,20],
        // preload 10 and unload 25, a zone loads at camera x 30 and unloads only past x 45.
        float unload = Mathf.Max(preload, UnloadBufferDistance);
        try {
            foreach (var zone in zones) {
                float margin = (zone.IsLoaded ? unload : preload) + Mathf.Max(0f, halfViewport.x);
                float marginY = (zone.IsLoaded ? unload : preload) + Mathf.Max(0f, halfViewport.y);
                bool inside = zone.IsWithinBufferedBounds(cameraPosition, margin, marginY);
                // An exception from Load leaves this loop, so later zones wait for the next check;
                // finally still clears checking.
                if (!zone.IsLoaded && inside) Load(zone); else if (zone.IsLoaded && !inside) Unload(zone);
            }
        } finally { checking = false; }
    }
    /// <summary>
    /// Rocks come from the ownership table, not from zone.RockPrefabs. If any rent throws, the
    /// instances already rented go back, the exception is rethrown, and the zone stays unloaded
    /// with no event.
    /// </summary>
    private void Load(MapZone zone) {
        try {
            var background = zone.BackgroundPrefabs ?? Array.Empty<GameObject>();
            for (int i = 0; i < background.Length; i++) if (background[i] != null) zone.BackgroundInstances.Add(zone.GetSpawn(false, i).Rent(backgroundPool, zone.BackgroundGroup));
            foreach (var rock in rocksByZone[zone]) zone.RockInstances.Add(rock.Rent(rockPool, zone.RockGroup));
        } catch {
            ReturnInstances(zone); throw;
        }
        zone.IsLoaded = true; LoadedZoneCount++;
        Raise(OnZoneLoaded, ZoneLoaded, zone.ZoneID);
    }
    private void Unload(MapZone zone) {
        if (zone == null || !zone.IsLoaded) return;
        ReturnInstances(zone); zone.IsLoaded = false; LoadedZoneCount--; Raise(OnZoneUnloaded, ZoneUnloaded, zone.ZoneID);
    }
    private void ReturnInstances(MapZone zone) {
        // Returns rocks, then backgrounds, each in reverse rental order, then empties the lists.
        for (int i = zone.RockInstances.Count - 1; i >= 0; i--) rockPool.Return(zone.RockInstances[i]);
        for (int i = zone.BackgroundInstances.Count - 1; i >= 0; i--) backgroundPool.Return(zone.BackgroundInstances[i]);
        zone.RockInstances.Clear(); zone.BackgroundInstances.Clear();
    }
    public void UnloadAllZones() { foreach (var zone in zones) Unload(zone); }
    private void Raise(Action<int> callbacks, ZoneEvent inspectorEvent, int id) {
        // Each listener is called on its own and failures are logged, so one bad subscriber
        // neither stops the others nor changes load state.
        if (callbacks != null) foreach (Action<int> listener in callbacks.GetInvocationList()) try { listener(id); } catch (Exception exception) { Debug.LogException(exception, this); }
        try { inspectorEvent?.Invoke(id); } catch (Exception exception) { Debug.LogException(exception, this); }
    }
    /// <summary>
    /// When the map's scene unloads, instances go back and scene references are dropped; RefreshNow
    /// stays idle until Configure runs again.
    /// </summary>
    private void OnSceneUnloaded(Scene scene) { if (scene != mapScene) return; UnloadAllZones(); mapSceneAttached = false; TargetCamera = null; EditableLayout = null; }
    private void OnDisable() { if (Instance == this) UnloadAllZones(); }
    private void OnDestroy() { if (Instance != this) return; SceneManager.sceneUnloaded -= OnSceneUnloaded; Instance = null; }
    /// <summary>
    /// Editor clamps match the runtime ones: unload at least preload, interval at least 0.01.
    /// </summary>
    private void OnValidate() { PreloadBufferDistance = Mathf.Max(0f, PreloadBufferDistance); UnloadBufferDistance = Mathf.Max(PreloadBufferDistance, UnloadBufferDistance); CameraCheckInterval = Mathf.Max(0.01f, CameraCheckInterval); }
}

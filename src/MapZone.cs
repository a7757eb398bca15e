/*
 * A zone is a rectangular world-space area together with the background and rock objects it shows
 * while loaded. GetSpawn turns a prefab index into a world-space Spawn (prefab, position,
 * rotation, scale). It takes that pose from the matching Placement when Override is set, or from
 * the prefab's own local Transform otherwise, and reads either one relative to the group
 * container. Spawn.Rent converts that world pose back into the group's local space and asks an
 * ObjectPool for an instance. ValidateDefinition requires finite bounds and a root with exactly
 * the two group containers, all with identity rotation and unit scale, so local and world values
 * differ only by the root's position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Configure independent background and rock prefab arrays.
/// Optional placements are parallel arrays: element N is for prefab N; false uses its authored Transform.
/// Rock placement is owned by the zone whose AABB contains the resource Pivot.
/// </summary>
[DisallowMultipleComponent] public sealed class MapZone : MonoBehaviour {
    /// <summary>
    /// Values are local to the group container and are read only when Override is true; a default
    /// entry falls back to the prefab's Transform.
    /// </summary>
    [Serializable] public struct Placement {
        public bool Override; public Vector3 LocalPosition, LocalEulerAngles, LocalScale;
    }
    public int ZoneID;
    /// <summary>
    /// World units; ValidateDefinition rejects NaN, infinity, xMin &gt;= xMax or yMin &gt;= yMax.
    /// </summary>
    [Header("世界坐标 AABB")] public float xMin = -10f, xMax = 10f, yMin = -10f, yMax = 10f;
    [SerializeField, HideInInspector] private Transform backgroundGroup;
    [SerializeField, HideInInspector] private Transform rockGroup;
    /// <summary>
    /// Falls back to a by-name child lookup when the serialized reference is unset, so the value
    /// can be null if no such child exists.
    /// </summary>
    public Transform BackgroundGroup => backgroundGroup != null ? backgroundGroup : transform.Find("BackgroundGroup");
    public Transform RockGroup => rockGroup != null ? rockGroup : transform.Find("RockGroup");
    [Header("独立的背景 / 岩石预制体数组")]
    public GameObject[] BackgroundPrefabs = Array.Empty<GameObject>();
    public GameObject[] RockPrefabs = Array.Empty<GameObject>();
    [Header("可选：与预制体数组按索引对应的摆放数据")]
    public Placement[] BackgroundPlacements = Array.Empty<Placement>();
    public Placement[] RockPlacements = Array.Empty<Placement>();
    /// <summary>
    /// Instances rented while this zone is loaded; the manager returns them and clears both lists
    /// together.
    /// </summary>
    internal readonly List<GameObject> BackgroundInstances = new();
    internal readonly List<GameObject> RockInstances = new();
    public bool IsLoaded { get; internal set; }
    public int LoadedBackgroundCount => BackgroundInstances.Count;
    public int LoadedRockCount => RockInstances.Count;
    private void Reset() { EnsureGroups(); }
    /// <summary>
    /// Reuses existing children with these names and creates only the missing ones; SetParent with
    /// false keeps the new group at local identity.
    /// </summary>
    public void EnsureGroups() {
        backgroundGroup = transform.Find("BackgroundGroup");
        rockGroup = transform.Find("RockGroup");
        if (backgroundGroup == null) { backgroundGroup = new GameObject("BackgroundGroup").transform; backgroundGroup.SetParent(transform, false); }
        if (rockGroup == null) { rockGroup = new GameObject("RockGroup").transform; rockGroup.SetParent(transform, false); }
    }
    public bool ValidateDefinition(out string reason)
    {
        // 1. AABB 合法性校验
        if (!(IsFinite(xMin) && IsFinite(xMax) && IsFinite(yMin) && IsFinite(yMax)) || xMin >= xMax || yMin >= yMax)
        {
            reason = "AABB 必须为有限数值，且 xMin < xMax、yMin < yMax。";
            return false;
        }

        // 2. 容器结构校验
        if (BackgroundGroup == null || RockGroup == null || 
            BackgroundGroup.parent != transform || RockGroup.parent != transform || 
            transform.childCount != 2)
        {
            reason = "根物体必须只有平级的 BackgroundGroup 和 RockGroup 两个直接子容器。";
            return false;
        }

        // 3. 容器局部变换校验
        if (BackgroundGroup.localPosition != Vector3.zero || RockGroup.localPosition != Vector3.zero || 
            BackgroundGroup.localRotation != Quaternion.identity || RockGroup.localRotation != Quaternion.identity || 
            BackgroundGroup.localScale != Vector3.one || RockGroup.localScale != Vector3.one || 
            transform.rotation != Quaternion.identity || transform.lossyScale != Vector3.one)
        {
            reason = "区块根和分组容器保持无旋转、单位缩放，容器 localPosition=0；在 Placement 中配置资源 TRS。";
            return false;
        }
        
        reason = null;
        return true;
    }
    /// <summary>
    /// Half-open by default, so a point on a shared edge belongs to the zone that starts there:
    /// with [0,10) and [10,20), x = 10 falls in the second. includeMaxEdges also accepts points on
    /// the max edges.
    /// </summary>
    public bool ContainsPivot(Vector2 pivot, bool includeMaxEdges = false) => pivot.x >= xMin && pivot.y >= yMin && (includeMaxEdges ? pivot.x <= xMax && pivot.y <= yMax : pivot.x < xMax && pivot.y < yMax);
    /// <summary>
    /// Inclusive test on the rectangle grown by the margins: bounds x [-10,10] with marginX 5
    /// accept x from -15 to 15.
    /// </summary>
    public bool IsWithinBufferedBounds(Vector2 point, float marginX, float marginY) => point.x >= xMin - marginX && point.x <= xMax + marginX && point.y >= yMin - marginY && point.y <= yMax + marginY;
    /// <summary>
    /// Value equality over prefab and pose lets identical rocks collapse in a HashSet.
    /// </summary>
    public struct Spawn : IEquatable<Spawn> {
        public GameObject Prefab; public Vector3 Position; public Quaternion Rotation; public Vector3 Scale;
        public bool Equals(Spawn other) => Prefab == other.Prefab && Position.Equals(other.Position) && Rotation.Equals(other.Rotation) && Scale.Equals(other.Scale);
        public override bool Equals(object other) => other is Spawn spawn && Equals(spawn);
        public override int GetHashCode() => (((Prefab != null ? Prefab.GetHashCode() : 0) * 397 ^ Position.GetHashCode()) * 397 ^ Rotation.GetHashCode()) * 397 ^ Scale.GetHashCode();
        /// <summary>
        /// Throws when any axis of the group's lossy scale is near zero, because that scale is a
        /// divisor below.
        /// </summary>
        public GameObject Rent(ObjectPool pool, Transform group) {
            var lossyScale = group.lossyScale;
            if (Mathf.Abs(lossyScale.x) < 0.000001f || Mathf.Abs(lossyScale.y) < 0.000001f || Mathf.Abs(lossyScale.z) < 0.000001f) {
                throw new InvalidOperationException("区块容器缩放不能为 0。");
            }
            // World pose to group-local: the point goes through InverseTransformPoint, the
            // rotation is premultiplied by the inverse group rotation, and the scale is divided
            // per axis, so world scale 2 under group scale 0.5 gives local 4.
            return pool.Rent(Prefab, group, group.InverseTransformPoint(Position), Quaternion.Inverse(group.rotation) * Rotation,
                new Vector3(Scale.x / lossyScale.x, Scale.y / lossyScale.y, Scale.z / lossyScale.z));
        }
    }
    /// <summary>
    /// index must be valid for the prefab array; a placements array that is null or shorter just
    /// falls back to the prefab's Transform.
    /// </summary>
    public Spawn GetSpawn(bool rock, int index) {
        var prefab = (rock ? RockPrefabs : BackgroundPrefabs)[index];
        var group = rock ? RockGroup : BackgroundGroup;
        var placements = rock ? RockPlacements : BackgroundPlacements;
        bool has = placements != null && index < placements.Length && placements[index].Override;
        var placement = has ? placements[index] : default;
        var localPosition = has ? placement.LocalPosition : prefab.transform.localPosition;
        var localRotation = has ? Quaternion.Euler(placement.LocalEulerAngles) : prefab.transform.localRotation;
        var localScale = has ? placement.LocalScale : prefab.transform.localScale;
        // Group-local to world: TransformPoint for the position, group rotation times the local
        // rotation, and the local scale multiplied per axis by the group's lossy scale.
        return new Spawn { Prefab = prefab, Position = group.TransformPoint(localPosition), Rotation = group.rotation * localRotation, Scale = Vector3.Scale(group.lossyScale, localScale) };
    }
    [Serializable]
    public sealed class FishSpawn
    {
        public Vector2 WorldPosition;
        public FishSpeciesDefinition Species;
        /// <summary>
        /// Used only to point the gizmo ray; the sign gives its direction.
        /// </summary>
        public int Direction = 1;        // use +1 / -1
    }

    [Header("Persistent fish: fixed initial world positions")]
    public FishSpawn[] FishSpawns = Array.Empty<FishSpawn>();
    
    /// <summary>
    /// Draws the bounds at the root's z, green while loaded and gray otherwise, plus each fish
    /// spawn as a sphere with a 2-unit ray along its direction.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = IsLoaded ? Color.green : Color.gray;
        Gizmos.DrawWireCube(new Vector3((xMin + xMax) * 0.5f, (yMin + yMax) * 0.5f, transform.position.z),
                            new Vector3(Mathf.Abs(xMax - xMin), Mathf.Abs(yMax - yMin), 0f));
        
        // 绘制固定生成点
        Gizmos.color = new Color(1f, 0.85f, 0.3f); 
        foreach (var fs in FishSpawns)
        {
            if (fs == null) continue;
            Gizmos.DrawWireSphere(fs.WorldPosition, 0.6f);
            Gizmos.DrawRay(fs.WorldPosition, Vector2.right * fs.Direction * 2f);
        }
    }
    private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
}

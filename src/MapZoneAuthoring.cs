/*
 * Holds a whole map authored directly in the scene as child MapZones whose groups contain real
 * objects, and hides it on Awake. CreateRuntimeDefinitions first validates every active zone, so
 * it throws before anything moves. It then parents the layout under a new inactive templates
 * object below the given root, and builds one fresh MapZone per active source. Each fresh zone has
 * empty groups and arrays captured from the source's active children; those scene children
 * themselves become the prefabs the pools rent from.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Editable whole-map area at (0,0); it is hidden before runtime streaming.</summary>
[DefaultExecutionOrder(-1000)]
[DisallowMultipleComponent]
public sealed class MapZoneAuthoring : MonoBehaviour
{
    [SerializeField, HideInInspector] private string layoutID;
    public string LayoutID => layoutID;

    private void Awake()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Gives a new component a 32-hex-digit GUID ("N" format), which the manager joins with the
    /// scene path as a cache key.
    /// </summary>
    private void Reset() { layoutID = Guid.NewGuid().ToString("N"); }

    public MapZone[] GetZones() => GetComponentsInChildren<MapZone>(true);

    internal MapZone[] CreateRuntimeDefinitions(Transform persistentRoot)
    {
        var authored = GetZones();
        var ids = new HashSet<int>();
        foreach (var source in authored)
        {
            // Zones whose own active flag is off are skipped here and during copying, so their IDs
            // need not be unique.
            if (!source.gameObject.activeSelf) continue;
            if (!ids.Add(source.ZoneID)) throw new InvalidOperationException($"重复 ZoneID：{source.ZoneID}");
            if (!source.ValidateDefinition(out var reason)) throw new InvalidOperationException($"{source.name}: {reason}");
        }
        
        gameObject.SetActive(false);
        // The holder stays inactive, so the moved layout and the copies never render or run
        // behaviours.
        var templates = new GameObject("MapTemplates_" + gameObject.scene.name);
        templates.SetActive(false);
        templates.transform.SetParent(persistentRoot, false);
        // worldPositionStays true keeps the sources at their world positions, which the copies
        // then take over.
        transform.SetParent(templates.transform, true);

        var result = new List<MapZone>();
        foreach (var source in authored)
        {
            if (!source.gameObject.activeSelf) continue; // 跳过隐藏的区域
            var copy = new GameObject(source.name).transform;
            copy.SetParent(templates.transform, false);
            copy.position = source.transform.position;
            var zone = copy.gameObject.AddComponent<MapZone>();
            zone.EnsureGroups();
            zone.ZoneID = source.ZoneID;
            zone.xMin = source.xMin; zone.xMax = source.xMax; zone.yMin = source.yMin; zone.yMax = source.yMax;
            // Assigns the same array reference, so both zones see edits to its elements.
            zone.FishSpawns = source.FishSpawns;
            Capture(source.BackgroundGroup, out zone.BackgroundPrefabs, out zone.BackgroundPlacements);
            Capture(source.RockGroup, out zone.RockPrefabs, out zone.RockPlacements);
            result.Add(zone);
        }
        return result.ToArray();
    }

    // 把容器下的激活子物体记录为资源和摆放数据
    private static void Capture(Transform group, out GameObject[] resources, out MapZone.Placement[] placements)
    {
        var resourceList = new List<GameObject>();
        var placementList = new List<MapZone.Placement>();

        if (group.gameObject.activeSelf) // 只有当容器被激活时，才读自己的内部
        {
            foreach (Transform child in group)
            {
                if (!child.gameObject.activeSelf) continue;
                // 1. 记录资源
                resourceList.Add(child.gameObject);
                
                // 2. 记录摆放信息
                placementList.Add(new MapZone.Placement
                {
                    Override = true,
                    LocalPosition = child.localPosition,
                    LocalEulerAngles = child.localEulerAngles,
                    LocalScale = child.localScale
                });
            }
        }

        resources = resourceList.ToArray();
        placements = placementList.ToArray();
    }
}

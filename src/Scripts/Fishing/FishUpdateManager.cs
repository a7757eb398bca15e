/*
 * Runs simulation and presentation for every registered fish from one shared object. The first
 * Register creates it and keeps it across scene loads. A list plus a fish-to-index map lets
 * Unregister remove in constant time by swapping the last fish into the gap. FixedUpdate ticks
 * each fish and tolerates fish that unregister themselves mid-tick, and LateUpdate updates
 * presentation detail based on whether each fish is near the camera view.
 */
using System.Collections.Generic;
using UnityEngine;

[DefaultExecutionOrder(700)]
public sealed class FishUpdateManager : MonoBehaviour {
    public static int AwakeCount => instance == null ? 0 : instance.awakeFish.Count;
    public static long SimulationCalls => instance == null ? 0 : instance.simulationCalls;

    private static FishUpdateManager instance;
    private readonly List<Fish> awakeFish = new List<Fish>();
    private readonly Dictionary<Fish, int> indices = new Dictionary<Fish, int>();
    private long simulationCalls;
    private Camera viewCamera;

    /// <summary>
    /// Clears the static reference at startup so play sessions without a domain reload do not keep
    /// a destroyed manager.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatic() => instance = null;

    public static void Register(Fish fish) {
        if (!Application.isPlaying || fish == null || !fish.IsSpawned || fish.IsSimulationPaused) return;
        if (instance == null) {
            var go = new GameObject("FishUpdateManager");
            instance = go.AddComponent<FishUpdateManager>();
            DontDestroyOnLoad(go);
        }
        // A second registration of the same fish is ignored.
        if (instance.indices.ContainsKey(fish)) return;
        instance.indices.Add(fish, instance.awakeFish.Count);
        instance.awakeFish.Add(fish);
    }

    public static void Unregister(Fish fish) {
        if (instance == null || !instance.indices.TryGetValue(fish, out int index)) return;
        // The last fish moves into the removed slot; when the removed fish is itself last, it
        // overwrites itself before removal.
        int last = instance.awakeFish.Count - 1;
        Fish moved = instance.awakeFish[last];
        instance.awakeFish[index] = moved;
        instance.indices[moved] = index;
        instance.awakeFish.RemoveAt(last);
        instance.indices.Remove(fish);
    }

    private void FixedUpdate() {
        for (int i = 0; i < awakeFish.Count;) {
            Fish fish = awakeFish[i];
            // RemoveAt shifts every later fish, so the whole index map must be rebuilt.
            if (fish == null) { awakeFish.RemoveAt(i); Reindex(); continue; }
            simulationCalls++;
            fish.SimulateTick(Time.fixedDeltaTime);
            // If the tick unregistered this fish, another fish now sits at i, so i stays put to
            // simulate it too.
            if (i < awakeFish.Count && awakeFish[i] == fish) i++;
        }
    }

    private void LateUpdate() {
        if (viewCamera == null) viewCamera = Camera.main;
        Rect view = default;
        bool culling = viewCamera != null && viewCamera.orthographic;
        if (culling) {
            Vector3 center = viewCamera.transform.position;
            // A 5-unit margin widens the view: size 5 at aspect 1.6 gives half-extents 13 by 10.
            float halfHeight = viewCamera.orthographicSize + 5f, halfWidth = viewCamera.orthographicSize * viewCamera.aspect + 5f;
            view = Rect.MinMaxRect(center.x - halfWidth, center.y - halfHeight, center.x + halfWidth, center.y + halfHeight);
        }
        for (int i = 0; i < awakeFish.Count; i++) {
            // Without an orthographic camera, every fish is treated as visible.
            if (awakeFish[i] != null) awakeFish[i].UpdatePresentationLod(Time.deltaTime, !culling || view.Contains(awakeFish[i].PatrolPosition));
        }
    }

    private void Reindex() {
        indices.Clear();
        for (int i = 0; i < awakeFish.Count; i++) if (awakeFish[i] != null) indices[awakeFish[i]] = i;
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

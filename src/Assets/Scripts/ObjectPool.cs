/*
 * Keeps a stack of inactive copies for each prefab and hands them out to callers, creating a new
 * copy only when the stack has no live entry. Idle copies sit under one inactive child container.
 * Rent and RentInactive move a copy under the caller's parent, Return moves it back and pushes it
 * onto its prefab's stack, and Discard destroys it. The instance-to-prefab map and the rented set
 * together decide what Return accepts. The three counters track idle, rented and ever-created
 * copies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 轻量级可复用对象池：单线程、无自动收缩。
/// 租借出的对象永远不放在 InactiveStorage 下，避免普通 SetParent 将其重新禁用。
/// </summary>
[DisallowMultipleComponent]
public sealed class ObjectPool : MonoBehaviour
{
    /// <summary>
    /// One stack per prefab reference, so Rent and Prewarm share a stack only when given the same
    /// prefab object.
    /// </summary>
    private readonly Dictionary<GameObject, Stack<GameObject>> idle = new Dictionary<GameObject, Stack<GameObject>>();
    /// <summary>
    /// Maps each created copy to the prefab it came from, which is how Return finds the stack to
    /// push onto.
    /// </summary>
    private readonly Dictionary<GameObject, GameObject> sourceByInstance = new Dictionary<GameObject, GameObject>();
    private readonly HashSet<GameObject> rented = new HashSet<GameObject>();
    /// <summary>
    /// Created lazily by EnsureStorage on first need.
    /// </summary>
    private Transform inactiveStorage;

    public int IdleCount { get; private set; }
    public int RentedCount => rented.Count;
    public int CreatedCount { get; private set; }

    private void EnsureStorage()
    {
        if (inactiveStorage != null) return;
        GameObject container = new GameObject("InactiveObjects");
        container.transform.SetParent(transform, false);
        // An inactive container makes every child inactive in hierarchy, whatever the child's own
        // active flag is.
        container.SetActive(false);
        inactiveStorage = container.transform;
    }

    private Stack<GameObject> GetBucket(GameObject prefab)
    {
        if (prefab == null) throw new ArgumentNullException(nameof(prefab));
        if (!idle.TryGetValue(prefab, out Stack<GameObject> bucket))
        {
            bucket = new Stack<GameObject>();
            idle.Add(prefab, bucket);
        }
        return bucket;
    }

    private GameObject CreateInactive(GameObject prefab)
    {
        EnsureStorage();
        // Instantiated directly under the inactive container, so the copy is not active in
        // hierarchy before a caller rents it.
        GameObject instance = Instantiate(prefab, inactiveStorage, false);
        instance.name = prefab.name;
        // Clearing the copy's own flag keeps it inactive even after it is moved under an active
        // parent, which RentInactive relies on.
        instance.SetActive(false);
        sourceByInstance.Add(instance, prefab);
        CreatedCount++;
        return instance;
    }

    public GameObject Rent(GameObject prefab, Transform parent, Vector3 localPosition, Quaternion localRotation, Vector3 localScale)
    {
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        Stack<GameObject> bucket = GetBucket(prefab);
        GameObject instance = null;
        // Popped entries may be destroyed Unity objects; the loop skips past them, and every pop
        // lowers IdleCount.
        while (bucket.Count > 0 && instance == null)
        {
            instance = bucket.Pop();
            IdleCount--;
            // Unity's null test is true for a destroyed object while the plain reference cast
            // still sees the C# wrapper, so only destroyed copies are dropped from the map here.
            if (instance == null && (object)instance != null) sourceByInstance.Remove(instance);
        }
        if (instance == null) instance = CreateInactive(prefab);
        rented.Add(instance);

        Transform t = instance.transform;
        // False applies the given values relative to the new parent instead of preserving the
        // world pose.
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        t.localRotation = localRotation;
        t.localScale = localScale;
        instance.SetActive(true);
        return instance;
    }

    /// <summary>
    /// Uses the prefab's own local position, rotation and scale as the pose.
    /// </summary>
    public GameObject Rent(GameObject prefab, Transform parent)
    {
        return Rent(prefab, parent, prefab.transform.localPosition, prefab.transform.localRotation, prefab.transform.localScale);
    }


    /// <summary>
    /// Like Rent but sets only parent and scale and leaves the copy inactive for the caller to
    /// activate.
    /// </summary>
    public GameObject RentInactive(GameObject prefab, Transform parent, Vector3 localScale)
    {
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        Stack<GameObject> bucket = GetBucket(prefab);
        GameObject instance = null;
        while (bucket.Count > 0 && instance == null) { instance = bucket.Pop(); IdleCount--; if (instance == null && (object)instance != null) sourceByInstance.Remove(instance); }
        if (instance == null) instance = CreateInactive(prefab);
        rented.Add(instance);
        instance.transform.SetParent(parent, false);
        instance.transform.localScale = localScale;
        return instance;
    }

    public bool Discard(GameObject instance)
    {
        // Only currently rented copies are destroyed; idle or foreign objects give false.
        if (instance == null || !rented.Remove(instance)) return false;
        sourceByInstance.Remove(instance);
        Destroy(instance);
        return true;
    }

    public bool Return(GameObject instance)
    {
        // The object must have been made by this pool and be rented now, so a second Return of the
        // same copy gives false.
        if (instance == null || !sourceByInstance.TryGetValue(instance, out GameObject prefab) || !rented.Remove(instance)) return false;
        EnsureStorage();
        instance.SetActive(false);
        instance.transform.SetParent(inactiveStorage, false);
        GetBucket(prefab).Push(instance);
        IdleCount++;
        return true;
    }

    /// <summary>
    /// Tops the stack up to idleCount entries; a negative count acts as zero, a larger stack is
    /// left as is, and destroyed entries still in the stack count toward the target.
    /// </summary>
    public void Prewarm(GameObject prefab, int idleCount)
    {
        Stack<GameObject> bucket = GetBucket(prefab);
        while (bucket.Count < Mathf.Max(0, idleCount))
        {
            bucket.Push(CreateInactive(prefab));
            IdleCount++;
        }
    }
}

/*
 * Stores rock collider outlines as world-space polygons with bounding rects, then answers
 * circle-sweep queries against them. Outlines come either from the authored rock groups of zones
 * or from zone rock prefabs placed at their spawn pose; both build methods clear previous outlines
 * first. PathClear tests whether a circle moving along a segment touches any rock, Clip shortens a
 * move by binary search on PathClear, and Steer tries a fixed fan of rotated headings. With no
 * outlines built, every query reports clear.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Rock boundaries, built once then queried in front of swimming fish.</summary>
public sealed class FishRockGeometry
{
    public int OutlineCount => outlines.Count;
    public void BuildAuthored(IEnumerable<MapZone> zones)
    { outlines.Clear(); foreach (var zone in zones) if (zone.RockGroup != null) foreach (Transform rock in zone.RockGroup) AddRoot(rock.gameObject, Matrix4x4.identity); }

    private void AddRoot(GameObject rock, Matrix4x4 root)
    {
        // Inactive children are included, while disabled colliders and triggers are skipped; only
        // polygon and box colliders contribute outlines.
        foreach (var collider in rock.GetComponentsInChildren<Collider2D>(true)) if (collider.enabled && !collider.isTrigger)
        {
            var matrix = root * collider.transform.localToWorldMatrix;
            if (collider is PolygonCollider2D polygon) { for (int path = 0; path < polygon.pathCount; path++) Add(polygon.GetPath(path), polygon.offset, matrix); }
            else if (collider is BoxCollider2D box) { var h = box.size * .5f; Add(new[] { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) }, box.offset, matrix); }
        }
    }
    public void Build(IEnumerable<MapZone> zones)
    {
        // Spawns returned more than once are added only once.
        outlines.Clear(); var seen = new HashSet<MapZone.Spawn>();
        foreach (var zone in zones)
        {
            for (int slot = 0; slot < zone.RockPrefabs.Length; slot++) if (zone.RockPrefabs[slot] != null)
            {
                var spawn = zone.GetSpawn(true, slot); if (!seen.Add(spawn)) continue;
                // This root maps the prefab's own world placement back to its local space and then
                // onto the spawn pose, so collider matrices end up at the spawned position.
                Matrix4x4 matrix = Matrix4x4.TRS(spawn.Position, spawn.Rotation, spawn.Scale) * spawn.Prefab.transform.worldToLocalMatrix;
                AddRoot(spawn.Prefab, matrix);
            }
        }
    }
    private void Add(Vector2[] points, Vector2 offset, Matrix4x4 matrix)
    {
        // Paths with fewer than three points are dropped; the given array is overwritten in place
        // with world positions.
        if (points.Length < 3) return; var min = Vector2.positiveInfinity; var max = Vector2.negativeInfinity;
        for (int i = 0; i < points.Length; i++) { points[i] = matrix.MultiplyPoint3x4(points[i] + offset); min = Vector2.Min(min, points[i]); max = Vector2.Max(max, points[i]); }
        outlines.Add(new Outline { Points = points, Bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y) });
    }
    public bool IsClear(Vector2 position, float radius) => PathClear(position, position, radius);
    public bool PathClear(Vector2 from, Vector2 to, float radius)
    {
        float radiusSquared = radius * radius;
        foreach (var rock in outlines)
        {
            var rect = rock.Bounds;
            // Cheap rejection: the swept segment's extent, grown by the radius, must overlap the
            // rock's bounds.
            if (Mathf.Max(from.x, to.x) + radius < rect.xMin || Mathf.Min(from.x, to.x) - radius > rect.xMax ||
                Mathf.Max(from.y, to.y) + radius < rect.yMin || Mathf.Min(from.y, to.y) - radius > rect.yMax) continue;
            if (Inside(from, rock.Points) || Inside(to, rock.Points)) return false;
            for (int current = 0; current < rock.Points.Length; current++)
            {
                var a = rock.Points[current]; var b = rock.Points[(current + 1) % rock.Points.Length];
                // When the segments don't cross, their closest distance is the smallest of these
                // four endpoint-to-segment distances, so the circle touches the edge exactly when
                // that minimum is within the radius.
                if (Intersect(from, to, a, b) || Mathf.Min(Mathf.Min(DistanceSquared(from, a, b), DistanceSquared(to, a, b)), Mathf.Min(DistanceSquared(a, from, to), DistanceSquared(b, from, to))) <= radiusSquared) return false;
            }
        }
        return true;
    }

    /// <summary>Shortens the displacement to the last clear point along it.</summary>
    public Vector2 Clip(Vector2 from, Vector2 displacement, float radius)
    {
        if (PathClear(from, from + displacement, radius)) return displacement;
        // A start already touching rock yields no movement at all.
        if (!IsClear(from, radius)) return Vector2.zero;
        float low = 0f; float high = 1f;
        // Fourteen halvings narrow the last clear fraction to 1/16384 of the displacement; low
        // always stays a clear fraction.
        for (int i = 0; i < 14; i++) { float middle = (low + high) * .5f; if (PathClear(from, from + displacement * middle, radius)) low = middle; else high = middle; }
        // Backing off slightly from the found fraction keeps the result just short of contact.
        return displacement * Mathf.Max(0f, low - .001f);
    }
    /// <summary>
    /// Headings are tried nearest to the desired one first, alternating sides, and reversal comes
    /// last.
    /// </summary>
    private static readonly float[] SteeringAngles = { 45f, -45f, 75f, -75f, 90f, -90f, 135f, -135f, 180f };
    public Vector2 Steer(Vector2 position, Vector2 desired, float radius, float ahead)
    {
        // A near-zero request is returned as is, not normalised.
        if (desired.sqrMagnitude < .00001f) return desired;
        desired.Normalize();
        if (PathClear(position, position + desired * ahead, radius)) return desired;
        foreach (var angle in SteeringAngles) { var candidate = (Vector2)(Quaternion.Euler(0f,0f,angle) * (Vector3)desired); if (PathClear(position, position + candidate * ahead, radius)) return candidate; }
        // Every heading blocked gives zero, meaning stop.
        return Vector2.zero;
    }
    private static float DistanceSquared(Vector2 p, Vector2 a, Vector2 b)
    { var ab = b - a; float t = ab.sqrMagnitude < .0000001f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude); return (p - (a + t * ab)).sqrMagnitude; }
    private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
    private static bool Intersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    { float denominator = Cross(b - a, d - c); if (Mathf.Abs(denominator) < .000001f) return false; float t = Cross(c - a, d - c) / denominator; float u = Cross(c - a, b - a) / denominator; return t >= 0f && t <= 1f && u >= 0f && u <= 1f; }
    private static bool Inside(Vector2 p, Vector2[] vertices)
    { bool inside = false; for (int i = 0, j = vertices.Length - 1; i < vertices.Length; j = i++) { var a = vertices[i]; var b = vertices[j]; if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside; } return inside; }
    private sealed class Outline { public Vector2[] Points; public Rect Bounds; }
    private readonly List<Outline> outlines = new List<Outline>();
}

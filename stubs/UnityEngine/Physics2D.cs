// Stand-in for the Unity engine: 2D physics, only what the game calls. Axis-aligned boxes: bodies move
// by velocity (and gravity) in FixedUpdate, dynamic bodies stop at solid colliders, triggers report.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic }
    public enum RigidbodyInterpolation2D { None }
    public enum CollisionDetectionMode2D { Continuous = 1 }
    [Flags]
    public enum RigidbodyConstraints2D { FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezeAll = 7 }

    public sealed class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;
        public Vector2 linearVelocity { get; set; }
        public float angularVelocity { get; set; }
        public float gravityScale { get; set; } = 1f;
        public RigidbodyInterpolation2D interpolation { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        internal Vector2? moveTarget;
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public float rotation { get => transform.rotation.eulerAngles.z; set => transform.rotation = Quaternion.Euler(0f, 0f, value); }
        public void MovePosition(Vector2 p) => moveTarget = p;
    }

    public struct ColliderDistance2D
    {
        public float distance { get; set; }
    }

    public struct ContactFilter2D
    {
        public bool useLayerMask;
        public bool useTriggers;
        public LayerMask layerMask;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public float distance { get; set; }
        public Vector2 normal { get; set; }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        internal abstract Bounds LocalShape { get; }
        /// <summary>
        /// Unlike Unity, this stub ignores the rotation when it sizes these bounds. They are an
        /// axis-aligned box built from the local size times the lossy scale, so a rotated collider
        /// keeps its unrotated width and height. Unity's bounds enclose the rotated shape.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalShape;
                Vector3 c = transform.TransformPoint((Vector3)(Vector2)local.center + (Vector3)offset);
                Vector3 s = transform.lossyScale;
                return new Bounds(new Vector3(c.x, c.y, transform.position.z), new Vector3(Math.Abs(local.size.x * s.x), Math.Abs(local.size.y * s.y), 0f));
            }
        }
        public Vector2 ClosestPoint(Vector2 p)
        {
            Bounds b = bounds;
            return new Vector2(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y));
        }
        /// <summary>
        /// This stub tests the gap between the boxes at the moment of the call, allowing the
        /// contact slop. Unity's IsTouching instead reports contacts found in the last physics
        /// step.
        /// </summary>
        public bool IsTouching(Collider2D other) => other != null && isActiveAndEnabled && other.isActiveAndEnabled && Physics2D.Gap(bounds, other.bounds) <= Physics2D.ContactSlop;
        public ColliderDistance2D Distance(Collider2D other) => new ColliderDistance2D { distance = Physics2D.Gap(bounds, other.bounds) };
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds LocalShape => new Bounds(Vector3.zero, size);
    }

    /// <summary>
    /// The capsule is handled as a plain box of its size, with no rounded ends, unlike Unity's
    /// capsule shape.
    /// </summary>
    public sealed class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        internal override Bounds LocalShape => new Bounds(Vector3.zero, size);
    }

    /// <summary>
    /// This stub treats the collider as the axis-aligned box around all its path points, not as the
    /// polygon itself as Unity does.
    /// </summary>
    public sealed class PolygonCollider2D : Collider2D
    {
        List<Vector2[]> paths = new List<Vector2[]> { new[] { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) } };
        public int pathCount => paths.Count;
        public Vector2[] GetPath(int index) => (Vector2[])paths[index].Clone();
        internal override Bounds LocalShape
        {
            get
            {
                var pts = paths.SelectMany(p => p).ToArray();
                if (pts.Length == 0) return new Bounds();
                var b = new Bounds(pts[0], Vector3.zero);
                foreach (Vector2 p in pts) b.Encapsulate(p);
                return b;
            }
        }
    }

    public static class Physics2D
    {
        internal const float ContactSlop = 0.01f;
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();
        internal static void Reset() { ignored.Clear(); touching.Clear(); gravity = new Vector2(0f, -9.81f); }

        static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
        public static bool GetIgnoreLayerCollision(int a, int b) => ignored.Contains(Key(a, b));
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { if (ignore) ignored.Add(Key(a, b)); else ignored.Remove(Key(a, b)); }

        internal static float Gap(Bounds a, Bounds b)
        {
            float dx = Math.Max(a.min.x - b.max.x, b.min.x - a.max.x);
            float dy = Math.Max(a.min.y - b.max.y, b.min.y - a.max.y);
            return dx > 0f && dy > 0f ? (float)Math.Sqrt(dx * dx + dy * dy) : Math.Max(dx, dy);
        }

        static IEnumerable<Collider2D> Colliders() => Object.FindObjectsByType<Collider2D>(FindObjectsSortMode.None).Where(c => c.enabled);

        internal static void Simulate(float dt)
        {
            var colliders = Colliders().ToList();
            foreach (Rigidbody2D body in Object.FindObjectsByType<Rigidbody2D>(FindObjectsSortMode.None))
            {
                if (!body.simulated) continue;
                var c = body.constraints;
                Vector2 v = body.linearVelocity;
                if (body.bodyType == RigidbodyType2D.Dynamic) v += gravity * body.gravityScale * dt;
                if ((c & RigidbodyConstraints2D.FreezePositionX) != 0) v.x = 0f;
                if ((c & RigidbodyConstraints2D.FreezePositionY) != 0) v.y = 0f;
                body.linearVelocity = v;
                Vector2 start = body.position;
                Vector2 target = body.moveTarget ?? start + v * dt;
                body.moveTarget = null;
                if (body.bodyType == RigidbodyType2D.Dynamic)
                {
                    var own = colliders.Where(x => !x.isTrigger && x.attachedRigidbody == body).ToList();
                    var solid = colliders.Where(x => !x.isTrigger && x.attachedRigidbody != body).ToList();
                    target = new Vector2(Sweep(body, own, solid, start.x, target.x, 0), target.y);
                    body.position = new Vector2(target.x, start.y);
                    target = new Vector2(target.x, Sweep(body, own, solid, start.y, target.y, 1));
                }
                body.position = target;
                if ((c & RigidbodyConstraints2D.FreezeRotation) == 0 && body.angularVelocity != 0f) body.rotation += body.angularVelocity * dt;
            }
            Triggers(colliders);
        }

        // Moves one axis; stops at the first solid collider the body's colliders would enter.
        static float Sweep(Rigidbody2D body, List<Collider2D> own, List<Collider2D> solid, float from, float to, int axis)
        {
            float delta = to - from;
            if (delta == 0f || own.Count == 0) return to;
            float allowed = delta;
            foreach (Collider2D mine in own)
            {
                Bounds b = mine.bounds;
                foreach (Collider2D other in solid)
                {
                    if (GetIgnoreLayerCollision(mine.gameObject.layer, other.gameObject.layer)) continue;
                    Bounds o = other.bounds;
                    bool across = axis == 0 ? b.max.y > o.min.y + ContactSlop && b.min.y < o.max.y - ContactSlop : b.max.x > o.min.x + ContactSlop && b.min.x < o.max.x - ContactSlop;
                    if (!across) continue;
                    float lo = axis == 0 ? b.min.x : b.min.y, hi = axis == 0 ? b.max.x : b.max.y;
                    float olo = axis == 0 ? o.min.x : o.min.y, ohi = axis == 0 ? o.max.x : o.max.y;
                    if (delta > 0f && hi <= olo + ContactSlop) allowed = Math.Min(allowed, Math.Max(0f, olo - hi));
                    else if (delta < 0f && lo >= ohi - ContactSlop) allowed = Math.Max(allowed, Math.Min(0f, ohi - lo));
                }
            }
            if (allowed != delta)
            {
                Vector2 v = body.linearVelocity;
                if (axis == 0) v.x = 0f; else v.y = 0f;
                body.linearVelocity = v;
            }
            return from + allowed;
        }

        static void Triggers(List<Collider2D> colliders)
        {
            var now = new HashSet<(Collider2D, Collider2D)>();
            foreach (Collider2D trigger in colliders.Where(x => x.isTrigger))
                foreach (Collider2D other in colliders)
                {
                    // Pairs of layers set with IgnoreLayerCollision are not checked here. In
                    // Unity, the layer collision settings also stop triggers from reporting.
                    if (other == trigger || (trigger.attachedRigidbody == null && other.attachedRigidbody == null)) continue;
                    if (trigger.attachedRigidbody != null && trigger.attachedRigidbody == other.attachedRigidbody) continue;
                    if (other.isTrigger && now.Contains((other, trigger))) continue;
                    if (Gap(trigger.bounds, other.bounds) >= 0f) continue;
                    now.Add((trigger, other));
                    string message = touching.Contains((trigger, other)) ? "OnTriggerStay2D" : "OnTriggerEnter2D";
                    trigger.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
                    if (other) other.SendMessage(message, trigger, SendMessageOptions.DontRequireReceiver);
                }
            // Pairs that stop overlapping are just left out of the new set, so no OnTriggerExit2D
            // is ever sent, unlike Unity.
            touching = now;
        }

        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D c in Colliders())
            {
                if (c.isTrigger && !filter.useTriggers) continue;
                if (filter.useLayerMask && (filter.layerMask.value & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                // The circle is swept as a box. Growing the size by twice the radius adds one
                // radius on each side, so hits near a corner differ from Unity's round cast.
                b.Expand(radius * 2f);
                if (RayBox(origin, direction, distance, b, out float t, out Vector2 normal))
                    hits.Add(new RaycastHit2D { collider = c, distance = t, normal = normal });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        static bool RayBox(Vector2 o, Vector2 d, float maxDistance, Bounds b, out float t, out Vector2 normal)
        {
            t = 0f; normal = -d;
            if (o.x >= b.min.x && o.x <= b.max.x && o.y >= b.min.y && o.y <= b.max.y) return true;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            Vector2 n = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                float oa = axis == 0 ? o.x : o.y, da = axis == 0 ? d.x : d.y;
                float lo = axis == 0 ? b.min.x : b.min.y, hi = axis == 0 ? b.max.x : b.max.y;
                if (Math.Abs(da) < 1e-8f) { if (oa < lo || oa > hi) return false; continue; }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                Vector2 n1 = axis == 0 ? Vector2.left : Vector2.down;
                if (t1 > t2) { (t1, t2) = (t2, t1); n1 = -n1; }
                if (t1 > tmin) { tmin = t1; n = n1; }
                tmax = Math.Min(tmax, t2);
            }
            if (tmin > tmax || tmin < 0f || tmin > maxDistance) return false;
            t = tmin; normal = n;
            return true;
        }
    }
}

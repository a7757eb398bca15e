// Stand-in for the Unity engine: cameras (orthographic projection and frustum tests), renderers,
// sprites, textures, materials, canvases and particles. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }
    public enum SpriteDrawMode { }
    public enum SpriteTileMode { }
    public enum SpriteMaskInteraction { }
    public enum SpriteSortPoint { }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        float? aspectValue;
        public float aspect { get => aspectValue ?? (float)Screen.width / Screen.height; set => aspectValue = value; }
        internal int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>
        /// Takes the first active camera, unlike Unity, which also requires the MainCamera tag.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled);

        float HalfHeight => orthographicSize;
        float HalfWidth => orthographicSize * aspect;
        /// <summary>
        /// This is orthographic only and ignores rotation, unlike Unity, which applies the camera's
        /// full transform and projection.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3((p.x - c.x) / (2f * HalfWidth) + 0.5f, (p.y - c.y) / (2f * HalfHeight) + 0.5f, p.z - c.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            Vector3 c = transform.position;
            return new Vector3(c.x + (s.x / pixelWidth - 0.5f) * 2f * HalfWidth, c.y + (s.y / pixelHeight - 0.5f) * 2f * HalfHeight, c.z + s.z);
        }
        internal Plane[] Frustum()
        {
            Vector3 c = transform.position;
            return new[]
            {
                new Plane { normal = Vector3.right, distance = -(c.x - HalfWidth) },
                new Plane { normal = -Vector3.right, distance = c.x + HalfWidth },
                new Plane { normal = Vector3.up, distance = -(c.y - HalfHeight) },
                new Plane { normal = -Vector3.up, distance = c.y + HalfHeight },
                new Plane { normal = Vector3.forward, distance = 1e6f },
                new Plane { normal = -Vector3.forward, distance = 1e6f },
            };
        }
    }

    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => camera.Frustum().CopyTo(planes, 0);
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal, e = bounds.extents;
                Vector3 far = bounds.center + new Vector3(n.x >= 0 ? e.x : -e.x, n.y >= 0 ? e.y : -e.y, n.z >= 0 ? e.z : -e.z);
                if (Vector3.Dot(n, far) + p.distance < 0f) return false;
            }
            return true;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed class Sprite : Object
    {
        /// <summary>Host: a blank placeholder sprite of the given pixel size.</summary>
        public Sprite(string name, int width, int height, float pixelsPerUnit = 100f)
        {
            this.name = name;
            texture = new Texture { name = name, width = width, height = height };
            rect = new Rect(0f, 0f, width, height);
            this.pixelsPerUnit = pixelsPerUnit;
        }
        public Rect rect { get; }
        public Texture texture { get; }
        internal float pixelsPerUnit { get; }
        /// <summary>
        /// Centred on the origin whatever the pivot, unlike Unity, where the pivot shifts the
        /// bounds.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
    }

    public class Shader : Object
    {
        public static int PropertyToID(string name) => Animator.StringToHash(name);
    }

    public class Material : Object { }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public float GetFloat(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) && v is float f ? f : 0f;
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetTexture(int id, Texture t) => values[id] = t;
        internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); foreach (var pair in other.values) values[pair.Key] = pair.Value; }
    }

    public struct SortingLayer
    {
        public static int NameToID(string name) => string.IsNullOrEmpty(name) || name == "Default" ? 0 : Animator.StringToHash(name);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock src) { if (src != null) block.CopyFrom(src); }
        public virtual Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.zero);
        Bounds? boundsOverride;
        public Bounds bounds
        {
            get
            {
                if (boundsOverride.HasValue) return boundsOverride.Value;
                Bounds local = localBounds;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
            set => boundsOverride = value;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public SpriteTileMode tileMode { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        public SpriteSortPoint spriteSortPoint { get; set; }
        public override Bounds localBounds
        {
            get => sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
            set { }
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public void SetPositions(Vector3[] ps) { for (int i = 0; i < Math.Min(ps.Length, points.Length); i++) points[i] = ps[i]; }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds localBounds { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.localBounds; } set => base.localBounds = value; }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
        /// <summary>
        /// Does nothing here, unlike Unity, which brings all canvas layouts up to date.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component { }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public static class RectTransformUtility
    {
        // Overlay canvases: world units are screen pixels; other points go through the camera.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 world = cam == null ? (Vector3)screenPoint : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z - cam.transform.position.z));
            localPoint = rect.InverseTransformPoint(world);
            // Always true here; Unity returns false when the screen ray cannot meet the
            // rectangle's plane.
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            Rect r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None }

    public sealed class ParticleSystem : Component
    {
        bool playing;
        bool loop = true, playOnAwake = true;
        float startSizeMultiplier = 1f;
        ParticleSystemStopAction stopAction;
        bool emissionEnabled = true;
        public bool isPlaying => playing;
        public bool isEmitting => playing && emissionEnabled;
        /// <summary>
        /// Always 0 here, unlike Unity, which reports the live particle count.
        /// </summary>
        public int particleCount => 0;
        public void Play(bool withChildren = true) { playing = true; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.playing = true; }
        /// <summary>
        /// The stop behaviour is ignored here; in Unity, StopEmittingAndClear also removes live
        /// particles.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting) { playing = false; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.playing = false; }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float startSizeMultiplier { get => s.startSizeMultiplier; set => s.startSizeMultiplier = value; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour
    {
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphMetrics
    {
        public float width { get; set; }
        public float height { get; set; }
    }

    public class Glyph
    {
        public GlyphMetrics metrics { get; set; }
    }
}

// Stand-in for the Unity engine: Transform and RectTransform with a real hierarchy and real math.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal virtual void CopyPose(Transform other) { localPos = other.localPos; localRot = other.localRot; localScl = other.localScl; }

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public virtual Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        internal Transform root { get { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform != null ? parentTransform.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.Inverse3x4();

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
            set => localPosition = parentTransform != null ? parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRot : localRot;
            set => localRot = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            var before = Engine.ActiveBehaviours(gameObject);
            Detach();
            parentTransform = p;
            if (p != null) { p.children.Add(this); gameObject.sceneHandle = 0; }
            else gameObject.sceneHandle = Engine.ActiveSceneHandle;
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
            }
            Engine.ActivationChanged(gameObject, before);
        }
        internal void Detach()
        {
            if (parentTransform == null) return;
            int handle = root.gameObject.sceneHandle;
            parentTransform.children.Remove(this);
            parentTransform = null;
            gameObject.sceneHandle = handle;
        }

        /// <summary>
        /// A root object always reports 0 here, and SetSiblingIndex does nothing for it. Unity
        /// keeps and changes the order of root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentTransform) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Vertical = 1 }
        Vector2 anchorMinValue = new Vector2(0.5f, 0.5f), anchorMaxValue = new Vector2(0.5f, 0.5f);
        Vector2 pivotValue = new Vector2(0.5f, 0.5f), sizeDeltaValue = new Vector2(100f, 100f), anchored;
        float z;

        internal override void CopyPose(Transform other)
        {
            base.CopyPose(other);
            if (other is RectTransform r) { anchorMinValue = r.anchorMinValue; anchorMaxValue = r.anchorMaxValue; pivotValue = r.pivotValue; sizeDeltaValue = r.sizeDeltaValue; anchored = r.anchored; z = r.z; }
            else { z = other.localPos.z; anchored = other.localPos; }
        }

        // A root overlay canvas covers the screen: world units are screen pixels.
        Canvas OverlayRoot
        {
            get
            {
                if (parentTransform != null || owner == null) return null;
                var c = GetComponent<Canvas>();
                return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c : null;
            }
        }
        float ScaleFactor { get { var s = GetComponent<CanvasScaler>(); return s != null ? s.Factor : 1f; } }

        Rect ParentRect => parentTransform is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 min = pr.min + Vector2.Scale(pr.size, anchorMinValue), max = pr.min + Vector2.Scale(pr.size, anchorMaxValue);
                return min + Vector2.Scale(max - min, pivotValue);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (OverlayRoot != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                Vector2 p = AnchorReference + anchored;
                return new Vector3(p.x, p.y, z);
            }
            set { anchored = (Vector2)value - AnchorReference; z = value.z; }
        }
        public override Vector3 localScale
        {
            get { if (OverlayRoot != null) { float f = ScaleFactor; return new Vector3(f, f, f); } return base.localScale; }
            set => base.localScale = value;
        }

        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
        public Vector2 sizeDelta
        {
            get { if (OverlayRoot != null) { float f = ScaleFactor; return new Vector2(Screen.width / f, Screen.height / f); } return sizeDeltaValue; }
            set => sizeDeltaValue = value;
        }
        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = Vector2.Scale(pr.size, anchorMaxValue - anchorMinValue) + sizeDelta;
                Vector2 min = -Vector2.Scale(pivotValue, size);
                return new Rect(min.x, min.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(sizeDeltaValue, pivotValue);
            set { Vector2 d = value - offsetMin; sizeDeltaValue -= d; anchored += Vector2.Scale(d, Vector2.one - pivotValue); }
        }
        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(sizeDeltaValue, Vector2.one - pivotValue);
            set { Vector2 d = value - offsetMax; sizeDeltaValue += d; anchored += Vector2.Scale(d, pivotValue); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect pr = ParentRect;
            int i = (int)axis;
            float parentSize = i == 0 ? pr.width : pr.height;
            float anchorSpan = i == 0 ? anchorMaxValue.x - anchorMinValue.x : anchorMaxValue.y - anchorMinValue.y;
            if (i == 0) sizeDeltaValue.x = size - parentSize * anchorSpan; else sizeDeltaValue.y = size - parentSize * anchorSpan;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }
}

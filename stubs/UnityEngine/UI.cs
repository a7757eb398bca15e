// Stand-in for the Unity engine (uGUI): graphics hold their values, buttons click, scroll rects move their content.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Empty in this stub, so nothing is rebuilt; in Unity this marks the graphic's mesh for
        /// regeneration.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled = 3 }
        /// <summary>
        /// Declared with no members here; Unity's FillMethod has Horizontal, Vertical and three
        /// radial modes.
        /// </summary>
        public enum FillMethod { }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => overrideValue ?? sprite; set => overrideValue = value; }
        Sprite overrideValue;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        float fill = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }

    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped = 2 }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        internal bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public float decelerationRate { get; set; } = 0.135f;
        public Vector2 velocity { get; set; }
        Vector2 dragStartPointer, dragStartContent;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;
        // Content bottom and heights, measured in the view's space.
        float Hidden(out float contentMin, out float viewMin)
        {
            Rect view = View.rect;
            Vector3[] c = new Vector3[4];
            content.GetWorldCorners(c);
            contentMin = View.InverseTransformPoint(c[0]).y;
            float contentMax = View.InverseTransformPoint(c[1]).y;
            viewMin = view.yMin;
            return (contentMax - contentMin) - view.height;
        }
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                float hidden = Hidden(out float contentMin, out float viewMin);
                if (hidden <= 0f) return viewMin > contentMin + 0.001f ? 1f : 0f;
                return (viewMin - contentMin) / hidden;
            }
            set
            {
                if (content == null) return;
                float hidden = Hidden(out float contentMin, out float viewMin);
                float target = viewMin - value * Math.Max(hidden, 0f);
                content.anchoredPosition += new Vector2(0f, target - contentMin);
            }
        }
        public void StopMovement() => velocity = Vector2.zero;
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => velocity = Vector2.zero;
        public virtual void OnBeginDrag(PointerEventData eventData) { dragStartPointer = eventData.position; dragStartContent = content != null ? content.anchoredPosition : Vector2.zero; }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (content == null) return;
            Vector2 d = eventData.position - dragStartPointer;
            content.anchoredPosition = dragStartContent + new Vector2(horizontal ? d.x : 0f, vertical ? d.y : 0f);
            Clamp();
        }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        /// <summary>
        /// Empty in this stub, so the wheel does not move content; Unity's ScrollRect shifts
        /// content by the scroll delta times scrollSensitivity.
        /// </summary>
        public virtual void OnScroll(PointerEventData eventData) { }
        void Clamp()
        {
            if (!vertical) return;
            float n = verticalNormalizedPosition;
            if (n < 0f || n > 1f) verticalNormalizedPosition = Mathf.Clamp01(n);
        }
    }

    /// <summary>
    /// No clipping happens in this stub; Unity's RectMask2D clips child graphics to its rectangle.
    /// </summary>
    public class RectMask2D : UIBehaviour { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        internal float Factor
        {
            get
            {
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
                float w = Mathf.Log2(Screen.width / referenceResolution.x), h = Mathf.Log2(Screen.height / referenceResolution.y);
                return Mathf.Pow(2f, Mathf.LerpUnclamped(w, h, matchWidthOrHeight));
            }
        }
    }

    /// <summary>
    /// Empty here, so nothing is raycast; Unity's GraphicRaycaster finds the graphics under the
    /// pointer for the event system.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour { }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }

    public class VertexHelper
    {
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        /// <summary>
        /// Only the position is kept: the color and uv0 arguments are ignored, unlike Unity, which
        /// stores them with the vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => vertices.Add(position);
        public void AddTriangle(int a, int b, int c) => indices.AddRange(new[] { a, b, c });
    }

    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public class VerticalLayoutGroup : UIBehaviour
    {
        public float spacing { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>A vertical group stacks its active children from its top edge down, each as tall as its preferred height.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            var group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            if (group == null) return;
            float y = 0f;
            // Padding, child alignment and width control are not applied, and no child size is
            // set, unlike Unity's layout rebuild, which does all of these.
            foreach (RectTransform child in layoutRoot)
            {
                if (!child.gameObject.activeSelf) continue;
                float height = child.GetComponent<LayoutElement>().preferredHeight;
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                child.anchoredPosition = new Vector2(child.pivot.x * child.sizeDelta.x, -y - (1f - child.pivot.y) * height);
                y += height + group.spacing;
            }
        }
    }
}

// Stand-in for the Unity engine (EventSystems): selection, and pointer events that the host sends to an object's
// handlers (enter, exit, down, up, click, the drag stages), found up the hierarchy as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler { void OnScroll(PointerEventData eventData); }
    public interface ICancelHandler { void OnCancel(BaseEventData eventData); }

    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// There is no Middle button here, unlike Unity's InputButton.
        /// </summary>
        public enum InputButton { Left, Right }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public int pointerId { get; set; } = -1;
        public bool eligibleForClick { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public Camera pressEventCamera { get; set; }
    }

    /// <summary>
    /// Only these eight event types exist here, while Unity's enum also has PointerDown, PointerUp,
    /// Drop, Select, Submit, Cancel and others.
    /// </summary>
    public enum EventTriggerType { PointerEnter, PointerExit, PointerClick, Drag, Scroll, InitializePotentialDrag, BeginDrag, EndDrag }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public UnityEvent<BaseEventData> callback = new UnityEvent<BaseEventData>();
        }
        public List<Entry> triggers { get; set; } = new List<Entry>();
        void Run(EventTriggerType id, BaseEventData data) { foreach (Entry e in triggers.ToArray()) if (e.eventID == id) e.callback.Invoke(data); }
        public virtual void OnPointerEnter(PointerEventData d) => Run(EventTriggerType.PointerEnter, d);
        public virtual void OnPointerExit(PointerEventData d) => Run(EventTriggerType.PointerExit, d);
        public virtual void OnPointerClick(PointerEventData d) => Run(EventTriggerType.PointerClick, d);
        public virtual void OnInitializePotentialDrag(PointerEventData d) => Run(EventTriggerType.InitializePotentialDrag, d);
        public virtual void OnBeginDrag(PointerEventData d) => Run(EventTriggerType.BeginDrag, d);
        public virtual void OnDrag(PointerEventData d) => Run(EventTriggerType.Drag, d);
        public virtual void OnEndDrag(PointerEventData d) => Run(EventTriggerType.EndDrag, d);
        public virtual void OnScroll(PointerEventData d) => Run(EventTriggerType.Scroll, d);
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() { if (current == null || !current.isActiveAndEnabled) current = this; }
        void OnDisable() { if (current == this) current = null; }

        static GameObject hovered;

        // Host: where the pointer is when it is over an object (its rect's centre on screen).
        static Vector2 ScreenCentre(GameObject go)
        {
            if (go.transform is RectTransform rt)
            {
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                Vector3 mid = (c[0] + c[2]) * 0.5f;
                Canvas canvas = go.transform.GetComponentInParent<Canvas>();
                Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera ?? Camera.main : null;
                return RectTransformUtility.WorldToScreenPoint(cam, mid);
            }
            return Camera.main != null ? (Vector2)Camera.main.WorldToScreenPoint(go.transform.position) : Vector2.zero;
        }

        static PointerEventData Data(GameObject go, PointerEventData.InputButton button) => new PointerEventData
        {
            button = button, position = ScreenCentre(go), pointerId = button == PointerEventData.InputButton.Left ? -1 : -2, eligibleForClick = true,
        };

        // The first object up from go that handles T, as Unity's ExecuteEvents.ExecuteHierarchy finds it.
        static GameObject Handler<T>(GameObject go)
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.GetComponents<T>().Any(h => !(h is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        static GameObject Execute<T>(GameObject go, Action<T> call)
        {
            GameObject target = Handler<T>(go);
            if (target == null) return null;
            foreach (T h in target.transform.GetComponents<T>())
                if (!(h is Behaviour b) || b.isActiveAndEnabled) call(h);
            return target;
        }

        static IEnumerable<GameObject> Chain(GameObject go) { for (Transform t = go?.transform; t != null; t = t.parent) yield return t.gameObject; }

        /// <summary>Host: move the pointer over go (exit and enter are sent along the hierarchy).</summary>
        public static void Hover(GameObject go)
        {
            var oldChain = Chain(hovered).Where(g => g).ToList();
            var newChain = Chain(go).ToList();
            PointerEventData data = go != null ? Data(go, PointerEventData.InputButton.Left) : new PointerEventData();
            foreach (GameObject g in oldChain.Where(g => !newChain.Contains(g)))
                foreach (IPointerExitHandler h in g.transform.GetComponents<IPointerExitHandler>()) if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnPointerExit(data);
            foreach (GameObject g in Enumerable.Reverse(newChain.Where(g => !oldChain.Contains(g)).ToList()))
                if (g.activeInHierarchy)
                    foreach (IPointerEnterHandler h in g.transform.GetComponents<IPointerEnterHandler>()) if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnPointerEnter(data);
            hovered = go;
        }

        /// <summary>Whether pointer rays reach go: no CanvasGroup above it stops them.</summary>
        public static bool TakesPointer(GameObject go)
        {
            // Every CanvasGroup up to the root is checked here, whereas Unity stops climbing at a
            // group whose ignoreParentGroups is set.
            for (Transform t = go.transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.blocksRaycasts) return false;
            return true;
        }

        /// <summary>Host: a full click (enter, down, up, click) with the given button on go.</summary>
        public static void Click(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            Hover(go);
            PointerEventData data = Data(go, button);
            GameObject pressed = Execute<IPointerDownHandler>(go, h => h.OnPointerDown(data));
            GameObject clickTarget = Handler<IPointerClickHandler>(go);
            if (pressed != null) Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
            else Execute<IPointerUpHandler>(go, h => h.OnPointerUp(data));
            if (clickTarget != null && clickTarget.activeInHierarchy) Execute<IPointerClickHandler>(clickTarget, h => h.OnPointerClick(data));
        }

        /// <summary>Host: press on source, drag to the middle of target in a few steps, release there.</summary>
        public static void Drag(GameObject source, GameObject target)
        {
            Hover(source);
            PointerEventData data = Data(source, PointerEventData.InputButton.Left);
            Vector2 from = data.position, to = ScreenCentre(target);
            GameObject pressed = Execute<IPointerDownHandler>(source, h => h.OnPointerDown(data));
            GameObject dragged = Execute<IInitializePotentialDragHandler>(source, h => h.OnInitializePotentialDrag(data));
            GameObject dragTarget = Handler<IDragHandler>(source);
            data.eligibleForClick = false;
            // The drag begins at once, whatever useDragThreshold holds, whereas Unity's input
            // module waits until the pointer has moved past the drag threshold.
            if (dragTarget != null) Execute<IBeginDragHandler>(dragTarget, h => h.OnBeginDrag(data));
            const int steps = 4;
            for (int i = 1; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
                data.position = p;
                if (dragTarget != null) Execute<IDragHandler>(dragTarget, h => h.OnDrag(data));
            }
            Hover(target);
            // EndDrag is sent before PointerUp here, and no drop event reaches the target, whereas
            // Unity's input module on release sends PointerUp first, then a drop to the object
            // under the pointer, then EndDrag.
            if (dragTarget != null) Execute<IEndDragHandler>(dragTarget, h => h.OnEndDrag(data));
            Execute<IPointerUpHandler>(pressed ?? source, h => h.OnPointerUp(data));
        }
    }
}

/*
 * Shows one shared item tooltip after a hover delay. Each item's trigger keeps its own hover flag
 * and asks the tooltip to Begin or End tracking it. The tooltip holds a single source item and
 * restarts the delay whenever the shop's product list scrolls. In LateUpdate, once the delay
 * passes, it fills and places the popup. Pressing, dragging, disabling, losing application focus
 * or any blocking shop state cancels it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishing.Shop
{
    public sealed class Scene4ItemHoverTrigger : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IPointerUpHandler, IBeginDragHandler, IScrollHandler
    {
        public Scene4ItemTooltip Tooltip;
        public Sprite Icon;
        public string ItemName;
        public string ItemDescription;
        public string TierText;
        public bool Hovered { get; private set; }

        public void OnPointerEnter(PointerEventData data)
        {
            Hovered = true;
            Tooltip?.Begin(this);
        }

        public void OnPointerExit(PointerEventData data)
        {
            Hovered = false;
            Tooltip?.End(this);
        }

        /// <summary>
        /// A press hides the tooltip. Release brings it back only while the pointer is still over
        /// the item, so the delay restarts from the release.
        /// </summary>
        public void OnPointerDown(PointerEventData data) => Tooltip?.End(this);

        public void OnPointerUp(PointerEventData data)
        {
            if (Hovered) Tooltip?.Begin(this);
        }

        public void OnBeginDrag(PointerEventData data) => Tooltip?.End(this);

        /// <summary>
        /// Scrolling restarts this item's delay, then passes the event to the enclosing ScrollRect.
        /// The event system delivers scroll to this handler rather than to the parent, so the list
        /// would otherwise not scroll.
        /// </summary>
        public void OnScroll(PointerEventData data)
        {
            Tooltip?.Begin(this);
            var scroll = GetComponentInParent<ScrollRect>();
            if (scroll != null) scroll.OnScroll(data);
        }

        private void OnDisable()
        {
            Hovered = false;
            Tooltip?.End(this);
        }
    }

    public sealed class Scene4ItemTooltip : MonoBehaviour
    {
        public Scene4PlayableShop Shop;
        public RectTransform Bounds;
        public RectTransform Popup;
        public Image Icon;
        public TMP_Text Title;
        public TMP_Text Tier;
        public TMP_Text Description;
        [Min(0f)] public float Delay;
        /// <summary>
        /// Reused for GetWorldCorners, which fills bottom-left, top-left, top-right, bottom-right
        /// in that order.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private Scene4ItemHoverTrigger source;
        private float enteredAt;
        private Vector2 contentPosition;

        public bool Visible => Popup != null && Popup.gameObject.activeSelf;

        public void Begin(Scene4ItemHoverTrigger item)
        {
            // Any earlier item is dropped and the popup hidden first, so each new hover waits the
            // full Delay. While blocked, the tooltip simply stays cancelled.
            Cancel();
            if (item == null || Blocked) return;
            source = item;
            enteredAt = Time.unscaledTime;
            contentPosition = Shop.ProductContent.anchoredPosition;
        }

        public void End(Scene4ItemHoverTrigger item)
        {
            // Only the tracked item may cancel. A late exit from a previous item, arriving after
            // another item's enter, leaves the new hover intact.
            if (source == item) Cancel();
        }

        public void Cancel()
        {
            source = null;
            if (Popup != null) Popup.gameObject.SetActive(false);
        }

        private bool Blocked =>
            Shop == null || Shop.Session == null || Shop.Session.Busy
            || Shop.QuotePanel.activeInHierarchy || Shop.BoardPanel.activeInHierarchy
            || Shop.ModalPanel.activeInHierarchy
            || (Shop.CounterDisplay != null && Shop.CounterDisplay.ActiveGhost != null);

        private void LateUpdate()
        {
            if (source == null) return;
            if (!source.isActiveAndEnabled || !source.Hovered || Blocked) { Cancel(); return; }
            var content = Shop.ProductContent.anchoredPosition;
            // A list move of more than 0.1 units (squared 0.01) counts as scrolling: the popup
            // hides and the delay restarts at the new position.
            if ((content - contentPosition).sqrMagnitude > 0.01f)
            {
                contentPosition = content;
                enteredAt = Time.unscaledTime;
                Popup.gameObject.SetActive(false);
            }
            // Unscaled time keeps the delay running while the time scale is zero.
            if (Time.unscaledTime - enteredAt < Delay) return;
            // Text and icon are filled only when the popup appears, but placement runs every frame
            // so the popup follows the item.
            if (!Visible)
            {
                Icon.sprite = source.Icon;
                Icon.gameObject.SetActive(source.Icon != null);
                Title.text = source.ItemName;
                Tier.text = source.TierText;
                Description.text = source.ItemDescription;
                Popup.gameObject.SetActive(true);
                Popup.SetAsLastSibling();
            }
            Place();
        }

        private void Place()
        {
            ((RectTransform)source.transform).GetWorldCorners(corners);
            Vector2 sourceBottomRight = Bounds.InverseTransformPoint(corners[3]);
            Rect bounds = Bounds.rect;
            Vector2 size = Popup.rect.size;
            const float gap = 12f;
            // Aims 12 units right of the item's bottom-right corner, clamped inside the bounds.
            // Example: bounds x from -400 to 400, popup width 300, item right edge 200: the aim of
            // 212 exceeds 400-300-12=88, so left becomes 88. Max keeps the range valid when the
            // popup is wider than the bounds.
            float left = Mathf.Clamp(sourceBottomRight.x + gap,
                bounds.xMin + gap, Mathf.Max(bounds.xMin + gap, bounds.xMax - size.x - gap));
            // Aims 10 units below the item's bottom edge, keeping the popup's bottom 12 units
            // above the bounds' bottom. Min keeps the range valid when the popup is taller than
            // the bounds.
            float top = Mathf.Clamp(sourceBottomRight.y - 10f,
                Mathf.Min(bounds.yMax - gap, bounds.yMin + size.y + gap), bounds.yMax - gap);
            // Converts to offsets from the bounds' top-left corner, rounded to whole units.
            Popup.anchoredPosition = new Vector2(Mathf.Round(left - bounds.xMin),
                Mathf.Round(top - bounds.yMax));
        }

        private void OnDisable() => Cancel();

        private void OnApplicationFocus(bool focused) { if (!focused) Cancel(); }
    }
}

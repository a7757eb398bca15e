/*
 * Lets the player drag a shop product out as a ghost icon and drop it on the loadout panel or the
 * counter. A drag begins on pointer-down rather than after a drag threshold, and it is tied to
 * that pointer's id. While dragging, Update moves the ghost to follow the stored pointer. It
 * cancels the drag if the shop stops allowing it or if Shop.Selling no longer matches its value at
 * the press. On release, Scene4EquipmentLoadoutPanel.TryDrop is tried first, and
 * Shop.DropProductOnCounter is used otherwise.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishing.Shop
{
    public sealed class Scene4ProductDrag : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IInitializePotentialDragHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, ICancelHandler
    {
        public Scene4PlayableShop Shop;
        public string ProductId;
        public Sprite Icon;
        public int Glyph;

        public bool IsDragging { get; private set; }

        /// <summary>
        /// Event data for the press that owns the drag, refreshed on every drag event. It is null
        /// whenever no drag is active.
        /// </summary>
        private PointerEventData pointer;
        /// <summary>
        /// Snapshot of the shop mode at the press. If the mode switches mid-drag, Update cancels
        /// the drag.
        /// </summary>
        private bool selling;

        private Camera EventCamera()
        {
            // Screen-space overlay canvases convert positions with a null camera. Other canvases
            // use the press camera, or the canvas camera if there is none.
            var canvas = Shop.GetComponent<Canvas>().rootCanvas;
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : (pointer.pressEventCamera != null ? pointer.pressEventCamera : canvas.worldCamera);
        }

        public void OnPointerDown(PointerEventData data)
        {
            // Only a left press starts a drag, and only when no drag is already running.
            if (IsDragging || data.button != PointerEventData.InputButton.Left || !Shop.CanDragProduct(ProductId)) return;
            pointer = data;
            selling = Shop.Selling;
            PickUp();
        }

        private void Update()
        {
            if (!IsDragging) return;
            if (!Shop.CanDragProduct(ProductId) || Shop.Selling != selling) { Cancel(); return; }
            Shop.CounterDisplay.MoveGhost(pointer.position, EventCamera());
        }

        private void PickUp()
        {
            if (IsDragging || !Shop.CanDragProduct(ProductId)) return;
            IsDragging = true;
            // Clearing eligibleForClick stops this press from also counting as a click when it is
            // released.
            pointer.eligibleForClick = false;
            Shop.SelectProduct(ProductId);
            Shop.CounterDisplay.BeginGhost(Icon, Glyph);
            var camera = EventCamera();
            Shop.CounterDisplay.MoveGhost(pointer.position, camera);
            // Stops any leftover scroll momentum so the list does not keep sliding under the held
            // product.
            Shop.ProductScroll.StopMovement();
        }

        public void OnInitializePotentialDrag(PointerEventData data)
        {
            // Without a drag threshold, OnBeginDrag fires on the very first movement of the owning
            // pointer.
            if (Owns(data)) data.useDragThreshold = false;
        }

        private bool Owns(PointerEventData data)
        {
            // Events from other pointers, or from a non-left button, are ignored while a drag is
            // active.
            return IsDragging && pointer != null && pointer.pointerId == data.pointerId
                   && data.button == PointerEventData.InputButton.Left;
        }

        public void OnBeginDrag(PointerEventData data)
        {
            if (!Owns(data)) return;
            pointer = data;
            data.eligibleForClick = false;
            Shop.CounterDisplay.MoveGhost(data.position, EventCamera());
        }

        public void OnDrag(PointerEventData data)
        {
            if (!Owns(data)) return;
            pointer = data;
            Shop.CounterDisplay.MoveGhost(data.position, EventCamera());
        }

        /// <summary>
        /// Whichever of pointer-up or end-drag arrives first finishes the drag. The other then
        /// finds IsDragging false and does nothing.
        /// </summary>
        public void OnPointerUp(PointerEventData data) { if (Owns(data)) Finish(data); }
        public void OnEndDrag(PointerEventData data) { if (Owns(data)) Finish(data); }

        private void Finish(PointerEventData data)
        {
            pointer = data;
            // The camera is read before pointer is cleared, because EventCamera needs
            // pointer.pressEventCamera.
            var camera = EventCamera();
            IsDragging = false;
            data.eligibleForClick = false;
            Shop.CounterDisplay.CancelGhost();
            pointer = null;
            // The loadout panel gets the first chance at the drop. The counter receives it only if
            // the panel declines.
            if (Scene4EquipmentLoadoutPanel.TryDrop(ProductId, data.position, camera)) return;
            Shop.DropProductOnCounter(ProductId, data.position, camera);
        }

        private void Cancel()
        {
            if (IsDragging && Shop != null && Shop.CounterDisplay != null) Shop.CounterDisplay.CancelGhost();
            IsDragging = false;
            pointer = null;
        }

        /// <summary>
        /// Cancelling, disabling and losing focus all remove the ghost without dropping anything.
        /// </summary>
        public void OnCancel(BaseEventData data) { Cancel(); }
        private void OnDisable() { Cancel(); }
        private void OnApplicationFocus(bool focus) { if (!focus) Cancel(); }
    }
}

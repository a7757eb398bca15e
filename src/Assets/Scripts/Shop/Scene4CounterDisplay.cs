/*
 * Manages the product images on a shop counter: a ghost that follows the pointer on a separate
 * drag layer, a single preview product, and the placed fish that mirror a selection of ids and
 * counts. CreateView builds every one of these, and Position keeps counter items inside DropZone.
 * A drag usually runs BeginGhost, then MoveGhost, then TryDropPoint, then ShowPreview or SyncFish.
 * ClearAll and OnDisable tear this state down.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Fishing.Shop
{
    public sealed class Scene4CounterDisplay : MonoBehaviour
    {
        public RectTransform DropZone, DragLayer;
        public Scene4PlayableShop Shop;
        public float Tilt = -50f;
        /// <summary>
        /// Placed counter views keyed by fish id; SyncFish adds and removes entries to match the
        /// selection.
        /// </summary>
        readonly Dictionary<string, View> fish = new Dictionary<string, View>();
        /// <summary>
        /// The single preview view; it is only valid together with PreviewId.
        /// </summary>
        View preview;
        public RectTransform ActiveGhost { get; private set; }
        public string PreviewId { get; private set; }
        public int PreviewCount { get; private set; }
        /// <summary>
        /// Returns false when DropZone is missing or the point lies outside it; on success, point
        /// is in DropZone's local space.
        /// </summary>
        public bool TryDropPoint(Vector2 screen, Camera camera, out Vector2 point)
        {
            point = default;
            return DropZone && RectTransformUtility.RectangleContainsScreenPoint(DropZone, screen, camera) && RectTransformUtility.ScreenPointToLocalPointInRectangle(DropZone, screen, camera, out point);
        }
        View CreateView(Transform parent, string name, Sprite sprite, int glyph, bool ghost)
        {
            var root = Scene4PlayableUI.Rect(parent, name, 0, 0, 1, 1);
            root.pivot = new Vector2(.5f, .5f);
            // Wide art gets a landscape box, for example a 200x100 sprite gets 220x130; glyph
            // items with no sprite get 170x170.
            root.sizeDelta = sprite != null && sprite.rect.width > sprite.rect.height * 1.25f ? new Vector2(220, 130) : new Vector2(170, 170);
            if (!ghost)
            {
                var radians = Tilt * Mathf.Deg2Rad;
                // Scale the whole tilted product so its bounding box fits the counter, not only each image's Y axis.
                var boundingHeight = Mathf.Abs(Mathf.Sin(radians)) * root.sizeDelta.x + Mathf.Abs(Mathf.Cos(radians)) * root.sizeDelta.y;
                // With Tilt -50 and a 170x170 box, the bounding height is 170*(0.766+0.643) ≈
                // 239.5; a 200-high zone gives a scale of 188/239.5 ≈ 0.785. Min(1) never
                // enlarges, and ghosts skip this step so they keep full size.
                root.sizeDelta *= Mathf.Min(1f, (DropZone.rect.height - 12f) / Mathf.Max(1f, boundingHeight));
            }
            Graphic graphic;
            if (sprite != null)
            {
                var image = Scene4PlayableUI.Art(root, "Sprite", sprite, 0, 0, root.sizeDelta.x, root.sizeDelta.y);
                image.preserveAspect = true;
                graphic = image;
            }
            else
            {
                var item = Scene4PlayableUI.Rect(root, "Glyph", 0, 0, root.sizeDelta.x, root.sizeDelta.y).gameObject.AddComponent<ShopItemGlyph>();
                item.Kind = glyph;
                item.color = Scene4PlayableUI.Teal;
                item.raycastTarget = false;
                graphic = item;
            }
            // Centring the graphic in its root makes the tilt rotate about the product's middle.
            graphic.rectTransform.pivot = graphic.rectTransform.anchorMin = graphic.rectTransform.anchorMax = new Vector2(.5f, .5f);
            graphic.rectTransform.anchoredPosition = Vector2.zero;
            // Ghosts stay upright while dragged; only counter items are tilted.
            graphic.rectTransform.localRotation = Quaternion.Euler(0, 0, ghost ? 0 : Tilt);
            var shadow = graphic.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(.16f, .08f, .03f, .35f);
            shadow.effectDistance = new Vector2(4, -5);
            var group = root.gameObject.AddComponent<CanvasGroup>();
            // Views ignore raycasts so they never catch the pointer during a drag or drop.
            group.blocksRaycasts = group.interactable = false;
            group.alpha = ghost ? .8f : 1f;
            // Ghosts get no label, so their Count is null; only non-ghost views ever have their
            // text set.
            var quantity = ghost ? null : Scene4PlayableUI.Text(root, "Quantity", "", Shop.DisplayFont, 26, root.sizeDelta.x * .5f - 22, root.sizeDelta.y * .5f + 12, 60, 36, Scene4PlayableUI.Ink, TextAlignmentOptions.Center);
            return new View { Root = root, Count = quantity };
        }
        /// <summary>
        /// The existing ghost is cancelled first, so there is at most one.
        /// </summary>
        public void BeginGhost(Sprite sprite, int glyph) { CancelGhost(); PrepareDragLayer(); ActiveGhost = CreateView(DragLayer, "DraggedProduct", sprite, glyph, true).Root; }
        public void PrepareDragLayer()
        {
            if (DragLayer == null) return;
            var group = DragLayer.GetComponent<CanvasGroup>();
            if (group == null) group = DragLayer.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 1;
            group.interactable = false;
            group.blocksRaycasts = false;
            var canvas = DragLayer.GetComponent<Canvas>();
            if (canvas == null) canvas = DragLayer.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            // The layer's own sorting is kept at 130 or higher and above the root canvas, so the
            // ghost draws over the rest of the UI.
            canvas.sortingOrder = Mathf.Max(130, canvas.rootCanvas.sortingOrder + 1);
        }
        public void MoveGhost(Vector2 screen, Camera camera)
        {
            var rootCanvas = DragLayer != null ? DragLayer.GetComponentInParent<Canvas>().rootCanvas : null;
            // The caller's camera is replaced by the root canvas's camera; overlay canvases need
            // null for RectTransformUtility.
            if (rootCanvas != null) camera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
            if (ActiveGhost && RectTransformUtility.ScreenPointToLocalPointInRectangle(DragLayer, screen, camera, out var local)) ActiveGhost.anchoredPosition = local;
        }
        public void CancelGhost() { if (ActiveGhost) Remove(ActiveGhost); ActiveGhost = null; }
        void Position(View view, Vector2 point)
        {
            var radians = Tilt * Mathf.Deg2Rad;
            var size = view.Root.sizeDelta;
            // Half-extents of the tilted box: 133x133 at -50 gives 133*(0.643+0.766)/2 ≈ 93.7 per
            // axis.
            var rotated = new Vector2(Mathf.Abs(Mathf.Cos(radians)) * size.x + Mathf.Abs(Mathf.Sin(radians)) * size.y, Mathf.Abs(Mathf.Sin(radians)) * size.x + Mathf.Abs(Mathf.Cos(radians)) * size.y) * .5f;
            var rect = DropZone.rect;
            // An axis too small for the item centres it; otherwise the point is clamped so the
            // whole box stays inside. With x from -300 to 300 and a half-extent of 93.7, x=280
            // becomes 206.3.
            view.Root.anchoredPosition = new Vector2(rotated.x * 2 >= rect.width ? rect.center.x : Mathf.Clamp(point.x, rect.xMin + rotated.x, rect.xMax - rotated.x), rotated.y * 2 >= rect.height ? rect.center.y : Mathf.Clamp(point.y, rect.yMin + rotated.y, rect.yMax - rotated.y));
        }
        public void SyncFish(IReadOnlyDictionary<string, int> selection)
        {
            // ToArray takes a snapshot so entries can be removed without changing the dictionary
            // while it is being enumerated.
            foreach (var id in fish.Keys.Where(id => !selection.ContainsKey(id)).ToArray()) { Remove(fish[id].Root); fish.Remove(id); }
            var index = 0;
            foreach (var pair in selection)
            {
                if (!fish.TryGetValue(pair.Key, out var view))
                {
                    view = CreateView(DropZone, "CounterFish_" + pair.Key, Shop.Catalog.FindFish(pair.Key).Icon, 0, false);
                    fish.Add(pair.Key, view);
                    // New fish take slots of six per row, 160 apart from x=110, and each row sits
                    // 12 higher. Index 7 gives x=270 and y=-h/2+12. Existing fish keep their
                    // position but still advance the index.
                    Position(view, new Vector2(110 + index % 6 * 160, -DropZone.rect.height * .5f + index / 6 * 12));
                }
                view.Count.text = "×" + pair.Value;
                index++;
            }
        }
        public void PositionFish(string id, Vector2 point) { if (fish.TryGetValue(id, out var view)) Position(view, point); }
        // Only one product can be in the drag stage; changing quantity updates the same object.
        public void ShowPreview(string id, Sprite sprite, int glyph, int count, Vector2 point)
        {
            // The view is rebuilt only when the id changes; a new count alone reuses the same
            // object.
            if (PreviewId != id || preview == null)
            {
                ClearPreview();
                preview = CreateView(DropZone, "CounterPreview_" + id, sprite, glyph, false);
                PreviewId = id;
            }
            // PreviewId is already set here, so the guard in SetPreviewQuantity passes.
            SetPreviewQuantity(id, count);
            Position(preview, point);
        }
        public void SetPreviewQuantity(string id, int count)
        {
            // Updates for any id other than the current preview are ignored.
            if (preview == null || PreviewId != id) return;
            PreviewCount = count;
            preview.Count.text = "×" + count;
        }
        public void ClearPreview() { if (preview != null) Remove(preview.Root); preview = null; PreviewId = null; PreviewCount = 0; }
        public void ClearAll()
        {
            CancelGhost();
            ClearPreview();
            // The fish views are children of DropZone, so the dictionary is emptied along with
            // them.
            fish.Clear();
            if (DropZone != null) Scene4PlayableUI.Clear(DropZone);
        }
        /// <summary>
        /// Deactivating first hides the object at once, because Destroy only takes effect at the
        /// end of the frame; edit mode needs DestroyImmediate.
        /// </summary>
        static void Remove(RectTransform view) { view.gameObject.SetActive(false); if (Application.isPlaying) Destroy(view.gameObject); else DestroyImmediate(view.gameObject); }
        /// <summary>
        /// Dropping the ghost on disable keeps it from lingering on the drag layer.
        /// </summary>
        void OnDisable() { CancelGhost(); }
        sealed class View { public RectTransform Root; public TMP_Text Count; }
    }
}

/*
 * Builds uGUI elements from code using a top-left coordinate system, where x grows right and y
 * grows down. Rect creates that layout. Art, Text, Button and Scroll each start from a Rect and
 * add components to it. Button combines Art for its background with Text for its label. Text
 * searches upward for a Scene4PlayableShop so the shop can pick a font for each size. Clear, Label
 * and Selected change elements after they are created. The only shared state is the two colours.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fishing.Shop
{
    /// <summary>Small prefab-free UI helpers kept together so the scene object stays a controller, not a factory.</summary>
    public static class Scene4PlayableUI
    {
        /// <summary>
        /// Ink is the default text colour and the dark label colour for buttons. Teal colours the
        /// selection outline added by Selected.
        /// </summary>
        public static readonly Color Ink = new Color32(68, 42, 24, 255);
        public static readonly Color Teal = new Color32(38, 111, 111, 255);

        public static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            var rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Pivot and anchors both sit at the parent's top-left, and y is negated. For example,
            // x=10, y=40 puts the element's top-left corner 10 units right of and 40 units below
            // the parent's top-left.
            rect.pivot = new Vector2(0, 1);
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        public static Image Art(Transform parent, string name, Sprite sprite, float x, float y, float w, float h, Color? tint = null)
        {
            var img = Rect(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = tint ?? Color.white;
            // Decorative images do not catch raycasts, so clicks pass through to whatever is
            // behind them. Button turns raycasts back on for its own background.
            img.raycastTarget = false;
            return img;
        }

        public static TMP_Text Text(Transform parent, string name, string value, TMP_FontAsset font, float size, float x, float y, float w, float h, Color? color = null, TextAlignmentOptions align = TextAlignmentOptions.Center)
        {
            var text = Rect(parent, name, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
            // GetComponentInParent checks the parent itself and then its ancestors. If no shop is
            // found, the passed font is used unchanged.
            var shop = parent.GetComponentInParent<Scene4PlayableShop>();
            text.font = shop != null ? shop.FontForSize(size, font) : font;
            text.fontSize = size; text.text = value; text.color = color ?? Ink; text.alignment = align;
            // Normal wrapping plus ellipsis overflow keeps long strings inside the fixed box.
            // Turning rich text off makes any tags show as plain characters.
            text.raycastTarget = false; text.textWrappingMode = TextWrappingModes.Normal; text.overflowMode = TextOverflowModes.Ellipsis;
            text.richText = false; text.margin = new Vector4(3, 2, 3, 2);
            return text;
        }

        public static Button Button(Transform parent, string name, string label, Sprite sprite, TMP_FontAsset font, float size, float x, float y, float w, float h, Action click = null, bool lightText = false)
        {
            var background = Art(parent, name, sprite, x, y, w, h);
            // The background image is the button's only raycast target and its colour-tint target.
            background.raycastTarget = true;
            var button = background.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            var colors = button.colors;
            colors.highlightedColor = new Color(1f, .96f, .83f); colors.pressedColor = new Color(.68f, .82f, .8f); colors.selectedColor = Color.white; colors.disabledColor = new Color(.55f, .55f, .55f, .65f);
            button.colors = colors;
            // With navigation set to None, keyboard or gamepad input does not move selection
            // between these buttons.
            var navigation = button.navigation; navigation.mode = Navigation.Mode.None; button.navigation = navigation;
            // The label is inset 5 units on the sides and 3 on the top and bottom. For a 120×40
            // button the label box is 110×34 at (5,3).
            Text(background.transform, "Label", label, font, size, 5, 3, w - 10, h - 6, lightText ? new Color32(255, 240, 205, 255) : Ink, TextAlignmentOptions.Center);
            // A listener is added only when a callback is given. The click sound plays before the
            // callback runs.
            if (click != null) button.onClick.AddListener(() => { UIAudioPlayer.PlayClick(); click(); });
            return button;
        }

        public static ScrollRect Scroll(Transform parent, string name, float x, float y, float w, float h, out RectTransform content)
        {
            var viewport = Rect(parent, name, x, y, w, h);
            // The nearly transparent image gives the empty parts of the viewport a raycast
            // surface, so dragging there still scrolls.
            var mask = viewport.gameObject.AddComponent<Image>(); mask.color = new Color(1, 1, 1, .003f);
            viewport.gameObject.AddComponent<RectMask2D>();
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            // Scrolling is vertical only and clamped, so content cannot be pulled past its edges.
            scroll.viewport = viewport; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 45; scroll.decelerationRate = .05f;
            // Content starts at exactly the viewport's size, so nothing scrolls until the caller
            // makes it taller.
            content = Rect(viewport, "Content", 0, 0, w, h); scroll.content = content;
            return scroll;
        }

        public static void Clear(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i).gameObject;
                // In play mode Destroy is deferred until the end of the frame, so the child is
                // deactivated first to hide it immediately. Edit mode requires DestroyImmediate.
                child.SetActive(false);
                if (Application.isPlaying) UnityEngine.Object.Destroy(child);
                else UnityEngine.Object.DestroyImmediate(child);
            }
        }

        /// <summary>
        /// Updates the first TMP_Text under the button, including inactive ones. For a Button made
        /// above, that is the label created by Text.
        /// </summary>
        public static void Label(Button button, string label) { button.GetComponentInChildren<TMP_Text>(true).text = label; }
        public static void Selected(Button button, bool selected)
        {
            var outline = button.GetComponent<Outline>();
            // The outline is created on the first call only, so a button that has never been
            // passed to Selected has no outline. Later calls just toggle it on or off.
            if (outline == null) { outline = button.gameObject.AddComponent<Outline>(); outline.effectColor = Teal; outline.effectDistance = new Vector2(3, -3); }
            outline.enabled = selected;
        }
    }
}

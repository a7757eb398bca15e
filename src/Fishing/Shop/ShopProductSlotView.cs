/*
 * Presents one shop slot. ShowEmpty blanks the slot and disables selection. Display fills the
 * title, detail and badge, tints the background by selection state and sets the buttons'
 * interactable flags. Exactly one of Portrait and Glyph is shown: the Portrait when an icon sprite
 * is given and the Glyph otherwise. Button listeners are not wired here.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fishing.Shop
{
    public sealed class ShopProductSlotView : MonoBehaviour
    {
        public Image Background;
        public Image Portrait;
        public ShopItemGlyph Glyph;
        public TMP_Text Title;
        public TMP_Text Detail;
        public TMP_Text Badge;
        public Button SelectButton;
        public Button PlusButton;
        public Button MinusButton;
        public GameObject QuantityControls;
        public Color NormalColor = new Color32(232, 199, 146, 255);
        public Color SelectedColor = new Color32(183, 207, 162, 255);

        public void ShowEmpty()
        {
            gameObject.SetActive(true);
            // Chained assignment clears all three texts.
            Title.text = Detail.text = Badge.text = "";
            Background.color = NormalColor;
            Portrait.gameObject.SetActive(false);
            Glyph.gameObject.SetActive(false);
            QuantityControls.SetActive(false);
            SelectButton.interactable = false;
        }

        public void Display(string title, string detail, string badge, Sprite icon, int glyph, bool selected,
            bool selectable, bool quantityControls = false, bool canAdd = false, bool canRemove = false)
        {
            gameObject.SetActive(true);
            Title.text = title;
            Detail.text = detail;
            Badge.text = badge;
            Background.color = selected ? SelectedColor : NormalColor;
            Portrait.sprite = icon;
            Portrait.gameObject.SetActive(icon != null);
            Glyph.Kind = glyph;
            Glyph.gameObject.SetActive(icon == null);
            // Kind is a plain field, so without this the glyph would keep its previous mesh.
            Glyph.SetVerticesDirty();
            SelectButton.interactable = selectable;
            QuantityControls.SetActive(quantityControls);
            PlusButton.interactable = canAdd;
            // The quantity buttons stay disabled unless the caller passes canAdd or canRemove.
            MinusButton.interactable = canRemove;
        }
    }
}

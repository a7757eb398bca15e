/*
 * Relays pointer enter and exit on one loadout slot to the owner panel, which shows a tooltip for
 * Index beside this rect or hides it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Fishing.Shop
{
    public sealed class LoadoutSlotHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Scene4EquipmentLoadoutPanel Owner;
        public int Index;

        public void OnPointerEnter(PointerEventData eventData)
        {
            Owner?.ShowTooltip(Index, (RectTransform)transform);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Owner?.HideTooltip();
        }
    }
}

/*
 * Turns a UI element into a drop slot that accepts only items CraftingModuleUtility judges
 * researchable, and passes each accepted item to OnModulePlaced. Drops come in through
 * OnItemDropped or through Unity's OnDrop, which reads the item from the dragged object's
 * InventoryDragHandler. While an acceptable item is dragged over the slot, its Image is tinted;
 * leaving the slot restores the stored normal colour.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.UI;
using VelteDor.Shared.Items;

namespace VelteDor.Client.Services.Crafting
{
    public class CraftingResearchSlot : MonoBehaviour, IItemDropTarget, IDropHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public const string SlotStorageId = "CraftingResearchSlot";

        private static readonly Color HighlightColor = new Color(0.28f, 0.48f, 0.62f, 0.95f);

        private Image _slotImage;
        /// <summary>
        /// Captured from the Image in Awake and replaced by SetNormalColor, so OnPointerExit
        /// restores the latest colour.
        /// </summary>
        private Color _normalColor;

        /// <summary>
        /// The slot does not move or store the item itself; it only hands it to this delegate, and
        /// nothing happens when the delegate is unset.
        /// </summary>
        public Action<ItemInstance> OnModulePlaced;

        public string StorageId => SlotStorageId;

        private void Awake()
        {
            _slotImage = GetComponent<Image>();
            if (_slotImage != null)
                _normalColor = _slotImage.color;
        }

        public bool CanAcceptItem(ItemInstance item)
        {
            return CraftingModuleUtility.IsResearchableModule(item);
        }

        public void OnItemDropped(ItemInstance item)
        {
            OnModulePlaced?.Invoke(item);
        }

        public void OnDrop(PointerEventData eventData)
        {
            if (eventData.pointerDrag == null)
                return;

            var handler = eventData.pointerDrag.GetComponent<InventoryDragHandler>();
            // A dragged object without a handler or item, or an item that is not researchable, is
            // ignored silently.
            if (handler?.Item != null && CanAcceptItem(handler.Item))
                OnItemDropped(handler.Item);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The highlight is applied only while a drag is in progress.
            if (!eventData.dragging || _slotImage == null)
                return;

            var handler = eventData.pointerDrag != null
                ? eventData.pointerDrag.GetComponent<InventoryDragHandler>()
                : null;
            if (handler != null && handler.Item != null && CanAcceptItem(handler.Item))
                _slotImage.color = HighlightColor;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // The colour is restored on every exit, even if no highlight was applied.
            if (_slotImage != null)
                _slotImage.color = _normalColor;
        }

        public void SetNormalColor(Color color)
        {
            _normalColor = color;
            if (_slotImage != null)
                _slotImage.color = color;
        }
    }
}

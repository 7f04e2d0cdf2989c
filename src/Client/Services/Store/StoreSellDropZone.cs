/*
 * Accepts inventory items dropped onto a UI zone and passes them to whoever listens on
 * OnItemStaged. Items arrive by two paths: the inventory drag pipeline calls OnItemDropped
 * directly, or a Unity EventSystem drop reads the item from the dragged object's
 * InventoryDragHandler. Both paths go through CanAcceptItem before the item is passed on. While a
 * drag the zone would accept hovers over it, the zone's Image takes the highlight color, and
 * leaving the zone restores the normal color.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI;
using VelteDor.Shared.Items;

namespace VelteDor.Client.Services.Store
{
    /// <summary>
    /// 独立商店出售区：只接收玩家背包拖入的物品，不依赖商店 UI 是否打开。
    /// </summary>
    public sealed class StoreSellDropZone : MonoBehaviour, IItemDropTarget, IDropHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// StorageId returns this fixed value, so every instance of the zone reports the same
        /// storage id.
        /// </summary>
        public const string ZoneStorageId = "StoreSellZone";

        private static readonly Color HighlightColor = new Color(0.22f, 0.34f, 0.24f, 0.92f);

        private Image _zoneImage;
        /// <summary>
        /// Captured from the Image in Awake, restored on pointer exit, and replaced by
        /// SetNormalColor.
        /// </summary>
        private Color _normalColor;

        public Action<ItemInstance> OnItemStaged;
        /// <summary>
        /// Optional extra filter, checked last in CanAcceptItem; when null, every item that passes
        /// the other checks is accepted.
        /// </summary>
        public Func<ItemInstance, bool> CanStageItem;

        public string StorageId => ZoneStorageId;

        private void Awake()
        {
            _zoneImage = GetComponent<Image>();
            if (_zoneImage != null)
                _normalColor = _zoneImage.color;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: a null item, DefinitionId 1, a
        /// missing InventoryManager or an inaccessible source storage, then the optional
        /// CanStageItem. For example, an accessible item with DefinitionId 5 and no filter set
        /// returns true.
        /// </summary>
        public bool CanAcceptItem(ItemInstance item)
        {
            if (item == null)
                return false;
            if (item.DefinitionId == 1)
                return false;
            if (InventoryManager.Instance == null || !InventoryManager.Instance.IsStorageAccessible(item.StorageId))
                return false;
            return CanStageItem == null || CanStageItem(item);
        }

        /// <summary>由库存拖拽管线调用，必须是完整 ItemInstance 而非物品 ID。</summary>
        public void OnItemDropped(ItemInstance item)
        {
            // Rechecked here because the drag pipeline can call this method directly, without
            // going through OnDrop.
            if (!CanAcceptItem(item))
                return;
            OnItemStaged?.Invoke(item);
        }

        // ===== EventSystem 鼠标拖拽（优先使用 drag handler 上的实例）=====
        public void OnDrop(PointerEventData eventData)
        {
            if (eventData.pointerDrag == null)
                return;

            var dragHandler = eventData.pointerDrag.GetComponent<InventoryDragHandler>();
            if (dragHandler?.Item == null)
                return;

            // OnItemDropped runs CanAcceptItem again, so a drop that arrives this way is checked
            // twice.
            if (CanAcceptItem(dragHandler.Item))
                OnItemDropped(dragHandler.Item);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Only an active drag that would be accepted highlights the zone; a plain hover
            // changes nothing.
            if (!eventData.dragging || _zoneImage == null)
                return;
            var dragHandler = eventData.pointerDrag != null
                ? eventData.pointerDrag.GetComponent<InventoryDragHandler>()
                : null;
            if (dragHandler != null && dragHandler.Item != null && CanAcceptItem(dragHandler.Item))
                _zoneImage.color = HighlightColor;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Restores the color unconditionally, even if the zone was never highlighted.
            if (_zoneImage != null)
                _zoneImage.color = _normalColor;
        }

        public void SetNormalColor(Color color)
        {
            // Also applied at once, so the new color shows without waiting for a pointer exit.
            _normalColor = color;
            if (_zoneImage != null)
                _zoneImage.color = color;
        }
    }
}

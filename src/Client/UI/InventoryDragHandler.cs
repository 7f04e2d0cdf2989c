using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Makes an item icon draggable. While dragged, a copy of the icon follows the pointer; drop
    /// targets read <see cref="Item"/> from <c>eventData.pointerDrag</c> in their OnDrop. On release
    /// over an <see cref="IItemDropTarget"/> that accepts the item, <see cref="OnItemDroppedOnTarget"/>
    /// is raised with the target's storage id when a callback is set; otherwise the item is handed
    /// to the target directly (targets that implement IDropHandler have already taken it in OnDrop).
    /// </summary>
    public class InventoryDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>The item this icon stands for.</summary>
        public ItemInstance Item { get; set; }

        /// <summary>Raised on a drop over an accepting target: (item, target storage id).</summary>
        public Action<ItemInstance, string> OnItemDroppedOnTarget;

        private const float GhostSize = 56f;

        private GameObject _ghost;
        private RectTransform _ghostRect;
        private Canvas _rootCanvas;

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (Item == null) return;

            Canvas canvas = GetComponentInParent<Canvas>();
            _rootCanvas = canvas != null ? canvas.rootCanvas : null;
            if (_rootCanvas == null) return;

            _ghost = new GameObject("DragGhost", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
            _ghost.transform.SetParent(_rootCanvas.transform, false);
            // Its own canvas keeps the ghost above every window; it never takes raycasts, so the
            // target under the pointer still receives the drop.
            Canvas ghostCanvas = _ghost.GetComponent<Canvas>();
            ghostCanvas.overrideSorting = true;
            ghostCanvas.sortingOrder = 1100;
            CanvasGroup group = _ghost.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.alpha = 0.8f;

            _ghostRect = _ghost.GetComponent<RectTransform>();
            _ghostRect.anchorMin = new Vector2(0.5f, 0.5f);
            _ghostRect.anchorMax = new Vector2(0.5f, 0.5f);
            _ghostRect.pivot = new Vector2(0.5f, 0.5f);
            _ghostRect.sizeDelta = new Vector2(GhostSize, GhostSize);

            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(_ghost.transform, false);
            RectTransform iconRect = iconGo.GetComponent<RectTransform>();
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = Vector2.zero;
            iconRect.offsetMax = Vector2.zero;
            Image icon = iconGo.GetComponent<Image>();
            icon.sprite = FindIconSprite();
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            MoveGhost(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            MoveGhost(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            DestroyGhost();
            if (Item == null) return;

            IItemDropTarget target = FindTargetUnderPointer(eventData);
            if (target == null || !target.CanAcceptItem(Item)) return;

            if (OnItemDroppedOnTarget != null)
            {
                OnItemDroppedOnTarget(Item, target.StorageId);
                return;
            }

            // IDropHandler targets took the item in their OnDrop already; the action bar slot's
            // OnDrop is empty on purpose and relies on this direct hand-over.
            if (!(target is IDropHandler) || target is ActionBarSlot)
                target.OnItemDropped(Item);
        }

        private void OnDisable()
        {
            DestroyGhost();
        }

        private void MoveGhost(PointerEventData eventData)
        {
            if (_ghostRect == null || _rootCanvas == null) return;
            // Screen point to root-canvas units, measured from the screen centre.
            float scale = Mathf.Max(0.01f, _rootCanvas.scaleFactor);
            Vector2 centre = new Vector2(Screen.width, Screen.height) * 0.5f;
            _ghostRect.anchoredPosition = (eventData.position - centre) / scale;
        }

        private void DestroyGhost()
        {
            if (_ghost != null)
                Destroy(_ghost);
            _ghost = null;
            _ghostRect = null;
        }

        /// <summary>The first Image on this object or its children that shows a sprite.</summary>
        private Sprite FindIconSprite()
        {
            foreach (Image image in GetComponentsInChildren<Image>())
            {
                if (image.sprite != null)
                    return image.sprite;
            }
            return null;
        }

        private IItemDropTarget FindTargetUnderPointer(PointerEventData eventData)
        {
            EventSystem es = EventSystem.current;
            if (es == null) return null;

            var results = new List<RaycastResult>();
            es.RaycastAll(eventData, results);
            // Results run front to back; the icon itself is skipped so a container does not
            // receive an item dropped back where it came from.
            for (int i = 0; i < results.Count; i++)
            {
                GameObject hit = results[i].gameObject;
                if (hit == null || hit.transform.IsChildOf(transform)) continue;
                IItemDropTarget target = ItemDropTargetUtility.FindFromRaycast(hit);
                if (target != null)
                    return target;
            }
            return null;
        }
    }
}

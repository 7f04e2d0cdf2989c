using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>Grid / contact panel drag. Ignores drags when the pointer is on a <see cref="Button"/>.</summary>
    public class RadarTopLeftDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform Panel;
        public System.Action DragEnded;
        private RadarHudView _owner;
        private bool _isContact;
        private bool _active;
        private Vector2 _pointerStartScreen;
        private Vector2 _startAnchored;
        public void Init(RadarHudView owner, bool isContact)
        {
            _owner = owner;
            _isContact = isContact;
        }
        public void OnBeginDrag(PointerEventData eventData)
        {
            // This is reset first, so a rejected drag cannot leave an earlier drag's state active.
            _active = false;
            if (Panel == null)
            {
                return;
            }

            // A drag that starts on a button, or on anything inside one, never becomes active, so
            // the end-drag handler then does nothing.
            if (eventData.pointerPress != null && eventData.pointerPress.GetComponentInParent<Button>() != null)
            {
                return;
            }

            _active = true;
            if (_owner != null)
            {
                if (_isContact)
                {
                    _owner.IsContactDragging = true;
                }
                else
                {
                    _owner.IsGridDragging = true;
                }
            }
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas != null) UIWindowStack.BringToFront(canvas);
            // Both start values are stored, so each frame moves the panel by the total offset from
            // the start rather than adding up small steps.
            _pointerStartScreen = eventData.position;
            _startAnchored = Panel.anchoredPosition;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_active || Panel == null)
            {
                return;
            }

            RectTransform parentRect = Panel.parent as RectTransform;
            if (parentRect == null)
            {
                return;
            }

            Vector2 localCur;
            Vector2 localStart;
            // Both points are mapped through the same parent rectangle and camera every frame, so
            // the offset stays correct even if the parent moves or scales mid-drag. If either
            // point falls outside the plane, the frame is skipped and the panel keeps its last
            // position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, eventData.position, eventData.pressEventCamera, out localCur) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, _pointerStartScreen, eventData.pressEventCamera, out localStart))
            {
                return;
            }

            Vector2 delta = localCur - localStart;
            Panel.anchoredPosition = _startAnchored + delta;
            // Clamping runs after the move so the panel always ends the frame inside the parent,
            // using the 10-unit margin.
            MovableUIClamp.ClampToParent(Panel, parentRect, 10f);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // Without this guard, ending an ignored drag would clear the owner's dragging flag and
            // fire DragEnded.
            if (!_active)
            {
                return;
            }
            _active = false;
            if (_owner != null)
            {
                if (_isContact)
                {
                    _owner.IsContactDragging = false;
                }
                else
                {
                    _owner.IsGridDragging = false;
                }
            }
            DragEnded?.Invoke();
        }
    }
}

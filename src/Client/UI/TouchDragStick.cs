/*
 * Turns presses and drags on a round background into a knob position and two axis values.
 * Configure must run first; until it does, OnDrag returns early and end events report nothing
 * because the callback is null. Press and drag share one path: the pointer is mapped into the
 * background's local space, clamped to the radius, and reported as each coordinate divided by that
 * radius. Release or drag end puts the knob back at the center and reports (0, 0).
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace VelteDor.Client.UI
{
    /// <summary>Drag stick with centered handle; outputs -1..1 from stick center.</summary>
    public class TouchDragStick : MonoBehaviour, IPointerDownHandler, IDragHandler, IEndDragHandler, IPointerUpHandler
    {
        private RectTransform _background;
        private RectTransform _knob;
        private float _maxRadius;
        private System.Action<float, float> _onChanged;

        public void Configure(RectTransform background, RectTransform knob, float maxRadius, System.Action<float, float> onChanged)
        {
            _background = background;
            _knob = knob;
            // The floor of 8 keeps the divisor in OnDrag well above zero; a requested radius of 2
            // becomes 8.
            _maxRadius = Mathf.Max(8f, maxRadius);
            _onChanged = onChanged;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            OnDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_background == null || _knob == null)
                return;

            // When the point cannot be mapped into the background, the knob stays put and no value
            // is reported.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _background, eventData.position, eventData.pressEventCamera, out var local))
                return;

            // Worked example with radius 72: a local point of (144, 0) clamps to (72, 0), giving h
            // = 1 and v = 0. Because the magnitude is clamped, h² + v² never exceeds 1.
            Vector2 clamped = Vector2.ClampMagnitude(local, _maxRadius);
            _knob.anchoredPosition = clamped;

            float h = clamped.x / _maxRadius;
            float v = clamped.y / _maxRadius;
            _onChanged?.Invoke(h, v);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Lifting without passing the drag threshold still recenters and reports zero.
            OnEndDrag(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (_knob != null)
                _knob.anchoredPosition = Vector2.zero;

            _onChanged?.Invoke(0f, 0f);
        }
    }
}

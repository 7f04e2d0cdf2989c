using UnityEngine;
using UnityEngine.EventSystems;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Corner grip that resizes a window panel while dragged. The opposite corner stays where it
    /// is, and the size stays between <see cref="MinSize"/> and <see cref="MaxSize"/>.
    /// Created by <see cref="ServiceUIHelper.CreateResizeHandle"/>.
    /// </summary>
    public class WindowResizeHandler : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler
    {
        public enum ResizeCorner
        {
            BottomRight,
            BottomLeft
        }

        /// <summary>Smallest window size in canvas units.</summary>
        public Vector2 MinSize = new Vector2(200f, 150f);
        /// <summary>Largest window size in canvas units.</summary>
        public Vector2 MaxSize = new Vector2(3840f, 2160f);

        /// <summary>The window resized; defaults to the parent of the handle.</summary>
        public RectTransform Target;
        public ResizeCorner Corner = ResizeCorner.BottomRight;

        private void Awake()
        {
            if (Target == null)
                Target = transform.parent as RectTransform;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Grabbing the grip focuses the window like a click on its body.
            if (Target != null)
                UIWindowStack.BringToFront(Target.GetComponentInParent<Canvas>());
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Target == null) return;

            Canvas canvas = Target.GetComponentInParent<Canvas>();
            // Screen pixels are turned into canvas units.
            float scale = canvas != null ? Mathf.Max(0.01f, canvas.scaleFactor) : 1f;
            Vector2 delta = eventData.delta / scale;

            // Dragging right (or left for the left corner) widens; dragging down makes it taller.
            float signX = Corner == ResizeCorner.BottomLeft ? -1f : 1f;
            Vector2 size = Target.rect.size;
            Vector2 wanted = new Vector2(size.x + delta.x * signX, size.y - delta.y);
            Vector2 clamped = new Vector2(
                Mathf.Clamp(wanted.x, MinSize.x, Mathf.Max(MinSize.x, MaxSize.x)),
                Mathf.Clamp(wanted.y, MinSize.y, Mathf.Max(MinSize.y, MaxSize.y)));
            Vector2 change = clamped - size;
            if (Mathf.Abs(change.x) < 0.001f && Mathf.Abs(change.y) < 0.001f) return;

            // sizeDelta grows by the same amount as the rect for point and stretched anchors alike.
            Target.sizeDelta += change;
            // Shift by the pivot's share so the top edge and the far side stay in place.
            Vector2 pivot = Target.pivot;
            float shiftX = Corner == ResizeCorner.BottomLeft ? -change.x * (1f - pivot.x) : change.x * pivot.x;
            Target.anchoredPosition += new Vector2(shiftX, -change.y * (1f - pivot.y));
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Brings managed screen-space UI windows to the front when the player clicks / taps / releases a finger on them.
    /// Newest focus wins by raising <see cref="Canvas.sortingOrder"/> within a stable band.
    /// </summary>
    public static class UIWindowStack
    {
        /// <summary>
        /// Managed windows occupy sortingOrder 150 to 950; the stack index is added to the base.
        /// </summary>
        private const int BaseSortingOrder = 150;
        private const int MaxSortingOrder = 950;

        private static UIWindowStackDriver _driver;

        /// <summary>
        /// Hidden host object whose Update polls pointer input each frame for the static stack.
        /// </summary>
        private sealed class UIWindowStackDriver : MonoBehaviour
        {
            private void Update()
            {
                // Clicks are ignored while text is being typed so focus does not change mid-entry.
                if (ScreenLogger.IsTyping) return;
                
                UnityEngine.InputSystem.Mouse mouse = UnityEngine.InputSystem.Mouse.current;
                if (mouse != null && mouse.leftButton.wasPressedThisFrame)
                {
                    HandlePointerDown(mouse.position.ReadValue());
                    // When a mouse press is handled, a touch press in the same frame is not also
                    // handled.
                    return;
                }

                UnityEngine.InputSystem.Touchscreen touch = UnityEngine.InputSystem.Touchscreen.current;
                if (touch != null && touch.primaryTouch.press.wasPressedThisFrame)
                    HandlePointerDown(touch.primaryTouch.position.ReadValue());
            }
        }

        /// <summary>Bottom → top draw order (last = front-most).</summary>
        private static readonly List<Canvas> Stack = new List<Canvas>();

        /// <summary>Whether this canvas is already registered as a managed window root.</summary>
        public static bool IsManaged(Canvas canvas)
        {
            return canvas != null && Stack.Contains(canvas);
        }

        /// <summary>Creates the pointer listener (once). Safe to call repeatedly.</summary>
        public static void EnsureDriver()
        {
            if (_driver != null) return;

            GameObject go = new GameObject("UIWindowStackDriver");
            // Survives scene loads so one listener serves the whole session.
            Object.DontDestroyOnLoad(go);
            _driver = go.AddComponent<UIWindowStackDriver>();
        }

        /// <summary>Resolves the owning canvas for a root object or any child (e.g. use from ShowPanel).</summary>
        public static Canvas ResolveCanvas(GameObject canvasOrChild)
        {
            if (canvasOrChild == null) return null;
            Canvas direct = canvasOrChild.GetComponent<Canvas>();
            // A Canvas on the object itself wins over any ancestor canvas.
            return direct != null ? direct : canvasOrChild.GetComponentInParent<Canvas>();
        }

        /// <summary>Call when a window opens so it draws above other managed windows immediately.</summary>
        public static void NotifyOpened(GameObject canvasOrChild)
        {
            Canvas canvas = ResolveCanvas(canvasOrChild);
            if (canvas == null) return;

            EnsureDriver();
            BringToFront(canvas);
        }

        /// <summary>Call when a window closes or is destroyed to drop it from the stack.</summary>
        public static void NotifyClosed(GameObject canvasOrChild)
        {
            Canvas canvas = ResolveCanvas(canvasOrChild);
            if (canvas == null) return;
            Remove(canvas);
        }

        /// <summary>Raises <paramref name="canvas"/> to the top of the window stack and refreshes sorting.</summary>
        public static void BringToFront(Canvas canvas)
        {
            if (canvas == null) return;

            EnsureDriver();

            // This add, then remove-and-add, leaves the canvas exactly once, at the end of the
            // list, which is front-most.
            if (!Stack.Contains(canvas)) Stack.Add(canvas);

            Stack.Remove(canvas);
            Stack.Add(canvas);
            ApplySortingOrders();
        }

        /// <summary>Removes a managed canvas from the focus stack (call when destroyed or deactivated).</summary>
        public static void Remove(Canvas canvas)
        {
            if (canvas == null) return;
            if (!Stack.Remove(canvas)) return;
            ApplySortingOrders();
        }

        /// <summary>
        /// Windows past index 800 all clamp to 950 and then share one order, so their relative draw
        /// order is no longer set by focus.
        /// </summary>
        private static void ApplySortingOrders()
        {
            for (int i = 0; i < Stack.Count; i++)
            {
                Canvas c = Stack[i];
                // Destroyed canvases compare equal to null through Unity's overload; they are
                // skipped here and pruned afterwards so indices stay stable during the loop.
                if (c == null) continue;
                int order = BaseSortingOrder + i;
                if (order > MaxSortingOrder) order = MaxSortingOrder;
                c.sortingOrder = order;
            }

            PruneDestroyed();
        }

        private static void PruneDestroyed()
        {
            for (int i = Stack.Count - 1; i >= 0; i--)
            {
                if (Stack[i] == null) Stack.RemoveAt(i);
            }
        }

        /// <summary>Clears focus state (e.g. new game session / domain reload in editor play mode).</summary>
        public static void ResetForSession()
        {
            // Does not reset sortingOrder on canvases already assigned.
            Stack.Clear();
        }

        internal static void HandlePointerDown(Vector2 screenPosition)
        {
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            // Raycasting needs an EventSystem, so without one a click changes nothing.
            if (es == null) return;

            PruneDestroyed();
            // With no managed windows there is nothing to raise, so the raycast is skipped.
            if (Stack.Count == 0) return;

            var pointer = new UnityEngine.EventSystems.PointerEventData(es)
            {
                position = screenPosition
            };
            var results = new List<UnityEngine.EventSystems.RaycastResult>();
            es.RaycastAll(pointer, results);
            if (results.Count == 0) return;

            // Raycast results come sorted front to back, so the first hit owned by a managed
            // canvas is the window under the pointer; hits on unmanaged canvases are passed over.
            for (int i = 0; i < results.Count; i++)
            {
                var go = results[i].gameObject;
                // GetComponentInParent includes the hit object itself, so a hit directly on a
                // canvas resolves to that canvas.
                Canvas owner = go.GetComponentInParent<Canvas>();
                if (owner == null || !IsManaged(owner)) continue;

                BringToFront(owner);
                return;
            }
        }
    }
}

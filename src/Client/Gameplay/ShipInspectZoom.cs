/*
 * Gathers inspection zoom input each frame and passes it to the ship camera as one signed percent,
 * but only while the camera is in inspection mode or its hangar camera is locked. A two-finger
 * pinch that is not over UI takes priority. Otherwise the mouse wheel and the zoom keys are added
 * together, provided the pointer is not over raycast-targeted UI. The pinch code keeps the
 * previous finger distance between frames, so the first pinch frame only records a baseline. The
 * zoom-in key, scrolling up and spreading the fingers all give positive values.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using TMPro;
using VelteDor.Client.UI;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Pinch / wheel / keys → <see cref="ShipCamera.ApplyInspectionZoomPercent"/> (ship-fit scalar, not raw FOV/pinch).
    /// Runs before <see cref="ShipCamera"/> (DefaultExecutionOrder 5).
    /// </summary>
    [DefaultExecutionOrder(5)]
    public sealed class ShipInspectZoom : MonoBehaviour
    {
        /// <summary>
        /// One wheel step adds 0.14, and larger scroll values scale this up to at most four times.
        /// </summary>
        private const float WheelZoomPercentPerDetent = 0.14f;
        private const float KeyZoomPercentPerSecond = 0.75f;
        private const float PinchZoomPercentPerPixel = 0.004f;
        /// <summary>
        /// Scroll amount that counts as one wheel step; scrollY is divided by it before clamping.
        /// </summary>
        private const float ScrollUnitReference = 3f;

        private bool _pinchActive;
        /// <summary>
        /// Finger distance in pixels from the previous pinch frame; it is only meaningful while
        /// _pinchActive is true.
        /// </summary>
        private float _lastPinchDistance;

        private static readonly System.Collections.Generic.List<RaycastResult> UiRaycastScratch = new();

        private void LateUpdate()
        {
            var cam = ShipCamera.Active;
            if (cam == null || (!cam.IsInspectionMode && !cam.IsHangarCameraLocked))
            {
                _pinchActive = false;
                return;
            }

            if (HangarModuleMoveGizmo.IsDragging || ScreenLogger.IsTyping || IsInputFieldFocused())
            {
                _pinchActive = false;
                return;
            }

            var inspectPercent = 0f;
            // While a pinch is active the wheel and keys are ignored for that frame, so touch zoom
            // never adds to other input.
            if (TryReadPinchPercent(out var pinchPercent))
            {
                inspectPercent += pinchPercent;
            }
            else if (!IsPointerOverBlockingUi(ReadPointerPosition()))
            {
                inspectPercent += ReadWheelZoomPercent();
                inspectPercent += ReadKeyZoomPercent();
            }

            // Near-zero sums are dropped, so the camera is not called on idle frames.
            if (Mathf.Abs(inspectPercent) > 0.0001f)
                cam.ApplyInspectionZoomPercent(inspectPercent);
        }

        private float ReadKeyZoomPercent()
        {
            var zoom = 0f;
            // Key zoom runs at 0.75 per second times the frame time, so its speed does not depend
            // on frame rate; holding both keys cancels out to zero.
            if (GameKeybinds.IsPressed(GameKeybindAction.InspectZoomIn, false))
                zoom += KeyZoomPercentPerSecond * Time.deltaTime;
            if (GameKeybinds.IsPressed(GameKeybindAction.InspectZoomOut, false))
                zoom -= KeyZoomPercentPerSecond * Time.deltaTime;
            return zoom;
        }

        private float ReadWheelZoomPercent()
        {
            var mouse = Mouse.current;
            if (mouse == null)
                return 0f;

            var scrollY = mouse.scroll.ReadValue().y;
            // A scroll smaller than 0.01 in magnitude counts as no scroll.
            if (Mathf.Abs(scrollY) < 0.01f)
                return 0f;

            var direction = Mathf.Sign(scrollY);
            // With scrollY 120, 120 / 3 = 40 is clamped to 4, giving 0.56. With scrollY 1, max(1,
            // 0.33) = 1, giving 0.14. So any scroll that counts zooms at least one step.
            var magnitude = Mathf.Max(1f, Mathf.Abs(scrollY) / ScrollUnitReference);
            magnitude = Mathf.Min(magnitude, 4f);
            return direction * WheelZoomPercentPerDetent * magnitude;
        }

        private bool TryReadPinchPercent(out float zoomPercent)
        {
            zoomPercent = 0f;
            var touch = Touchscreen.current;
            if (touch == null)
            {
                _pinchActive = false;
                return false;
            }

            var activeCount = 0;
            var p0 = Vector2.zero;
            var p1 = Vector2.zero;
            // The first two pressed touches in the list form the pinch pair; further fingers are
            // counted but their positions are not used.
            foreach (var t in touch.touches)
            {
                if (!t.press.isPressed)
                    continue;
                if (activeCount == 0)
                    p0 = t.position.ReadValue();
                else if (activeCount == 1)
                    p1 = t.position.ReadValue();
                activeCount++;
            }

            if (activeCount < 2)
            {
                _pinchActive = false;
                return false;
            }

            var mid = (p0 + p1) * 0.5f;
            // A pinch centred on raycast-targeted UI is left to the UI and resets tracking, so the
            // next valid frame starts a new baseline.
            if (IsPointerOverBlockingUi(mid))
            {
                _pinchActive = false;
                return false;
            }

            var currentDistance = Vector2.Distance(p0, p1);
            // On the first pinch frame there is no earlier distance, so the method still returns
            // true with zero; this blocks the wheel and keys while only storing the distance.
            if (_pinchActive)
            {
                var distanceDelta = currentDistance - _lastPinchDistance;
                // Fingers spreading makes the distance grow, which gives a positive percent. A 50
                // px spread gives 0.2.
                zoomPercent = distanceDelta * PinchZoomPercentPerPixel;
            }

            _lastPinchDistance = currentDistance;
            _pinchActive = true;
            return true;
        }

        private static Vector2 ReadPointerPosition()
        {
            var mouse = Mouse.current;
            // A connected mouse always takes precedence here. With no mouse and no pressed touch,
            // the screen origin is tested against the UI.
            if (mouse != null)
                return mouse.position.ReadValue();

            var touch = Touchscreen.current;
            if (touch != null && touch.primaryTouch.press.isPressed)
                return touch.primaryTouch.position.ReadValue();

            return Vector2.zero;
        }

        private static bool IsInputFieldFocused()
        {
            var es = EventSystem.current;
            if (es == null)
                return false;
            var go = es.currentSelectedGameObject;
            if (go == null)
                return false;
            return go.GetComponent<TMP_InputField>() != null
                   || go.GetComponent<InputField>() != null;
        }

        /// <summary>
        /// Same test as in ShipInspectDragRotate, but without a pointer id.
        /// </summary>
        private static bool IsPointerOverBlockingUi(Vector2 screenPosition)
        {
            var es = EventSystem.current;
            if (es == null)
                return false;

            UiRaycastScratch.Clear();
            var eventData = new PointerEventData(es) { position = screenPosition };
            es.RaycastAll(eventData, UiRaycastScratch);
            for (var i = 0; i < UiRaycastScratch.Count; i++)
            {
                var g = UiRaycastScratch[i].gameObject.GetComponent<Graphic>();
                if (g != null && g.raycastTarget)
                    return true;
            }

            return false;
        }
    }
}

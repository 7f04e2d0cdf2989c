/*
 * Rotates the followed ship when the user drags with the left mouse button or one finger, but only
 * while the ship camera is in inspection mode or its hangar camera is locked. Each LateUpdate
 * first cancels any drag during a gizmo drag, typing, a focused input field, city inspection or a
 * multi-finger touch. It then either continues the current drag from the pointer's per-frame
 * delta, or starts a drag on a fresh press that is not over raycast-targeted UI. ApplyRotation
 * turns the pixel delta into a camera-relative turn and applies it to the Rigidbody or transform,
 * orbiting the hangar focus point when one exists.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using TMPro;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Whole-ship A3D: left-drag / single-finger-drag rotates around <see cref="ShipCamera.HangarFocusPoint"/> (or ship center), not the lens.
    /// Runs after <see cref="ShipCamera"/> (DefaultExecutionOrder 10).
    /// </summary>
    [DefaultExecutionOrder(10)]
    public sealed class ShipInspectDragRotate : MonoBehaviour
    {
        /// <summary>
        /// Each pixel of drag turns the ship 0.35 degrees, so a 100 px horizontal drag yaws it 35
        /// degrees.
        /// </summary>
        private const float RotateSpeedDegPerPixel = 0.35f;
        private bool _dragging;
        private bool _fromTouch;
        /// <summary>
        /// Id of the finger that started the drag; it stays -1 for a mouse drag, which matches the
        /// pointer id a mouse press reports.
        /// </summary>
        private int _touchId = -1;

        /// <summary>
        /// Reused hit list for UI raycasts, shared by all instances and cleared before each raycast
        /// so no list is allocated per press.
        /// </summary>
        private static readonly System.Collections.Generic.List<RaycastResult> UiRaycastScratch = new();

        private void LateUpdate()
        {
            var cam = ShipCamera.Active;
            if (cam == null || (!cam.IsInspectionMode && !cam.IsHangarCameraLocked))
            {
                _dragging = false;
                return;
            }

            if (HangarModuleMoveGizmo.IsDragging || VelteDor.Client.UI.ScreenLogger.IsTyping || IsInputFieldFocused())
            {
                _dragging = false;
                return;
            }

            if (VelteDor.Client.Services.CityBuilder.CityInspectionController.IsActive)
            {
                _dragging = false;
                return;
            }

            // ShipInspectZoom reads two or more pressed fingers as a pinch, so rotation stops
            // rather than turning the ship during a zoom.
            if (HasMultipleActiveTouches())
            {
                _dragging = false;
                return;
            }

            if (_dragging)
            {
                // The drag ends as soon as its own button or finger is released, or when the
                // finger can no longer be found.
                if (!TryReadDragDelta(out var delta))
                {
                    _dragging = false;
                    return;
                }

                if (delta.sqrMagnitude > 0f)
                    ApplyRotation(cam, delta);
                return;
            }

            // A drag starts only on the frame the mouse button or primary touch goes down; holding
            // a press that began elsewhere does nothing.
            if (!TryReadPressedPointer(out var pressPos, out var fromTouch, out var pointerId))
                return;

            if (fromTouch && HasMultipleActiveTouches())
                return;

            // A press that lands on raycast-targeted UI is left to the UI and never starts a
            // rotation.
            if (IsPointerOverBlockingUi(pressPos, pointerId))
                return;

            _dragging = true;
            _fromTouch = fromTouch;
            _touchId = pointerId;
        }

        private static void ApplyRotation(ShipCamera cam, Vector2 screenDelta)
        {
            var target = cam.FollowTarget;
            if (target == null)
                return;

            // Screen x drives yaw about the camera's up axis and screen y drives pitch about its
            // right axis, so the motion follows the view. For example, a delta of (10, 0) gives a
            // yaw of -3.5 degrees and no pitch.
            var yaw = Quaternion.AngleAxis(-screenDelta.x * RotateSpeedDegPerPixel, cam.transform.up);
            var pitch = Quaternion.AngleAxis(screenDelta.y * RotateSpeedDegPerPixel, cam.transform.right);
            // The combined turn is pre-multiplied onto the ship's world rotation, so it happens in
            // world space rather than about the ship's own axes.
            var delta = yaw * pitch;

            var body = target.GetComponent<Rigidbody>();
            if (cam.HasHangarFocusPoint)
            {
                var focus = cam.GetHangarFocusWorldPoint();
                // The ship-to-focus vector is rotated by the same turn and added back to the focus
                // point, so the ship orbits the focus and the focus point itself does not move.
                var offset = delta * (target.position - focus);
                if (body != null)
                {
                    // When there is a Rigidbody, MoveRotation and MovePosition move the body
                    // through physics; without one, the transform is written directly.
                    body.MoveRotation(delta * body.rotation);
                    body.MovePosition(focus + offset);
                }
                else
                {
                    target.rotation = delta * target.rotation;
                    target.position = focus + offset;
                }

                return;
            }

            // Without a focus point, the ship turns in place about its own pivot.
            if (body != null)
                body.MoveRotation(delta * body.rotation);
            else
                target.rotation = delta * target.rotation;
        }

        private bool TryReadPressedPointer(out Vector2 position, out bool fromTouch, out int pointerId)
        {
            position = Vector2.zero;
            fromTouch = false;
            pointerId = -1;

            var mouse = Mouse.current;
            // The mouse is checked before touch, so a mouse press wins if both happen in the same
            // frame.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                position = mouse.position.ReadValue();
                pointerId = -1;
                return true;
            }

            var touch = Touchscreen.current;
            if (touch != null && touch.primaryTouch.press.wasPressedThisFrame)
            {
                position = touch.primaryTouch.position.ReadValue();
                fromTouch = true;
                pointerId = touch.primaryTouch.touchId.ReadValue();
                return true;
            }

            return false;
        }

        private bool TryReadDragDelta(out Vector2 delta)
        {
            delta = Vector2.zero;
            if (_fromTouch)
            {
                var touch = Touchscreen.current;
                if (touch == null)
                    return false;

                // Touches are matched by the id saved at press time, so the drag keeps following
                // the same finger even if it is no longer the primary touch.
                foreach (var t in touch.touches)
                {
                    if (t.touchId.ReadValue() != _touchId)
                        continue;
                    if (!t.press.isPressed)
                        return false;
                    delta = t.delta.ReadValue();
                    return true;
                }

                return false;
            }

            var mouse = Mouse.current;
            if (mouse == null || !mouse.leftButton.isPressed)
                return false;
            delta = mouse.delta.ReadValue();
            return true;
        }

        private static bool HasMultipleActiveTouches()
        {
            var touch = Touchscreen.current;
            if (touch == null)
                return false;

            var active = 0;
            foreach (var t in touch.touches)
            {
                if (t.press.isPressed)
                    active++;
            }

            return active >= 2;
        }

        private static bool IsInputFieldFocused()
        {
            var es = EventSystem.current;
            if (es == null)
                return false;
            var go = es.currentSelectedGameObject;
            if (go == null)
                return false;
            // Both TextMeshPro and legacy UI input fields count as focused text entry, and either
            // one blocks rotation.
            return go.GetComponent<TMP_InputField>() != null
                   || go.GetComponent<InputField>() != null;
        }

        private static bool IsPointerOverBlockingUi(Vector2 screenPosition, int pointerId)
        {
            var es = EventSystem.current;
            if (es == null)
                return false;

            UiRaycastScratch.Clear();
            var eventData = new PointerEventData(es)
            {
                position = screenPosition,
                pointerId = pointerId,
            };
            es.RaycastAll(eventData, UiRaycastScratch);
            for (var i = 0; i < UiRaycastScratch.Count; i++)
            {
                // A hit blocks only when its object has a Graphic with raycastTarget enabled; hits
                // on objects without a Graphic are ignored.
                var g = UiRaycastScratch[i].gameObject.GetComponent<Graphic>();
                if (g != null && g.raycastTarget)
                    return true;
            }

            return false;
        }
    }
}

/*
 * Keeps one lazily created controller, kept across scene loads, that places the ship camera (or
 * the main camera) on an orbit around a target in each LateUpdate while it has one. Begin creates
 * the instance on first use and sets the target. End clears the target and disables the component,
 * and a destroyed target disables it on the next LateUpdate. Left-drag changes yaw and pitch, and
 * the wheel scales the distance. The camera then sits at that distance behind the orbit rotation
 * and looks at the target.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.Services.CityBuilder
{
    /// <summary>
    /// Inspect camera for the own city: while active the mouse orbits the camera around the city
    /// (drag) and zooms (wheel), and the ship does not steer. Runs after the ship camera so its
    /// placement wins for the frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class CityInspectionController : MonoBehaviour
    {
        private const float OrbitDegreesPerPixel = 0.25f;
        private const float ZoomStep = 0.1f;
        private const float MinDistance = 10f;
        private const float MaxDistance = 600f;

        private static CityInspectionController _instance;

        /// <summary>
        /// All three conditions must hold. Unity compares a destroyed Transform as equal to null,
        /// so destroying the target makes this false at once.
        /// </summary>
        public static bool IsActive => _instance != null && _instance.isActiveAndEnabled && _instance._target != null;

        private Transform _target;
        private float _yaw;
        private float _pitch = 30f;
        private float _distance = 120f;

        public static void Begin(Transform target)
        {
            if (target == null)
                return;
            if (_instance == null)
            {
                var go = new GameObject("CityInspectionController");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<CityInspectionController>();
            }
            // A repeated Begin only swaps the target and keeps yaw, pitch and distance. This lets
            // callers re-aim at a freshly rendered root without resetting the view.
            _instance._target = target;
            _instance.enabled = true;
        }

        public static void End()
        {
            if (_instance == null)
                return;
            _instance._target = null;
            _instance.enabled = false;
        }

        private void LateUpdate()
        {
            if (_target == null)
            {
                enabled = false;
                return;
            }

            var mouse = Mouse.current;
            if (mouse != null)
            {
                if (mouse.leftButton.isPressed)
                {
                    Vector2 delta = mouse.delta.ReadValue();
                    _yaw += delta.x * OrbitDegreesPerPixel;
                    // Dragging upward lowers the pitch, and the pitch stays within ±80 degrees.
                    _pitch = Mathf.Clamp(_pitch - delta.y * OrbitDegreesPerPixel, -80f, 80f);
                }
                float scroll = mouse.scroll.ReadValue().y;
                // Only the sign of the scroll counts, and each frame with scroll changes the
                // distance by 10 percent. From 120, scrolling up gives 108 and scrolling down
                // gives 132. The result is clamped to 10..600.
                if (!Mathf.Approximately(scroll, 0f))
                    _distance = Mathf.Clamp(_distance * (scroll > 0f ? 1f - ZoomStep : 1f + ZoomStep), MinDistance, MaxDistance);
            }

            Camera cam = ShipCamera.Active != null ? ShipCamera.Active.Camera : Camera.main;
            if (cam == null)
                return;
            Quaternion orbit = Quaternion.Euler(_pitch, _yaw, 0f);
            // The orbit rotates (0, 0, -distance). With pitch 30, yaw 0 and distance 120, that
            // gives (0, 60, -103.9), so the camera sits 60 above the target and about 104 behind
            // it.
            cam.transform.position = _target.position + orbit * new Vector3(0f, 0f, -_distance);
            cam.transform.LookAt(_target.position);
        }

        private void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }
    }
}

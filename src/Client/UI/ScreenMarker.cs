using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System;

namespace VelteDor.Client.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScreenMarker : MonoBehaviour, IPointerClickHandler
    {
        [Header("Dependencies")]
        [SerializeField] private Image iconImage;
        [SerializeField] private TextMeshProUGUI distanceText;
        
        [Header("Settings")]
        [SerializeField] private float edgeBuffer = 50f; // Pixels from screen edge
        [SerializeField] private bool showDistance = true;

        private RectTransform _rectTransform;
        private Camera _cachedCamera;
        
        public event Action OnClicked;

        /// <summary>
        /// Wires UI refs without waiting for Awake (callers may use AddComponent before Awake runs).
        /// </summary>
        public void Initialize(Image icon, TextMeshProUGUI text)
        {
            iconImage = icon;
            distanceText = text;
        }

        public Transform Target { get; set; }

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
        }

        private Camera GetCamera()
        {
            // Re-cache only when the cached camera is gone or disabled.
            // Avoid FindObjectsByType every frame; it can be expensive in play mode.
            if (_cachedCamera == null || !_cachedCamera.enabled)
            {
                _cachedCamera = Camera.main;

                if (_cachedCamera == null)
                {
                    Camera[] allCameras = FindObjectsByType<Camera>();
                    foreach (Camera c in allCameras)
                    {
                        // Cameras whose name contains "UI" are skipped so the marker projects
                        // through a scene camera.
                        if (c.enabled && c.gameObject.activeInHierarchy && !c.name.Contains("UI"))
                        {
                            _cachedCamera = c;
                            break;
                        }
                    }
                }
            }
            return _cachedCamera;
        }

        private void LateUpdate()
        {
            Camera activeCamera = GetCamera();
            // Both the target and a camera are required each frame; if either is missing, only the
            // icon and text are hidden and the GameObject stays active.
            if (Target == null || activeCamera == null)
            {
                SetMarkerVisible(false);
                return;
            }

            SetMarkerVisible(true);

            Vector3 targetPos = Target.position;
            Vector3 screenPoint = activeCamera.WorldToViewportPoint(targetPos);

            bool isBehind = screenPoint.z < 0;
            float scrX = screenPoint.x * Screen.width;
            float scrY = screenPoint.y * Screen.height;

            // Determine if target is off-screen
            bool isOffScreen = isBehind || screenPoint.x < 0 || screenPoint.x > 1 || screenPoint.y < 0 || screenPoint.y > 1;

            if (isOffScreen)
            {
                // Center of screen
                Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);

                // If behind, the screen coordinates are mirrored
                if (isBehind)
                {
                    // WorldToViewportPoint mirrors a point behind the camera, so flipping both
                    // axes makes the edge marker point to the target's real side instead of the
                    // opposite one.
                    scrX = Screen.width - scrX;
                    scrY = Screen.height - scrY;
                }

                // Direction from center to target (screen space)
                Vector2 dir = new Vector2(scrX - center.x, scrY - center.y);

                // Only project onto the boundary if there's meaningful direction offset
                if (dir.sqrMagnitude > 1.0f) 
                {
                    dir.Normalize();
                    
                    float boundsX = (Screen.width * 0.5f) - edgeBuffer;
                    float boundsY = (Screen.height * 0.5f) - edgeBuffer;

                    // A zero axis component gets float.MaxValue so that Mathf.Min always picks the
                    // other axis and no division by zero happens.
                    float scaleX = dir.x != 0 ? Mathf.Abs(boundsX / dir.x) : float.MaxValue;
                    float scaleY = dir.y != 0 ? Mathf.Abs(boundsY / dir.y) : float.MaxValue;

                    // The scale to perfectly hit the edge is the minimum scale
                    float finalScale = Mathf.Min(scaleX, scaleY);

                    scrX = center.x + (dir.x * finalScale);
                    scrY = center.y + (dir.y * finalScale);
                }
            }

            // Clamp within screen buffer bounds just to be safe
            scrX = Mathf.Clamp(scrX, edgeBuffer, Screen.width - edgeBuffer);
            scrY = Mathf.Clamp(scrY, edgeBuffer, Screen.height - edgeBuffer);

            // UI textures do not rotate when off screen (Edge Indicators state only changes position)
            _rectTransform.position = new Vector3(scrX, scrY, 0);

            // Update distance text
            if (distanceText != null && showDistance)
            {
                float dist = Vector3.Distance(activeCamera.transform.position, Target.position);
                // Below 1000 the distance shows as whole metres ("742m"); from 1000 up it shows as
                // km with one decimal (1534 becomes "1.5km").
                distanceText.text = dist < 1000f ? $"{dist:F0}m" : $"{(dist / 1000f):F1}km";
            }
        }

        private void SetMarkerVisible(bool visible)
        {
            if (iconImage != null && iconImage.enabled != visible) iconImage.enabled = visible;
            // The text is shown only when the marker is visible and showDistance is on, and each
            // property is written only when it changes.
            if (distanceText != null && distanceText.enabled != (visible && showDistance))
                distanceText.enabled = visible && showDistance;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            Debug.Log("[ScreenMarker] Clicked - releasing target lock");
            // Clicking only raises OnClicked; what happens to the target is up to the subscribers.
            OnClicked?.Invoke();
        }
    }
}

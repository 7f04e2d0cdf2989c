/*
 * Places the camera every LateUpdate in one of four modes, checked in this order: inspection,
 * hangar lock, orbit, then chase. The target is found by tag and resolved to its ShipController
 * root. ConfigureFromVisuals then measures the hull bounds and derives the center offset, bounding
 * radius, chase offset, orbit distance and inspection fit distance from them, unless a manual
 * offset has been set. Hangar mode and locked inspection share one saved pose
 * (_lockedPosition/_lockedRotation), which zoom, centering and reframing edit. Bounds are
 * recomputed on ship DNA events, on request through a one-frame-deferred coroutine, or by a
 * once-per-second retry while they could not be measured.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Services.Hangar;
using VelteDor.Client.UI;

namespace VelteDor.Client.Gameplay
{
    public class ShipCamera : MonoBehaviour
    {
        /// <summary>
        /// Filled lazily by the Camera property. Unity's null check makes it fetch again if the
        /// component was destroyed.
        /// </summary>
        private Camera _camera;

        /// <summary>
        /// Set in OnEnable and cleared in OnDisable only if it still points here, so with several
        /// instances the most recently enabled one wins.
        /// </summary>
        public static ShipCamera Active { get; private set; }

        public Camera Camera
        {
            get
            {
                if (_camera == null)
                    _camera = GetComponent<Camera>();
                return _camera;
            }
        }

        [Header("Settings")]
        [SerializeField] private string targetTag = "Player";
        /// <summary>
        /// Default chase offset in the target's local space. It is overwritten by
        /// ConfigureFromVisuals or SetManualOffset.
        /// </summary>
        [SerializeField] private Vector3 offset = new Vector3(0f, 2f, -6f);
        [SerializeField] private float smoothSpeed = 2.5f;

        [Header("Orbit Mode")]
        [SerializeField] public bool isOrbiting = false;
        [SerializeField] private float orbitSpeed = 10f;
        [SerializeField] private float orbitDistance = 25f;
        /// <summary>
        /// Grows each orbit frame without wrapping and is fed straight into Euler yaw.
        /// </summary>
        private float _orbitAngle = 0f;

        [Header("Runtime")]
        [SerializeField] private Transform target;

        [Header("Inspection Mode")]
        [SerializeField] public bool isInspectionMode = false;
        public bool IsInspectionMode => isInspectionMode;
        public Transform FollowTarget => target;
        public bool IsHangarCameraLocked => _hangarCameraLocked;
        public bool HasHangarFocusPoint => _hasHangarFocusPoint;

        /// <summary>
        /// Together with the max below, this scales _boundingRadius into zoom limits. For example,
        /// a radius of 10 gives 3.5 to 60.
        /// </summary>
        private const float MinInspectionDistanceMultiplier = 0.35f;
        private const float MaxInspectionDistanceMultiplier = 6f;


        private Vector2 _inspectionAngles = new Vector2(20f, 180f); // Default rotation
        private float _inspectionDistance = 10f;
        /// <summary>
        /// Stays true until bounds are measured, and LateUpdate retries FindTarget once per second
        /// while it is set.
        /// </summary>
        private bool _needsRendererRefresh = true;
        private float _lastRetryTime = 0f;

        private Vector3 _centerOffset = Vector3.zero;
        private float _boundingRadius = 1f;
        /// <summary>
        /// Set by hangar mode so MaybeReframeLockedInspection leaves the captured pose untouched.
        /// </summary>
        private bool _preserveLockedView;
        private Vector3 _lockedPosition;
        private Quaternion _lockedRotation;
        private bool _isLockedInspection;
        private bool _hangarCameraLocked;
        /// <summary>
        /// The focus is kept both in world space and in the target's local space (below), so the
        /// local copy can follow the ship as it moves.
        /// </summary>
        private bool _hasHangarFocusPoint;
        private Vector3 _hangarFocusPoint;
        private Vector3 _hangarFocusLocal;

        private Vector3 _currentVelocity;
        private Coroutine _deferredBoundsRefresh;
        /// <summary>
        /// While true, ConfigureFromVisuals returns early, so hull bounds never overwrite the fixed
        /// framing.
        /// </summary>
        private bool _useManualOffset;

        /// <summary>Manual third-person framing (e.g. Hangar) — disables hull bounds until cleared.</summary>
        public void SetManualOffset(Vector3 fixedOffset)
        {
            // Every distance is derived from the offset's length. For example, (0,3,-4) has
            // magnitude 5, giving orbit 6, inspection 5 and radius 5, so zoom is limited to
            // 1.75–30. Clearing the refresh flag stops LateUpdate's retry loop.
            _useManualOffset = true;
            offset = fixedOffset;
            orbitDistance = fixedOffset.magnitude * 1.2f;
            _inspectionDistance = fixedOffset.magnitude;
            _centerOffset = Vector3.zero;
            _boundingRadius = fixedOffset.magnitude;
            _needsRendererRefresh = false;
        }

        public void ClearManualOffset()
        {
            _useManualOffset = false;
            // Nothing is recomputed here. The raised flag lets LateUpdate's once-per-second retry
            // call FindTarget, which runs ConfigureFromVisuals.
            _needsRendererRefresh = true;
        }

        /// <summary>Recompute offsets and (in inspect mode) reframe distance to the current hull bounds.</summary>
        public void RefreshVisualBoundsNow(bool reframeInspection = true)
        {
            // The reframe step only matters while a locked pose is in use, and
            // MaybeReframeLockedInspection still does nothing while the hangar view is preserved.
            ConfigureFromVisuals();
            if (reframeInspection && UsesLockedCameraPose())
                MaybeReframeLockedInspection();
        }

        /// <summary>
        /// Recompute after colliders/visual layout changes (e.g. fabricator RefreshVisuals).
        /// Runs on the next frame so Quaternius colliders are fully applied first.
        /// </summary>
        public void RequestVisualBoundsRefresh(bool reframeInspection = true)
        {
            // StartCoroutine cannot run on an inactive object, so the request is dropped.
            if (!isActiveAndEnabled)
                return;

            // Restarting the coroutine means several requests in one frame collapse into a single
            // refresh.
            if (_deferredBoundsRefresh != null)
                StopCoroutine(_deferredBoundsRefresh);
            _deferredBoundsRefresh = StartCoroutine(CoDeferredVisualBoundsRefresh(reframeInspection));
        }

        private System.Collections.IEnumerator CoDeferredVisualBoundsRefresh(bool reframeInspection)
        {
            // Waits one frame before measuring.
            yield return null;
            ConfigureFromVisuals();
            if (reframeInspection && UsesLockedCameraPose())
                MaybeReframeLockedInspection();
            // Clearing the handle keeps the next request from stopping a coroutine that has
            // already finished.
            _deferredBoundsRefresh = null;
        }

        public static void RequestActiveRefresh(bool reframeInspection = true)
        {
            if (Active != null)
                Active.RequestVisualBoundsRefresh(reframeInspection);
        }

        private void OnEnable()
        {
            // Subscribes for as long as the component is enabled. OnDisable removes the handler
            // again.
            Active = this;
            // Refresh visuals when ship bodies change (e.g. upgrades)
            ShipController.OnShipDNAApplied += OnShipVisualsChanged;
        }

        private void OnDisable()
        {
            ShipController.OnShipDNAApplied -= OnShipVisualsChanged;
            if (Active == this)
                Active = null;
        }

        private void OnShipVisualsChanged()
        {
            // Raising the flag keeps LateUpdate retrying if the immediate measurement fails.
            _needsRendererRefresh = true;
            RefreshVisualBounds();
        }

        public void RefreshVisualBounds()
        {
            if (target == null)
            {
                // FindTarget already configures from visuals when it finds a target, so the method
                // returns here.
                FindTarget();
                return;
            }
            ConfigureFromVisuals();
        }

        private void Awake()
        {
            // Ensure we have the new smooth drag rotation script!
            if (GetComponent<ShipInspectDragRotate>() == null)
            {
                // Adds the drag-rotate and zoom helpers at runtime when they are not already on
                // the object.
                gameObject.AddComponent<ShipInspectDragRotate>();
            }

            // Ensure we have the zoom script for mouse scroll and mobile pinch!
            if (GetComponent<ShipInspectZoom>() == null)
            {
                gameObject.AddComponent<ShipInspectZoom>();
            }
        }

        /// <summary>World aim ray for HUD / gunnery (matches locked and chase pose). Never uses inspect orbit angles.</summary>
        public bool TryGetAimVectors(out Vector3 aimOrigin, out Vector3 aimForward)
        {
            Transform t = transform;
            if (t == null)
            {
                aimOrigin = Vector3.zero;
                aimForward = Vector3.forward;
                return false;
            }

            // Reads the pose LateUpdate last applied for whichever mode is active.
            aimOrigin = t.position;
            aimForward = t.forward;
            return true;
        }

        private void Start()
        {
            Camera cam = Camera;
            if (cam != null)
            {
                // A far plane of 50000 with a near plane of 0.1 lets very distant objects render.
                cam.farClipPlane = 50000f;
                cam.nearClipPlane = 0.1f;
            }
        }

        public void SetInspectionMode(bool active, bool locked = false)
        {
            isInspectionMode = active;
            _isLockedInspection = locked;
            // Leaving inspection drops the preserve flag, so later entries reframe again.
            if (!active)
                _preserveLockedView = false;

            if (active && target != null)
            {
                // When the view is preserved, bounds are refreshed without moving the pose.
                // Otherwise the saved pose is reframed to the new fit distance, keeping the
                // current viewing direction.
                RefreshVisualBoundsNow(reframeInspection: !_preserveLockedView);
                if (!_preserveLockedView)
                    MaybeReframeLockedInspection();
            }

            // Touch controls and HUD visibility depend on the mode that was just set.
            RefreshMobileTouchControlsForInspection();
            ShipHudVisibility.Refresh();
        }

        public void EnterHangarCameraMode()
        {
            // The preserve flag is set before the bounds refresh so that refresh cannot reframe
            // the pose just captured from the current transform.
            _preserveLockedView = true;
            _hangarCameraLocked = true;
            _lockedPosition = transform.position;
            _lockedRotation = transform.rotation;
            RefreshVisualBoundsNow(reframeInspection: false);
            ShipHudVisibility.Refresh();
        }

        public void ExitHangarCameraMode()
        {
            _preserveLockedView = false;
            // With the lock cleared, LateUpdate falls back to inspection, orbit or chase.
            _hangarCameraLocked = false;
            _hasHangarFocusPoint = false;
            ShipHudVisibility.Refresh();
        }

        public void EnterHangarInspectionMode()
        {
            EnterHangarCameraMode();
        }

        public void ExitHangarInspectionMode()
        {
            ExitHangarCameraMode();
        }

        private bool UsesLockedCameraPose()
        {
            // The saved pose is used in two cases: hangar lock, or inspection entered with locked
            // set.
            return _hangarCameraLocked || (isInspectionMode && _isLockedInspection);
        }

        /// <summary>Keep rotation; slide position so <paramref name="worldPoint"/> sits on the view axis (e.g. hull of a part).</summary>
        public void CenterLockedInspectionOn(Vector3 worldPoint)
        {
            if (!UsesLockedCameraPose())
                return;

            Vector3 forward = _lockedRotation * Vector3.forward;
            // The point is projected onto the saved view axis. For example, with the camera at the
            // origin looking along +Z and the point at (3,0,10), the distance is 10 and the new
            // position is (3,0,0). A point behind the camera or within 0.5 falls back to
            // max(_inspectionDistance, 2).
            float distance = Vector3.Dot(worldPoint - _lockedPosition, forward);
            if (distance < 0.5f)
                distance = Mathf.Max(_inspectionDistance, 2f);

            _lockedPosition = worldPoint - forward * distance;
            transform.position = _lockedPosition;
            transform.rotation = _lockedRotation;

            _hangarFocusPoint = worldPoint;
            // The local copy lets GetHangarFocusWorldPoint follow the ship. Without a target, the
            // world point is stored in the local slot instead.
            _hangarFocusLocal = target != null ? target.InverseTransformPoint(worldPoint) : worldPoint;
            _hasHangarFocusPoint = true;
        }

        /// <summary>Hangar fabricate focus point; tracks ship motion on LateUpdate.</summary>
        public Vector3 GetHangarFocusWorldPoint()
        {
            // The stored local point is re-projected through the ship's current transform each
            // call.
            if (target != null && _hasHangarFocusPoint)
                return target.TransformPoint(_hangarFocusLocal);
            return _hangarFocusPoint;
        }

        public void ClearHangarFocusPoint()
        {
            _hasHangarFocusPoint = false;
        }

        /// <summary>
        /// Move the camera along its view axis toward or away from the hull.
        /// Positive fraction zooms in; negative zooms out. Min/max clamps prevent crossing the
        /// far inspection bound (so a forward scroll past max no longer dips back below it).
        /// </summary>
        public void ApplyInspectionZoomPercent(float zoomInFraction)
        {
            // Zoom applies only in inspection or hangar lock with a target, and ignores near-zero
            // input.
            if (!(isInspectionMode || _hangarCameraLocked) || target == null || Mathf.Abs(zoomInFraction) < 0.0001f)
                return;

            // For example, a radius of 4 gives a minimum of max(1.4, 1) = 1.4 and a maximum of
            // max(24, 2.4) = 24. The max is kept at least one unit above the min.
            float minDist = Mathf.Max(_boundingRadius * MinInspectionDistanceMultiplier, 1f);
            float maxDist = Mathf.Max(_boundingRadius * MaxInspectionDistanceMultiplier, minDist + 1f);

            // The camera zooms toward the fabricate focus when one is set, and toward the hull
            // center otherwise.
            Vector3 visualCenter = _hasHangarFocusPoint
                ? GetHangarFocusWorldPoint()
                : target.position + target.rotation * _centerOffset;

            float distance = ResolveInspectionDistance(visualCenter);
            // A fraction of 0.1 turns a distance of 10 into 9, while -0.1 turns it into 11, before
            // clamping.
            distance *= 1f - zoomInFraction;
            distance = Mathf.Clamp(distance, minDist, maxDist);

            _inspectionDistance = distance;
            // Only the saved pose moves here. Unlocked inspection picks up _inspectionDistance in
            // HandleInspectionMode on the next frame.
            if (UsesLockedCameraPose())
            {
                Vector3 forward = (_lockedRotation * Vector3.forward).normalized;
                // This handles a degenerate saved rotation by looking along the ship's backward
                // axis.
                if (forward.sqrMagnitude < 0.01f)
                    forward = -target.forward;
                _lockedPosition = visualCenter - forward * distance;
            }
        }

        private float ResolveInspectionDistance(Vector3 visualCenter)
        {
            // Measuring the real distance along the view axis makes zoom start from the current
            // pose rather than a stale stored value. It falls back when the center is less than
            // 0.5 ahead.
            if (_isLockedInspection || _hangarCameraLocked)
            {
                Vector3 forward = (_lockedRotation * Vector3.forward).normalized;
                if (forward.sqrMagnitude < 0.01f)
                    forward = target != null ? -target.forward : Vector3.forward;
                float along = Vector3.Dot(visualCenter - _lockedPosition, forward);
                if (along >= 0.5f)
                    return along;
            }
            return Mathf.Max(_inspectionDistance, 0.5f);
        }

        /// <summary>Re-evaluate touch D-pad visibility after entering/exiting inspect (editor + WebGL mobile).</summary>
        private static void RefreshMobileTouchControlsForInspection()
        {
            // Touch controls are refreshed only on mobile platforms or mobile browsers.
            if (Application.isMobilePlatform || MobileWebDetector.IsMobileBrowser())
                TouchShipControls.RefreshVisibility();
        }

        private void Update()
        {
            // Hotkeys are ignored while text is being typed.
            if (IsInputFieldFocused() || ScreenLogger.IsTyping) return;

            // Key-triggered inspection mode. Mouse is still free in this mode,
            // so clicking GUI buttons still works.
            if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.InspectMode, false))
            {
                // The inspect key does nothing while the hangar UI is open.
                if (HangarUI.IsOpen)
                    return;

                bool nextMode = !isInspectionMode;
                // The key always toggles locked inspection, and the same state is mirrored into
                // the ship's HangarMode.
                SetInspectionMode(nextMode, locked: true);
                if (target != null)
                {
                    // The ShipController may sit on the target or on one of its parents.
                    ShipController sc = target.GetComponent<ShipController>();
                    if (sc == null)
                        sc = target.GetComponentInParent<ShipController>();
                    if (sc != null && !HangarUI.IsOpen)
                        sc.HangarMode = nextMode;
                }
            }
        }

        private bool IsInputFieldFocused()
        {
            // Text entry counts as focused when the selected UI object has a TextMeshPro or legacy
            // InputField.
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null) return false;
            GameObject selected = es.currentSelectedGameObject;
            if (selected == null) return false;

            return selected.GetComponent<TMPro.TMP_InputField>() != null ||
                   selected.GetComponent<UnityEngine.UI.InputField>() != null;
        }

        private void LateUpdate()
        {
            if (target == null)
            {
                FindTarget();
                return;
            }

            // This throttles target lookup and bounds measurement to once per second while bounds
            // are still unknown.
            if (_needsRendererRefresh && Time.time - _lastRetryTime > 1.0f)
            {
                _lastRetryTime = Time.time;
                FindTarget();
            }

            // Inspection takes priority over hangar lock, which takes priority over orbit, which
            // takes priority over chase.
            if (isInspectionMode)
            {
                HandleInspectionMode();
            }
            else if (_hangarCameraLocked)
            {
                // Hangar lock holds the saved pose frozen, even while the ship moves.
                transform.position = _lockedPosition;
                transform.rotation = _lockedRotation;
            }
            else if (isOrbiting)
            {
                HandleOrbitMode();
            }
            else
            {
                HandleChaseMode();
            }
        }

        public void SetTarget(Transform newTarget)
        {
            target = newTarget;
            // Because the target is now set, FindTarget skips the tag search and only reconfigures
            // from visuals.
            FindTarget();
        }

        private void HandleInspectionMode()
        {
            // Locked inspection also holds the saved pose and ignores ship motion.
            if (_isLockedInspection)
            {
                transform.position = _lockedPosition;
                transform.rotation = _lockedRotation;
                return;
            }

            if (target == null) return;

            Vector3 targetPos = target.position + (target.rotation * _centerOffset);
            // This local offset shadows the chase offset field. It places the camera
            // _inspectionDistance behind the hull center and 2 units up along the ship's up axis.
            Vector3 offset = -target.forward * _inspectionDistance + target.up * 2f; // Default behind
            Vector3 orbitPos = targetPos + offset;

            Quaternion inspectRot = Quaternion.LookRotation((targetPos - orbitPos), target.up);
            transform.position = orbitPos;
            transform.rotation = inspectRot;
        }

        private void HandleOrbitMode()
        {
            _orbitAngle += orbitSpeed * Time.deltaTime;

            // Pitches 20 degrees and yaws by the accumulated angle, both relative to the ship's
            // rotation.
            Quaternion rotation = Quaternion.Euler(20f, _orbitAngle, 0f);
            Quaternion worldRotation = target.rotation * rotation;
            Vector3 orbitCenter = target.position + (target.rotation * _centerOffset);

            Vector3 desiredPosition = orbitCenter + (worldRotation * new Vector3(0f, 0f, -orbitDistance));

            // Position eases toward the goal by a factor of smoothSpeed × deltaTime, for example
            // 2.5 × 0.016 = 0.04 per frame, while rotation snaps via LookAt.
            transform.position = Vector3.Lerp(transform.position, desiredPosition, smoothSpeed * Time.deltaTime);
            transform.LookAt(orbitCenter, target.up);
        }

        private void HandleChaseMode()
        {
            // Position the camera exactly based on the offset relative to the target's rotation
            Vector3 desiredPosition = target.position + (target.rotation * _centerOffset) + (target.rotation * offset);

            // Snap perfectly to the locked positional offset so it doesn't drift behind!
            transform.position = desiredPosition;

            // To "look at" the target, we need to face backwards from our perspective
            // The up-vector of the camera is aligned with a central floating point adjusted by the forward vertical offset
            float verticalOffset = offset.y * 0.4f;
            // The camera aims at a point 0.4 × offset.y above the hull center. For example, an
            // offset of (0,2,-8) gives a look direction of (0,-1.2,8), slightly downward.
            Vector3 localLookDir = (Vector3.up * verticalOffset) - offset;
            // Guards LookRotation against a near-zero offset.
            if (localLookDir.sqrMagnitude < 0.001f) localLookDir = Vector3.forward;

            Quaternion localRot = Quaternion.LookRotation(localLookDir.normalized, Vector3.up);
            transform.rotation = target.rotation * localRot;
        }

        private void MaybeReframeLockedInspection()
        {
            // While preserving, the captured hangar pose must not move.
            if (_preserveLockedView)
                return;
            ReframeLockedInspection();
        }

        private void ReframeLockedInspection()
        {
            if (target == null)
                return;

            Vector3 visualCenter = target.position + (target.rotation * _centerOffset);
            // Keeps the current viewing direction from the center and sets the distance to
            // _inspectionDistance, looking back with the ship's up axis.
            Vector3 forward = (transform.position - visualCenter).normalized;
            // Falls back when the camera sits on the center itself.
            if (forward.sqrMagnitude < 0.01f)
                forward = -target.forward;

            _lockedPosition = visualCenter + forward * _inspectionDistance;
            _lockedRotation = Quaternion.LookRotation(visualCenter - _lockedPosition, target.up);
            transform.position = _lockedPosition;
            transform.rotation = _lockedRotation;
        }

        private void FindTarget()
        {
            if (target == null)
            {
                // Only the first tagged object is used, then resolved to its ShipController
                // ancestor so the whole ship is tracked.
                GameObject foundTarget = GameObject.FindGameObjectWithTag(targetTag);
                if (foundTarget != null)
                {
                    ShipController sc = foundTarget.GetComponentInParent<ShipController>();
                    target = (sc != null) ? sc.transform : foundTarget.transform;
                }
            }

            if (target != null)
            {
                ConfigureFromVisuals();
            }
        }

        private void ConfigureFromVisuals()
        {
            if (target == null) return;
            if (_useManualOffset)
                return;

            ShipController sc = target.GetComponent<ShipController>();
            if (sc != null) target = sc.transform;

            // Bounds are measured on the visual model, expressed relative to the target.
            Transform visualTransform = sc != null && sc.visualModel != null ? sc.visualModel : target;
            ShipVisualBoundsUtility.LocalBounds localBounds;
            if (ShipVisualBoundsUtility.TryCompute(target, visualTransform, out localBounds))
            {
                _centerOffset = localBounds.Center;
                _boundingRadius = localBounds.BoundingRadius;

                // The longer horizontal extent sets the framing. For example, extents of (2,1,5)
                // give a length of 5 and an offset of (0,8,-20), whose magnitude of about 21.5
                // gives an orbit distance of about 25.8.
                float length = Mathf.Max(localBounds.Extents.x, localBounds.Extents.z);
                float backDist = -length * 4.0f;
                float upDist = length * 1.6f;
                offset = new Vector3(0f, upDist, backDist);

                orbitDistance = offset.magnitude * 1.2f;
                // The inspection distance is the camera fit distance for these bounds, with a 1.15
                // factor.
                _inspectionDistance = ShipVisualBoundsUtility.ResolveFitDistance(Camera, localBounds, 1.15f);
                _needsRendererRefresh = false;

                // Locked inspection is reframed to the new fit unless the hangar view is
                // preserved.
                if (isInspectionMode && _isLockedInspection)
                    MaybeReframeLockedInspection();
            }
            else
            {
                // On failure, the center, radius and inspection distance reset to defaults, while
                // offset and orbitDistance keep their last values. The raised flag makes
                // LateUpdate retry once per second.
                _centerOffset = Vector3.zero;
                _boundingRadius = 1f;
                _inspectionDistance = 10f;
                _needsRendererRefresh = true;
            }
        }
    }
}

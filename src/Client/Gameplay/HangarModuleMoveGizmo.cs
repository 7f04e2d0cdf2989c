/*
 * Draws and drives an on-screen handle set for moving or rotating a hangar module, or any other
 * transform given to it, along that object's own local axes. A single hidden runner object is
 * created on first use and survives scene loads. The static entry points attach it to a module
 * found by index or to an arbitrary transform. Each LateUpdate then re-checks that the target is
 * still valid, snaps the handles onto it and keeps them at a steady on-screen size. It also reads
 * mouse or primary-touch input to pick a handle and drag it. Changes go back either to the hangar
 * UI or to the caller's callbacks, with a final commit when the pointer is released.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using VelteDor.Client.Services.Hangar;
using VelteDor.Client.UI;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Hangar modulu secildiginde lokal modul objesinde gosterilen, fareyle surukleme eksenleri.
    /// Grid kilidi yok; world space eksen projeksiyonu ile serbest surukleme.
    /// Harici paket yok — runtime'da olusturulur.
    /// </summary>
    [DefaultExecutionOrder(5)]
    public sealed class HangarModuleMoveGizmo : MonoBehaviour
    {
        /// <summary>
        /// Axis identifiers; the pickers cast loop indices 0, 1 and 2 straight into this enum, so
        /// the values must stay contiguous from zero.
        /// </summary>
        public enum GizmoAxis
        {
            X = 0,
            Y = 1,
            Z = 2,
        }

        /// <summary>Hangar editor gizmo turu: tasima oklari veya dondurme halkalari.</summary>
        public enum GizmoKind
        {
            /// <summary>Lokal ok eksenleri (mevcut davranis).</summary>
            Move,
            /// <summary>Eksenler etrafinda dondurme halkalari.</summary>
            Rotate,
        }

        /// <summary>
        /// Per-axis handle colours, shared by arrows and rings; the alpha of 0.95 only matters if
        /// the resolved shader honours transparency.
        /// </summary>
        private static readonly Color ColorX = new Color(0.92f, 0.18f, 0.18f, 0.95f);
        private static readonly Color ColorY = new Color(0.28f, 0.88f, 0.28f, 0.95f);
        private static readonly Color ColorZ = new Color(0.22f, 0.45f, 0.98f, 0.95f);

        /// <summary>
        /// The one live instance, created lazily by EnsureRunner; every static entry point goes
        /// through it, and a null value means nothing has ever been attached.
        /// </summary>
        private static HangarModuleMoveGizmo _runner;
        /// <summary>
        /// Shader cache filled once by ResolveGizmoShader and shared by every handle material.
        /// </summary>
        private static Shader _gizmoShader;
        private Transform _moduleTransform;
        private Transform _gizmoRoot;
        private Camera _camera;
        /// <summary>
        /// World length used for screen-space picking, both as the arrow length and as the ring
        /// radius; it is kept equal to the drawn size by ApplyGizmoWorldArrowLength.
        /// </summary>
        private float _pickArrowLengthWorld = 1f;
        /// <summary>
        /// Last world arrow length applied to the handles; -1 means none has been applied yet, so
        /// the next size check always rescales.
        /// </summary>
        private float _cachedWorldArrowLength = -1f;

        /// <summary>
        /// Axis being dragged; null means no drag is in progress, and IsDragging reads exactly
        /// this.
        /// </summary>
        private GizmoAxis? _activeAxis;
        /// <summary>
        /// Remembers which device started the drag, so only that device's release ends it.
        /// </summary>
        private bool _dragFromTouch;
        /// <summary>
        /// Drag state captured at press time; each frame's position is rebuilt from these starting
        /// values rather than summed from per-frame steps, so no drift builds up.
        /// </summary>
        private Vector3 _dragStartLocalPos;
        private float _dragStartAxisParam;
        private Vector3 _dragAxisWorldOrigin;
        private Vector3 _dragAxisWorldDir;
        /// <summary>
        /// Handles aim for 80 pixels on screen; the min and max clamp this constant, and with the
        /// current numbers the target stays at 80.
        /// </summary>
        private const float TargetArrowScreenLengthPx = 80f;
        private const float MinArrowScreenLengthPx = 52f;
        private const float MaxArrowScreenLengthPx = 108f;
        /// <summary>
        /// Local length of an arrow shaft and also the ring radius; the root's scale divides by it
        /// to hit the target world length.
        /// </summary>
        private const float GizmoShaftLocalLength = 1.1f;
        /// <summary>
        /// World arrow length used when there is no target or no local ship to scale from.
        /// </summary>
        private const float FallbackWorldArrowLength = 1.2f;
        /// <summary>
        /// Pick tolerance in pixels for the screen-space fallbacks; touch and mobile browsers get
        /// the larger 64 pixel radius.
        /// </summary>
        private const float ScreenPickFallbackPx = 36f;
        private const float TouchPickFallbackPx = 64f;
        private ShipModuleData _moduleData;
        /// <summary>
        /// Index of the attached module, or -1 when none is attached or when in generic transform
        /// mode; LateUpdate uses it to decide whether a Detach is needed.
        /// </summary>
        private int _dnaIndex = -1;
        private GizmoKind _kind = GizmoKind.Move;

        /// <summary>
        /// Same as the two-argument overload with no module data.
        /// </summary>
        public static void ApplyToModuleIndex(int dnaIndex)
        {
            ApplyToModuleIndex(dnaIndex, null);
        }

        /// <summary>
        /// Attaches to a module of the local ship by index, creating the runner first if needed; a
        /// module that cannot be found detaches the gizmo instead.
        /// </summary>
        public static void ApplyToModuleIndex(int dnaIndex, ShipModuleData moduleData)
        {
            EnsureRunner();
            _runner.AttachToModule(dnaIndex, moduleData);
        }

        /// <summary>Lokal modul disindaki transformlarda sadece pozisyon gizmosu ile surukle.</summary>
        public static void ApplyToTransform(Transform target, System.Func<bool> keepAlive,
            System.Action<Vector3> onMoved, System.Action<Vector3> onDragEnd)
        {
            if (target == null)
            {
                return;
            }
            EnsureRunner();
            _runner.AttachToTransform(target, keepAlive, onMoved, onDragEnd);
        }

        // Acik editor uzerinde canli olarak Move <=> Rotate gecisini destekle.
        public static void SetKind(GizmoKind kind)
        {
            // A kind requested before any runner exists is dropped; changing to the same kind does
            // nothing, so repeated calls do not rebuild the handles.
            if (_runner == null || _runner._kind == kind)
            {
                return;
            }
            _runner._kind = kind;
            _runner.RebuildGizmo();
        }

        /// <summary>
        /// Detaches whatever is attached but keeps the runner alive for later use.
        /// </summary>
        public static void ClearAll()
        {
            if (_runner == null)
            {
                return;
            }
            _runner.Detach();
        }

        /// <summary>
        /// True only while an axis or ring is held, which lets other code hold back its own pointer
        /// handling during a drag.
        /// </summary>
        public static bool IsDragging => _runner != null && _runner._activeAxis.HasValue;

        /// <summary>
        /// Requires the index to match and both the module and handle root to still exist, so a
        /// destroyed module reports false even when the index matches.
        /// </summary>
        public static bool IsAttachedToModule(int dnaIndex)
        {
            return _runner != null
                   && _runner._dnaIndex == dnaIndex
                   && _runner._moduleTransform != null
                   && _runner._gizmoRoot != null;
        }

        /// <summary>
        /// Creates the persistent runner once; on mobile browsers it also turns on enhanced touch
        /// support if it is not already enabled.
        /// </summary>
        private static void EnsureRunner()
        {
            if (_runner != null)
            {
                return;
            }

            if (MobileWebDetector.IsMobileBrowser() && !EnhancedTouchSupport.enabled)
            {
                EnhancedTouchSupport.Enable();
            }

            GameObject go = new GameObject("HangarModuleMoveGizmo");
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<HangarModuleMoveGizmo>();
        }

        /// <summary>
        /// Generic mode means the gizmo follows a transform given through ApplyToTransform instead
        /// of a hangar module; it swaps the hangar checks for the keepAlive callback and the hangar
        /// UI for the two callbacks.
        /// </summary>
        private bool _genericMode;
        private System.Func<bool> _genericKeepAlive;
        private System.Action<Vector3> _genericOnMoved;
        private System.Action<Vector3> _genericOnDragEnd;

        private void AttachToTransform(Transform target, System.Func<bool> keepAlive,
            System.Action<Vector3> onMoved, System.Action<Vector3> onDragEnd)
        {
            // Clears any previous target and sweeps stray handle objects left on this target or
            // its parent, so two handle sets never overlap.
            Detach();
            CleanupGizmosOnModule(target);

            _genericMode = true;
            // Generic targets always use the move arrows.
            _kind = GizmoKind.Move;
            _genericKeepAlive = keepAlive;
            _genericOnMoved = onMoved;
            _genericOnDragEnd = onDragEnd;
            _moduleTransform = target;

            _camera = ShipCamera.Active != null ? ShipCamera.Active.Camera : Camera.main;

            _gizmoRoot = BuildGizmoRoot(_moduleTransform, out _);
            SyncGizmoToModule();
            // Sizes the handles right away so the first frame is not drawn at the unscaled local
            // size.
            ApplyGizmoWorldArrowLength(ResolveTargetWorldArrowLength(_moduleTransform, _camera));
        }

        /// <summary>
        /// Tears down the current handles and builds the set for the current kind; any drag in
        /// progress is dropped without its end commit.
        /// </summary>
        private void RebuildGizmo()
        {
            if (_moduleTransform == null)
            {
                return;
            }
            _activeAxis = null;
            if (_gizmoRoot != null)
            {
                Destroy(_gizmoRoot.gameObject);
                _gizmoRoot = null;
            }

            _gizmoRoot = _kind == GizmoKind.Rotate
                ? BuildRotationGizmoRoot(_moduleTransform)
                : BuildGizmoRoot(_moduleTransform, out _);
            SyncGizmoToModule();
            // Resets the cache so the new root always gets its scale, since a freshly built root
            // starts at scale one.
            _cachedWorldArrowLength = -1f;
            ApplyGizmoWorldArrowLength(ResolveTargetWorldArrowLength(_moduleTransform, _camera));
        }

        private void AttachToModule(int dnaIndex, ShipModuleData moduleData)
        {
            // Repeated calls for the same index and the same data object, while the handles still
            // exist, return early so the gizmo is not rebuilt every time the selection is re-sent.
            if (_dnaIndex == dnaIndex
                && _moduleTransform != null
                && _gizmoRoot != null
                && ReferenceEquals(_moduleData, moduleData))
            {
                return;
            }

            Transform moduleTransform;
            if (!LocalShipUtility.TryFindLocalModuleByDnaIndex(dnaIndex, moduleData, out moduleTransform))
            {
                Detach();
                return;
            }

            // Unity'de CurrentShipReplicatedState null olsa bile gemi altinda ayni DNA'li modul olabilir;
            // spawn dizisindeki obje ile eslesirsek iki gizmo ust uste biner.
            ShipController shipController = LocalShipUtility.ResolveLocalShipController();
            Transform spawnedModuleTransform;
            if (shipController != null && shipController.TryGetSpawnedModuleTransform(dnaIndex, out spawnedModuleTransform))
            {
                moduleTransform = spawnedModuleTransform;
            }

            Detach();
            CleanupGizmosOnModule(moduleTransform);
            _dnaIndex = dnaIndex;
            _moduleData = moduleData;
            _moduleTransform = moduleTransform;
            // Each fresh module attach starts in move mode, whatever kind was set before.
            _kind = GizmoKind.Move;

            _camera = ShipCamera.Active != null ? ShipCamera.Active.Camera : Camera.main;

            _gizmoRoot = BuildGizmoRoot(_moduleTransform, out _);
            SyncGizmoToModule();
            ApplyGizmoWorldArrowLength(ResolveTargetWorldArrowLength(_moduleTransform, _camera));
        }

        /// <summary>
        /// Returns the runner to its idle state. If no handle root is tracked but a target is, a
        /// sweep removes any handle objects left beside it by name.
        /// </summary>
        private void Detach()
        {
            _activeAxis = null;
            _dragFromTouch = false;
            if (_gizmoRoot != null)
            {
                Destroy(_gizmoRoot.gameObject);
                _gizmoRoot = null;
            }
            else if (_moduleTransform != null)
            {
                CleanupGizmosOnModule(_moduleTransform);
            }

            _moduleTransform = null;
            _moduleData = null;
            _dnaIndex = -1;
            _cachedWorldArrowLength = -1f;
            _genericMode = false;
            _genericKeepAlive = null;
            _genericOnMoved = null;
            _genericOnDragEnd = null;
        }

        /// <summary>
        /// Handle roots are placed under the module's parent, or under the module when it has none,
        /// so both places are swept.
        /// </summary>
        private static void CleanupGizmosOnModule(Transform moduleTransform)
        {
            if (moduleTransform == null)
            {
                return;
            }

            CleanupGizmosUnderParent(moduleTransform);
            if (moduleTransform.parent != null)
            {
                CleanupGizmosUnderParent(moduleTransform.parent);
            }
        }

        /// <summary>
        /// Walks children from last to first so the indices stay valid while matching objects are
        /// destroyed; move and rotate roots share this name, so both kinds are removed.
        /// </summary>
        private static void CleanupGizmosUnderParent(Transform parent)
        {
            if (parent == null)
            {
                return;
            }

            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                if (child != null && child.name == "HangarMoveGizmo")
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Runs once per frame: it validates the target, follows it, rescales the handles, and then
        /// either continues the drag in progress or tries to start a new one. The execution order
        /// of 5 places this after scripts at the default order 0 within the same phase.
        /// </summary>
        private void LateUpdate()
        {
            if (_genericMode)
            {
                if (_moduleTransform == null || _genericKeepAlive == null || !_genericKeepAlive())
                {
                    Detach();
                    return;
                }
            }
            else
            {
                // In hangar mode the gizmo lives only while the hangar and its module editor are
                // open; closing either one detaches it, but only if a module was attached.
                if (!HangarUI.IsOpen || !HangarUI.IsModuleEditorActive)
                {
                    if (_dnaIndex >= 0)
                    {
                        Detach();
                    }

                    return;
                }

                if (!EnsureAttached())
                {
                    return;
                }
            }

            // The camera is re-resolved every frame, preferring the ship camera over the main
            // camera, because either one can change while the gizmo is attached.
            _camera = ShipCamera.Active != null ? ShipCamera.Active.Camera : Camera.main;
            if (_camera == null)
            {
                return;
            }

            SyncGizmoToModule();
            RefreshUniformGizmoScale();

            // While text is being typed no new drag may start, but a drag already in progress
            // continues.
            if (!_activeAxis.HasValue && ScreenLogger.IsTyping)
            {
                return;
            }

            Vector2 pointer;
            bool fromTouch;

            // While dragging, the gizmo follows only the device that started the drag; losing its
            // press ends the drag with a commit.
            if (_activeAxis.HasValue)
            {
                Vector2 dragPointer;
                if (TryReadDragPointer(out dragPointer))
                {
                    ContinueDrag(dragPointer);
                }
                else
                {
                    EndDrag();
                }

                return;
            }

            if (TryReadPressedPointer(out pointer, out fromTouch))
            {
                TryBeginDrag(pointer, fromTouch);
            }
        }

        /// <summary>
        /// Reads a press that started this frame, checking the mouse before the touchscreen, so a
        /// mouse click wins when both happen in the same frame.
        /// </summary>
        private static bool TryReadPressedPointer(out Vector2 position, out bool fromTouch)
        {
            position = Vector2.zero;
            fromTouch = false;

            Mouse mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                position = mouse.position.ReadValue();
                return true;
            }

            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen != null && touchscreen.primaryTouch.press.wasPressedThisFrame)
            {
                position = touchscreen.primaryTouch.position.ReadValue();
                fromTouch = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the current position as long as the starting device's button or primary touch is
        /// still held; it returns false on release, which the caller treats as the end of the drag.
        /// </summary>
        private bool TryReadDragPointer(out Vector2 position)
        {
            position = Vector2.zero;

            if (_dragFromTouch)
            {
                Touchscreen touchscreen = Touchscreen.current;
                if (touchscreen != null && touchscreen.primaryTouch.press.isPressed)
                {
                    position = touchscreen.primaryTouch.position.ReadValue();
                    return true;
                }

                return false;
            }

            Mouse mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.isPressed)
            {
                position = mouse.position.ReadValue();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mobile browsers get the wider touch radius even for mouse-style input.
        /// </summary>
        private float GetScreenPickRadiusPx(bool fromTouch)
        {
            if (fromTouch || MobileWebDetector.IsMobileBrowser())
            {
                return TouchPickFallbackPx;
            }

            return ScreenPickFallbackPx;
        }

        /// <summary>
        /// Makes sure the handles are on the module again in hangar mode. If the cached module is
        /// no longer under the local ship, the module is looked up again by index and its handles
        /// are rebuilt for the current kind. If the lookup fails, everything is detached.
        /// </summary>
        private bool EnsureAttached()
        {
            if (_dnaIndex < 0)
            {
                return false;
            }

            if (_moduleTransform != null && _gizmoRoot != null)
            {
                if (LocalShipUtility.IsUnderLocalShip(_moduleTransform))
                {
                    return true;
                }

                _moduleTransform = null;
                _gizmoRoot = null;
            }

            if (!LocalShipUtility.TryFindLocalModuleByDnaIndex(_dnaIndex, _moduleData, out _moduleTransform))
            {
                Detach();
                return false;
            }

            CleanupGizmosOnModule(_moduleTransform);
            _camera = ShipCamera.Active != null ? ShipCamera.Active.Camera : Camera.main;
            _gizmoRoot = _kind == GizmoKind.Rotate
                ? BuildRotationGizmoRoot(_moduleTransform)
                : BuildGizmoRoot(_moduleTransform, out _);
            SyncGizmoToModule();
            ApplyGizmoWorldArrowLength(ResolveTargetWorldArrowLength(_moduleTransform, _camera));

            return _gizmoRoot != null;
        }

        private void SyncGizmoToModule()
        {
            if (_gizmoRoot == null || _moduleTransform == null)
            {
                return;
            }

            // The root sits under the module's parent rather than the module itself, so it must
            // copy the module's world position and rotation each frame; this also keeps the root
            // free of the module's own scale.
            _gizmoRoot.position = _moduleTransform.position;
            _gizmoRoot.rotation = _moduleTransform.rotation;
        }

        /// <summary>
        /// Rescales the handles only when the target world length has moved more than 2 percent
        /// from the cached value. For example, with a target of 1.0 and a cached 0.985 the
        /// difference of 0.015 is below 0.02, so no rescale happens.
        /// </summary>
        private void RefreshUniformGizmoScale()
        {
            if (_gizmoRoot == null || _moduleTransform == null)
            {
                return;
            }

            float worldLength = ResolveTargetWorldArrowLength(_moduleTransform, _camera);
            float drift = Mathf.Abs(worldLength - _cachedWorldArrowLength);
            if (drift > worldLength * 0.02f)
            {
                ApplyGizmoWorldArrowLength(worldLength);
            }
        }

        /// <summary>
        /// Turns a target world length into the root's uniform local scale, dividing out both the
        /// shaft's local length and the parent's world scale. For example, 0.8 world units under a
        /// parent of scale 2 gives 0.8 / (1.1 × 2) ≈ 0.364.
        /// </summary>
        private void ApplyGizmoWorldArrowLength(float worldArrowLength)
        {
            // The floor of 0.01 keeps the picking length and the scale above zero.
            worldArrowLength = Mathf.Max(worldArrowLength, 0.01f);
            _cachedWorldArrowLength = worldArrowLength;
            _pickArrowLengthWorld = worldArrowLength;

            if (_gizmoRoot == null)
            {
                return;
            }

            float parentScale = GetUniformLossyScale(_gizmoRoot.parent);
            float uniformScale = worldArrowLength / (GizmoShaftLocalLength * parentScale);
            // The clamp keeps the scale finite when the parent scale is tiny or the target length
            // is extreme.
            uniformScale = Mathf.Clamp(uniformScale, 0.0001f, 500f);
            _gizmoRoot.localScale = Vector3.one * uniformScale;
        }

        /// <summary>
        /// Returns the world length that spans about 80 pixels at the module's distance. For
        /// example, a 60-degree perspective camera 10 units away on a 1080-pixel screen gives
        /// 2·10·tan30°/1080 ≈ 0.0107 per pixel, so about 0.855 world units.
        /// </summary>
        private static float ResolveTargetWorldArrowLength(Transform moduleTransform, Camera camera)
        {
            if (moduleTransform == null)
            {
                return FallbackWorldArrowLength;
            }

            if (camera == null)
            {
                return ResolveShipFallbackWorldArrowLength();
            }

            float distance = Vector3.Distance(camera.transform.position, moduleTransform.position);
            // A minimum distance of 0.05 keeps the handles from shrinking to nothing when the
            // camera sits on the module.
            if (distance < 0.05f)
            {
                distance = 0.05f;
            }

            float worldPerPixel = GetWorldSizePerScreenPixel(camera, distance);
            float targetPx = Mathf.Clamp(TargetArrowScreenLengthPx, MinArrowScreenLengthPx, MaxArrowScreenLengthPx);
            return Mathf.Max(targetPx * worldPerPixel, 0.01f);
        }

        /// <summary>
        /// Reduces a possibly non-uniform or mirrored world scale to its largest absolute
        /// component, with a small floor so callers can divide by it; a null transform counts as
        /// scale one.
        /// </summary>
        private static float GetUniformLossyScale(Transform transform)
        {
            if (transform == null)
            {
                return 1f;
            }

            Vector3 lossy = transform.lossyScale;
            float maxAbs = Mathf.Max(Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y)), Mathf.Abs(lossy.z));
            return Mathf.Max(maxAbs, 0.00001f);
        }

        /// <summary>
        /// Returns the world height covered by one screen pixel: the orthographic view height over
        /// the screen height, or the frustum height at the given distance for perspective cameras.
        /// A screen height of zero is treated as one.
        /// </summary>
        private static float GetWorldSizePerScreenPixel(Camera camera, float distanceToTarget)
        {
            float screenHeight = Mathf.Max(Screen.height, 1f);
            if (camera.orthographic)
            {
                return (camera.orthographicSize * 2f) / screenHeight;
            }

            float verticalFov = camera.fieldOfView * Mathf.Deg2Rad;
            return 2f * distanceToTarget * Mathf.Tan(verticalFov * 0.5f) / screenHeight;
        }

        /// <summary>
        /// Used when there is no camera: the 1.2 fallback length is scaled by the local ship root's
        /// scale, or left as is without a ship.
        /// </summary>
        private static float ResolveShipFallbackWorldArrowLength()
        {
            Transform shipRoot = LocalShipUtility.LocalShipRoot;
            if (shipRoot == null)
            {
                return FallbackWorldArrowLength;
            }

            float shipScale = GetUniformLossyScale(shipRoot);
            return Mathf.Max(FallbackWorldArrowLength * shipScale, 0.01f);
        }

        /// <summary>
        /// Starts a drag when the press is not over raycast-blocking UI and lands on a handle. Move
        /// drags capture the module's starting local and world positions and where the press ray
        /// meets the axis. Rotate drags capture only the pointer's starting screen angle.
        /// </summary>
        private void TryBeginDrag(Vector2 pointerPos, bool fromTouch)
        {
            int pointerId = -1;
            if (fromTouch)
            {
                Touchscreen touchscreen = Touchscreen.current;
                if (touchscreen != null)
                {
                    // The touch id is passed so the UI raycast treats the press as that touch
                    // rather than as the default pointer.
                    pointerId = touchscreen.primaryTouch.touchId.ReadValue();
                }
            }

            if (IsPointerOverBlockingUi(pointerPos, pointerId))
            {
                return;
            }

            float pickRadiusPx = GetScreenPickRadiusPx(fromTouch);
            if (_kind == GizmoKind.Rotate)
            {
                GizmoAxis ringAxis;
                if (!TryPickRing(pointerPos, pickRadiusPx, out ringAxis))
                {
                    return;
                }
                _activeAxis = ringAxis;
                _dragFromTouch = fromTouch;
                _rotPrevPointerAngleDeg = PointerAngleAroundGizmoDeg(pointerPos);
                return;
            }

            GizmoAxis axis;
            if (!TryPickAxis(pointerPos, pickRadiusPx, out axis))
            {
                return;
            }

            // The axis line is fixed at the module's position at press time, so later positions
            // are measured along a line that does not move with the module.
            Ray ray = _camera.ScreenPointToRay(pointerPos);
            _activeAxis = axis;
            _dragFromTouch = fromTouch;
            _dragStartLocalPos = _moduleTransform.localPosition;
            _dragAxisWorldOrigin = _moduleTransform.position;

            _dragAxisWorldDir = GetWorldAxisDirection(_activeAxis.Value);
            _dragStartAxisParam = GetAxisParameter(ray, _dragAxisWorldOrigin, _dragAxisWorldDir);
        }

        /// <summary>
        /// Tries the handles' trigger colliders first and falls back to the nearest projected arrow
        /// within the pixel radius.
        /// </summary>
        private bool TryPickAxis(Vector2 pointerPos, float screenPickRadiusPx, out GizmoAxis axis)
        {
            axis = GizmoAxis.X;
            if (TryPickAxisPhysics(pointerPos, out axis))
            {
                return true;
            }

            return TryPickAxisScreenSpace(pointerPos, screenPickRadiusPx, out axis);
        }

        /// <summary>
        /// Casts through every layer, including triggers, and takes the nearest collider that
        /// belongs to a handle owned by this runner, so hits on the ship itself or on another
        /// handle set are passed over.
        /// </summary>
        private bool TryPickAxisPhysics(Vector2 mousePos, out GizmoAxis axis)
        {
            axis = GizmoAxis.X;
            Ray ray = _camera.ScreenPointToRay(mousePos);
            RaycastHit[] hits = Physics.RaycastAll(ray, 5000f, ~0, QueryTriggerInteraction.Collide);
            if (hits == null || hits.Length == 0)
            {
                return false;
            }

            // RaycastAll gives no order, so hits are sorted nearest first before scanning.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            for (int i = 0; i < hits.Length; i++)
            {
                HangarGizmoAxisHandle handle = hits[i].collider.GetComponentInParent<HangarGizmoAxisHandle>();
                if (handle == null || handle.Owner != this)
                {
                    continue;
                }

                axis = handle.Axis;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Projects each arrow from the module's centre to its tip onto the screen and keeps the
        /// axis whose segment lies closest to the pointer within the radius. An axis is skipped
        /// only when both of its ends are behind the camera.
        /// </summary>
        private bool TryPickAxisScreenSpace(Vector2 pointerPos, float screenPickRadiusPx, out GizmoAxis axis)
        {
            axis = GizmoAxis.X;
            float bestDistance = float.MaxValue;
            bool found = false;

            for (int i = 0; i < 3; i++)
            {
                GizmoAxis candidate = (GizmoAxis)i;
                Vector3 direction = GetWorldAxisDirection(candidate);
                Vector3 tipWorld = _moduleTransform.position + direction * _pickArrowLengthWorld;

                Vector3 a3 = _camera.WorldToScreenPoint(_moduleTransform.position);
                Vector3 b3 = _camera.WorldToScreenPoint(tipWorld);
                if (a3.z < 0f && b3.z < 0f)
                {
                    continue;
                }

                Vector2 a2 = new Vector2(a3.x, a3.y);
                Vector2 b2 = new Vector2(b3.x, b3.y);
                float screenDist = DistancePointToScreenSegment(pointerPos, a2, b2);
                if (screenDist > screenPickRadiusPx)
                {
                    continue;
                }

                if (screenDist < bestDistance)
                {
                    bestDistance = screenDist;
                    axis = candidate;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Distance from a point to the closest point on segment ab. A segment shorter than about
        /// 0.03 pixels is treated as the single point a to avoid dividing by almost zero.
        /// </summary>
        private static float DistancePointToScreenSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lenSq = ab.sqrMagnitude;
            if (lenSq < 0.001f)
            {
                return Vector2.Distance(point, a);
            }

            // t is the projection of the point onto ab, clamped to the segment. For example, for
            // a=(0,0), b=(10,0) and point (15,3), t clamps to 1, the closest point is b, and the
            // distance is about 5.83.
            float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / lenSq);
            Vector2 closest = a + ab * t;
            return Vector2.Distance(point, closest);
        }

        /// <summary>
        /// A shared result list, cleared before each UI raycast so no new list is allocated per
        /// press.
        /// </summary>
        private static readonly List<UnityEngine.EventSystems.RaycastResult> UiRaycastScratch =
            new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();

        /// <summary>
        /// Reports true when any UI element under the pointer has a Graphic with raycastTarget
        /// enabled; with no EventSystem nothing blocks.
        /// </summary>
        private static bool IsPointerOverBlockingUi(Vector2 screenPosition, int pointerId = -1)
        {
            UnityEngine.EventSystems.EventSystem eventSystem = UnityEngine.EventSystems.EventSystem.current;
            if (eventSystem == null)
            {
                return false;
            }

            UiRaycastScratch.Clear();
            UnityEngine.EventSystems.PointerEventData pointerData = new UnityEngine.EventSystems.PointerEventData(eventSystem)
            {
                position = screenPosition,
                pointerId = pointerId
            };
            eventSystem.RaycastAll(pointerData, UiRaycastScratch);

            for (int i = 0; i < UiRaycastScratch.Count; i++)
            {
                UnityEngine.EventSystems.RaycastResult result = UiRaycastScratch[i];
                UnityEngine.UI.Graphic graphic = result.gameObject.GetComponent<UnityEngine.UI.Graphic>();
                if (graphic != null && graphic.raycastTarget)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns the pointer ray into a signed distance along the drag axis, takes its change since
        /// the press, maps that world offset into the parent's local space, and sets the module's
        /// local position to the start position plus that offset. In hangar mode it sends the live
        /// position to the UI with false; in generic mode it calls onMoved instead.
        /// </summary>
        private void ContinueDrag(Vector2 pointerPos)
        {
            if (!_activeAxis.HasValue || _moduleTransform == null)
            {
                return;
            }

            if (_kind == GizmoKind.Rotate)
            {
                ContinueRotateDrag(pointerPos);
                return;
            }

            Ray ray = _camera.ScreenPointToRay(pointerPos);

            _dragAxisWorldDir = GetWorldAxisDirection(_activeAxis.Value);
            float axisParam = GetAxisParameter(ray, _dragAxisWorldOrigin, _dragAxisWorldDir);
            float delta = axisParam - _dragStartAxisParam;

            Vector3 worldDelta = _dragAxisWorldDir * delta;
            // InverseTransformVector applies the parent's rotation and scale, so a world offset of
            // 1 under a parent of scale 2 becomes a local offset of 0.5.
            Vector3 localDelta = _moduleTransform.parent != null
                ? _moduleTransform.parent.InverseTransformVector(worldDelta)
                : worldDelta;

            Vector3 newLocal = _dragStartLocalPos + localDelta;
            _moduleTransform.localPosition = newLocal;
            SyncGizmoToModule();

            if (_genericMode)
            {
                _genericOnMoved?.Invoke(newLocal);
                return;
            }

            HangarUI hangarUi = HangarUI.Instance;
            if (hangarUi != null)
            {
                hangarUi.ApplyGizmoLocalPosition(newLocal, false);
            }
        }

        /// <summary>
        /// On release it reports the final pose once. The hangar UI receives rotation or position
        /// with true, depending on the kind, and generic mode receives onDragEnd. Clearing the
        /// active axis afterwards lets the next press start a new drag.
        /// </summary>
        private void EndDrag()
        {
            if (!_activeAxis.HasValue || _moduleTransform == null)
            {
                return;
            }

            if (_genericMode)
            {
                _genericOnDragEnd?.Invoke(_moduleTransform.localPosition);
                _activeAxis = null;
                return;
            }

            HangarUI hangarUi = HangarUI.Instance;
            if (hangarUi != null)
            {
                if (_kind == GizmoKind.Rotate)
                {
                    hangarUi.ApplyGizmoLocalRotation(_moduleTransform.localEulerAngles, true);
                }
                else
                {
                    hangarUi.ApplyGizmoLocalPosition(_moduleTransform.localPosition, true);
                }
            }

            _activeAxis = null;
        }

        /// <summary>
        /// Rotates the module about the chosen world axis by how far the pointer has swept around
        /// the handles' projected centre since the last frame. The previous angle is updated each
        /// time, so the total follows the pointer.
        /// </summary>
        private void ContinueRotateDrag(Vector2 pointerPos)
        {
            float currentAngle = PointerAngleAroundGizmoDeg(pointerPos);
            // DeltaAngle wraps the step into the range -180 to 180, so crossing the atan2 seam
            // from 170 to -170 gives +20 instead of -340.
            float delta = Mathf.DeltaAngle(_rotPrevPointerAngleDeg, currentAngle);
            _rotPrevPointerAngleDeg = currentAngle;

            if (Mathf.Approximately(delta, 0f))
            {
                return;
            }

            Vector3 worldAxis = GetWorldAxisDirection(_activeAxis.Value);
            Vector3 dirToCam = _camera.transform.position - _moduleTransform.position;
            // Screen angles grow counter-clockwise as the viewer sees them. When the axis points
            // toward the camera, the rotation is flipped so the ring follows the pointer
            // instead of turning against it.
            float sign = Vector3.Dot(worldAxis, dirToCam) > 0f ? -1f : 1f;
            // Multiplying on the left applies the turn about the world-space axis on top of the
            // current rotation.
            _moduleTransform.rotation = Quaternion.AngleAxis(delta * sign, worldAxis) * _moduleTransform.rotation;
            SyncGizmoToModule();

            if (_genericMode)
            {
                _genericOnMoved?.Invoke(_moduleTransform.localPosition);
                return;
            }

            HangarUI hangarUi = HangarUI.Instance;
            if (hangarUi != null)
            {
                hangarUi.ApplyGizmoLocalRotation(_moduleTransform.localEulerAngles, false);
            }
        }

        /// <summary>
        /// Screen-space angle in degrees, from -180 to 180, of the pointer around the module's
        /// projected position, measured counter-clockwise from the screen's +X direction.
        /// </summary>
        private float PointerAngleAroundGizmoDeg(Vector2 pointerPos)
        {
            Vector3 screenCenter = _camera.WorldToScreenPoint(_moduleTransform.position);
            return Mathf.Atan2(pointerPos.y - screenCenter.y, pointerPos.x - screenCenter.x) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Pointer angle from the previous rotate frame; it is seeded at the press and updated in
        /// every ContinueRotateDrag.
        /// </summary>
        private float _rotPrevPointerAngleDeg;

        /// <summary>Pointer, ekran uzayinda eksen halkalarindan birine yeterince yakin mi?</summary>
        private bool TryPickRing(Vector2 pointerPos, float pickRadiusPx, out GizmoAxis axis)
        {
            // Samples each ring as a 36-segment circle around the module with the same world
            // radius as the arrows, projects it to the screen, and keeps the ring segment nearest
            // the pointer within the radius. The loop runs one step past the last segment so the
            // circle closes.
            axis = GizmoAxis.X;
            float bestDistance = float.MaxValue;
            bool found = false;
            const int segmentCount = 36;

            for (int i = 0; i < 3; i++)
            {
                GizmoAxis candidate = (GizmoAxis)i;
                Vector3 worldAxis = GetWorldAxisDirection(candidate).normalized;

                // Daire duzlemi normali worldAxis; duzlemin iki dik vektoru icin arbitrary taban.
                Vector3 arbitrary = Mathf.Abs(Vector3.Dot(worldAxis, Vector3.up)) < 0.99f ? Vector3.up : Vector3.right;
                Vector3 ringU = Vector3.Cross(worldAxis, arbitrary).normalized;
                Vector3 ringV = Vector3.Cross(worldAxis, ringU);

                Vector2 previousScreen = Vector2.zero;
                bool hasPrevious = false;

                for (int j = 0; j <= segmentCount; j++)
                {
                    float angle = (j / (float)segmentCount) * Mathf.PI * 2f;
                    Vector3 ringWorldPoint = _moduleTransform.position
                        + (ringU * Mathf.Cos(angle) + ringV * Mathf.Sin(angle)) * _pickArrowLengthWorld;

                    Vector3 sp = _camera.WorldToScreenPoint(ringWorldPoint);
                    if (sp.z < 0f)
                    {
                        // A point behind the camera breaks the polyline, so no segment is measured
                        // across it.
                        hasPrevious = false;
                        continue;
                    }

                    Vector2 currentScreen = new Vector2(sp.x, sp.y);
                    if (hasPrevious)
                    {
                        float d = DistancePointToScreenSegment(pointerPos, previousScreen, currentScreen);
                        if (d <= pickRadiusPx && d < bestDistance)
                        {
                            bestDistance = d;
                            axis = candidate;
                            found = true;
                        }
                    }

                    previousScreen = currentScreen;
                    hasPrevious = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Reads the module's current local axes in world space, so moving and rotating always
        /// follow the module's own orientation; any value other than X or Y maps to forward.
        /// </summary>
        private Vector3 GetWorldAxisDirection(GizmoAxis axis)
        {
            switch (axis)
            {
                case GizmoAxis.X:
                    return _moduleTransform.right;
                case GizmoAxis.Y:
                    return _moduleTransform.up;
                default:
                    return _moduleTransform.forward;
            }
        }

        /// <summary>
        /// Returns the signed distance along the normalized axis, from axisOrigin, of the axis
        /// point closest to the ray. A zero-length ray direction falls back to projecting the ray
        /// origin onto the axis.
        /// </summary>
        private static float GetAxisParameter(Ray ray, Vector3 axisOrigin, Vector3 axisDir)
        {
            axisDir.Normalize();
            Vector3 w0 = ray.origin - axisOrigin;
            Vector3 u = ray.direction;
            float a = Vector3.Dot(w0, axisDir);
            float c = Vector3.Dot(u, axisDir);
            float e = Vector3.Dot(u, u);
            if (Mathf.Abs(e) < 0.000001f)
            {
                return a;
            }

            // This is the exact closest-point formula. Its denominator goes to zero when the ray
            // runs along the axis, so a parallel ray falls back to the projection of the ray point
            // nearest axisOrigin, which gives a finite value and does not blow up.
            float denom = e - c * c;
            if (Mathf.Abs(denom) < 0.000001f)
            {
                return a + c * (-Vector3.Dot(w0, u) / e);
            }

            return (e * a - c * Vector3.Dot(w0, u)) / denom;
        }

        /// <summary>
        /// Builds three arrow handles under a new root named "HangarMoveGizmo" at the module's
        /// world pose. The name is what the cleanup sweeps look for. The out value is always the
        /// fallback length.
        /// </summary>
        private Transform BuildGizmoRoot(Transform moduleTransform, out float pickLengthWorld)
        {
            pickLengthWorld = FallbackWorldArrowLength;
            // The root goes beside the module rather than inside it, so the module's own scale
            // does not distort the handles.
            Transform parent = moduleTransform.parent != null ? moduleTransform.parent : moduleTransform;
            GameObject gizmoObject = new GameObject("HangarMoveGizmo");
            gizmoObject.transform.SetParent(parent, false);
            gizmoObject.transform.position = moduleTransform.position;
            gizmoObject.transform.rotation = moduleTransform.rotation;
            gizmoObject.transform.localScale = Vector3.one;

            CreateAxis(this, gizmoObject.transform, GizmoAxis.X, Vector3.right, ColorX,
                GizmoShaftLocalLength, 0.07f, 0.2f);
            CreateAxis(this, gizmoObject.transform, GizmoAxis.Y, Vector3.up, ColorY,
                GizmoShaftLocalLength, 0.07f, 0.2f);
            CreateAxis(this, gizmoObject.transform, GizmoAxis.Z, Vector3.forward, ColorZ,
                GizmoShaftLocalLength, 0.07f, 0.2f);

            return gizmoObject.transform;
        }

        // Rotate modu icin: daire halkalar
        private Transform BuildRotationGizmoRoot(Transform moduleTransform)
        {
            Transform parent = moduleTransform.parent != null ? moduleTransform.parent : moduleTransform;
            GameObject gizmoObject = new GameObject("HangarMoveGizmo");
            gizmoObject.transform.SetParent(parent, false);
            gizmoObject.transform.position = moduleTransform.position;
            gizmoObject.transform.rotation = moduleTransform.rotation;
            gizmoObject.transform.localScale = Vector3.one;

            CreateRing(this, gizmoObject.transform, GizmoAxis.X, Vector3.right, ColorX);
            CreateRing(this, gizmoObject.transform, GizmoAxis.Y, Vector3.up, ColorY);
            CreateRing(this, gizmoObject.transform, GizmoAxis.Z, Vector3.forward, ColorZ);

            return gizmoObject.transform;
        }

        // Kapali halka: normali = axisDir, yaricap = ok saft uzunlugu.
        private static void CreateRing(HangarModuleMoveGizmo owner, Transform parent, GizmoAxis axis,
            Vector3 axisDir, Color color)
        {
            GameObject handleRoot = new GameObject("Axis_" + axis, typeof(HangarGizmoAxisHandle));
            handleRoot.transform.SetParent(parent, false);

            handleRoot.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, axisDir);

            HangarGizmoAxisHandle handle = handleRoot.GetComponent<HangarGizmoAxisHandle>();
            handle.Owner = owner;
            handle.Axis = axis;

            const int segments = 36;
            const float ringRadius = GizmoShaftLocalLength;
            // Each segment is 15 percent longer than its share of the circumference, so neighbours
            // overlap and the ring has no gaps: 2π·1.1/36 ≈ 0.192, times 1.15 ≈ 0.221.
            float segmentLength = 2f * Mathf.PI * ringRadius / segments * 1.15f;

            for (int i = 0; i < segments; i++)
            {
                float angle = (i / (float)segments) * Mathf.PI * 2f;
                float degrees = angle * Mathf.Rad2Deg;
                GameObject tube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                tube.name = "RingSeg";
                tube.transform.SetParent(handleRoot.transform, false);
                tube.transform.localPosition = new Vector3(
                    Mathf.Cos(angle) * ringRadius,
                    Mathf.Sin(angle) * ringRadius,
                    0f);
                // The extra 90 degrees turns the cube's long X side from the radius onto the
                // tangent.
                tube.transform.localRotation = Quaternion.Euler(0f, 0f, degrees + 90f);
                tube.transform.localScale = new Vector3(segmentLength, 0.05f, 0.05f);
                ConfigurePrimitive(tube, color, false);
            }
        }

        /// <summary>Renderer gizmo veya hover glow hiyerarsisine mi ait?</summary>
        private static bool IsExcludedGizmoRenderer(Renderer renderer)
        {
            for (Transform t = renderer.transform; t != null; t = t.parent)
            {
                string n = t.name;
                if (n == "HangarMoveGizmo")
                {
                    return true;
                }
                if (n.StartsWith("HangarGlow_", System.StringComparison.Ordinal))
                {
                    return true;
                }
                if (n.StartsWith("Axis_", System.StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one arrow along local +X under a handle rotated onto direction: a shaft from 0 to
        /// length, a head centred just past the tip, and one trigger box around both. The box is
        /// what physics picking hits, and it carries the handle's axis and owner.
        /// </summary>
        private static void CreateAxis(HangarModuleMoveGizmo owner, Transform parent, GizmoAxis axis,
            Vector3 direction, Color color, float length, float thickness, float headSize)
        {
            GameObject handleRoot = new GameObject("Axis_" + axis, typeof(HangarGizmoAxisHandle));
            handleRoot.transform.SetParent(parent, false);
            handleRoot.transform.localRotation = Quaternion.FromToRotation(Vector3.right, direction);

            HangarGizmoAxisHandle handle = handleRoot.GetComponent<HangarGizmoAxisHandle>();
            handle.Owner = owner;
            handle.Axis = axis;

            GameObject shaft = GameObject.CreatePrimitive(PrimitiveType.Cube);
            shaft.name = "Shaft";
            shaft.transform.SetParent(handleRoot.transform, false);
            // Centring the shaft at half its length makes it run from the root outwards instead of
            // sticking out both ways.
            shaft.transform.localPosition = new Vector3(length * 0.5f, 0f, 0f);
            shaft.transform.localRotation = Quaternion.identity;
            shaft.transform.localScale = new Vector3(length, thickness, thickness);
            ConfigurePrimitive(shaft, color, false);

            GameObject head = GameObject.CreatePrimitive(PrimitiveType.Cube);
            head.name = "Head";
            head.transform.SetParent(handleRoot.transform, false);
            head.transform.localPosition = new Vector3(length + headSize * 0.35f, 0f, 0f);
            head.transform.localRotation = Quaternion.identity;
            head.transform.localScale = new Vector3(headSize, headSize * 1.35f, headSize * 1.35f);
            ConfigurePrimitive(head, color, false);

            // The box is thicker than the visible arrow, at the larger of 2.2 head sizes or 4
            // thicknesses. With the default values that is max(0.44, 0.28) = 0.44 local units.
            float pickRadius = Mathf.Max(headSize * 2.2f, thickness * 4f);
            BoxCollider pick = handleRoot.AddComponent<BoxCollider>();
            pick.isTrigger = true;
            pick.size = new Vector3(length + headSize * 1.2f, pickRadius, pickRadius);
            pick.center = new Vector3((length + headSize * 0.35f) * 0.5f, 0f, 0f);
        }

        /// <summary>
        /// Removes the primitive's own collider so picking hits only the handle's trigger box,
        /// gives the object a material of its own in the given colour, and turns shadows off. If no
        /// shader is found, the renderer keeps its default material.
        /// </summary>
        private static void ConfigurePrimitive(GameObject go, Color color, bool addPickCollider)
        {
            Collider existing = go.GetComponent<Collider>();
            if (existing != null)
            {
                Destroy(existing);
            }

            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer != null)
            {
                Shader shader = ResolveGizmoShader();
                if (shader != null)
                {
                    Material material = new Material(shader);
                    material.color = color;
                    renderer.sharedMaterial = material;
                }

                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            if (addPickCollider)
            {
                BoxCollider pick = go.AddComponent<BoxCollider>();
                pick.isTrigger = true;
            }
        }

        /// <summary>
        /// Looks for the always-on-top handle shader in Resources first, then by shader name, then
        /// falls back to plain unlit colour and the default sprite shader. The first one found is
        /// cached for every later call.
        /// </summary>
        private static Shader ResolveGizmoShader()
        {
            if (_gizmoShader != null)
            {
                return _gizmoShader;
            }

            _gizmoShader = Resources.Load<Shader>("Shaders/HangarGizmoAlwaysOnTop");
            if (_gizmoShader == null)
            {
                _gizmoShader = Shader.Find("BradaZo/HangarGizmoAlwaysOnTop");
            }

            if (_gizmoShader == null)
            {
                _gizmoShader = Shader.Find("Unlit/Color");
            }

            if (_gizmoShader == null)
            {
                _gizmoShader = Shader.Find("Sprites/Default");
            }

            return _gizmoShader;
        }
    }
}

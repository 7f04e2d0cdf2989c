/*
 * Shows attention cues over HUD elements: a colour pulse on an existing Graphic, a pulsing arrow
 * or icon drawn on its own overlay canvas beside a target rect, and a full-screen dim with a
 * circular hole over a target. EnsureExists must run first to create the single static instance
 * under a HUD canvas; until then every Show call returns without doing anything. Each Show call
 * registers an entry in a group keyed by a string handle and starts it, and Clear or ClearAll
 * stops whole groups. Arrow, icon and spotlight entries are updated in LateUpdate, while flash and
 * arrow/icon pulsing run as coroutines on the instance. An entry whose condition turns false or
 * whose target is destroyed removes itself through RemoveFinishedEntry.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Unity.VectorGraphics;
using VelteDor.Client.UI.Icons;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// All state lives on the one instance held in _instance, and the static API forwards to it
    /// only when it exists.
    /// </summary>
    public class UiIndicator : MonoBehaviour
    {
        /// <summary>
        /// The overlay canvas overrides sorting with this order, so it draws above canvases with a
        /// lower sortingOrder in the same sorting layer.
        /// </summary>
        private const int SortOrder = 210;
        /// <summary>
        /// Fallback path for a side value not matched in InwardArrowSvgForSide.
        /// </summary>
        private const string DefaultArrowSvg = "FontAwesome/svg/solid/angle-left-solid-full";

        /// <summary>
        /// Set by EnsureExists and cleared by DestroyInstance or by OnDestroy when this object goes
        /// away.
        /// </summary>
        private static UiIndicator _instance;
        /// <summary>
        /// Register appends to a handle's list and never replaces, so showing twice under one
        /// handle keeps both entries alive until Clear or until each finishes.
        /// </summary>
        private readonly Dictionary<string, List<ActiveEntry>> _groups = new Dictionary<string, List<ActiveEntry>>();

        /// <summary>
        /// Full-screen child with its own Canvas, built once by EnsureOverlay; every arrow, icon
        /// and spotlight visual is parented here.
        /// </summary>
        private RectTransform _overlayRoot;
        private Transform _hostCanvasTransform;

        /// <summary>
        /// Picks an arrow that points back toward the target from the side it sits on: an arrow
        /// placed on the Left side uses angle-right, one on Top uses angle-down.
        /// </summary>
        public static string InwardArrowSvgForSide(UiIndicatorSide side)
        {
            return side switch
            {
                UiIndicatorSide.Left => "FontAwesome/svg/solid/angle-right-solid-full",
                UiIndicatorSide.Right => "FontAwesome/svg/solid/angle-left-solid-full",
                UiIndicatorSide.Top => "FontAwesome/svg/solid/angle-down-solid-full",
                UiIndicatorSide.Bottom => "FontAwesome/svg/solid/angle-up-solid-full",
                _ => DefaultArrowSvg
            };
        }

        /// <summary>
        /// A null canvas is ignored. On later calls only the stored host reference changes: the
        /// overlay is built once, so it and the instance stay under the first canvas given.
        /// </summary>
        public static void EnsureExists(Transform hudCanvasTransform)
        {
            if (hudCanvasTransform == null)
            {
                return;
            }

            if (_instance != null)
            {
                _instance.EnsureOverlay(hudCanvasTransform);
                return;
            }

            var go = new GameObject("UiIndicator");
            // worldPositionStays is false so the new object takes local values under the canvas
            // rather than keeping a world position.
            go.transform.SetParent(hudCanvasTransform, false);
            _instance = go.AddComponent<UiIndicator>();
            _instance.EnsureOverlay(hudCanvasTransform);
        }

        /// <summary>
        /// Shutdown runs first so coroutines stop and visuals and the overlay are destroyed.
        /// _instance is nulled before the deferred Destroy, so Show calls later in the same frame
        /// are ignored and OnDestroy finds nothing to clear.
        /// </summary>
        public static void DestroyInstance()
        {
            if (_instance == null)
            {
                return;
            }

            _instance.Shutdown();
            var go = _instance.gameObject;
            _instance = null;
            if (go != null)
            {
                Destroy(go);
            }
        }

        /// <summary>
        /// Only the Graphic is required. Register runs before StartEntry because the coroutine's
        /// first step runs inside StartCoroutine; if ContinueWhile is already false it calls
        /// RemoveFinishedEntry at once, and the entry must already be in its group.
        /// </summary>
        public static void ShowFlash(string handle, in UiIndicatorFlashSpec spec)
        {
            if (_instance == null || spec.Graphic == null)
            {
                return;
            }

            var entry = new FlashEntry(spec);
            _instance.Register(handle, entry);
            _instance.StartEntry(entry);
        }

        /// <summary>
        /// An arrow needs only a target; a blank SVG path falls back to the inward arrow in
        /// BuildArrowVisual.
        /// </summary>
        public static void ShowArrow(string handle, in UiIndicatorArrowSpec spec)
        {
            if (_instance == null || spec.Target == null)
            {
                return;
            }

            var entry = OverlayEntry.ForArrow(spec);
            _instance.Register(handle, entry);
            _instance.StartEntry(entry);
        }

        /// <summary>
        /// An icon has no fallback graphic, so a blank SVG path is rejected here.
        /// </summary>
        public static void ShowIcon(string handle, in UiIndicatorIconSpec spec)
        {
            if (_instance == null || spec.Target == null || string.IsNullOrWhiteSpace(spec.SvgResourcePath))
            {
                return;
            }

            var entry = OverlayEntry.ForIcon(spec);
            _instance.Register(handle, entry);
            _instance.StartEntry(entry);
        }

        /// <summary>
        /// The spotlight's condition is checked on its first Tick, which Start runs right after
        /// registration.
        /// </summary>
        public static void ShowSpotlight(string handle, in UiIndicatorSpotlightSpec spec)
        {
            if (_instance == null || spec.Target == null)
            {
                return;
            }

            var entry = new SpotlightEntry(spec);
            _instance.Register(handle, entry);
            _instance.StartEntry(entry);
        }

        /// <summary>
        /// A blank handle clears nothing, even though Register files blank-handle entries under
        /// "default"; those need Clear("default").
        /// </summary>
        public static void Clear(string handle)
        {
            _instance?.ClearGroup(handle);
        }

        public static void ClearAll()
        {
            _instance?.ClearAllGroups();
        }

        /// <summary>
        /// Always updates the host reference, but builds the overlay only while none exists.
        /// </summary>
        private void EnsureOverlay(Transform hudCanvasTransform)
        {
            _hostCanvasTransform = hudCanvasTransform;
            if (_overlayRoot != null)
            {
                return;
            }

            // A new RectTransform has its pivot at the centre. The anchor maths in OverlayEntry
            // and SpotlightEntry relies on that, because it treats overlay-local points as offsets
            // from the centre.
            var overlay = new GameObject("UiIndicatorOverlay", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            overlay.transform.SetParent(hudCanvasTransform, false);

            var canvas = overlay.GetComponent<Canvas>();
            // overrideSorting lets this nested canvas use its own sortingOrder instead of drawing
            // in hierarchy order inside the HUD canvas.
            canvas.overrideSorting = true;
            canvas.sortingOrder = SortOrder;

            _overlayRoot = overlay.GetComponent<RectTransform>();
            // Zero offsets with 0..1 anchors stretch the overlay to exactly fill the host canvas,
            // so its rect matches the host's size.
            _overlayRoot.anchorMin = Vector2.zero;
            _overlayRoot.anchorMax = Vector2.one;
            _overlayRoot.offsetMin = Vector2.zero;
            _overlayRoot.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Stops and clears entries before destroying the overlay, because overlay entries destroy
        /// their visuals themselves.
        /// </summary>
        private void Shutdown()
        {
            ClearAllGroups();
            if (_overlayRoot != null)
            {
                Destroy(_overlayRoot.gameObject);
                _overlayRoot = null;
            }
            _hostCanvasTransform = null;
        }

        /// <summary>
        /// Clears the static reference only if it still points at this object, for example when the
        /// object is destroyed with its parent canvas instead of through DestroyInstance.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void LateUpdate()
        {
            // Iterates over a snapshot of the groups, because a spotlight Tick can call
            // RemoveFinishedEntry, which may remove a key from _groups and would break a live
            // foreach. The lists themselves are not copied, so the loop runs backwards: removing
            // index i leaves every lower index valid.
            foreach (var kv in new List<KeyValuePair<string, List<ActiveEntry>>>(_groups))
            {
                var list = kv.Value;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    // Keeps the index in range if the list shrank during an earlier tick in this
                    // pass.
                    if (i >= list.Count)
                    {
                        continue;
                    }

                    var entry = list[i];
                    // Flash entries have nothing to do here; their coroutine drives them.
                    if (entry is OverlayEntry overlay)
                    {
                        // Repositions the arrow or icon every frame so it follows a target that
                        // moves or resizes.
                        overlay.Tick(_overlayRoot);
                        continue;
                    }

                    if (entry is SpotlightEntry spotlight)
                    {
                        spotlight.Tick(this, _overlayRoot);
                    }
                }
            }
        }

        private void Register(string handle, ActiveEntry entry)
        {
            if (string.IsNullOrWhiteSpace(handle))
            {
                // Blank handles share the "default" group.
                handle = "default";
            }

            if (!_groups.TryGetValue(handle, out var list))
            {
                list = new List<ActiveEntry>();
                _groups[handle] = list;
            }

            list.Add(entry);
        }

        /// <summary>
        /// Dispatches by concrete type because each entry kind needs different arguments to start.
        /// </summary>
        private void StartEntry(ActiveEntry entry)
        {
            if (entry is FlashEntry flash)
            {
                flash.Start(this);
                return;
            }

            if (entry is OverlayEntry overlay)
            {
                overlay.Start(this, _overlayRoot);
                return;
            }

            if (entry is SpotlightEntry spotlight)
            {
                spotlight.Start(this, _overlayRoot);
            }
        }

        private void ClearGroup(string handle)
        {
            if (string.IsNullOrWhiteSpace(handle) || !_groups.TryGetValue(handle, out var list))
            {
                return;
            }

            // Stop only tears down visuals and coroutines and never edits _groups, so the list can
            // be walked forwards before the key is removed.
            for (int i = 0; i < list.Count; i++)
            {
                list[i].Stop(this);
            }

            _groups.Remove(handle);
        }

        private void ClearAllGroups()
        {
            // Safe to iterate _groups directly: Stop never calls RemoveFinishedEntry.
            foreach (var kv in _groups)
            {
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    kv.Value[i].Stop(this);
                }
            }

            _groups.Clear();
        }

        /// <summary>
        /// Each Stop null-checks its resources, so calling Stop on an entry that already finished
        /// is harmless.
        /// </summary>
        private abstract class ActiveEntry
        {
            public abstract void Stop(UiIndicator host);
        }

        /// <summary>
        /// Creates no objects; it only animates the colour of the Graphic from the spec.
        /// </summary>
        private sealed class FlashEntry : ActiveEntry
        {
            private readonly UiIndicatorFlashSpec _spec;
            private Coroutine _routine;

            public FlashEntry(in UiIndicatorFlashSpec spec)
            {
                _spec = spec;
            }

            public void Start(UiIndicator host)
            {
                // Restarting replaces any running pulse rather than stacking two coroutines on one
                // Graphic.
                if (_routine != null)
                {
                    host.StopCoroutine(_routine);
                }

                _routine = host.StartCoroutine(FlashRoutine(host));
            }

            /// <summary>
            /// Restores BaseColor so a cleared flash never leaves the Graphic partway through a
            /// pulse. Removal from the group is the caller's job.
            /// </summary>
            public override void Stop(UiIndicator host)
            {
                if (_routine != null)
                {
                    host.StopCoroutine(_routine);
                    _routine = null;
                }

                if (_spec.Graphic != null)
                {
                    _spec.Graphic.color = _spec.BaseColor;
                }
            }

            /// <summary>
            /// Sine maps into t from 0 to 1. With PulseSpeed 4, one full
            /// BaseColor-to-highlight-and-back cycle takes 2π/4 ≈ 1.57 s. Unscaled time keeps it
            /// pulsing while timeScale is 0. The loop ends when the Graphic is destroyed or
            /// ContinueWhile returns false.
            /// </summary>
            private IEnumerator FlashRoutine(UiIndicator host)
            {
                while (_spec.Graphic != null)
                {
                    if (_spec.ContinueWhile != null && !_spec.ContinueWhile())
                    {
                        break;
                    }

                    var t = (Mathf.Sin(Time.unscaledTime * _spec.PulseSpeed) + 1f) * 0.5f;
                    _spec.Graphic.color = Color.Lerp(_spec.BaseColor, _spec.HighlightColor, t);
                    yield return null;
                }

                // Nulled before removal so a later Stop from ClearGroup does not stop a finished
                // coroutine.
                _routine = null;
                if (_spec.Graphic != null)
                {
                    _spec.Graphic.color = _spec.BaseColor;
                }

                host.RemoveFinishedEntry(this);
            }
        }

        /// <summary>
        /// Owns one visual object on the overlay and keeps it centred on a point derived from the
        /// target rect.
        /// </summary>
        private sealed class OverlayEntry : ActiveEntry
        {
            private readonly RectTransform _target;
            private readonly System.Func<bool> _continueWhile;
            private readonly System.Func<RectTransform, GameObject> _buildVisual;
            private readonly Vector2 _offsetPixels;
            /// <summary>
            /// Set only for arrows: when present, the visual sits on that edge of the target,
            /// pushed outward by _sideOffsetPixels. Icons instead use _offsetPixels from the target
            /// centre.
            /// </summary>
            private readonly UiIndicatorSide? _side;
            private readonly float _sideOffsetPixels;

            private GameObject _visualRoot;
            private RectTransform _visualRt;
            private SVGImage _visualImage;
            private Graphic _visualGraphic;
            private Coroutine _pulseRoutine;

            public OverlayEntry(RectTransform target, System.Func<bool> continueWhile, System.Func<RectTransform, GameObject> buildVisual, Vector2 offsetPixels = default, UiIndicatorSide? side = null, float sideOffsetPixels = 0f)
            {
                _target = target;
                _continueWhile = continueWhile;
                _buildVisual = buildVisual;
                _offsetPixels = offsetPixels;
                _side = side;
                _sideOffsetPixels = sideOffsetPixels;
            }

            public static OverlayEntry ForArrow(in UiIndicatorArrowSpec spec)
            {
                // C# does not let a lambda capture an in parameter, so the spec is copied into a
                // local that the builder lambda can capture.
                var arrowSpec = spec;
                // Arrows put OffsetPixels to use as a scalar distance along the side's outward
                // normal, not as a vector.
                return new OverlayEntry(
                    arrowSpec.Target,
                    arrowSpec.ContinueWhile,
                    overlayRt => BuildArrowVisual(overlayRt, arrowSpec),
                    side: arrowSpec.Side,
                    sideOffsetPixels: arrowSpec.OffsetPixels);
            }

            public static OverlayEntry ForIcon(in UiIndicatorIconSpec spec)
            {
                // Copied for the same lambda-capture reason as in ForArrow.
                var iconSpec = spec;
                return new OverlayEntry(
                    iconSpec.Target,
                    iconSpec.ContinueWhile,
                    overlayRt => BuildIconVisual(overlayRt, iconSpec),
                    offsetPixels: iconSpec.OffsetPixels);
            }

            public void Start(UiIndicator host, RectTransform overlayRoot)
            {
                if (overlayRoot == null || _target == null)
                {
                    return;
                }

                // The visual is built only now, when the overlay is known to exist.
                _visualRoot = _buildVisual(overlayRoot);
                _visualRt = _visualRoot.GetComponent<RectTransform>();
                _visualImage = _visualRoot.GetComponent<SVGImage>();
                // Prefers the SVGImage as the graphic to fade and falls back to any other Graphic
                // the builder added.
                _visualGraphic = _visualImage != null ? (Graphic)_visualImage : _visualRoot.GetComponent<Graphic>();
                // Positions the visual at once so it does not appear at the overlay centre for one
                // frame before LateUpdate moves it.
                Tick(overlayRoot);

                if (_pulseRoutine != null)
                {
                    host.StopCoroutine(_pulseRoutine);
                }

                _pulseRoutine = host.StartCoroutine(PulseRoutine(host));
            }

            /// <summary>
            /// Example: an arrow on Right with side offset 20, target centre at local (100, 50) and
            /// half-width 40. The anchor point is (140, 50), the outward normal is (1, 0), and the
            /// arrow lands at (160, 50). If the point cannot be resolved, the visual keeps its last
            /// position.
            /// </summary>
            public void Tick(RectTransform overlayRoot)
            {
                if (_visualRt == null || _target == null || overlayRoot == null)
                {
                    return;
                }

                if (!TryGetAnchorPoint(overlayRoot, _target, _side, _offsetPixels, out var point, out var outward))
                {
                    return;
                }

                var pos = point;
                if (_side.HasValue)
                {
                    pos += outward * _sideOffsetPixels;
                }

                // Local points are measured from the overlay's centre pivot, so anchoring the
                // visual at the centre with a centre pivot makes anchoredPosition use the same
                // origin.
                _visualRt.anchorMin = new Vector2(0.5f, 0.5f);
                _visualRt.anchorMax = new Vector2(0.5f, 0.5f);
                _visualRt.pivot = new Vector2(0.5f, 0.5f);
                _visualRt.anchoredPosition = pos;
            }

            public override void Stop(UiIndicator host)
            {
                if (_pulseRoutine != null)
                {
                    host.StopCoroutine(_pulseRoutine);
                    _pulseRoutine = null;
                }

                if (_visualRoot != null)
                {
                    // Destroying the root also destroys the cached RectTransform and Graphic, so
                    // they are nulled together.
                    Destroy(_visualRoot);
                    _visualRoot = null;
                    _visualRt = null;
                    _visualImage = null;
                    _visualGraphic = null;
                }
            }

            private IEnumerator PulseRoutine(UiIndicator host)
            {
                // Captured once after the builder applied its colour, so the fade always scales
                // the original alpha and does not compound frame over frame.
                var baseColor = _visualGraphic != null ? _visualGraphic.color : Color.white;

                while (_visualRt != null && _target != null)
                {
                    if (_continueWhile != null && !_continueWhile())
                    {
                        break;
                    }

                    // Fixed speed of 8 rad/s gives one cycle every ≈0.79 s. Scale swings from 0.88
                    // to 1.12, and alpha from 55% to 100% of the base alpha.
                    var t = (Mathf.Sin(Time.unscaledTime * 8f) + 1f) * 0.5f;
                    if (_visualRt != null)
                    {
                        _visualRt.localScale = Vector3.one * Mathf.Lerp(0.88f, 1.12f, t);
                    }

                    if (_visualGraphic != null)
                    {
                        var c = baseColor;
                        c.a = Mathf.Lerp(baseColor.a * 0.55f, baseColor.a, t);
                        _visualGraphic.color = c;
                    }

                    yield return null;
                }

                _pulseRoutine = null;
                // The entry is removed from its group before Stop destroys the visual, so
                // LateUpdate no longer ticks it.
                host.RemoveFinishedEntry(this);
                Stop(host);
            }

            /// <summary>
            /// Works across canvases by going target corners → screen → overlay-local. Returns
            /// false if any point cannot be mapped onto the overlay plane, leaving the outputs at
            /// their defaults.
            /// </summary>
            private static bool TryGetAnchorPoint(
                RectTransform overlay,
                RectTransform target,
                UiIndicatorSide? side,
                Vector2 offsetPixels,
                out Vector2 localPoint,
                out Vector2 outwardNormal)
            {
                localPoint = Vector2.zero;
                outwardNormal = Vector2.right;

                // GetComponentInParent checks the overlay's own GameObject first, so this finds
                // the overlay's Canvas. Screen-space-overlay canvases need a null camera for the
                // RectTransformUtility calls.
                var canvas = overlay.GetComponentInParent<Canvas>();
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera
                    : null;

                var corners = new Vector3[4];
                // Corner 0 is bottom-left and corner 2 is top-right; only these two are used to
                // measure the target.
                target.GetWorldCorners(corners);
                var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                var centerScreen = (bl + tr) * 0.5f;

                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, centerScreen, cam, out var centerLocal))
                {
                    return false;
                }

                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, bl, cam, out var localBl))
                {
                    return false;
                }

                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, tr, cam, out var localTr))
                {
                    return false;
                }

                // Abs keeps the half-sizes positive when the target is flipped and the mapped
                // corners swap order.
                var halfWidth = Mathf.Abs(localTr.x - localBl.x) * 0.5f;
                var halfHeight = Mathf.Abs(localTr.y - localBl.y) * 0.5f;

                if (side.HasValue)
                {
                    switch (side.Value)
                    {
                        case UiIndicatorSide.Left:
                            localPoint = centerLocal + new Vector2(-halfWidth, 0f);
                            outwardNormal = Vector2.left;
                            return true;
                        case UiIndicatorSide.Right:
                            localPoint = centerLocal + new Vector2(halfWidth, 0f);
                            outwardNormal = Vector2.right;
                            return true;
                        case UiIndicatorSide.Top:
                            localPoint = centerLocal + new Vector2(0f, halfHeight);
                            outwardNormal = Vector2.up;
                            return true;
                        case UiIndicatorSide.Bottom:
                            localPoint = centerLocal + new Vector2(0f, -halfHeight);
                            outwardNormal = Vector2.down;
                            return true;
                    }
                }

                localPoint = centerLocal + offsetPixels;
                // Without a side, the outward direction follows the offset, or points up when the
                // offset is shorter than 0.1 (squared length ≤ 0.01). Tick ignores it in that
                // case.
                outwardNormal = offsetPixels.sqrMagnitude > 0.01f ? offsetPixels.normalized : Vector2.up;
                return true;
            }
        }

        /// <summary>Full-screen dim with a circular hole over the target (no rect corners).</summary>
        private sealed class SpotlightEntry : ActiveEntry
        {
            /// <summary>
            /// One 256×256 texture is stretched over the whole overlay. On a 1920-wide overlay each
            /// texel spans 7.5 units, and bilinear filtering smooths the stepped hole edge.
            /// </summary>
            private const int TextureSize = 256;

            private readonly UiIndicatorSpotlightSpec _spec;
            private RawImage _image;
            private Texture2D _texture;
            /// <summary>
            /// NaN sentinels make the change check in Tick fail, since any comparison with NaN is
            /// false, so the first Tick always fills the texture.
            /// </summary>
            private Vector2 _lastCenter = new Vector2(float.NaN, float.NaN);
            private float _lastRadius = float.NaN;

            public SpotlightEntry(in UiIndicatorSpotlightSpec spec)
            {
                _spec = spec;
            }

            public void Start(UiIndicator host, RectTransform overlayRoot)
            {
                if (overlayRoot == null || _spec.Target == null)
                {
                    return;
                }

                var go = new GameObject("Spotlight", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
                go.transform.SetParent(overlayRoot, false);
                // First sibling draws before arrows and icons on the same overlay, so the dim lies
                // beneath them.
                go.transform.SetAsFirstSibling();

                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;

                // No mipmaps, because the texture is rewritten whole and shown at roughly screen
                // size. Clamp stops the edges wrapping around under bilinear sampling.
                _texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };

                _image = go.GetComponent<RawImage>();
                // Keeps the dim out of the overlay raycaster so it does not catch pointer events.
                _image.raycastTarget = false;
                _image.texture = _texture;

                // Reset so a restarted spotlight always redraws on its first Tick.
                _lastCenter = new Vector2(float.NaN, float.NaN);
                _lastRadius = float.NaN;
                Tick(host, overlayRoot);
            }

            public void Tick(UiIndicator host, RectTransform overlayRoot)
            {
                if (_image == null || overlayRoot == null)
                {
                    return;
                }

                // Spotlights have no coroutine, so their condition is polled here once per
                // LateUpdate. A destroyed target also ends the spotlight.
                if (_spec.Target == null || (_spec.ContinueWhile != null && !_spec.ContinueWhile()))
                {
                    host.RemoveFinishedEntry(this);
                    Stop(host);
                    return;
                }

                if (!TryGetSpotlightCircle(
                        overlayRoot,
                        _spec.Target,
                        _spec.MinRadiusPixels,
                        _spec.PaddingPixels,
                        out var center,
                        out var radius))
                {
                    return;
                }

                // Skips the refill of 65,536 texels unless the centre moved by more than half a
                // unit or the radius changed.
                if (Vector2.Distance(center, _lastCenter) <= 0.5f && Mathf.Approximately(radius, _lastRadius))
                {
                    return;
                }

                // The whole texture is rebuilt on every change; there is no partial update.
                FillSpotlightTexture(
                    _texture,
                    center,
                    radius,
                    _spec.EdgeSoftnessPixels,
                    _spec.DimColor,
                    overlayRoot.rect);
                _lastCenter = center;
                _lastRadius = radius;
            }

            public override void Stop(UiIndicator host)
            {
                if (_image != null)
                {
                    Destroy(_image.gameObject);
                    _image = null;
                }

                if (_texture != null)
                {
                    Destroy(_texture);
                    _texture = null;
                }
            }

            /// <summary>
            /// Radius covers the larger half-dimension plus padding, with a floor. Example: a
            /// 120×40 target, padding 10 and minimum 50 give max(50, 60 + 10) = 70.
            /// </summary>
            private static bool TryGetSpotlightCircle(
                RectTransform overlay,
                RectTransform target,
                float minRadiusPixels,
                float paddingPixels,
                out Vector2 centerLocal,
                out float radiusLocal)
            {
                centerLocal = Vector2.zero;
                radiusLocal = minRadiusPixels;

                var canvas = overlay.GetComponentInParent<Canvas>();
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera
                    : null;

                var corners = new Vector3[4];
                target.GetWorldCorners(corners);
                var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                var centerScreen = (bl + tr) * 0.5f;

                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, centerScreen, cam, out centerLocal))
                {
                    return false;
                }

                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, bl, cam, out var localBl))
                {
                    return false;
                }

                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, tr, cam, out var localTr))
                {
                    return false;
                }

                var halfWidth = Mathf.Abs(localTr.x - localBl.x) * 0.5f;
                var halfHeight = Mathf.Abs(localTr.y - localBl.y) * 0.5f;
                radiusLocal = Mathf.Max(minRadiusPixels, Mathf.Max(halfWidth, halfHeight) + paddingPixels);
                return true;
            }

            /// <summary>
            /// Texel (x, y) maps linearly across the overlay with the centre at 0; halfW and halfH
            /// hold the full overlay width and height, at least 1. On a 1920-wide overlay, x = 0
            /// gives localX −960 and x = 255 gives +960. Row 0 is the texture's bottom row,
            /// matching local y growing upward.
            /// </summary>
            private static void FillSpotlightTexture(
                Texture2D texture,
                Vector2 holeCenterLocal,
                float holeRadiusLocal,
                float edgeSoftness,
                Color dimColor,
                Rect overlayRect)
            {
                var width = texture.width;
                var height = texture.height;
                var pixels = new Color32[width * height];
                var halfW = Mathf.Max(overlayRect.width, 1f);
                var halfH = Mathf.Max(overlayRect.height, 1f);
                var denX = Mathf.Max(width - 1, 1);
                var denY = Mathf.Max(height - 1, 1);

                var dimR = (byte)Mathf.Clamp(dimColor.r * 255f, 0f, 255f);
                var dimG = (byte)Mathf.Clamp(dimColor.g * 255f, 0f, 255f);
                var dimB = (byte)Mathf.Clamp(dimColor.b * 255f, 0f, 255f);
                var dimA = dimColor.a;

                for (var y = 0; y < height; y++)
                {
                    var v = y / (float)denY;
                    var localY = (v - 0.5f) * halfH;
                    for (var x = 0; x < width; x++)
                    {
                        var u = x / (float)denX;
                        var localX = (u - 0.5f) * halfW;
                        var dist = Vector2.Distance(new Vector2(localX, localY), holeCenterLocal);

                        // Alpha is zero inside the hole, then ramps linearly to full dim over
                        // edgeSoftness. Example: radius 70, softness 20, dim alpha 0.6, distance
                        // 80 gives 0.6 × 0.5 = 0.3, which the byte cast truncates from 76.5 to 76.
                        var a = dimA;
                        if (dist <= holeRadiusLocal)
                        {
                            a = 0f;
                        }
                        else if (edgeSoftness > 0.01f && dist < holeRadiusLocal + edgeSoftness)
                        {
                            a *= (dist - holeRadiusLocal) / edgeSoftness;
                        }

                        pixels[y * width + x] = new Color32(
                            dimR,
                            dimG,
                            dimB,
                            (byte)Mathf.Clamp(a * 255f, 0f, 255f));
                    }
                }

                texture.SetPixels32(pixels);
                // Mipmaps are not updated, and the texture stays CPU-readable so later refills can
                // call SetPixels32 again.
                texture.Apply(false, false);
            }
        }

        /// <summary>
        /// Builds a non-raycast square SVG image of SizePixels on the overlay. A blank path chooses
        /// the arrow that points inward for the spec's side, and the image, path and colour go to
        /// FaSvgDisplay.Apply.
        /// </summary>
        private static GameObject BuildArrowVisual(RectTransform overlayRt, in UiIndicatorArrowSpec spec)
        {
            var go = new GameObject("Arrow", typeof(RectTransform), typeof(CanvasRenderer), typeof(SVGImage));
            go.transform.SetParent(overlayRt, false);

            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(spec.SizePixels, spec.SizePixels);

            var img = go.GetComponent<SVGImage>();
            img.raycastTarget = false;
            var path = string.IsNullOrWhiteSpace(spec.SvgResourcePath) ? InwardArrowSvgForSide(spec.Side) : spec.SvgResourcePath;
            FaSvgDisplay.Apply(img, path, spec.Color, false);
            return go;
        }

        /// <summary>
        /// Same construction as the arrow, but the path comes from the spec with no fallback, which
        /// ShowIcon has already checked.
        /// </summary>
        private static GameObject BuildIconVisual(RectTransform overlayRt, in UiIndicatorIconSpec spec)
        {
            var go = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(SVGImage));
            go.transform.SetParent(overlayRt, false);

            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(spec.SizePixels, spec.SizePixels);

            var img = go.GetComponent<SVGImage>();
            img.raycastTarget = false;
            FaSvgDisplay.Apply(img, spec.SvgResourcePath, spec.Color, false);
            return go;
        }

        /// <summary>
        /// Removes the first matching entry and drops a group once it is empty. It returns right
        /// after changing _groups, so the foreach never continues over a modified dictionary. An
        /// entry already cleared is not found and nothing happens.
        /// </summary>
        private void RemoveFinishedEntry(ActiveEntry entry)
        {
            foreach (var kv in _groups)
            {
                var list = kv.Value;
                var index = list.IndexOf(entry);
                if (index < 0)
                {
                    continue;
                }

                list.RemoveAt(index);
                if (list.Count == 0)
                {
                    _groups.Remove(kv.Key);
                }

                return;
            }
        }
    }
}

using VelteDor.Client.Auth;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.UI.Icons;
using Unity.VectorGraphics;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Dedicated drag handle child wired to a parent HUD panel's RectTransform.
    /// SetActive(false) on the panel alone would disable dragging — this class keeps
    /// its own GO + Image + raycast region and only toggles visibility when the toolbox
    /// opens/closes, so switching tools doesn't break the drag surface.
    ///
    /// Also persists the panel's anchoredPosition to PlayerPrefs keyed by an explicit
    /// hudKey, so layouts survive restarts. The key is caller-passed rather than the
    /// target's Unity name - toolbox icon child names like "Item:Item_ShieldBoost"
    /// contain ':' which is not safe/persistent as a routing key.
    /// </summary>
    public class HudDragHandle : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        const float HandleSize = 22f;
        const float EdgePad = 8f;
        const int OverlaySortOrder = 100;
        const string SvgPath = "FontAwesome/svg/solid/arrows-up-down-left-right-solid-full";

        RectTransform _target;
        string _hudKey;
        Vector2 _pointerStart;
        Vector2 _targetStart;
        CanvasGroup _visGroup;
        bool _lastToolboxOpen;

        /// <summary>
        /// Uses the action bar storage's account key, so positions switch with the active account.
        /// </summary>
        static string AccountKey => ActionBarLayoutStorage.ResolveAccountKey();
        /// <summary>
        /// Keys look like bradazo_hud_&lt;account&gt;_&lt;hudKey&gt;_x. The hudKey must stay stable,
        /// or saved positions are orphaned.
        /// </summary>
        static string PrefKeyX(string k) => "bradazo_hud_" + AccountKey + "_" + k + "_x";
        static string PrefKeyY(string k) => "bradazo_hud_" + AccountKey + "_" + k + "_y";

        /// <summary>Attach to top-right corner (backward compatible).</summary>
        public static HudDragHandle Attach(RectTransform target, string hudKey)
        {
            return Attach(target, hudKey, new Vector2(1f, 1f));
        }

        /// <summary>Attach to an explicit anchor corner (pivot matches anchor for clean corner pinning).</summary>
        public static HudDragHandle Attach(RectTransform target, string hudKey, Vector2 anchorCorner)
        {
            // The own Canvas and GraphicRaycaster let the handle sort above sibling overlays and
            // still receive pointer events.
            var go = new GameObject("DragHandle", typeof(RectTransform), typeof(Image), typeof(Canvas), typeof(GraphicRaycaster));
            go.transform.SetParent(target, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorCorner;
            rt.anchorMax = anchorCorner;
            // Pivot equal to anchor with a zero position keeps the handle flush inside that
            // corner.
            rt.pivot = anchorCorner;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(HandleSize, HandleSize);

            // Canvas + high sortingOrder so the handle isn't occluded by other overlay
            // canvases (action bar slot rows etc.) when it overlaps them.
            var canvas = go.GetComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = OverlaySortOrder;

            // Visibility gating: hide the handle unless ToolboxMenuUI is open. Users don't want
            // stray drag targets baked into the gameplay HUD; the toolbox is the natural edit
            // surface. Visual is driven off via CanvasGroup so the GameObject stays alive and
            // keeps its Update tick (which handles the toolbox visibility swap).
            var visGroup = go.AddComponent<CanvasGroup>();
            visGroup.alpha = 0f;
            visGroup.interactable = false;
            visGroup.blocksRaycasts = false;

            // Transparent raycast target; use "move arrows" icon only (no panel art behind).
            var img = go.GetComponent<Image>();
            img.color = Color.clear;
            // Clear but still a raycast target, so the whole 22×22 square is draggable, not just
            // the icon strokes.
            img.raycastTarget = true;

            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(SVGImage));
            iconGo.transform.SetParent(go.transform, false);
            var iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.anchorMin = Vector2.zero;
            iconRt.anchorMax = Vector2.one;
            iconRt.offsetMin = Vector2.zero;
            iconRt.offsetMax = Vector2.zero;
            var svgImg = iconGo.GetComponent<SVGImage>();
            svgImg.color = new Color(1f, 1f, 1f, 0.55f);
            svgImg.preserveAspect = true;
            // The icon does not take raycasts, so hits land on the parent Image that holds this
            // handler.
            svgImg.raycastTarget = false;
            FaSvgDisplay.Apply(svgImg, SvgPath, Color.white, false);

            var handle = go.AddComponent<HudDragHandle>();
            handle._target = target;
            handle._hudKey = hudKey;
            handle._visGroup = visGroup;
            return handle;
        }

        /// <summary>Write a panel's current anchoredPosition to PlayerPrefs under hudKey.</summary>
        public static void SavePosition(RectTransform target, string hudKey)
        {
            if (target == null) return;
            PlayerPrefs.SetFloat(PrefKeyX(hudKey), target.anchoredPosition.x);
            PlayerPrefs.SetFloat(PrefKeyY(hudKey), target.anchoredPosition.y);
            PlayerPrefs.Save();
        }

        /// <summary>Remove saved drag position for a HUD key (next load uses Inspector defaults).</summary>
        public static void ClearSavedPosition(string hudKey)
        {
            PlayerPrefs.DeleteKey(PrefKeyX(hudKey));
            PlayerPrefs.DeleteKey(PrefKeyY(hudKey));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Only the x key is checked. Both keys are always written together.
        /// </summary>
        public static bool HasSavedPosition(string hudKey) =>
            PlayerPrefs.HasKey(PrefKeyX(hudKey));

        /// <summary>Apply a hudKey's saved anchoredPosition if one exists. No-op otherwise.</summary>
        public static void LoadAndApply(RectTransform target, string hudKey)
        {
            string kx = PrefKeyX(hudKey);
            // A missing x key leaves the Inspector or default position in place.
            if (!PlayerPrefs.HasKey(kx)) return;
            float x = PlayerPrefs.GetFloat(kx);
            float y = PlayerPrefs.GetFloat(PrefKeyY(hudKey));
            // Sanity-filter values left over from legacy slot-named keys (e.g. -1409, 2225)
            // so old bloat can't drag a panel far outside the parent rect.
            if (Mathf.Abs(x) > 5000f || Mathf.Abs(y) > 5000f) return;
            target.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Re-read this handle's saved anchoredPosition and apply it.
        /// </summary>
        public void ReloadPosition()
        {
            if (_target == null || string.IsNullOrEmpty(_hudKey)) return;
            LoadAndApply(_target, _hudKey);
            // Clamps right away, because a position saved at another resolution may sit outside
            // the current parent.
            ClampNow();
        }

        void Awake()
        {
            // Subscribed in Awake and removed in OnDestroy, so destroyed handles get no account or
            // settings events.
            TokenStorage.ActiveAccountChanged += OnAccountChanged;
            GameSettings.Changed += OnSettingsChanged;
        }

        void Start()
        {
            if (_target != null)
            {
                LoadAndApply(_target, _hudKey);
                // Clamping waits one frame so the parent rect has its laid-out size first.
                StartCoroutine(ClampNextFrame());
            }
        }

        System.Collections.IEnumerator ClampNextFrame()
        {
            yield return null;
            ClampNow();
        }

        void Update()
        {
            if (_visGroup == null) return;
            bool isOpen = ToolboxMenuUI.IsOpen;
            // The visibility state changes only on transitions. The initial false matches the
            // hidden state set in Attach.
            if (isOpen == _lastToolboxOpen) return;
            _lastToolboxOpen = isOpen;
            _visGroup.alpha = isOpen ? 1f : 0f;
            _visGroup.interactable = isOpen;
            _visGroup.blocksRaycasts = isOpen;
        }

        void OnDestroy()
        {
            TokenStorage.ActiveAccountChanged -= OnAccountChanged;
            GameSettings.Changed -= OnSettingsChanged;
        }

        void OnAccountChanged(string _, string __) => ReloadPosition();
        void OnSettingsChanged() => ClampNow();

        void ClampNow()
        {
            if (_target != null)
            {
                var parent = _target.parent as RectTransform;
                if (parent != null)
                    MovableUIClamp.ClampToParent(_target, parent, EdgePad);
            }
        }

        void SavePosition()
        {
            if (_target == null) return;
            // Clamp before writing, so a stored position is always inside the parent as seen at
            // drag end.
            ClampNow();
            PlayerPrefs.SetFloat(PrefKeyX(_hudKey), _target.anchoredPosition.x);
            PlayerPrefs.SetFloat(PrefKeyY(_hudKey), _target.anchoredPosition.y);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Kept empty. Implementing the pointer-down interface makes this object the press target,
        /// so drags start on the handle.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) { }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (_target == null) return;
            _pointerStart = eventData.position;
            // Start values for the drag are taken in screen space. Each OnDrag converts both
            // points again, so the parent moving or scaling mid-drag is handled.
            _targetStart = _target.anchoredPosition;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_target == null) return;
            var parent = _target.parent as RectTransform;
            if (parent == null) return;

            RectTransform parentRect = parent;
            // If either point cannot be mapped to the parent plane, the frame is skipped and the
            // panel stays put.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect, eventData.position, eventData.pressEventCamera, out var now) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect, _pointerStart, eventData.pressEventCamera, out var start))
            {
                _target.anchoredPosition = _targetStart + (now - start);
                MovableUIClamp.ClampToParent(_target, parentRect, EdgePad);
            }
        }

        public void OnEndDrag(PointerEventData eventData) => SavePosition();
    }
}

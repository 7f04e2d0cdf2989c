using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Shared builders for the service windows (hangar, crafting, trading, repair, GM tools...):
    /// an overlay canvas, a centred panel, texts, buttons, input fields, scroll views, a resize
    /// handle and the title-bar chrome, all in one look. Window canvases report to
    /// <see cref="UIWindowStack"/> so the clicked window comes to the front.
    /// </summary>
    public static class ServiceUIHelper
    {
        /// <summary>Window body fill.</summary>
        public static Color PanelColor = new Color(0.07f, 0.09f, 0.13f, 0.96f);
        /// <summary>Title-bar accent (teal, the same as <see cref="UITheme"/>'s base accent).</summary>
        public static Color AccentColor = new Color(0.0784f, 0.7608f, 0.6667f, 1f);
        /// <summary>Outline drawn around window panels (callers put it on an <see cref="Outline"/>).</summary>
        public static Color PanelOutline = new Color(1f, 1f, 1f, 0.14f);

        /// <summary>Title bar height; windows place their top-anchored content below it.</summary>
        public const float TitleBarHeight = 36f;

        private const string FontPath = "Fonts & Materials/LiberationSans SDF";
        /// <summary>Window canvases start at the bottom of UIWindowStack's managed band.</summary>
        private const int WindowSortingOrder = 150;

        private static readonly Color ButtonColor = new Color(0.16f, 0.21f, 0.29f, 1f);
        private static readonly Color InputFieldColor = new Color(0.04f, 0.05f, 0.08f, 0.95f);
        private static readonly Color PlaceholderColor = new Color(1f, 1f, 1f, 0.38f);
        private static readonly Color CloseButtonColor = new Color(0.75f, 0.2f, 0.2f, 0.9f);

        private static TMP_FontAsset _font;

        private static TMP_FontAsset Font
        {
            get
            {
                // Loaded once; when the asset is missing the TextMeshPro default font stays in use.
                if (_font == null)
                    _font = Resources.Load<TMP_FontAsset>(FontPath);
                return _font;
            }
        }

        /// <summary>Screen-space overlay canvas with a scaler that follows the UI scale setting and a raycaster.</summary>
        public static GameObject CreateCanvas(string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = WindowSortingOrder;
            HudIconMetrics.ConfigureHudCanvasScaler(go.GetComponent<CanvasScaler>(), MobileWebDetector.PreferTouchFriendlyUi);
            return go;
        }

        /// <summary>Panel of the given size centred in its parent, filled with <paramref name="color"/>.</summary>
        public static GameObject CreatePanel(Transform parent, string name, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;
            go.GetComponent<Image>().color = color;
            return go;
        }

        /// <summary>White text; see the four-argument overload.</summary>
        public static TextMeshProUGUI CreateText(Transform parent, string text, int fontSize)
        {
            return CreateText(parent, text, fontSize, Color.white);
        }

        /// <summary>
        /// Text that fills its parent (callers re-anchor it as needed). It does not take raycasts,
        /// so it never steals clicks from the button or panel under it.
        /// </summary>
        public static TextMeshProUGUI CreateText(Transform parent, string text, int fontSize, Color color)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            if (Font != null)
                tmp.font = Font;
            tmp.text = text ?? string.Empty;
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.MidlineLeft;
            tmp.raycastTarget = false;
            Stretch(tmp.rectTransform);
            return tmp;
        }

        /// <summary>
        /// Button of the given size (centred in its parent) with a centred label. A zero size is
        /// left for a layout group to decide.
        /// </summary>
        public static Button CreateButton(Transform parent, string name, string label, Vector2 size, Action onClick)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<RectTransform>().sizeDelta = size;

            var image = go.GetComponent<Image>();
            image.color = ButtonColor;
            var button = go.GetComponent<Button>();
            button.targetGraphic = image;
            if (onClick != null)
                button.onClick.AddListener(() => onClick());

            var text = CreateText(go.transform, label, 14, Color.white);
            text.gameObject.name = "Label";
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.rectTransform.offsetMin = new Vector2(6f, 0f);
            text.rectTransform.offsetMax = new Vector2(-6f, 0f);
            return button;
        }

        /// <summary>
        /// Single-line TMP_InputField: the field (Image + TMP_InputField) holds a "TextArea"
        /// viewport with the "Placeholder" and "Text" children.
        /// </summary>
        public static GameObject CreateInputField(Transform parent, string name, string placeholder)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(200f, 32f);
            var image = go.GetComponent<Image>();
            image.color = InputFieldColor;

            var area = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
            area.transform.SetParent(go.transform, false);
            var areaRect = area.GetComponent<RectTransform>();
            Stretch(areaRect);
            areaRect.offsetMin = new Vector2(8f, 0f);
            areaRect.offsetMax = new Vector2(-8f, 0f);

            var placeholderText = CreateText(area.transform, placeholder, 14, PlaceholderColor);
            placeholderText.gameObject.name = "Placeholder";
            placeholderText.fontStyle = FontStyles.Italic;
            placeholderText.textWrappingMode = TextWrappingModes.NoWrap;

            var text = CreateText(area.transform, string.Empty, 14, Color.white);
            text.textWrappingMode = TextWrappingModes.NoWrap;

            // Added after the children exist so the field starts with its parts wired.
            var input = go.AddComponent<TMP_InputField>();
            input.targetGraphic = image;
            input.textViewport = areaRect;
            input.textComponent = text;
            input.placeholder = placeholderText;
            if (Font != null)
                input.fontAsset = Font;
            input.pointSize = 14;
            input.lineType = TMP_InputField.LineType.SingleLine;
            return go;
        }

        /// <summary>
        /// A list row for an item stack (horizontal layout, <paramref name="height"/> tall): the item's icon and
        /// <paramref name="label"/> taking the spare width. Callers add the rest (price, action button).
        /// </summary>
        public static Transform CreateItemRow(Transform parent, string name, int definitionId, string label, float height)
        {
            var row = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            row.GetComponent<Image>().color = new Color(0.14f, 0.16f, 0.20f, 0.9f);
            var rowLayout = row.GetComponent<LayoutElement>();
            rowLayout.minHeight = height;
            rowLayout.preferredHeight = height;
            var layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(6, 6, 3, 3);
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.childControlWidth = true;
            layout.childControlHeight = true;

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            icon.transform.SetParent(row.transform, false);
            var iconImage = icon.GetComponent<Image>();
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
            InventoryManager.Instance?.ApplyItemIcon(iconImage, definitionId);
            var iconLayout = icon.GetComponent<LayoutElement>();
            iconLayout.preferredWidth = height - 6f;
            iconLayout.preferredHeight = height - 6f;

            var text = CreateText(row.transform, label, 15, Color.white);
            text.alignment = TextAlignmentOptions.Left;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            return row.transform;
        }

        /// <summary>
        /// Stretches <paramref name="rect"/> across its parent, <paramref name="top"/> units below the parent's top,
        /// <paramref name="height"/> tall and <paramref name="inset"/> in from each side.
        /// </summary>
        public static void PlaceTop(RectTransform rect, float top, float height, float inset)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -top);
            rect.sizeDelta = new Vector2(-2f * inset, height);
        }

        /// <summary>
        /// Vertical scroll view: root (Image + ScrollRect) → "Viewport" (RectMask2D) → "Content".
        /// Returns the content, whose top edge is pinned and whose height the caller's layout
        /// decides; <c>content.transform.parent.parent</c> is the root.
        /// </summary>
        public static GameObject CreateScrollView(Transform parent, string name, Vector2 size)
        {
            var root = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            root.transform.SetParent(parent, false);
            root.GetComponent<RectTransform>().sizeDelta = size;
            root.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.2f);

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(root.transform, false);
            var viewportRect = viewport.GetComponent<RectTransform>();
            Stretch(viewportRect);

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            var contentRect = content.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = Vector2.zero;

            var scroll = root.GetComponent<ScrollRect>();
            scroll.viewport = viewportRect;
            scroll.content = contentRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 24f;
            return content;
        }

        /// <summary>
        /// Small grip in the given corner of <paramref name="parent"/> carrying a
        /// <see cref="WindowResizeHandler"/> that resizes the parent.
        /// </summary>
        public static GameObject CreateResizeHandle(Transform parent, WindowResizeHandler.ResizeCorner corner, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            Vector2 anchor = corner == WindowResizeHandler.ResizeCorner.BottomLeft ? new Vector2(0f, 0f) : new Vector2(1f, 0f);
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = anchor;
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(18f, 18f);
            go.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.18f);
            // Drawn last so the grip stays above the window content.
            go.transform.SetAsLastSibling();

            var handler = go.AddComponent<WindowResizeHandler>();
            handler.Corner = corner;
            handler.Target = parent as RectTransform;
            return go;
        }

        /// <summary>
        /// Title bar across the top of <paramref name="panel"/> (<see cref="TitleBarHeight"/> high):
        /// the title on the left, a close button on the right calling <paramref name="onClose"/>,
        /// and an accent line under it. Dragging the bar moves the panel.
        /// </summary>
        public static void CreateWindowChrome(GameObject panel, string title, Color accent, UnityAction onClose)
        {
            if (panel == null) return;

            var bar = new GameObject("TitleBar", typeof(RectTransform), typeof(Image));
            bar.transform.SetParent(panel.transform, false);
            var barRect = bar.GetComponent<RectTransform>();
            barRect.anchorMin = new Vector2(0f, 1f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(0.5f, 1f);
            barRect.anchoredPosition = Vector2.zero;
            barRect.sizeDelta = new Vector2(0f, TitleBarHeight);
            // The bar is a darkened shade of the accent so each window keeps its colour cue.
            bar.GetComponent<Image>().color = new Color(accent.r * 0.25f, accent.g * 0.25f, accent.b * 0.25f, 0.95f);
            bar.AddComponent<WindowTitleDrag>().Target = panel.GetComponent<RectTransform>();

            var line = new GameObject("AccentLine", typeof(RectTransform), typeof(Image));
            line.transform.SetParent(bar.transform, false);
            var lineRect = line.GetComponent<RectTransform>();
            lineRect.anchorMin = new Vector2(0f, 0f);
            lineRect.anchorMax = new Vector2(1f, 0f);
            lineRect.pivot = new Vector2(0.5f, 0f);
            lineRect.anchoredPosition = Vector2.zero;
            lineRect.sizeDelta = new Vector2(0f, 2f);
            var lineImage = line.GetComponent<Image>();
            lineImage.color = accent;
            lineImage.raycastTarget = false;

            var titleText = CreateText(bar.transform, title, 16, Color.white);
            titleText.gameObject.name = "Title";
            titleText.fontStyle = FontStyles.Bold;
            titleText.textWrappingMode = TextWrappingModes.NoWrap;
            titleText.overflowMode = TextOverflowModes.Ellipsis;
            titleText.rectTransform.offsetMin = new Vector2(12f, 2f);
            titleText.rectTransform.offsetMax = new Vector2(-(TitleBarHeight + 8f), 0f);

            var close = CreateButton(bar.transform, "CloseButton", "X", new Vector2(TitleBarHeight - 8f, TitleBarHeight - 8f),
                onClose != null ? new Action(onClose.Invoke) : null);
            var closeRect = close.GetComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(1f, 0.5f);
            closeRect.anchorMax = new Vector2(1f, 0.5f);
            closeRect.pivot = new Vector2(1f, 0.5f);
            closeRect.anchoredPosition = new Vector2(-6f, 1f);
            close.GetComponent<Image>().color = CloseButtonColor;
        }

        /// <summary>Creates the EventSystem (with the Input System UI module) once; it survives scene loads.</summary>
        public static void EnsureEventSystem()
        {
            if (EventSystem.current != null) return;
            // EventSystem.current is only set once a system is enabled, so look for an existing one too.
            if (UnityEngine.Object.FindAnyObjectByType<EventSystem>(FindObjectsInactive.Include) != null) return;

            var go = new GameObject("EventSystem", typeof(EventSystem), typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
            UnityEngine.Object.DontDestroyOnLoad(go);
            Debug.Log("[ServiceUIHelper] EventSystem created.");
        }

        /// <summary>Brings the window's canvas to the front of the managed window stack.</summary>
        public static void NotifyWindowOpened(GameObject canvasOrChild)
        {
            UIWindowStack.NotifyOpened(canvasOrChild);
        }

        /// <summary>Drops the window's canvas from the managed window stack.</summary>
        public static void NotifyWindowClosed(GameObject canvasOrChild)
        {
            UIWindowStack.NotifyClosed(canvasOrChild);
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>Moves the window panel while its title bar is dragged, kept inside the parent.</summary>
        private sealed class WindowTitleDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
        {
            public RectTransform Target;

            public void OnBeginDrag(PointerEventData eventData)
            {
                if (Target != null)
                    UIWindowStack.BringToFront(Target.GetComponentInParent<Canvas>());
            }

            public void OnDrag(PointerEventData eventData)
            {
                if (Target == null) return;
                Canvas canvas = Target.GetComponentInParent<Canvas>();
                // Screen pixels are turned into canvas units.
                float scale = canvas != null ? Mathf.Max(0.01f, canvas.scaleFactor) : 1f;
                Target.anchoredPosition += eventData.delta / scale;
                if (Target.parent is RectTransform parentRect)
                    MovableUIClamp.ClampToParent(Target, parentRect);
            }
        }
    }
}

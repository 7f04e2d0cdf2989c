using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Builds the ship vitals HUD cards (structure | thermal | energy) on their own overlay canvas
    /// in the bottom row, and exposes their rects for <see cref="GuiLayoutReset"/> and their
    /// components for CombatLogic. Also holds the small card-building helpers the other bottom-row
    /// HUD cards (thrust, speed) share, so all cards look alike.
    /// </summary>
    public class EnergyHudBootstrap : MonoBehaviour
    {
        public const float CardWidth = 150f;
        public const float CardHeight = 60f;
        private const int SortOrder = 85;
        /// <summary>
        /// Start of the vitals cards before any saved or reset layout: right of thrust (100),
        /// speed (100) and the action bar (about 400), with 2-unit gaps.
        /// </summary>
        private const float DefaultStartX = 24f + 100f + 2f + 100f + 2f + 400f + 2f;
        private const float DefaultBottomY = 24f;

        private static readonly Color TitleColor = new Color(0.75f, 0.85f, 0.95f, 1f);
        private static readonly Color BarBackColor = new Color(0.06f, 0.07f, 0.09f, 0.85f);

        public static EnergyHudBootstrap Instance { get; private set; }

        public RectTransform StructureRect { get; private set; }
        public RectTransform ThermalRect { get; private set; }
        public RectTransform EnergyRect { get; private set; }
        public EnergyUI EnergyUi { get; private set; }
        public ThermalUI ThermalUi { get; private set; }
        public StructureUI StructureUi { get; private set; }

        private GameObject _canvasGo;

        public static void EnsureExists()
        {
            if (Instance != null)
            {
                Instance.ApplyVisibility();
                return;
            }

            var go = new GameObject("EnergyHud");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<EnergyHudBootstrap>();
            Instance.Build();
            Instance.ApplyVisibility();
        }

        private void Build()
        {
            _canvasGo = CreateHudCanvas("EnergyHudCanvas", transform, SortOrder);

            float x = DefaultStartX;
            StructureRect = CreateCard(_canvasGo.transform, "StructureCard", new Vector2(CardWidth, CardHeight),
                new Vector2(x, DefaultBottomY), "structure", out _);
            StructureUi = StructureRect.gameObject.AddComponent<StructureUI>();
            x += CardWidth + 2f;
            ThermalRect = CreateCard(_canvasGo.transform, "ThermalCard", new Vector2(CardWidth, CardHeight),
                new Vector2(x, DefaultBottomY), "thermal", out _);
            ThermalUi = ThermalRect.gameObject.AddComponent<ThermalUI>();
            x += CardWidth + 2f;
            EnergyRect = CreateCard(_canvasGo.transform, "EnergyCard", new Vector2(CardWidth, CardHeight),
                new Vector2(x, DefaultBottomY), "energy", out _);
            EnergyUi = EnergyRect.gameObject.AddComponent<EnergyUI>();
        }

        /// <summary>Shown with the combat HUD: in session, not hidden by the player, not in hangar.</summary>
        public void ApplyVisibility()
        {
            ShipHudVisibility.ApplyRenderVisible(_canvasGo, ShipHudVisibility.ShouldShowCombatHud());
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        #region Shared card helpers

        /// <summary>Screen-space overlay canvas scaled like the HUD (1920×1080 reference).</summary>
        internal static GameObject CreateHudCanvas(string name, Transform owner, int sortOrder)
        {
            ServiceUIHelper.EnsureEventSystem();
            var canvasGo = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(owner, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortOrder;
            HudIconMetrics.ConfigureHudCanvasScaler(canvasGo.AddComponent<CanvasScaler>(), GameSettings.TouchControlsEnabled);
            return canvasGo;
        }

        /// <summary>
        /// A bottom-left anchored card with the standard HUD frame, a drag handle keyed by
        /// <paramref name="hudKey"/>, and the saved position applied when one exists.
        /// </summary>
        internal static RectTransform CreateCard(Transform parent, string name, Vector2 size, Vector2 defaultPos,
            string hudKey, out Graphic background)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Win11RoundedGraphic));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.sizeDelta = size;
            rt.anchoredPosition = defaultPos;
            Win11WindowChrome.ApplyStandardHudFrame(go);
            background = go.GetComponent<Win11RoundedGraphic>();
            HudDragHandle.Attach(rt, hudKey);
            HudDragHandle.LoadAndApply(rt, hudKey);
            return rt;
        }

        /// <summary>
        /// A label stretched across the card between <paramref name="top"/> and top + height
        /// (measured down from the card's top edge), inset 8 units left and right.
        /// </summary>
        internal static TextMeshProUGUI CreateLabel(Transform parent, string text, int fontSize, Color color,
            TextAlignmentOptions alignment, float top, float height)
        {
            var label = ServiceUIHelper.CreateText(parent, text, fontSize, color);
            label.alignment = alignment;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            var rt = label.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(8f, -top - height);
            rt.offsetMax = new Vector2(-8f, -top);
            return label;
        }

        /// <summary>Title in the card's top-left corner.</summary>
        internal static TextMeshProUGUI CreateTitle(Transform parent, string title)
        {
            var label = CreateLabel(parent, title, UiTextSize.Small, TitleColor, TextAlignmentOptions.MidlineLeft, 4f, 14f);
            label.fontStyle = FontStyles.Bold;
            return label;
        }

        /// <summary>
        /// A horizontal bar (dark track with a fill child driven by <see cref="HudBarFill"/>); returns
        /// the fill image.
        /// </summary>
        internal static Image CreateBar(Transform parent, string name, Color fillColor, float top, float height)
        {
            var track = new GameObject(name, typeof(RectTransform), typeof(Image));
            track.transform.SetParent(parent, false);
            var trackRt = track.GetComponent<RectTransform>();
            trackRt.anchorMin = new Vector2(0f, 1f);
            trackRt.anchorMax = new Vector2(1f, 1f);
            trackRt.pivot = new Vector2(0.5f, 1f);
            trackRt.offsetMin = new Vector2(8f, -top - height);
            trackRt.offsetMax = new Vector2(-8f, -top);
            var trackImage = track.GetComponent<Image>();
            trackImage.color = BarBackColor;
            trackImage.raycastTarget = false;

            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(track.transform, false);
            var fillImage = fill.GetComponent<Image>();
            fillImage.color = fillColor;
            fillImage.raycastTarget = false;
            HudBarFill.Set(fillImage, 0f);
            return fillImage;
        }

        #endregion
    }
}

/*
 * Builds and drives a screen-space radar HUD with two movable panels: a grid of up to fifteen
 * contact cells, and a contact panel holding a portrait, three text lines, a row of action buttons
 * and a status strip. Create builds the whole hierarchy once in code and leaves both panels
 * hidden. Callers then position the panels with ApplyLayout and fill them with RefreshGrid and
 * RefreshContact, passing plain presentation structs. Clicks go out through public delegate
 * fields, and drag handlers on title bars and bodies move the panels. Update uses unscaled time to
 * animate the transient banner, a pulsing status label, and the tutorial and trade-invite button
 * flashes.
 */
using System.Collections.Generic;
using TMPro;
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI.Icons;
using VelteDor.Client.UI.Localization;
using VelteDor.Client.UI.Tutorial;

namespace VelteDor.Client.UI
{
    public class RadarHudView : MonoBehaviour
    {
        /// <summary>
        /// Layout metrics in canvas units, shared by the builders and by ApplyLayout; the panel
        /// height sums in ApplyLayout and ComputeContactPanelHeight rely on these exact values.
        /// </summary>
        public const int GridColumns = 4;
        /// <summary>
        /// Four columns with fifteen cells give at most four rows, the last holding three;
        /// RefreshGrid silently drops any presentation entries past this count.
        /// </summary>
        public const int MaxGridCells = 15;
        /// <summary>
        /// Used both as the title bar height of each panel and as the height of the transient
        /// banner pinned to the grid panel's bottom edge.
        /// </summary>
        public const float TitleBarHeight = 22f;
        /// <summary>
        /// Horizontal pad per side; the grid panel is 4 * GridCellSize + 2 * PanelPadH wide, which
        /// matches the 4-unit padding on each side of the GridLayoutGroup.
        /// </summary>
        public const float PanelPadH = 4f;
        /// <summary>
        /// Minimum distance kept between a panel and the layout edge, both when computing the
        /// default grid x and when clamping placed panels.
        /// </summary>
        public const float ScreenEdgePadding = 10f;
        public const float TargetInfoHeight = 50f;
        /// <summary>
        /// The action row's 2 + 2 vertical padding leaves 26 units of content, exactly
        /// CombatActionButtonMinWidth, so the square buttons fit without overflow.
        /// </summary>
        public const float CombatActionHeight = 30f;
        public const float CombatActionButtonMinWidth = 26f;
        public const float CombatStatusHeight = 22f;
        /// <summary>
        /// Vertical gap between the bottom of the contact panel and the top of the grid panel when
        /// the contact panel follows the grid.
        /// </summary>
        public const float PanelGap = 5f;

        public static readonly Color PanelFill = Win11WindowChrome.PanelBackgroundColor;
        public static readonly Color PanelBorder = Win11WindowChrome.BorderColor;
        /// <summary>
        /// Accent colour handed to the title bar builder for both panels.
        /// </summary>
        public static readonly Color PanelAccent = new Color(0.25f, 0.8f, 1f, 0.95f);
        /// <summary>
        /// Translucent fill for every grid cell and for the contact portrait background, and the
        /// colour that tutorial pulses and faction tints blend from.
        /// </summary>
        public static readonly Color CellBaseFill = new Color(0.05f, 0.45f, 1f, 0.22f);
        public static readonly Color CellBorder = new Color(0.25f, 0.8f, 1f, 0.9f);
        /// <summary>Tutorial tap waypoint: orange grid cell + approach button flash until stage completes.</summary>
        private static readonly Color TutorialCellFlashColor = new Color(1f, 0.55f, 0.12f, 0.95f);
        /// <summary>
        /// Same colour as the normal inactive action button fill, so the tutorial flash swings
        /// between the ordinary button look and bright orange.
        /// </summary>
        private static readonly Color ApproachTutorialFlashBase = new Color(0.12f, 0.14f, 0.18f, 0.95f);
        private static readonly Color ApproachTutorialFlashHighlight = new Color(1f, 0.55f, 0.12f, 1f);

        /// <summary>
        /// Read from HudIconMetrics on every access rather than cached, so all layout maths uses
        /// whatever size that class currently reports.
        /// </summary>
        public static float GridCellSize => HudIconMetrics.RadarCellSize;
        public static float GridCellIconSize => HudIconMetrics.RadarIconSize;
        public static float ContactPortraitSize => HudIconMetrics.RadarContactPortraitSize;

        /// <summary>
        /// Raised with the cell's bound entity when a visible, bound grid cell is clicked; clicks
        /// on unbound cells are dropped.
        /// </summary>
        public System.Action<EntityInfo> CellClicked;
        public System.Action OnApproach;
        public System.Action OnOrbit;
        public System.Action OnLoot;
        public System.Action OnTrade;
        public System.Action OnMultiLock;
        public System.Action OnRelease;
        /// <summary>
        /// Invoked when a drag that started on the grid panel's title bar or body ends; callers can
        /// then read CaptureGridOffset.
        /// </summary>
        public System.Action GridDragEnded;
        /// <summary>
        /// Invoked when a drag of the contact panel ends, after _contactFollowsGrid is cleared so
        /// the panel stops snapping back above the grid.
        /// </summary>
        public System.Action ContactDragEnded;

        /// <summary>
        /// Overlay canvas added to this object in Build; SetHudVisible toggles it, and LayoutSize
        /// measures its RectTransform.
        /// </summary>
        private Canvas _canvas;
        private RectTransform _gridPanel;
        /// <summary>
        /// Body container under the grid title bar; holds the cell grid and the empty-signal label
        /// as stacked layout children.
        /// </summary>
        private RectTransform _gridBody;
        /// <summary>
        /// GridLayoutGroup root of the fifteen cells; hidden as a whole when RefreshGrid receives
        /// no entries, so only the empty label shows.
        /// </summary>
        private RectTransform _gridCellsRoot;
        private RectTransform _contactPanel;
        private RectTransform _contactBody;
        /// <summary>
        /// Whole portrait square (not the icon inside it); GetCombatIconScreenPosition reports its
        /// centre.
        /// </summary>
        private RectTransform _portraitIconRt;
        private SVGImage _portraitRadarIcon;
        private Image _portraitBg;
        private Image _portraitAvatarImage;
        private TextMeshProUGUI _emptyLabel;
        private TextMeshProUGUI _contactTitleValue;
        private TextMeshProUGUI _distanceSpeedValue;
        private TextMeshProUGUI _factionValue;
        private TextMeshProUGUI _hpValue;
        private TextMeshProUGUI _statusLabel;
        private GameObject _statusRow;
        private GameObject _lootBtn;
        private GameObject _tradeBtn;
        private Button _approachBtn;
        private Button _orbitBtn;
        private Button _multiLockBtn;
        private Button _releaseBtn;
        /// <summary>
        /// Text of the banner; its parent GameObject is what gets shown and hidden, and its
        /// presence is the test for whether the banner exists.
        /// </summary>
        private TextMeshProUGUI _transientBanner;
        /// <summary>
        /// Unscaled-time deadline after which Update hides the banner.
        /// </summary>
        private float _transientUntil;
        /// <summary>
        /// Set only by RefreshContact, and only when there is status text and the data asks for a
        /// pulse; Update then animates the label alpha.
        /// </summary>
        private bool _statusPulseActive;
        private Color _statusPulseBaseColor = Color.white;
        /// <summary>
        /// True while the trade button is shown with an invite pending; Update pulses the trade
        /// button colour instead of leaving it at the inactive fill.
        /// </summary>
        private bool _tradeInvitePendingPulse;
        /// <summary>
        /// Entity whose grid cell should flash orange on each RefreshGrid; set and cleared by the
        /// tutorial highlight methods.
        /// </summary>
        private EntityInfo _tutorialHighlightInfo;
        /// <summary>
        /// Layout elements of the two panel bodies, captured by name in BuildPanel so ApplyLayout
        /// can resize the bodies to match the panel heights.
        /// </summary>
        private LayoutElement _gridBodyLayout;
        private LayoutElement _contactBodyLayout;
        private Color _transientBaseColor = Color.white;

        /// <summary>
        /// Fixed pool of fifteen cell widgets, created once in Build and reused; RefreshGrid only
        /// rebinds and toggles them.
        /// </summary>
        private readonly List<GridCellWidget> _cells = new List<GridCellWidget>();
        /// <summary>
        /// When true, ApplyLayout puts the contact panel directly above the grid panel; a finished
        /// contact drag clears it until the next ApplyLayout recomputes it from
        /// contactUsesCustomPosition.
        /// </summary>
        private bool _contactFollowsGrid = true;
        /// <summary>
        /// Default top-left of the grid panel in top-down layout coordinates, recomputed on each
        /// ApplyLayout; both capture methods measure their offsets from this point.
        /// </summary>
        private Vector2 _defaultGridTopLeft;
        private Vector2 _defaultContactTopLeft;
        /// <summary>
        /// While set, ApplyLayout and RefreshContact skip resizing and placing the matching panel,
        /// so a layout pass does not fight an in-progress drag.
        /// </summary>
        internal bool IsGridDragging;
        internal bool IsContactDragging;

        /// <summary>
        /// Lazily created assets held in static fields, shared by every instance.
        /// </summary>
        private static Sprite _defaultProfileAvatar;
        private static Sprite _whiteSprite;

        private static Sprite DefaultProfileAvatar
        {
            get
            {
                // Resources.Load returns null when the asset is absent, so a missing avatar is
                // retried on each access and the avatar image shows no sprite.
                if (_defaultProfileAvatar == null)
                    _defaultProfileAvatar = Resources.Load<Sprite>("UI/default_profile_avatar");
                return _defaultProfileAvatar;
            }
        }

        private static Sprite WhiteSprite
        {
            get
            {
                // A 1x1 white texture wrapped in a sprite gives the distance bar a plain solid
                // fill that its Image colour fully controls.
                if (_whiteSprite == null)
                {
                    var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    tex.SetPixel(0, 0, Color.white);
                    tex.Apply();
                    _whiteSprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                }

                return _whiteSprite;
            }
        }

        /// <summary>
        /// Entry point for building the HUD: attaches a new RectTransform child to parent, adds the
        /// view component and builds the full hierarchy before returning it.
        /// </summary>
        public static RadarHudView Create(Transform parent)
        {
            var go = new GameObject("RadarHudView", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var view = go.AddComponent<RadarHudView>();
            view.Build();
            return view;
        }

        /// <summary>
        /// Current panel positions converted back to top-left coordinates with y growing downward;
        /// zero if the panel has not been built.
        /// </summary>
        public Vector2 GridPanelTopLeft => GetPanelTopLeft(_gridPanel);
        public Vector2 ContactPanelTopLeft => GetPanelTopLeft(_contactPanel);

        /// <summary>Approach button bounds for tutorial auto-flyby hit-area spawning.</summary>
        public RectTransform ApproachButtonRect =>
            _approachBtn != null ? _approachBtn.GetComponent<RectTransform>() : null;

        /// <summary>Loot button bounds for tutorial hit-area spawning.</summary>
        public RectTransform LootButtonRect =>
            _lootBtn != null ? _lootBtn.GetComponent<RectTransform>() : null;

        /// <summary>Screen position of the target portrait / combat icon (tutorial unlock highlight).</summary>
        public Vector2 GetCombatIconScreenPosition()
        {
            // Before Build has created the portrait, there is no position to report, so the origin
            // is returned.
            if (_portraitIconRt == null)
                return Vector2.zero;

            var corners = new Vector3[4];
            _portraitIconRt.GetWorldCorners(corners);
            // World corners come back in the order bottom-left, top-left, top-right, bottom-right,
            // so averaging indices 0 and 2 gives the rect's centre.
            var center = (corners[0] + corners[2]) * 0.5f;
            // A null camera is the form used for screen-space overlay canvases, so the world point
            // converts straight to screen pixels.
            return RectTransformUtility.WorldToScreenPoint(null, center);
        }

        /// <summary>
        /// Order matters: the grid panel must exist before its cells, empty label and banner are
        /// parented to it, and the contact title text must be found before the contents are built.
        /// </summary>
        private void Build()
        {
            // Button clicks and drags need an EventSystem in the scene, so one is ensured before
            // any interactive UI is created.
            ServiceUIHelper.EnsureEventSystem();
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a higher sorting order draw on top, so this HUD renders above
            // overlay canvases with lower values.
            _canvas.sortingOrder = 120;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            // The scaler's settings, and so the layout size every position is computed against,
            // depend on whether a touch-friendly UI is preferred.
            HudIconMetrics.ConfigureHudCanvasScaler(scaler, MobileWebDetector.PreferTouchFriendlyUi);
            gameObject.AddComponent<GraphicRaycaster>();

            _gridPanel = BuildPanel("RadarGridPanel", "RADAR", out var gridTitleBar, out _gridBody);
            BuildGridCells();
            // Added after the grid so it stacks below the grid in the body layout; it is given one
            // cell row plus padding of height so the body does not collapse when empty.
            _emptyLabel = CreateTmp(_gridBody, "No signals detected.", 12, Color.white, TextAlignmentOptions.Center);
            var emptyLt = _emptyLabel.gameObject.AddComponent<LayoutElement>();
            emptyLt.preferredHeight = GridCellSize + 8f;
            emptyLt.minHeight = GridCellSize + 8f;
            _emptyLabel.gameObject.SetActive(false);

            // false marks the grid panel; the callback only re-raises GridDragEnded because the
            // grid has no follow mode to cancel.
            ConfigurePanelDrag(_gridPanel, gridTitleBar, _gridBody.gameObject, false, () =>
                GridDragEnded?.Invoke());

            // The contact title is left empty here and then reused as the live target name via
            // ConfigureCenteredTitleText.
            _contactPanel = BuildPanel("RadarContactPanel", string.Empty, out var contactTitleBar, out _contactBody);
            _contactTitleValue = ConfigureCenteredTitleText(contactTitleBar);
            BuildContactPanelContents();
            // Ending a contact drag detaches the panel from the grid before telling listeners, so
            // a caller reading offsets sees a custom position.
            ConfigurePanelDrag(_contactPanel, contactTitleBar, _contactBody.gameObject, true, () =>
            {
                _contactFollowsGrid = false;
                ContactDragEnded?.Invoke();
            });

            // Both panels start hidden; RefreshGrid shows the grid, and ApplyLayout shows the
            // contact panel only when asked.
            _gridPanel.gameObject.SetActive(false);
            _contactPanel.gameObject.SetActive(false);

            // Forcing layout immediately gives the panels valid sizes in the same frame instead of
            // waiting for the next canvas rebuild.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_gridPanel);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_contactPanel);

            // Called last because the banner is parented to the grid panel, which must already
            // exist.
            EnsureTransientBanner();
        }

        private void EnsureTransientBanner()
        {
            // Makes the method idempotent, so ShowTransientBanner can call it on every use without
            // creating duplicate banners.
            if (_transientBanner != null)
                return;

            var bannerGo = new GameObject("TransientBanner", typeof(RectTransform), typeof(Image));
            // As a child of the grid panel, the banner only appears while the grid panel is
            // active.
            bannerGo.transform.SetParent(_gridPanel, false);
            // Ignored by the panel's VerticalLayoutGroup, so the banner overlays the bottom of the
            // panel instead of being stacked as another row.
            bannerGo.AddComponent<LayoutElement>().ignoreLayout = true;

            var rt = bannerGo.GetComponent<RectTransform>();
            // Anchored across the bottom edge with a bottom pivot: full panel width,
            // TitleBarHeight tall, sitting flush on the bottom border.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, TitleBarHeight);

            var bg = bannerGo.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.55f);
            // The banner never blocks clicks on the grid cells beneath it.
            bg.raycastTarget = false;

            _transientBanner = CreateTmp(bannerGo.transform, string.Empty, 12, Color.white, TextAlignmentOptions.Center);
            Stretch(_transientBanner.rectTransform);
            bannerGo.SetActive(false);
        }

        /// <summary>
        /// Shows text over the bottom of the grid panel for a while; a second call before expiry
        /// replaces the text, colour and deadline.
        /// </summary>
        public void ShowTransientBanner(string text, Color color, float durationSeconds)
        {
            EnsureTransientBanner();
            if (_transientBanner == null) return;

            // Null text shows as empty rather than throwing.
            _transientBanner.text = text ?? string.Empty;
            _transientBaseColor = color;
            // Durations are floored at 0.1 seconds, so zero or negative values still flash
            // briefly; unscaled time keeps the countdown running when the game's time scale is
            // zero.
            _transientUntil = Time.unscaledTime + Mathf.Max(0.1f, durationSeconds);
            _transientBanner.transform.parent.gameObject.SetActive(true);
        }

        private void Update()
        {
            // Only the banner's active state is checked, so a banner hidden by the deadline stays
            // hidden until ShowTransientBanner is called again.
            if (_transientBanner != null && _transientBanner.transform.parent.gameObject.activeSelf)
            {
                if (Time.unscaledTime >= _transientUntil)
                {
                    _transientBanner.transform.parent.gameObject.SetActive(false);
                }
                else
                {
                    // Alpha swings between 0.55 and 1.0 at 7 radians per second, about 0.9 seconds
                    // per cycle; for example a sine of 0 gives 0.55 + 0.45 * 0.5 = 0.775.
                    var pulse = 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 7f));
                    _transientBanner.color = new Color(_transientBaseColor.r, _transientBaseColor.g, _transientBaseColor.b, pulse);
                }
            }

            // Same pulse as the banner, applied to the status label only while RefreshContact has
            // turned pulsing on and there is text; the base RGB comes from the last RefreshContact
            // call.
            if (_statusPulseActive && _statusLabel != null && !string.IsNullOrEmpty(_statusLabel.text))
            {
                var pulse = 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 7f));
                _statusLabel.color = new Color(_statusPulseBaseColor.r, _statusPulseBaseColor.g,
                    _statusPulseBaseColor.b, pulse);
            }

            // Runs every frame so the flashing buttons animate between RefreshContact calls, which
            // only set static colours.
            PulseApproachButtonForTutorial();
            PulseLootButtonForTutorial();
            PulseTradeButtonForPendingInvite();
        }

        private void PulseApproachButtonForTutorial()
        {
            // The flash follows a global tutorial flag, and it only runs while the button is
            // active and enabled, so a hidden button is never recoloured.
            if (!TutorialManager.IsTutorialApproachButtonFlashActive ||
                _approachBtn == null ||
                !_approachBtn.isActiveAndEnabled)
                return;

            var bg = _approachBtn.GetComponent<Image>();
            if (bg == null)
                return;

            // Blend factor from 0 to 1 at 10 radians per second, about 0.63 seconds per cycle,
            // moving the fill between the normal button colour and orange.
            var pulse = (Mathf.Sin(Time.unscaledTime * 10f) + 1f) * 0.5f;
            bg.color = Color.Lerp(ApproachTutorialFlashBase, ApproachTutorialFlashHighlight, pulse);
        }

        private void PulseLootButtonForTutorial()
        {
            // Same flash as the approach button, gated by the loot flag and by the loot button
            // being shown in the hierarchy.
            if (!TutorialManager.IsTutorialLootButtonFlashActive ||
                _lootBtn == null ||
                !_lootBtn.activeInHierarchy)
                return;

            var bg = _lootBtn.GetComponent<Image>();
            if (bg == null)
                return;

            var pulse = (Mathf.Sin(Time.unscaledTime * 10f) + 1f) * 0.5f;
            bg.color = Color.Lerp(ApproachTutorialFlashBase, ApproachTutorialFlashHighlight, pulse);
        }

        private void PulseTradeButtonForPendingInvite()
        {
            // The trade pulse is local state set by RefreshContact, not a tutorial flag, and it
            // blends between the inactive fill and the active blue at 7 radians per second.
            if (!_tradeInvitePendingPulse || _tradeBtn == null || !_tradeBtn.activeInHierarchy)
                return;

            var bg = _tradeBtn.GetComponent<Image>();
            if (bg == null)
                return;

            var pulse = (Mathf.Sin(Time.unscaledTime * 7f) + 1f) * 0.5f;
            bg.color = Color.Lerp(
                new Color(0.12f, 0.14f, 0.18f, 0.95f),
                new Color(0.2f, 0.45f, 0.9f, 0.95f),
                pulse);
        }

        /// <summary>
        /// Creates a framed panel under this view: a title bar with a drag handler, followed by a
        /// body whose layout element the caller later resizes; both are stacked by a
        /// VerticalLayoutGroup.
        /// </summary>
        private RectTransform BuildPanel(string name, string title, out GameObject titleBar, out RectTransform body)
        {
            var panelGo = new GameObject(name, typeof(RectTransform), typeof(Win11RoundedGraphic), typeof(VerticalLayoutGroup));
            panelGo.transform.SetParent(transform, false);

            var rt = panelGo.GetComponent<RectTransform>();
            // Bottom-left anchors and pivot are what GuiTopLeftToAnchored assumes when it converts
            // top-down coordinates to anchored positions.
            SetTopLeftAnchor(rt);

            Win11WindowChrome.ApplyHudFrame(panelGo, PanelFill, PanelBorder);

            var vlg = panelGo.GetComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(0, 0, 0, 0);
            vlg.spacing = 0;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            // Children fill the panel width but keep their preferred heights, so the body's layout
            // element decides how tall the body row is.
            vlg.childForceExpandHeight = false;

            // The returned title bar is also where ConfigurePanelDrag later looks up this drag
            // handler to finish wiring it.
            titleBar = Win11WindowChrome.BuildHudTitleBar(panelGo.transform, title, PanelAccent, TitleBarHeight, true);
            titleBar.AddComponent<RadarTopLeftDragHandler>().Panel = rt;

            var bodyGo = new GameObject("Body", typeof(RectTransform), typeof(Image));
            bodyGo.transform.SetParent(panelGo.transform, false);
            body = bodyGo.GetComponent<RectTransform>();
            var bodyBg = bodyGo.GetComponent<Image>();
            bodyBg.color = new Color(0f, 0f, 0f, 0.12f);
            // Off by default; ConfigurePanelDrag turns it back on so the body itself can start
            // drags.
            bodyBg.raycastTarget = false;
            var bodyLayout = bodyGo.AddComponent<LayoutElement>();
            bodyLayout.flexibleWidth = 1f;
            // Flexible height is zero so the body never stretches beyond the preferred height that
            // ApplyLayout assigns.
            bodyLayout.flexibleHeight = 0f;

            var bodyLay = bodyGo.AddComponent<VerticalLayoutGroup>();
            bodyLay.padding = new RectOffset(0, 0, 0, 0);
            bodyLay.spacing = 0;
            bodyLay.childAlignment = TextAnchor.UpperLeft;
            bodyLay.childControlWidth = true;
            bodyLay.childControlHeight = true;
            bodyLay.childForceExpandWidth = true;
            bodyLay.childForceExpandHeight = false;

            // The body layout is remembered by matching the exact names passed from Build; a panel
            // built under any other name gets no stored body layout.
            if (name == "RadarGridPanel")
                _gridBodyLayout = bodyLayout;
            else if (name == "RadarContactPanel")
                _contactBodyLayout = bodyLayout;

            return rt;
        }

        private void ConfigurePanelDrag(RectTransform panel, GameObject titleBar, GameObject bodyGo, bool isContact,
            System.Action dragEnded)
        {
            // Assumes BuildPanel already put a drag handler on the title bar; here it is told
            // which panel it moves, whether that panel is the contact panel, and what to call when
            // a drag ends.
            var bar = titleBar.GetComponent<RadarTopLeftDragHandler>();
            bar.Panel = panel;
            bar.Init(this, isContact);
            bar.DragEnded = dragEnded;

            // Making the body background a raycast target lets a press anywhere on an empty body
            // area reach the body's drag handler.
            var bodyBg = bodyGo.GetComponent<Image>();
            if (bodyBg != null)
                bodyBg.raycastTarget = true;

            var bodyDrag = bodyGo.GetComponent<RadarTopLeftDragHandler>();
            if (bodyDrag == null)
                bodyDrag = bodyGo.AddComponent<RadarTopLeftDragHandler>();
            bodyDrag.Panel = panel;
            bodyDrag.Init(this, isContact);
            bodyDrag.DragEnded = dragEnded;
        }

        /// <summary>
        /// Rows inside the contact stack (portrait, action buttons, status strip) sit in child Graphics with raycastTarget.
        /// They must also forward pointer drags to <see cref="RadarTopLeftDragHandler"/> so the panel can be moved from those regions too.
        /// </summary>
        private void AttachBodyDragSurface(GameObject surface, RectTransform panel, bool isContact, System.Action dragEnded)
        {
            // Turns on raycasting for the surface image and reuses or adds a handler, so calling
            // this twice on one surface does not stack handlers.
            var graphic = surface.GetComponent<Image>();
            if (graphic != null)
                graphic.raycastTarget = true;

            var drag = surface.GetComponent<RadarTopLeftDragHandler>();
            if (drag == null)
                drag = surface.AddComponent<RadarTopLeftDragHandler>();
            drag.Panel = panel;
            drag.Init(this, isContact);
            drag.DragEnded = dragEnded;
        }

        private void BuildGridCells()
        {
            // The fitter sizes the grid to its preferred height, while the added layout element
            // gives the parent body a fixed height of one cell row plus the 8 units of grid
            // padding.
            var gridGo = new GameObject("Grid", typeof(RectTransform), typeof(GridLayoutGroup),
                typeof(ContentSizeFitter));
            gridGo.transform.SetParent(_gridBody, false);
            _gridCellsRoot = gridGo.GetComponent<RectTransform>();
            var gridElement = gridGo.AddComponent<LayoutElement>();
            gridElement.preferredHeight = RadarHudView.GridCellSize + 8f;
            gridElement.minHeight = RadarHudView.GridCellSize + 8f;

            var layout = gridGo.GetComponent<GridLayoutGroup>();
            // Four fixed columns with no spacing and 4 units of padding per side; this is why the
            // grid panel's width is 4 * GridCellSize + 8.
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = GridColumns;
            layout.cellSize = new Vector2(RadarHudView.GridCellSize, RadarHudView.GridCellSize);
            layout.spacing = Vector2.zero;
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childAlignment = TextAnchor.UpperLeft;

            var fitter = gridGo.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // All fifteen cells are built up front and start inactive; RefreshGrid only toggles
            // and rebinds them.
            for (var i = 0; i < MaxGridCells; i++)
                _cells.Add(CreateGridCell(gridGo.transform, i));
        }

        private GridCellWidget CreateGridCell(Transform parent, int index)
        {
            // Each cell is a clickable square: base fill, faction tint overlay, centred icon, a
            // bottom distance strip with text, and a thin border.
            var root = new GameObject("Cell_" + index, typeof(RectTransform), typeof(Image), typeof(Button));
            root.transform.SetParent(parent, false);
            var bg = root.GetComponent<Image>();
            bg.color = CellBaseFill;
            bg.raycastTarget = true;

            // Semantic color overlay — faction tint.
            var tintGo = new GameObject("Tint", typeof(RectTransform), typeof(Image));
            tintGo.transform.SetParent(root.transform, false);
            var tint = tintGo.GetComponent<Image>();
            tint.raycastTarget = false;
            Stretch(tint.rectTransform);
            tint.color = new Color(0f, 0f, 0f, 0f);

            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(SVGImage));
            iconGo.transform.SetParent(root.transform, false);
            var icon = iconGo.GetComponent<SVGImage>();
            icon.preserveAspect = true;
            icon.color = Color.white;
            icon.raycastTarget = false;
            var iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.anchorMin = new Vector2(0.5f, 0.5f);
            iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.pivot = new Vector2(0.5f, 0.5f);
            var iconSize = RadarHudView.GridCellIconSize;
            iconRt.sizeDelta = new Vector2(iconSize, iconSize);

            // A dark strip 2 units in from the sides and bottom and 16 units tall, drawn behind
            // the distance text so it stays readable over any icon.
            var barGo = new GameObject("DistanceBar", typeof(RectTransform), typeof(Image));
            barGo.transform.SetParent(root.transform, false);
            var bar = barGo.GetComponent<Image>();
            bar.sprite = WhiteSprite;
            bar.color = new Color(0f, 0f, 0f, 0.7f);
            bar.raycastTarget = false;
            var barRt = barGo.GetComponent<RectTransform>();
            barRt.anchorMin = new Vector2(0f, 0f);
            barRt.anchorMax = new Vector2(1f, 0f);
            barRt.pivot = new Vector2(0.5f, 0f);
            barRt.offsetMin = new Vector2(2f, 2f);
            barRt.offsetMax = new Vector2(-2f, 18f);

            // Shares the distance bar's rect exactly, so the label sits centred on top of the
            // strip.
            var distance = CreateTmp(root.transform, string.Empty, 10, Color.white, TextAlignmentOptions.Center);
            var distRt = distance.rectTransform;
            distRt.anchorMin = new Vector2(0f, 0f);
            distRt.anchorMax = new Vector2(1f, 0f);
            distRt.pivot = new Vector2(0.5f, 0f);
            distRt.offsetMin = new Vector2(2f, 2f);
            distRt.offsetMax = new Vector2(-2f, 18f);
            distance.fontStyle = FontStyles.Bold;
            distance.raycastTarget = false;

            // Border lines are added last so they draw above the fill, tint, icon and distance
            // strip.
            AddCellOutline(root.GetComponent<RectTransform>());

            var button = root.GetComponent<Button>();
            button.targetGraphic = bg;
            // The lambda captures only the index and looks up the widget when clicked, because the
            // widget object does not exist until this method returns.
            button.onClick.AddListener(() =>
            {
                // A hidden cell has BoundInfo cleared by RefreshGrid, so a stale click cannot
                // report an old entity.
                var cell = _cells[index];
                if (cell.BoundInfo != null)
                    CellClicked?.Invoke(cell.BoundInfo);
            });

            // Cells start hidden until RefreshGrid has data for them.
            root.SetActive(false);

            return new GridCellWidget
            {
                Root = root,
                Background = bg,
                TintOverlay = tint,
                Icon = icon,
                DistanceBar = bar,
                Distance = distance,
                Button = button
            };
        }

        /// <summary>
        /// Fills the contact body with three rows: target info (portrait plus text column), the
        /// action buttons, and the status strip, whose fixed heights add up to the body height used
        /// in ApplyLayout.
        /// </summary>
        private void BuildContactPanelContents()
        {
            // The info row has a horizontal layout with 6-unit padding on the sides and 4 on top
            // and bottom, so a fixed-size portrait sits left of a text column that takes all
            // remaining width.
            var infoGo = new GameObject("TargetInfo", typeof(RectTransform), typeof(Image), typeof(LayoutElement),
                typeof(HorizontalLayoutGroup));
            infoGo.transform.SetParent(_contactBody, false);

            var infoBg = infoGo.GetComponent<Image>();
            infoBg.color = new Color(0f, 0f, 0f, 0.15f);

            var infoElement = infoGo.GetComponent<LayoutElement>();
            infoElement.preferredHeight = TargetInfoHeight;
            infoElement.minHeight = TargetInfoHeight;

            var infoLay = infoGo.GetComponent<HorizontalLayoutGroup>();
            infoLay.padding = new RectOffset(6, 6, 4, 4);
            infoLay.spacing = 6;
            infoLay.childAlignment = TextAnchor.MiddleLeft;
            infoLay.childControlWidth = true;
            infoLay.childControlHeight = true;
            infoLay.childForceExpandWidth = false;
            infoLay.childForceExpandHeight = false;

            var portraitGo = new GameObject("Portrait", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            portraitGo.transform.SetParent(infoGo.transform, false);
            var portraitLayout = portraitGo.GetComponent<LayoutElement>();
            portraitLayout.preferredWidth = ContactPortraitSize;
            portraitLayout.preferredHeight = ContactPortraitSize;
            portraitLayout.minWidth = ContactPortraitSize;
            portraitLayout.minHeight = ContactPortraitSize;

            _portraitBg = portraitGo.GetComponent<Image>();
            _portraitBg.color = CellBaseFill;
            _portraitBg.raycastTarget = false;

            // The portrait container rect, not the inner radar icon, is what the tutorial
            // highlight position is taken from.
            _portraitIconRt = portraitGo.GetComponent<RectTransform>();

            // Profile avatar — default profile asset.
            var avatarGo = new GameObject("Avatar", typeof(RectTransform), typeof(Image));
            // The avatar and the radar icon overlap in the same square; RefreshContact enables
            // exactly one of them, or neither when no icon sprite is found.
            avatarGo.transform.SetParent(portraitGo.transform, false);
            _portraitAvatarImage = avatarGo.GetComponent<Image>();
            _portraitAvatarImage.preserveAspect = true;
            _portraitAvatarImage.raycastTarget = false;
            _portraitAvatarImage.color = Color.white;
            var avatarRt = avatarGo.GetComponent<RectTransform>();
            Stretch(avatarRt);
            avatarRt.offsetMin = new Vector2(2f, 2f);
            avatarRt.offsetMax = new Vector2(-2f, -2f);

            var iconGo = new GameObject("RadarIcon", typeof(RectTransform), typeof(SVGImage));
            iconGo.transform.SetParent(portraitGo.transform, false);
            _portraitRadarIcon = iconGo.GetComponent<SVGImage>();
            _portraitRadarIcon.preserveAspect = true;
            _portraitRadarIcon.color = Color.white;
            _portraitRadarIcon.raycastTarget = false;
            var portraitIconRt = iconGo.GetComponent<RectTransform>();
            portraitIconRt.anchorMin = new Vector2(0.5f, 0.5f);
            portraitIconRt.anchorMax = new Vector2(0.5f, 0.5f);
            portraitIconRt.pivot = new Vector2(0.5f, 0.5f);
            portraitIconRt.anchoredPosition = Vector2.zero;
            // The radar icon is 72% of the portrait size and centred, leaving a margin of tinted
            // background around it.
            portraitIconRt.sizeDelta = new Vector2(ContactPortraitSize * 0.72f, ContactPortraitSize * 0.72f);

            var textColGo = new GameObject("TextColumn", typeof(RectTransform), typeof(VerticalLayoutGroup),
                typeof(LayoutElement));
            textColGo.transform.SetParent(infoGo.transform, false);
            textColGo.GetComponent<LayoutElement>().flexibleWidth = 1f;
            var textCol = textColGo.GetComponent<VerticalLayoutGroup>();
            textCol.padding = new RectOffset(0, 0, 0, 0);
            textCol.spacing = 1;
            textCol.childAlignment = TextAnchor.MiddleLeft;
            textCol.childControlWidth = true;
            textCol.childControlHeight = true;
            textCol.childForceExpandWidth = true;
            textCol.childForceExpandHeight = false;

            // Each line starts with a placeholder dash and a fixed height of its font size plus 4
            // (15, 14 and 15 units here), and it cuts off with an ellipsis instead of wrapping.
            _distanceSpeedValue = CreateCompactValue(textColGo.transform, 11, Color.white);
            _factionValue = CreateCompactValue(textColGo.transform, 10, new Color(0.55f, 0.85f, 1f, 0.95f));
            _hpValue = CreateCompactValue(textColGo.transform, 11, Color.white);

            // The action row sits below the info row; its buttons share the width equally because
            // each has a flexible width of 1.
            var actionGo = new GameObject("ActionRow", typeof(RectTransform), typeof(HorizontalLayoutGroup),
                typeof(LayoutElement));
            actionGo.transform.SetParent(_contactBody, false);
            var actionElement = actionGo.GetComponent<LayoutElement>();
            actionElement.preferredHeight = CombatActionHeight;
            actionElement.minHeight = CombatActionHeight;

            var row = actionGo.GetComponent<HorizontalLayoutGroup>();
            row.padding = new RectOffset(6, 6, 2, 2);
            row.spacing = 3;
            row.childAlignment = TextAnchor.MiddleCenter;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = true;
            row.childForceExpandHeight = true;

            // The single-letter labels are the only text on the buttons; each click raises the
            // matching public delegate, and nothing happens if no listener is set.
            _approachBtn = CreateActionButton(actionGo.transform, "A", () => OnApproach?.Invoke());
            _orbitBtn = CreateActionButton(actionGo.transform, "O", () => OnOrbit?.Invoke());
            _multiLockBtn = CreateActionButton(actionGo.transform, "K", () => OnMultiLock?.Invoke());
            // Loot and trade are kept as GameObjects because RefreshContact shows and hides them,
            // while the other buttons stay visible and only change colour.
            _lootBtn = CreateActionButton(actionGo.transform, "L", () => OnLoot?.Invoke()).gameObject;
            _tradeBtn = CreateActionButton(actionGo.transform, "T", () => OnTrade?.Invoke()).gameObject;
            _releaseBtn = CreateActionButton(actionGo.transform, "X", () => OnRelease?.Invoke());

            // The status strip's image is left as a raycast target, which is why it needs its own
            // drag surface below.
            _statusRow = new GameObject("Status", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            _statusRow.transform.SetParent(_contactBody, false);
            var statusBg = _statusRow.GetComponent<Image>();
            statusBg.color = new Color(0f, 0f, 0f, 0.25f);
            var statusElement = _statusRow.GetComponent<LayoutElement>();
            statusElement.preferredHeight = CombatStatusHeight;
            statusElement.minHeight = CombatStatusHeight;
            // The status label fills the strip, with 8 units of inset on each side.
            _statusLabel = CreateTmp(_statusRow.transform, string.Empty, 11, Color.white, TextAlignmentOptions.Center);
            Stretch(_statusLabel.rectTransform);
            _statusLabel.rectTransform.offsetMin = new Vector2(8f, 0f);
            _statusLabel.rectTransform.offsetMax = new Vector2(-8f, 0f);

            // Dragging may start over the info block and the status strip, processed like a full contact-panel drag.
            AttachBodyDragSurface(infoGo, _contactPanel, true, () =>
            {
                _contactFollowsGrid = false;
                ContactDragEnded?.Invoke();
            });
            AttachBodyDragSurface(_statusRow, _contactPanel, true, () =>
            {
                _contactFollowsGrid = false;
                ContactDragEnded?.Invoke();
            });
        }

        /// <summary>
        /// Creates a fixed-height, single-line left-aligned label that starts as a dash; style
        /// defaults to normal, and every caller here uses the default.
        /// </summary>
        private static TextMeshProUGUI CreateCompactValue(Transform parent, int fontSize, Color color,
            FontStyles style = FontStyles.Normal)
        {
            var go = new GameObject("Value", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            var layout = go.GetComponent<LayoutElement>();
            layout.preferredHeight = fontSize + 4f;
            layout.minHeight = fontSize + 4f;

            // Raycasting stays off because CreateTmp disables it, so these labels never block
            // drags over the info row.
            var tmp = CreateTmp(go.transform, "—", fontSize, color, TextAlignmentOptions.MidlineLeft);
            tmp.fontStyle = style;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            Stretch(tmp.rectTransform);
            return tmp;
        }

        /// <summary>
        /// Wraps the shared button factory, then fixes the size and colours; Vector2.zero is passed
        /// as the position because the row's layout group decides placement.
        /// </summary>
        private Button CreateActionButton(Transform parent, string label, System.Action handler)
        {
            var btn = ServiceUIHelper.CreateButton(parent, label + "Btn", label, Vector2.zero, handler);
            var layout = btn.gameObject.AddComponent<LayoutElement>();
            layout.flexibleWidth = 1f;
            // A 26-unit minimum width keeps the buttons from squeezing below square when loot and
            // trade are both visible.
            layout.minWidth = CombatActionButtonMinWidth;
            layout.preferredHeight = CombatActionButtonMinWidth;
            layout.minHeight = CombatActionButtonMinWidth;
            StyleActionButton(btn);
            return btn;
        }

        private static void StyleActionButton(Button btn)
        {
            // With no built-in colour transition, the Button does not tint its own graphic, so the
            // colours set by SetActionActive and the pulses are exactly what shows.
            btn.transition = Selectable.Transition.None;
            var bg = btn.GetComponent<Image>();
            if (bg != null)
                bg.color = new Color(0.12f, 0.14f, 0.18f, 0.95f);
            var label = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null)
                label.fontSize = 12f;
        }

        /// <summary>
        /// Hides or shows both panels together by toggling the canvas, without changing any panel
        /// state or position.
        /// </summary>
        public void SetHudVisible(bool visible)
        {
            if (_canvas != null)
                _canvas.enabled = visible;
        }

        /// <summary>
        /// The canvas area that every placement is measured and clamped against; it is read again
        /// on each call, so it follows resolution changes.
        /// </summary>
        private Vector2 LayoutSize =>
            HudIconMetrics.ResolveCanvasLayoutSize(_canvas != null ? _canvas.GetComponent<RectTransform>() : null);

        /// <summary>
        /// Sizes and places the grid panel for gridRowCount rows, then either hides the contact
        /// panel or places it above the grid (or at its custom offset) and shows it; offsets are
        /// relative to the computed default grid position.
        /// </summary>
        public void ApplyLayout(int gridRowCount, Vector2 gridOffset, Vector2 contactOffset, bool contactUsesCustomPosition,
            bool showContact)
        {
            var size = LayoutSize;
            var screenW = size.x;
            var screenH = size.y;
            // Example with GridCellSize 48: width = 4 * 48 + 8 = 200, and with two rows height =
            // 22 + 96 + 8 = 126.
            var gridPanelWidth = RadarHudView.GridColumns * GridCellSize + PanelPadH * 2f;
            var gridPanelHeight = RadarHudView.TitleBarHeight + gridRowCount * GridCellSize + PanelPadH * 2f;

            // The default grid position hugs the right edge: with a 1920-wide layout and width
            // 200, x = 1920 - 200 - 10 = 1710; y centres a one-row panel vertically.
            _defaultGridTopLeft = new Vector2(screenW - gridPanelWidth - ScreenEdgePadding,
                DefaultGridPanelTopY(screenH));

            // The default position is still updated while the grid is being dragged, so capture
            // offsets stay relative to the current screen size, but the panel itself is left
            // alone.
            if (!IsGridDragging)
            {
                // Row height times the row count plus the grid's 4 + 4 padding; set on both the
                // body and the grid root so neither layout pushes back on the other.
                var cellsHeight = gridRowCount * GridCellSize + 8f;
                if (_gridBodyLayout != null)
                {
                    _gridBodyLayout.preferredHeight = cellsHeight;
                    _gridBodyLayout.minHeight = cellsHeight;
                }

                if (_gridCellsRoot != null)
                {
                    var cellsLayout = _gridCellsRoot.GetComponent<LayoutElement>();
                    if (cellsLayout != null)
                    {
                        cellsLayout.preferredHeight = cellsHeight;
                        cellsLayout.minHeight = cellsHeight;
                    }
                }

                // The caller's offset is added before clamping, so an offset that would push the
                // panel off-screen is pulled back inside the padded bounds.
                PlacePanelTopLeft(_gridPanel, _defaultGridTopLeft + gridOffset, gridPanelWidth, gridPanelHeight);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_gridPanel);
            }

            // The caller's flag always overrides any follow state left by a finished contact drag.
            _contactFollowsGrid = !contactUsesCustomPosition;

            // The contact panel is hidden and its position left unchanged; its body height is not
            // touched either.
            if (!showContact)
            {
                _contactPanel.gameObject.SetActive(false);
                return;
            }

            // Fixed at 22 + 50 + 30 + 22 = 124 units, the same for every contact.
            var contactPanelHeight = ComputeContactPanelHeight();
            Vector2 contactTopLeft;
            // Following uses the grid's top-left y minus the contact height and gap; in top-down
            // coordinates this puts the contact panel 5 units above the grid, sharing its x and
            // width.
            if (_contactFollowsGrid)
                contactTopLeft = new Vector2(_defaultGridTopLeft.x + gridOffset.x,
                    _defaultGridTopLeft.y + gridOffset.y - contactPanelHeight - PanelGap);
            else
                contactTopLeft = _defaultGridTopLeft + contactOffset;

            // Stores where the contact panel sits by default, directly above the default grid
            // position.
            _defaultContactTopLeft = new Vector2(_defaultGridTopLeft.x,
                _defaultGridTopLeft.y - contactPanelHeight - PanelGap);

            // Skipped mid-drag so the user keeps control of the panel, but the panel is still
            // activated below.
            if (!IsContactDragging)
            {
                // Info, action and status heights summed (102), so the body plus the title bar
                // fills the whole contact panel height.
                const float contactBodyHeight = TargetInfoHeight + CombatActionHeight + CombatStatusHeight;
                if (_contactBodyLayout != null)
                {
                    _contactBodyLayout.preferredHeight = contactBodyHeight;
                    _contactBodyLayout.minHeight = contactBodyHeight;
                }

                PlacePanelTopLeft(_contactPanel, contactTopLeft, gridPanelWidth, contactPanelHeight);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_contactPanel);
            }

            _contactPanel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Always the title bar plus the three fixed contact rows; it does not depend on which
        /// buttons or status text are shown.
        /// </summary>
        private float ComputeContactPanelHeight()
        {
            return TitleBarHeight + TargetInfoHeight + CombatActionHeight + CombatStatusHeight;
        }

        /// <summary>
        /// Centres a one-row grid panel vertically: with layout height 1080 and cell 48 the panel
        /// is 78 tall, so its top sits at 540 - 39 = 501, whatever row count ApplyLayout is called
        /// with.
        /// </summary>
        private static float DefaultGridPanelTopY(float layoutHeight)
        {
            var panelHeight = TitleBarHeight + GridCellSize + PanelPadH * 2f;
            return layoutHeight * 0.5f - panelHeight * 0.5f;
        }

        /// <summary>
        /// Shows the grid panel and binds up to fifteen presentation entries to the cell pool in
        /// order, clearing the binding of every cell it hides.
        /// </summary>
        public void RefreshGrid(IReadOnlyList<GridCellPresentation> cells)
        {
            _gridPanel.gameObject.SetActive(true);
            // A null list is treated as empty, and the check short-circuits before cells.Count is
            // read.
            var empty = cells == null || cells.Count == 0;
            _emptyLabel.gameObject.SetActive(empty);
            if (_gridCellsRoot != null)
                _gridCellsRoot.gameObject.SetActive(!empty);

            for (var i = 0; i < _cells.Count; i++)
            {
                // Entries past the pool size are ignored, and cells past the entry count are
                // hidden.
                var show = !empty && i < cells.Count;
                var widget = _cells[i];
                widget.Root.SetActive(show);
                if (!show)
                {
                    // Clearing the binding makes clicks and TryGetCellRectTransform ignore cells
                    // that are no longer shown.
                    widget.BoundInfo = null;
                    continue;
                }

                var data = cells[i];
                widget.BoundInfo = data.Info;

                // The flash colour is computed only here, so the highlighted cell changes colour
                // only as often as RefreshGrid is called.
                if (IsTutorialHighlightCell(data.Info, _tutorialHighlightInfo))
                {
                    // Same 10-radians-per-second blend as the button flashes: a factor of 0 shows
                    // the base fill, and 1 shows full orange.
                    var tutorialPulse = (Mathf.Sin(Time.unscaledTime * 10f) + 1f) * 0.5f;
                    widget.Background.color = Color.Lerp(CellBaseFill, TutorialCellFlashColor, tutorialPulse);
                }
                else
                {
                    widget.Background.color = CellBaseFill;
                }

                // The tint overlay sits over the base fill; an entry left at the default colour
                // has zero alpha, so no tint shows.
                widget.TintOverlay.color = data.Tint;

                // The distance text and its dark backing strip appear or disappear together.
                var hasDistLabel = !string.IsNullOrEmpty(data.DistanceLabel);
                widget.Distance.text = hasDistLabel ? data.DistanceLabel : string.Empty;
                widget.Distance.enabled = hasDistLabel;
                if (widget.DistanceBar != null)
                    widget.DistanceBar.enabled = hasDistLabel;

                // An unknown or missing icon key hides the icon, leaving only the fill and tint.
                if (FaRadarIconSprite.TryGetForKey(data.FaIconKey, out var iconSprite))
                {
                    widget.Icon.sprite = iconSprite;
                    widget.Icon.color = Color.white;
                    widget.Icon.enabled = true;
                }
                else
                {
                    widget.Icon.enabled = false;
                }
            }
        }

        /// <summary>
        /// Only stores the entity; the flash shows up on the next RefreshGrid call.
        /// </summary>
        public void SetTutorialCellHighlight(EntityInfo info)
        {
            _tutorialHighlightInfo = info;
        }

        public void ClearTutorialCellHighlight()
        {
            _tutorialHighlightInfo = null;
        }

        /// <summary>Same tutorial waypoint matches direct radar banner target or grid freeze copy.</summary>
        private static bool IsTutorialHighlightCell(EntityInfo cellInfo, EntityInfo highlightInfo)
        {
            // A null on either side never matches, so clearing the highlight stops the flash.
            if (cellInfo == null || highlightInfo == null)
                return false;
            if (cellInfo == highlightInfo)
                return true;
            // Distinct entity objects still match when both belong to a tutorial asteroid, so the
            // flash survives the entity object being replaced.
            return TutorialAsteroid.IsTutorialTransform(cellInfo.transform) &&
                   TutorialAsteroid.IsTutorialTransform(highlightInfo.transform);
        }

        /// <summary>
        /// Finds the first visible cell bound to exactly this entity object (by reference, not by
        /// the tutorial match), for placing tutorial hit areas over it.
        /// </summary>
        public bool TryGetCellRectTransform(EntityInfo info, out RectTransform cellRect)
        {
            cellRect = null;
            if (info == null)
                return false;

            for (var i = 0; i < _cells.Count; i++)
            {
                var widget = _cells[i];
                if (widget.BoundInfo != info)
                    continue;
                // Bound but inactive cells are skipped, so a cell hidden along with its panel is
                // not reported.
                if (widget.Root == null || !widget.Root.activeInHierarchy)
                    continue;
                cellRect = widget.Root.GetComponent<RectTransform>();
                if (cellRect != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Re-centres the title bar's text with 6 units of side inset and returns it so it can be
        /// rewritten per contact; it returns null if the bar has no text.
        /// </summary>
        private static TextMeshProUGUI ConfigureCenteredTitleText(GameObject titleBar)
        {
            var title = titleBar.GetComponentInChildren<TextMeshProUGUI>();
            if (title == null)
                return null;

            title.alignment = TextAlignmentOptions.Center;
            var rt = title.rectTransform;
            rt.offsetMin = new Vector2(6f, 0f);
            rt.offsetMax = new Vector2(-6f, 0f);
            return title;
        }

        /// <summary>
        /// Writes one contact's data into the panel: title, text lines, portrait, button states and
        /// status strip; then, if the panel is visible and not being dragged, it restores its fixed
        /// height at its current position.
        /// </summary>
        public void RefreshContact(ContactPresentation data)
        {
            if (_contactTitleValue != null)
                _contactTitleValue.text = data.Name ?? "—";

            // Because ?? binds more loosely than +, the whole "Distance: — Speed: —" string is the
            // fallback; a supplied line is shown as given, without a label.
            _distanceSpeedValue.text = data.DistanceSpeedLine ?? FormatTaggedLine("Distance", "—") + " " +
                                       FormatTaggedLine("Speed", "—");
            // Only the HP line adds its label here; the faction line shows the bare name or the
            // localized no-faction text.
            _factionValue.text = FormatFactionDisplay(data.Faction);
            _hpValue.text = FormatTaggedLine("HP", data.Hp ?? "—");

            // The background is reset first, so a contact with no tint does not keep the previous
            // contact's colour.
            _portraitBg.color = CellBaseFill;
            var bgTint = data.CenterTint;
            // Negative alphas are raised to zero, and near-zero ones skip the blend; otherwise the
            // fill moves 65% toward the tint, so base alpha 0.22 and tint alpha 1 give 0.22 + 0.65
            // * 0.78, about 0.73.
            bgTint.a = Mathf.Max(bgTint.a, 0f);
            if (bgTint.a > 0.001f)
                _portraitBg.color = Color.Lerp(CellBaseFill, bgTint, 0.65f);

            // Showing the avatar hides the radar icon; otherwise the avatar is hidden, and the
            // icon shows only when its key resolves to a sprite.
            if (data.ShowProfileAvatar)
            {
                _portraitAvatarImage.enabled = true;
                _portraitAvatarImage.sprite = DefaultProfileAvatar;
                _portraitRadarIcon.enabled = false;
            }
            else
            {
                _portraitAvatarImage.enabled = false;
                if (FaRadarIconSprite.TryGetForKey(data.FaIconKey, out var sprite))
                {
                    _portraitRadarIcon.sprite = sprite;
                    _portraitRadarIcon.enabled = true;
                }
                else
                {
                    _portraitRadarIcon.enabled = false;
                }
            }

            // These calls leave a button alone while its tutorial flash is active, so the pulse in
            // Update is not overwritten.
            SetActionActive(_approachBtn, data.ApproachActive);
            SetActionActive(_orbitBtn, data.OrbitActive);
            SetActionActive(_multiLockBtn, data.MultiLockActive);

            // The active check must come after SetActive so that a hidden loot button is not
            // recoloured.
            _lootBtn.SetActive(data.ShowLootButton);
            if (_lootBtn.activeSelf)
                SetActionActive(_lootBtn.GetComponent<Button>(), data.LootActive);

            _tradeBtn.SetActive(data.ShowTradeButton);
            // The pulse only runs while the trade button is shown, so hiding the button also ends
            // the pulse.
            _tradeInvitePendingPulse = data.ShowTradeButton && data.TradeInvitePending;
            if (_tradeBtn.activeSelf)
            {
                var tradeBtn = _tradeBtn.GetComponent<Button>();
                if (tradeBtn != null)
                    tradeBtn.interactable = data.TradeEnabled;
                // With no invite pending, the fill is set to the inactive colour right away, which
                // also clears any leftover pulse colour; interactability is controlled separately
                // by TradeEnabled.
                if (!_tradeInvitePendingPulse)
                    SetActionActive(tradeBtn, false);
            }

            // With no status text the label is emptied and drawn in faint white; with text it gets
            // the given colour, or pulses from it when requested.
            var hasStatus = !string.IsNullOrEmpty(data.StatusText);
            _statusLabel.text = hasStatus ? data.StatusText : string.Empty;
            _statusPulseActive = hasStatus && data.StatusPulse;
            _statusPulseBaseColor = data.StatusColor;
            // Pulsing owns the label colour through Update, so the colour is set here only when
            // pulsing is off.
            if (!_statusPulseActive)
                _statusLabel.color = hasStatus ? data.StatusColor : new Color(1f, 1f, 1f, 0.35f);

            // Keeps the current top-left and width but resets the height and body size, then
            // re-clamps the panel, so it stays inside the screen without moving from where the
            // user left it.
            if (_contactPanel.gameObject.activeSelf && !IsContactDragging)
            {
                var topLeft = GetPanelTopLeft(_contactPanel);
                var height = ComputeContactPanelHeight();
                const float contactBodyHeight = TargetInfoHeight + CombatActionHeight + CombatStatusHeight;
                if (_contactBodyLayout != null)
                {
                    _contactBodyLayout.preferredHeight = contactBodyHeight;
                    _contactBodyLayout.minHeight = contactBodyHeight;
                }

                PlacePanelTopLeft(_contactPanel, topLeft, _contactPanel.sizeDelta.x, height);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_contactPanel);
            }
        }

        /// <summary>
        /// Builds a "Label: value" string, such as "HP: —".
        /// </summary>
        private static string FormatTaggedLine(string label, string value)
        {
            return label + ": " + value;
        }

        private static string FormatFactionDisplay(string faction)
        {
            // Null, empty or "None" in any letter case all show the localized no-faction text.
            if (string.IsNullOrEmpty(faction) || string.Equals(faction, "None", System.StringComparison.OrdinalIgnoreCase))
                return Loc.Get("radar.no_faction");
            return faction;
        }

        /// <summary>
        /// Offset of the grid panel from its default position; passing it back to ApplyLayout as
        /// gridOffset puts the panel at the same place again, unless clamping moves it.
        /// </summary>
        public Vector2 CaptureGridOffset()
        {
            return GetPanelTopLeft(_gridPanel) - _defaultGridTopLeft;
        }

        /// <summary>
        /// Measured from the default grid position, not the contact default, to match ApplyLayout,
        /// which adds contactOffset to the default grid top-left.
        /// </summary>
        public Vector2 CaptureContactOffset()
        {
            return GetPanelTopLeft(_contactPanel) - _defaultGridTopLeft;
        }

        /// <summary>
        /// Colours an action button blue when active and dark grey when not; a null button, a
        /// missing image or an active tutorial flash on that button leaves it unchanged.
        /// </summary>
        private void SetActionActive(Button btn, bool active)
        {
            if (btn == null)
                return;

            // The tutorial flash takes priority: while it is active, Update alone sets this
            // button's colour.
            if (TutorialManager.IsTutorialApproachButtonFlashActive && btn == _approachBtn)
                return;

            if (TutorialManager.IsTutorialLootButtonFlashActive && _lootBtn != null && btn.gameObject == _lootBtn)
                return;

            var bg = btn.GetComponent<Image>();
            if (bg == null)
                return;

            bg.color = active
                ? new Color(0.2f, 0.45f, 0.9f, 0.85f)
                : new Color(0.12f, 0.14f, 0.18f, 0.95f);
        }

        /// <summary>
        /// Clamps a top-left position to the padded layout bounds, applies bottom-left anchoring
        /// and the given size, converts the position to an anchored one, then clamps again against
        /// the parent rect.
        /// </summary>
        private void PlacePanelTopLeft(RectTransform rt, Vector2 topLeft, float width, float height)
        {
            var screenSize = LayoutSize;
            // Clamping is done in top-down coordinates, before conversion, so the panel's width
            // and height keep its far edges inside the padding too.
            topLeft = MovableUIClamp.ClampPanelTopLeftToBounds(topLeft, width, height, screenSize.x, screenSize.y,
                ScreenEdgePadding);
            SetTopLeftAnchor(rt);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = GuiTopLeftToAnchored(topLeft, height, screenSize.y);

            // A second clamp against the actual parent rect covers the case where the parent's
            // rect differs from the resolved layout size.
            if (rt.parent is RectTransform parent)
                MovableUIClamp.ClampToParent(rt, parent, ScreenEdgePadding);
        }

        /// <summary>
        /// Inverse of GuiTopLeftToAnchored, using the panel's current height; with layout height
        /// 1080, anchored y 780 and height 200, it returns top y 100.
        /// </summary>
        private Vector2 GetPanelTopLeft(RectTransform rt)
        {
            if (rt == null)
                return Vector2.zero;

            var layoutHeight = LayoutSize.y;
            var height = rt.sizeDelta.y;
            return new Vector2(rt.anchoredPosition.x, layoutHeight - rt.anchoredPosition.y - height);
        }

        /// <summary>
        /// Turns a top-down y into a bottom-anchored one: layout height 1080, top 100 and height
        /// 200 give 1080 - 100 - 200 = 780 from the bottom.
        /// </summary>
        private static Vector2 GuiTopLeftToAnchored(Vector2 guiTopLeft, float height, float layoutHeight)
        {
            return new Vector2(guiTopLeft.x, layoutHeight - guiTopLeft.y - height);
        }

        /// <summary>
        /// Anchors and pivot all at the bottom-left corner, so anchoredPosition is the panel's
        /// bottom-left offset from the parent's bottom-left.
        /// </summary>
        private static void SetTopLeftAnchor(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
        }

        /// <summary>
        /// Makes the rect fill its parent exactly; callers that want an inset change the offsets
        /// afterwards.
        /// </summary>
        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Every label made through here has raycasting off, so text never intercepts clicks or
        /// drags meant for buttons or drag surfaces.
        /// </summary>
        private static TextMeshProUGUI CreateTmp(Transform parent, string text, int size, Color color,
            TextAlignmentOptions align)
        {
            var tmp = ServiceUIHelper.CreateText(parent, text, size, color);
            tmp.alignment = align;
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>
        /// Draws four lines, one unit thick, on the inner edges of the rect in the default panel
        /// border colour.
        /// </summary>
        private static void AddPanelOutline(RectTransform panel)
        {
            CreateBorderLine(panel, "BorderTop", new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, -1f), Vector2.zero);
            CreateBorderLine(panel, "BorderBottom", new Vector2(0f, 0f), new Vector2(1f, 0f),
                Vector2.zero, new Vector2(0f, 1f));
            CreateBorderLine(panel, "BorderLeft", new Vector2(0f, 0f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(1f, 0f));
            CreateBorderLine(panel, "BorderRight", new Vector2(1f, 0f), new Vector2(1f, 1f),
                new Vector2(-1f, 0f), Vector2.zero);
        }

        /// <summary>
        /// Same four edge lines as the panel outline, drawn in CellBorder so each cell gets its own
        /// bright frame.
        /// </summary>
        private static void AddCellOutline(RectTransform cell)
        {
            CreateBorderLine(cell, "BorderTop", new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, -1f), Vector2.zero, CellBorder);
            CreateBorderLine(cell, "BorderBottom", new Vector2(0f, 0f), new Vector2(1f, 0f),
                Vector2.zero, new Vector2(0f, 1f), CellBorder);
            CreateBorderLine(cell, "BorderLeft", new Vector2(0f, 0f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(1f, 0f), CellBorder);
            CreateBorderLine(cell, "BorderRight", new Vector2(1f, 0f), new Vector2(1f, 1f),
                new Vector2(-1f, 0f), Vector2.zero, CellBorder);
        }

        /// <summary>
        /// Each line is anchored along one edge and offset inward by one unit; for example the top
        /// line spans anchors (0,1) to (1,1) with offsetMin y of -1, giving a strip one unit tall.
        /// </summary>
        private static void CreateBorderLine(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 offsetMin, Vector2 offsetMax, Color? color = null)
        {
            var lineGo = new GameObject(name, typeof(RectTransform), typeof(Image));
            lineGo.transform.SetParent(parent, false);
            var rt = lineGo.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
            var img = lineGo.GetComponent<Image>();
            img.color = color ?? PanelBorder;
            img.raycastTarget = false;
            // Ignored by layout so that, under a layout group, the line is not stacked as a child
            // row.
            lineGo.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        /// <summary>
        /// Holds references to one pooled grid cell's parts, plus the entity currently shown in it;
        /// BoundInfo is null whenever the cell is hidden.
        /// </summary>
        private class GridCellWidget
        {
            public GameObject Root;
            public Image Background;
            public Image TintOverlay;
            public SVGImage Icon;
            public Image DistanceBar;
            public TextMeshProUGUI Distance;
            public Button Button;
            public EntityInfo BoundInfo;
        }

        /// <summary>
        /// Everything RefreshContact needs for one contact, passed by value; null strings fall back
        /// to dashes, and Show flags decide whether the loot and trade buttons exist on screen.
        /// </summary>
        public struct ContactPresentation
        {
            public string Name;
            public string DistanceSpeedLine;
            public string Hp;
            public string Faction;
            public Color CenterTint;
            public string FaIconKey;
            public bool ShowProfileAvatar;
            public bool ApproachActive;
            public bool OrbitActive;
            public bool MultiLockActive;
            public bool ShowLootButton;
            public bool LootActive;
            public bool ShowTradeButton;
            public bool TradeEnabled;
            public bool TradeInvitePending;
            public bool ShowStatusStrip;
            public string StatusText;
            public Color StatusColor;
            public bool StatusPulse;
        }

        /// <summary>
        /// One grid cell's data: the entity reported on click, an overlay tint, an icon key
        /// resolved to a sprite, and an optional distance label that also controls the backing
        /// strip.
        /// </summary>
        public struct GridCellPresentation
        {
            public EntityInfo Info;
            public Color Tint;
            public string FaIconKey;
            public string DistanceLabel;
        }
    }
}

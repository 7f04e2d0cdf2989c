/*
 * Runs a single crafting-station window with two tabs. The craft tab lists unlocked module
 * recipes, plus the module now being researched. The research tab lets the player place a module
 * from the inventory grid into a slot and spend it on research. CreateUI builds the widget tree on
 * first open and rebuilds it when the layout version changes. OpenWindow then subscribes to
 * CraftingClient state packets, ship-manufacture session changes and inventory updates, and each
 * event rebuilds the affected lists from the latest cached state. Update ticks the countdown
 * labels every frame and requests fresh state once the estimated server clock passes the research
 * completion time. Crafting and research each go through a confirmation popup on its own canvas,
 * and the popup's callback shows the response in a status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI;
using Loc = VelteDor.Client.UI.Localization.Loc;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.Crafting
{
    /// <summary>
    /// Crafting station terminal UI — Manufacture tab and Research tab.
    /// </summary>
    public class CraftingUI : MonoBehaviour
    {
        /// <summary>
        /// The one live component, assigned either by the Instance getter or by Awake and cleared
        /// in OnDestroy. Static helpers read it directly after checking IsCreated, so they never
        /// create the window as a side effect.
        /// </summary>
        private static CraftingUI _instance;

        /// <summary>
        /// Visible window panel. Its activeSelf is what Update treats as "window open", so hiding
        /// it stops every per-frame countdown.
        /// </summary>
        private GameObject _windowRoot;
        /// <summary>
        /// Canvas that owns the whole tree built by CreateUI. Destroying it removes every widget
        /// referenced by the fields below, which is why DestroyUI nulls them all together.
        /// </summary>
        private GameObject _canvasRoot;
        /// <summary>
        /// Set only at the end of a CreateUI run that got through without an exception. OpenWindow
        /// rebuilds whenever this is false.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Guards EnsureSubscribed and Unsubscribe so each event handler is attached at most once,
        /// however often the window is reopened.
        /// </summary>
        private bool _subscribed;

        /// <summary>
        /// Tab strip plus its two tab buttons, and the two panels the tabs switch between.
        /// SelectCraftTab and SelectResearchTab keep exactly one panel active.
        /// </summary>
        private Win11TabBar _tabBar;
        private Button _craftTabButton;
        private Button _researchTabButton;
        private GameObject _craftPanel;
        private GameObject _researchPanel;

        /// <summary>
        /// Scroll content for craft rows. RefreshCraftPanel clears it and refills it with one row
        /// per recipe.
        /// </summary>
        private Transform _craftListContent;
        /// <summary>
        /// Grid content for researchable modules from the inventory. RefreshModuleInventoryGrid
        /// rebuilds it.
        /// </summary>
        private Transform _moduleListContent;

        /// <summary>
        /// Research insert row widgets. The slot icon and the research button stay hidden until a
        /// module is placed in the slot.
        /// </summary>
        private UnityEngine.UI.Image _researchSlotIcon;
        private Button _researchBtn;
        private GameObject _researchInsertRow;
        private TextMeshProUGUI _researchStatusText;
        /// <summary>
        /// Status line above the craft list. Manufacture session text, the recipe summary and craft
        /// responses all write here, so the latest writer wins.
        /// </summary>
        private TextMeshProUGUI _craftStatusText;
        /// <summary>
        /// Last message passed to SetResearchStatus. RefreshResearchCountdown shows it only while
        /// no research is active, and clears it when a countdown takes over.
        /// </summary>
        private string _researchStatusMessage = string.Empty;
        /// <summary>
        /// Module currently sitting in the research slot; null means the slot is empty. It is
        /// cleared once research is running or has started successfully.
        /// </summary>
        private ItemInstance _slotModuleItem;
        /// <summary>
        /// Research confirmation canvas; null whenever that popup is not showing.
        /// </summary>
        private GameObject _confirmCanvas;
        /// <summary>
        /// Craft confirmation canvas; null whenever that popup is not showing.
        /// </summary>
        private GameObject _craftConfirmCanvas;
        /// <summary>
        /// Layout version the current tree was built with. It is compared with UiLayoutVersion, and
        /// 0 means nothing has been built.
        /// </summary>
        private int _uiLayoutVersion = 0;
        /// <summary>
        /// Set when the latest state shows research in progress. Update consumes it to send a
        /// single RequestState once the completion time has passed.
        /// </summary>
        private bool _stateRefreshPending = false;
        /// <summary>
        /// Countdown label inside the craft-list row of the module being researched, with that
        /// module's definition id. Both reset to 0/null whenever the row is rebuilt or the research
        /// no longer matches.
        /// </summary>
        private TextMeshProUGUI _craftResearchCountdownLabel;
        private int _craftResearchCountdownDefId;
        /// <summary>
        /// Module definition shown in the craft confirmation popup. Zero or less means no popup is
        /// pending, and the popup methods then do nothing.
        /// </summary>
        private int _pendingCraftModuleDefId;
        /// <summary>
        /// Widgets of the open craft confirmation popup. HideCraftConfirmPopup nulls them together
        /// with the canvas that owns them.
        /// </summary>
        private TMP_Dropdown _craftSizeDropdown;
        private TextMeshProUGUI _craftConfirmMaterialsText;
        private TextMeshProUGUI _craftConfirmScaleHintText;

        // Station module grid layout constants.
        private const float ModuleGridCellW = 76f;
        /// <summary>
        /// With ModuleGridCellW this sets each module cell to 76 x 88. The research slot reuses the
        /// same width so it lines up with the grid.
        /// </summary>
        private const float ModuleGridCellH = 88f;
        private const float ModuleGridIconSize = 56f;
        /// <summary>
        /// Fixed column count. A full row is 5 × 76 plus 4 gaps of 6 plus 4 + 4 padding, which
        /// comes to 412 px wide.
        /// </summary>
        private const int ModuleGridColumns = 5;

        // Research insert row layout constants.
        private const float InsertRowHeight = 88f;
        /// <summary>
        /// Gap above the insert row. The row therefore spans 8 to 96 px below the research panel's
        /// top edge.
        /// </summary>
        private const float InsertRowTopPadding = 8f;

        /// <summary>
        /// Top offset of the module grid in the research panel. It puts the grid below the insert
        /// row, which ends 96 px down.
        /// </summary>
        private const float ScrollTopInset = 104f;

        /// <summary>
        /// Raising this makes OpenWindow rebuild an already-built tree, because the stored
        /// _uiLayoutVersion no longer matches.
        /// </summary>
        private const int UiLayoutVersion = 2;

        /// <summary>
        /// Ready rows get materials text and a Craft button. A Researching row gets dimmed colours
        /// and a live countdown instead of a button.
        /// </summary>
        private enum CraftEntryMode
        {
            Ready,
            Researching,
        }

        /// <summary>
        /// Background colour shared by both confirmation popups; it is the same value as the main
        /// panel colour.
        /// </summary>
        private static readonly Color InvitePanelColor = ServiceUIHelper.PanelColor;

        /// <summary>
        /// Lazily creates a host GameObject and adds the component. DontDestroyOnLoad keeps it, and
        /// the canvas parented under it, alive across scene loads. Awake runs inside AddComponent
        /// and assigns _instance as well.
        /// </summary>
        public static CraftingUI Instance
        {
            get
            {
                if (_instance == null)
                {
                    var uiGo = new GameObject("CraftingUI");
                    _instance = uiGo.AddComponent<CraftingUI>();
                    DontDestroyOnLoad(uiGo);
                }

                return _instance;
            }
        }

        /// <summary>
        /// Lets callers test for the window without the side effect of creating it through
        /// Instance.
        /// </summary>
        public static bool IsCreated => _instance != null;

        /// <summary>
        /// Creates the singleton if needed and then opens the window.
        /// </summary>
        public static void Show()
        {
            Instance.OpenWindow();
        }

        /// <summary>
        /// Closes only an existing window and never creates one.
        /// </summary>
        public static void Hide()
        {
            if (IsCreated)
                Instance.CloseWindow();
        }

        /// <summary>
        /// Attached to ShipManufactureSession.OnChanged. It updates the craft status line and
        /// rebuilds the craft list, and does nothing before the window exists.
        /// </summary>
        public static void RefreshManufactureStatus()
        {
            if (!IsCreated) return;
            _instance.RefreshShipManufactureCountdown();
            _instance.RefreshCraftPanel();
        }

        /// <summary>
        /// Any second component destroys its own GameObject, so only the first instance stays
        /// referenced.
        /// </summary>
        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        /// <summary>
        /// Detaches the event handlers before the static reference is dropped, so no event reaches
        /// a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            Unsubscribe();
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Runs only while the window is visible, and refreshes all three countdown texts each
        /// frame from the estimated server clock.
        /// </summary>
        private void Update()
        {
            if (_windowRoot == null || !_windowRoot.activeSelf) return;
            RefreshResearchCountdown();
            RefreshCraftResearchCountdown();
            RefreshShipManufactureCountdown();
            // This checks the completion time directly rather than calling HasActiveResearch,
            // which turns false exactly at completion. For example, with completion at 1,000,000
            // ms the flag stays set from the last packet, and the first frame at 1,000,000 or
            // later sends RequestState. The flag is cleared first, so only one request is sent per
            // completion.
            if (_stateRefreshPending && CraftingClient.Instance != null)
            {
                CraftingStatePacket state = CraftingClient.Instance.CurrentState;
                if (state != null && state.ActiveResearchModuleDefinitionId > 0
                    && state.ActiveResearchCompletionMsUtc > 0
                    && CraftingClient.Instance.GetEstimatedServerTimeMsUtc() >= state.ActiveResearchCompletionMsUtc)
                {
                    _stateRefreshPending = false;
                    CraftingClient.Instance.RequestState();
                }
            }
        }

        /// <summary>
        /// Rebuilds the tree when it is missing or outdated, then subscribes and asks for fresh
        /// state. The window is shown immediately from cached state and refreshed again when the
        /// packet arrives. Exceptions are logged rather than thrown to the caller.
        /// </summary>
        public void OpenWindow()
        {
            try
            {
                if (!_isInitialized || _windowRoot == null || _uiLayoutVersion != UiLayoutVersion)
                    CreateUI();
                if (_windowRoot == null)
                {
                    Debug.LogError("[CraftingUI] Cannot open crafting window: UI failed to initialize.");
                    return;
                }

                EnsureSubscribed();
                CraftingClient.Instance.RequestState();
                _windowRoot.SetActive(true);
                RefreshAll();
                ServiceUIHelper.NotifyWindowOpened(_canvasRoot);
            }
            catch (Exception e)
            {
                Debug.LogError("[CraftingUI] OpenWindow failed: " + e);
            }
        }

        /// <summary>
        /// Destroys both popups first so they never outlive the window. The window itself is only
        /// deactivated, so reopening reuses the existing tree.
        /// </summary>
        public void CloseWindow()
        {
            HideResearchConfirmPopup();
            HideCraftConfirmPopup();
            if (_windowRoot != null)
                _windowRoot.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
        }

        /// <summary>
        /// Sets the flag before attaching handlers. The inventory handler is attached only if
        /// InventoryManager exists at this moment.
        /// </summary>
        private void EnsureSubscribed()
        {
            if (_subscribed) return;
            _subscribed = true;

            CraftingClient.Instance.OnStateReceived += OnCraftingStateReceived;
            ShipManufactureSession.OnChanged += RefreshManufactureStatus;
            if (InventoryManager.Instance != null)
                InventoryManager.Instance.OnInventoryUpdated += OnInventoryUpdated;
        }

        /// <summary>
        /// Null checks allow this to run from OnDestroy even when the other singletons are already
        /// gone. ShipManufactureSession is static, so its handler is always removed.
        /// </summary>
        private void Unsubscribe()
        {
            if (!_subscribed) return;
            _subscribed = false;

            if (CraftingClient.Instance != null)
                CraftingClient.Instance.OnStateReceived -= OnCraftingStateReceived;
            ShipManufactureSession.OnChanged -= RefreshManufactureStatus;
            if (InventoryManager.Instance != null)
                InventoryManager.Instance.OnInventoryUpdated -= OnInventoryUpdated;
        }

        /// <summary>
        /// Only the module grid depends on inventory contents, so an inventory change rebuilds just
        /// that grid.
        /// </summary>
        private void OnInventoryUpdated()
        {
            RefreshModuleInventoryGrid();
        }

        /// <summary>
        /// Recomputes the pending-refresh flag from the new packet before redrawing. A packet
        /// without running research therefore cancels any pending request.
        /// </summary>
        private void OnCraftingStateReceived(CraftingStatePacket state)
        {
            _stateRefreshPending = HasActiveResearch(state);
            RefreshAll();
        }

        /// <summary>
        /// Rebuilds both tabs, including the inactive one, so switching tabs shows current data.
        /// </summary>
        private void RefreshAll()
        {
            RefreshResearchPanel();
            RefreshModuleInventoryGrid();
            RefreshCraftPanel();
        }

        /// <summary>
        /// Tears down the tree and nulls every widget reference, so the Refresh methods' null
        /// checks skip work. Resetting the flag and the version makes the next OpenWindow rebuild.
        /// </summary>
        private void DestroyUI()
        {
            HideResearchConfirmPopup();
            HideCraftConfirmPopup();
            if (_canvasRoot != null)
            {
                ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
                Destroy(_canvasRoot);
            }

            _canvasRoot = null;
            _windowRoot = null;
            _tabBar = null;
            _craftTabButton = null;
            _researchTabButton = null;
            _craftPanel = null;
            _researchPanel = null;
            _craftListContent = null;
            _moduleListContent = null;
            _researchSlotIcon = null;
            _researchBtn = null;
            _researchInsertRow = null;
            _researchStatusText = null;
            _craftStatusText = null;
            _craftResearchCountdownLabel = null;
            _craftResearchCountdownDefId = 0;
            _isInitialized = false;
            _uiLayoutVersion = 0;
        }

        /// <summary>
        /// Removes any earlier tree first, so there is never more than one CraftingCanvas. On
        /// failure it cleans up and returns with _windowRoot null, which OpenWindow detects and
        /// reports.
        /// </summary>
        private void CreateUI()
        {
            try
            {
                if (_isInitialized || _canvasRoot != null)
                    DestroyUI();

                _canvasRoot = ServiceUIHelper.CreateCanvas("CraftingCanvas");
                // The canvas is parented to the persistent host object, so it survives scene
                // changes together with the component.
                _canvasRoot.transform.SetParent(transform);

                _windowRoot = ServiceUIHelper.CreatePanel(
                    _canvasRoot.transform,
                    "CraftingPanel",
                    new Vector2(900f, 620f),
                    ServiceUIHelper.PanelColor);
                var outline = _windowRoot.AddComponent<Outline>();
                outline.effectColor = ServiceUIHelper.PanelOutline;
                outline.effectDistance = new Vector2(2f, -2f);

                ServiceUIHelper.CreateWindowChrome(
                    _windowRoot,
                    Loc.Get("crafting.title"),
                    ServiceUIHelper.AccentColor,
                    CloseWindow);

                // tabContent is the area below the tabs. The status line and both panels are
                // placed inside it.
                _tabBar = Win11WindowChrome.BuildTabStrip(_windowRoot, out RectTransform tabContent);
                _craftTabButton = _tabBar.AddTab(Loc.Get("crafting.tab.craft"), SelectCraftTab);
                _researchTabButton = _tabBar.AddTab(Loc.Get("crafting.tab.research"), SelectResearchTab);

                // Status line pinned to the top of tabContent, 22 px tall and 160 px narrower than
                // the content width. The craft panel starts 26 px down, leaving room for it.
                _craftStatusText = ServiceUIHelper.CreateText(
                    tabContent,
                    string.Empty,
                    16,
                    new Color(0.7f, 0.85f, 1f));
                _craftStatusText.alignment = TextAlignmentOptions.MidlineLeft;
                _craftStatusText.raycastTarget = false;
                RectTransform craftStatusRt = _craftStatusText.rectTransform;
                craftStatusRt.anchorMin = new Vector2(0f, 1f);
                craftStatusRt.anchorMax = new Vector2(1f, 1f);
                craftStatusRt.pivot = new Vector2(0.5f, 1f);
                craftStatusRt.anchoredPosition = Vector2.zero;
                craftStatusRt.sizeDelta = new Vector2(-160f, 22f);

                // The craft panel stays active and the research panel is hidden, so the craft list
                // is what first shows.
                _craftPanel = CreateCraftPanel(tabContent);
                _researchPanel = CreateResearchPanel(tabContent);
                _researchPanel.SetActive(false);

                ServiceUIHelper.CreateResizeHandle(
                    _windowRoot.transform,
                    WindowResizeHandler.ResizeCorner.BottomRight,
                    "ResizeRight");

                // Initialization counts as done only when both roots exist, and the current layout
                // version is recorded.
                _isInitialized = _windowRoot != null && _canvasRoot != null;
                _uiLayoutVersion = UiLayoutVersion;
            }
            catch (Exception e)
            {
                DestroyUI();
                Debug.LogError($"[CraftingUI] CreateUI Error: {e}");
                return;
            }
        }

        /// <summary>
        /// Fills tabContent except its top 26 px, holding a 12 px inset scroll area whose content
        /// stacks craft rows vertically.
        /// </summary>
        private GameObject CreateCraftPanel(RectTransform parent)
        {
            var panel = new GameObject("CraftPanel", typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            RectTransform panelRt = panel.GetComponent<RectTransform>();
            panelRt.anchorMin = Vector2.zero;
            panelRt.anchorMax = Vector2.one;
            panelRt.offsetMin = Vector2.zero;
            panelRt.offsetMax = new Vector2(0f, -26f);

            var scrollArea = new GameObject("CraftScroll", typeof(RectTransform), typeof(Image));
            scrollArea.transform.SetParent(panel.transform, false);
            var areaImg = scrollArea.GetComponent<Image>();
            areaImg.color = new Color(0f, 0f, 0f, 0.15f);
            areaImg.raycastTarget = false;
            var areaRt = scrollArea.GetComponent<RectTransform>();
            areaRt.anchorMin = Vector2.zero;
            areaRt.anchorMax = Vector2.one;
            areaRt.offsetMin = new Vector2(12f, 12f);
            areaRt.offsetMax = new Vector2(-12f, -12f);

            var scroll = ServiceUIHelper.CreateScrollView(scrollArea.transform, "Scroll", Vector2.zero);
            _craftListContent = scroll.transform;

            // Two levels above the returned content object. This code stretches it to fill the
            // scroll area and turns off its image raycasts.
            var scrollParent = scroll.transform.parent.parent;
            var parentImg = scrollParent.gameObject.GetComponent<Image>();
            if (parentImg != null)
                parentImg.raycastTarget = false;

            RectTransform scrollRt = scrollParent.GetComponent<RectTransform>();
            if (scrollRt != null)
            {
                scrollRt.anchorMin = Vector2.zero;
                scrollRt.anchorMax = Vector2.one;
                scrollRt.offsetMin = Vector2.zero;
                scrollRt.offsetMax = Vector2.zero;
            }

            // The vertical layout sizes each row from its LayoutElement (72 px for craft rows).
            // The fitter grows the content to the total height so the scroll view can scroll it.
            var layout = _craftListContent.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.padding = new RectOffset(8, 8, 8, 8);
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;

            var fitter = _craftListContent.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            return panel;
        }

        /// <summary>
        /// Stacks three parts from the top: the insert row (8 to 96 px down), the status line (100
        /// to 122 px down) and the module grid (from 104 px down to the bottom).
        /// </summary>
        private GameObject CreateResearchPanel(RectTransform parent)
        {
            var panel = new GameObject("ResearchPanel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            panel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);

            var panelRt = panel.GetComponent<RectTransform>();
            panelRt.anchorMin = Vector2.zero;
            panelRt.anchorMax = Vector2.one;
            panelRt.offsetMin = Vector2.zero;
            panelRt.offsetMax = new Vector2(0f, -26f);

            _researchInsertRow = CreateResearchInsertRow(panel.transform);

            _researchStatusText = ServiceUIHelper.CreateText(
                panel.transform,
                string.Empty,
                16,
                new Color(0.75f, 0.88f, 1f));
            _researchStatusText.alignment = TextAlignmentOptions.MidlineLeft;
            _researchStatusText.raycastTarget = false;
            RectTransform statusRt = _researchStatusText.rectTransform;
            statusRt.anchorMin = new Vector2(0f, 1f);
            statusRt.anchorMax = new Vector2(1f, 1f);
            statusRt.pivot = new Vector2(0.5f, 1f);
            // Top of the status line: InsertRowHeight 88 + 12 = 100 px below the panel top.
            statusRt.anchoredPosition = new Vector2(0f, -(InsertRowHeight + 12f));
            statusRt.sizeDelta = new Vector2(-16f, 22f);

            var grid = CreateModuleGridScroll(panel.transform, "ModuleInventoryScroll", out _moduleListContent);
            RectTransform gridRt = grid.GetComponent<RectTransform>();
            // Overrides the 4 px top inset set by CreateModuleGridScroll, pushing the grid down
            // below the insert row.
            gridRt.offsetMax = new Vector2(-4f, -ScrollTopInset);

            return panel;
        }

        /// <summary>
        /// Builds the research drop slot on the left, with the hint text and the hidden research
        /// button to its right. CraftingResearchSlot calls OnModulePlaced with the dropped item,
        /// which fills _slotModuleItem.
        /// </summary>
        private GameObject CreateResearchInsertRow(Transform parent)
        {
            var insertRow = new GameObject("ResearchInsertRow", typeof(RectTransform));
            insertRow.transform.SetParent(parent, false);
            RectTransform insertRt = insertRow.GetComponent<RectTransform>();
            insertRt.anchorMin = new Vector2(0f, 1f);
            insertRt.anchorMax = new Vector2(1f, 1f);
            insertRt.pivot = new Vector2(0.5f, 1f);
            insertRt.anchoredPosition = new Vector2(0f, -InsertRowTopPadding);
            insertRt.sizeDelta = new Vector2(0f, InsertRowHeight);

            var slot = new GameObject(
                "ResearchSlot",
                typeof(RectTransform),
                typeof(Image),
                typeof(CraftingResearchSlot));
            slot.transform.SetParent(insertRow.transform, false);
            var slotRt = slot.GetComponent<RectTransform>();
            slotRt.anchorMin = new Vector2(0f, 1f);
            slotRt.anchorMax = new Vector2(0f, 1f);
            slotRt.pivot = new Vector2(0f, 1f);
            slotRt.anchoredPosition = new Vector2(8f, 0f);
            slotRt.sizeDelta = new Vector2(ModuleGridCellW, InsertRowHeight);

            var slotImg = slot.GetComponent<Image>();
            var normalColor = new Color(0.14f, 0.16f, 0.2f, 0.95f);
            slotImg.color = normalColor;
            slotImg.raycastTarget = true;

            var dropZone = slot.GetComponent<CraftingResearchSlot>();
            dropZone.OnModulePlaced = OnModulePlaced;
            // The drop zone gets the resting colour so it can restore it after any highlight.
            dropZone.SetNormalColor(normalColor);

            var icon = new GameObject(
                "Icon",
                typeof(RectTransform),
                typeof(Image));
            icon.transform.SetParent(slot.transform, false);
            RectTransform iconRt = icon.GetComponent<RectTransform>();
            iconRt.anchorMin = new Vector2(0.5f, 0.5f);
            iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.anchoredPosition = Vector2.zero;
            iconRt.sizeDelta = new Vector2(ModuleGridIconSize, ModuleGridIconSize);

            _researchSlotIcon = icon.GetComponent<Image>();
            _researchSlotIcon.preserveAspect = true;
            _researchSlotIcon.color = Color.white;
            _researchSlotIcon.raycastTarget = false;
            // The slot icon stays disabled until RefreshResearchSlotUI has an item to show.
            _researchSlotIcon.enabled = false;

            var hint = ServiceUIHelper.CreateText(
                insertRow.transform,
                Loc.Get("crafting.research.insert_module"),
                13,
                new Color(0.82f, 0.88f, 0.94f, 1f));
            hint.alignment = TextAlignmentOptions.TopLeft;
            hint.textWrappingMode = TextWrappingModes.NoWrap;
            hint.raycastTarget = false;
            RectTransform hintRt = hint.rectTransform;
            hintRt.anchorMin = new Vector2(0f, 1f);
            hintRt.anchorMax = new Vector2(0f, 1f);
            hintRt.pivot = new Vector2(0f, 1f);
            // x = 94 is the slot's 8 px left offset + its 76 px width + a 10 px gap. The button
            // below uses the same x.
            hintRt.anchoredPosition = new Vector2(94f, 0f);
            hintRt.sizeDelta = new Vector2(160f, 24f);

            _researchBtn = ServiceUIHelper.CreateButton(
                insertRow.transform,
                "ResearchBtn",
                Loc.Get("crafting.research.button"),
                new Vector2(118f, 28f),
                OnResearchClicked);
            RectTransform btnRt = _researchBtn.GetComponent<RectTransform>();
            btnRt.anchorMin = new Vector2(0f, 1f);
            btnRt.anchorMax = new Vector2(0f, 1f);
            btnRt.pivot = new Vector2(0f, 1f);
            btnRt.anchoredPosition = new Vector2(94f, -28f);
            // The button appears only after a module is placed; RefreshResearchSlotUI toggles it.
            _researchBtn.gameObject.SetActive(false);

            return insertRow;
        }

        /// <summary>
        /// Creates an inset scroll area whose content is a fixed five-column grid of 76 x 88 cells.
        /// It returns the area for positioning and hands back the content through the out parameter
        /// so rows can be added.
        /// </summary>
        private static GameObject CreateModuleGridScroll(
            Transform parent,
            string name,
            out Transform content)
        {
            var scrollArea = new GameObject(name, typeof(RectTransform), typeof(Image));
            scrollArea.transform.SetParent(parent, false);
            var areaImg = scrollArea.GetComponent<Image>();
            areaImg.color = new Color(0f, 0f, 0f, 0.15f);
            var areaRt = scrollArea.GetComponent<RectTransform>();
            areaRt.anchorMin = Vector2.zero;
            areaRt.anchorMax = Vector2.one;
            areaRt.offsetMin = new Vector2(4f, 4f);
            areaRt.offsetMax = new Vector2(-4f, -4f);

            var scroll = ServiceUIHelper.CreateScrollView(scrollArea.transform, "Scroll", Vector2.zero);
            content = scroll.transform;

            RectTransform scrollRt = scroll.transform.parent.parent.GetComponent<RectTransform>();
            if (scrollRt != null)
            {
                scrollRt.anchorMin = Vector2.zero;
                scrollRt.anchorMax = Vector2.one;
                scrollRt.offsetMin = Vector2.zero;
                scrollRt.offsetMax = Vector2.zero;
            }

            var layout = content.gameObject.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(ModuleGridCellW, ModuleGridCellH);
            layout.spacing = new Vector2(6f, 6f);
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = ModuleGridColumns;
            layout.childAlignment = TextAnchor.UpperLeft;

            // Grows the content vertically with the number of grid rows so the scroll view can
            // scroll through every module.
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            return scrollArea;
        }

        /// <summary>
        /// Shows the craft panel and its status line, then rebuilds the list so it reflects current
        /// state.
        /// </summary>
        private void SelectCraftTab()
        {
            _tabBar.SetActiveTab(_craftTabButton);
            _craftPanel.SetActive(true);
            _researchPanel.SetActive(false);
            _craftStatusText.gameObject.SetActive(true);
            RefreshCraftPanel();
        }

        /// <summary>
        /// Hides the craft status line, since the research panel has its own status text, then
        /// refreshes the slot and the module grid.
        /// </summary>
        private void SelectResearchTab()
        {
            _tabBar.SetActiveTab(_researchTabButton);
            _craftPanel.SetActive(false);
            _researchPanel.SetActive(true);
            _craftStatusText.gameObject.SetActive(false);
            RefreshResearchPanel();
            RefreshModuleInventoryGrid();
        }

        /// <summary>
        /// While research is running, the insert row is hidden and any placed module is dropped
        /// from the slot. Otherwise the slot is redrawn from the current inventory. Both paths end
        /// by updating the research status text.
        /// </summary>
        private void RefreshResearchPanel()
        {
            if (_researchPanel == null) return;

            bool researching = HasActiveResearch(CraftingClient.Instance?.CurrentState);
            if (_researchInsertRow != null)
                _researchInsertRow.SetActive(!researching);

            if (researching)
            {
                _slotModuleItem = null;
                RefreshResearchSlotUI();
            }
            else
            {
                RefreshResearchSlotUI();
            }

            RefreshResearchCountdown();
        }

        /// <summary>
        /// Writes only while a manufacture session is active. Otherwise it leaves whatever text
        /// RefreshCraftPanel or a craft response set.
        /// </summary>
        private void RefreshShipManufactureCountdown()
        {
            if (_craftStatusText == null || !ShipManufactureSession.IsActive) return;
            _craftStatusText.text = ShipManufactureSession.GetStatusLine();
        }

        /// <summary>
        /// While research runs, the live countdown replaces and clears any stored message. For
        /// example, 125,000 ms remaining shows as "Researching &lt;name&gt;: 2:05". With no
        /// research, the stored message is shown instead.
        /// </summary>
        private void RefreshResearchCountdown()
        {
            if (_researchStatusText == null)
                return;

            CraftingStatePacket state = CraftingClient.Instance?.CurrentState;
            if (HasActiveResearch(state))
            {
                _researchStatusMessage = string.Empty;
                long nowMs = CraftingClient.Instance.GetEstimatedServerTimeMsUtc();
                long remainingMs = Math.Max(0L, state.ActiveResearchCompletionMsUtc - nowMs);
                string moduleName = GetItemName(state.ActiveResearchModuleDefinitionId);
                _researchStatusText.text = $"Researching {moduleName}: {FormatDuration(remainingMs)}";
                if (remainingMs <= 0L)
                    _stateRefreshPending = true;
                return;
            }

            _researchStatusText.text = _researchStatusMessage ?? string.Empty;
        }

        /// <summary>
        /// Stores the message so the next RefreshResearchCountdown keeps showing it, and writes it
        /// at once if the text widget exists.
        /// </summary>
        private void SetResearchStatus(string message)
        {
            _researchStatusMessage = message ?? string.Empty;
            if (_researchStatusText != null)
                _researchStatusText.text = _researchStatusMessage;
        }

        /// <summary>
        /// Drops the label reference once research ends or moves to another module, which stops
        /// further updates. The row itself stays until RefreshCraftPanel rebuilds the list.
        /// </summary>
        private void RefreshCraftResearchCountdown()
        {
            if (_craftResearchCountdownLabel == null)
                return;

            CraftingStatePacket state = CraftingClient.Instance?.CurrentState;
            if (!HasActiveResearch(state) || state.ActiveResearchModuleDefinitionId != _craftResearchCountdownDefId)
            {
                _craftResearchCountdownLabel = null;
                _craftResearchCountdownDefId = 0;
                return;
            }

            _craftResearchCountdownLabel.text = GetActiveResearchCountdownText();
        }

        /// <summary>
        /// Remaining research time, formatted by FormatDuration; "0:00" when nothing is running.
        /// </summary>
        private string GetActiveResearchCountdownText()
        {
            CraftingStatePacket state = CraftingClient.Instance?.CurrentState;
            if (!HasActiveResearch(state))
                return "0:00";

            long nowMs = CraftingClient.Instance.GetEstimatedServerTimeMsUtc();
            return FormatDuration(Math.Max(0L, state.ActiveResearchCompletionMsUtc - nowMs));
        }

        /// <summary>
        /// Re-resolves the placed item against the current inventory so the icon follows the live
        /// stack. If the lookup fails, the original item is kept. An empty slot hides both the icon
        /// and the button.
        /// </summary>
        private void RefreshResearchSlotUI()
        {
            if (_researchSlotIcon == null)
                return;

            if (_slotModuleItem == null)
            {
                _researchSlotIcon.enabled = false;
                if (_researchBtn != null)
                    _researchBtn.gameObject.SetActive(false);
                return;
            }

            _slotModuleItem = ResolveSlotItem(_slotModuleItem);
            _researchSlotIcon.enabled = true;

            if (InventoryManager.Instance != null)
            {
                var icon = InventoryManager.Instance.GetItemIcon(_slotModuleItem.DefinitionId);
                if (icon != null)
                    _researchSlotIcon.sprite = icon;
            }

            if (_researchBtn != null)
                _researchBtn.gameObject.SetActive(true);
        }

        private void RefreshModuleInventoryGrid()
        {
            if (_moduleListContent == null)
                return;

            // Destroy is deferred to the end of the frame, so the old cells are removed after the
            // new ones are added below.
            foreach (Transform child in _moduleListContent)
                Destroy(child.gameObject);

            if (InventoryManager.Instance?.Items == null)
                return;

            // An empty station id means only items whose storage has no provider entry are listed.
            string stationId = InventoryManager.Instance.CurrentServiceProviderId ?? string.Empty;
            var unlocked = CraftingClient.Instance?.CurrentState?.UnlockedModuleDefinitionIds
                ?? new List<int>();
            // While any research is active, every researchable item is skipped and the grid stays
            // empty.
            bool researchActive = HasActiveResearch(CraftingClient.Instance?.CurrentState);

            foreach (ItemInstance item in InventoryManager.Instance.Items)
            {
                if (!CraftingModuleUtility.IsResearchableModule(item))
                    continue;
                // Modules whose recipe is already unlocked are not offered for research.
                if (unlocked.Contains(item.DefinitionId) || researchActive)
                    continue;

                // Looks up which provider the item's storage belongs to. Items are shown when the
                // storage has no provider mapping, or when it maps to the station the player is
                // using; storage tied to another station is hidden.
                string storageId = InventoryManager.Instance.StorageProviders.ContainsKey(item.StorageId)
                    ? InventoryManager.Instance.StorageProviders[item.StorageId]
                    : null;
                if (string.IsNullOrEmpty(storageId) || storageId == stationId)
                    CreateModuleInventoryEntry(item);
            }
        }

        /// <summary>
        /// Rebuilds the craft list. The old countdown reference is cleared first because its row is
        /// about to be destroyed. During a manufacture session the list stays empty and the status
        /// line shows the session. Otherwise it writes a summary, then adds the researching row and
        /// the unlocked recipes sorted by name.
        /// </summary>
        private void RefreshCraftPanel()
        {
            if (_craftListContent == null) return;
            _craftResearchCountdownLabel = null;
            _craftResearchCountdownDefId = 0;

            foreach (Transform child in _craftListContent)
                Destroy(child.gameObject);

            if (ShipManufactureSession.IsActive)
            {
                if (_craftStatusText != null)
                    _craftStatusText.text = ShipManufactureSession.GetStatusLine();
                return;
            }

            CraftingStatePacket state = CraftingClient.Instance?.CurrentState;
            bool researching = HasActiveResearch(state);
            int researchingDefId = researching ? state.ActiveResearchModuleDefinitionId : 0;
            List<int> defs = state?.UnlockedModuleDefinitionIds ?? new List<int>();
            bool hasReady = defs.Count > 0;
            // Nothing unlocked and nothing researching: only a prompt to research modules is
            // shown.
            if (!hasReady && !researching)
            {
                if (_craftStatusText != null)
                    _craftStatusText.text = Loc.Get("crafting.status.research_modules");
                return;
            }

            if (_craftStatusText != null)
            {
                // Picks one of three summaries. For example, 3 unlocked recipes plus running
                // research give the "unlocked_and_researching" text with {count} replaced by "3".
                if (researching && hasReady)
                    _craftStatusText.text =
                        Loc.Get("crafting.status.unlocked_and_researching").Replace("{count}", defs.Count.ToString());
                else if (researching)
                    _craftStatusText.text = Loc.Get("crafting.status.research_in_progress");
                else
                    _craftStatusText.text =
                        Loc.Get("crafting.status.unlocked_recipes").Replace("{count}", defs.Count.ToString());
            }

            // The researching row is added only when its module is not already in the unlocked
            // list, so no module gets two rows.
            if (researching && researchingDefId > 0 && !defs.Contains(researchingDefId))
                CreateCraftEntry(researchingDefId, CraftEntryMode.Researching);

            // Rows are sorted by display name, so every unknown definition sorts together as
            // "Unknown".
            foreach (int defId in defs.OrderBy(x => GetItemName(x)))
                CreateCraftEntry(defId);
        }

        /// <summary>
        /// Builds one draggable grid cell: a background that receives the drag, the module icon
        /// near the top and a one-line name at the bottom. The drag handler gets the item instance
        /// itself.
        /// </summary>
        private void CreateModuleInventoryEntry(ItemInstance item)
        {
            var entry = new GameObject(
                $"Module_{item.DefinitionId}",
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement),
                typeof(InventoryDragHandler));
            entry.transform.SetParent(_moduleListContent, false);

            var layoutElement = entry.GetComponent<LayoutElement>();
            layoutElement.preferredWidth = ModuleGridCellW;
            layoutElement.preferredHeight = ModuleGridCellH;

            var entryBg = entry.GetComponent<Image>();
            entryBg.color = new Color(0.14f, 0.18f, 0.24f, 0.95f);
            entry.GetComponent<InventoryDragHandler>().Item = item;

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(entry.transform, false);
            RectTransform iconRt = icon.GetComponent<RectTransform>();
            iconRt.anchorMin = new Vector2(0.5f, 1f);
            iconRt.anchorMax = new Vector2(0.5f, 1f);
            iconRt.pivot = new Vector2(0.5f, 1f);
            iconRt.anchoredPosition = new Vector2(0f, -6f);
            iconRt.sizeDelta = new Vector2(ModuleGridIconSize, ModuleGridIconSize);
            var iconImg = icon.GetComponent<Image>();
            iconImg.preserveAspect = true;
            iconImg.color = Color.white;
            iconImg.raycastTarget = false;

            if (InventoryManager.Instance != null)
            {
                var spr = InventoryManager.Instance.GetItemIcon(item.DefinitionId);
                if (spr != null)
                    iconImg.sprite = spr;
            }

            // Names are cut to 9 characters before the ellipsis setting applies; for example,
            // "Shield Generator" becomes "Shield Ge".
            string name = GetItemName(item.DefinitionId);
            var label = ServiceUIHelper.CreateText(
                entry.transform,
                TruncateName(name, 9),
                11,
                Color.white);
            label.alignment = TextAlignmentOptions.Bottom;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
            RectTransform labelRt = label.rectTransform;
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = new Vector2(2f, 4f);
            // The label keeps only the bottom part of the 88 px cell, 4 px up from the bottom and
            // 58 px down from the top. That gives it 26 px below the icon, which spans 6 to 62 px
            // down.
            labelRt.offsetMax = new Vector2(-2f, -58f);
        }

        /// <summary>
        /// Builds a 72 px row: icon, a flexible text column with name and materials, then either a
        /// Craft button (Ready) or a research countdown column (Researching).
        /// </summary>
        private void CreateCraftEntry(int defId, CraftEntryMode mode = CraftEntryMode.Ready)
        {
            bool researching = mode == CraftEntryMode.Researching;
            var entry = new GameObject(
                $"CraftRow_{defId}",
                typeof(RectTransform),
                typeof(Image),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement));
            entry.transform.SetParent(_craftListContent, false);

            var entryBg = entry.GetComponent<Image>();
            entryBg.color = researching
                ? new Color(0.1f, 0.12f, 0.16f, 0.9f)
                : new Color(0.12f, 0.15f, 0.2f, 0.95f);
            entryBg.raycastTarget = false;

            var layoutElement = entry.GetComponent<LayoutElement>();
            layoutElement.minHeight = 72f;
            layoutElement.preferredHeight = 72f;

            var layout = entry.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(10, 11, 8, 8);
            layout.spacing = 12f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            icon.transform.SetParent(entry.transform, false);
            var iconLayout = icon.GetComponent<LayoutElement>();
            iconLayout.preferredWidth = ModuleGridIconSize;
            iconLayout.preferredHeight = ModuleGridIconSize;
            var iconImg = icon.GetComponent<Image>();
            iconImg.preserveAspect = true;
            iconImg.color = researching ? new Color(0.55f, 0.6f, 0.68f, 1f) : Color.white;
            iconImg.raycastTarget = false;

            if (InventoryManager.Instance != null)
            {
                var spr = InventoryManager.Instance.GetItemIcon(defId);
                if (spr != null)
                    iconImg.sprite = spr;
            }

            var textCol = new GameObject(
                "TextCol",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement));
            textCol.transform.SetParent(entry.transform, false);
            var textColEl = textCol.GetComponent<LayoutElement>();
            textColEl.flexibleWidth = 1f;
            textColEl.minWidth = 120f;
            textColEl.preferredHeight = ModuleGridIconSize;

            var textLayout = textCol.GetComponent<VerticalLayoutGroup>();
            textLayout.spacing = 4f;
            textLayout.childAlignment = TextAnchor.MiddleLeft;
            textLayout.childControlWidth = true;
            textLayout.childControlHeight = true;
            textLayout.childForceExpandWidth = true;
            textLayout.childForceExpandHeight = false;

            string name = GetItemName(defId);
            var nameLabel = ServiceUIHelper.CreateText(
                textCol.transform,
                name,
                16,
                researching ? new Color(0.72f, 0.78f, 0.86f, 1f) : Color.white);
            nameLabel.fontStyle = FontStyles.Bold;
            nameLabel.raycastTarget = false;

            ItemDefinition def = ItemDatabase.GetItem(defId);
            // Row materials always use scale index 1. The confirmation popup recomputes them for
            // the chosen size.
            var materials = CraftRecipeUtility.GetScaledMaterials(defId, 1);
            string materialsLine = researching
                ? Loc.Get("crafting.research.unavailable")
                : CraftRecipeUtility.FormatMaterialsLine(materials);
            var materialsLabel = ServiceUIHelper.CreateText(
                textCol.transform,
                materialsLine,
                13,
                researching
                    ? new Color(0.58f, 0.66f, 0.74f, 1f)
                    : new Color(0.7f, 0.82f, 0.92f, 1f));
            materialsLabel.raycastTarget = false;

            // The researching row gets a countdown column instead of a button. Its label and
            // definition id are stored so Update can tick it, and returning early means the row
            // can never be crafted.
            if (researching)
            {
                var statusCol = new GameObject(
                    "ResearchStatusCol",
                    typeof(RectTransform),
                    typeof(VerticalLayoutGroup),
                    typeof(LayoutElement));
                statusCol.transform.SetParent(entry.transform, false);
                var statusColEl = statusCol.GetComponent<LayoutElement>();
                statusColEl.preferredWidth = 110f;
                var statusLayout = statusCol.GetComponent<VerticalLayoutGroup>();
                statusLayout.spacing = 2f;
                statusLayout.childAlignment = TextAnchor.MiddleCenter;
                statusLayout.childControlWidth = true;
                statusLayout.childControlHeight = true;
                statusLayout.childForceExpandWidth = true;
                statusLayout.childForceExpandHeight = false;

                var label = ServiceUIHelper.CreateText(
                    statusCol.transform,
                    Loc.Get("crafting.research.status"),
                    13,
                    new Color(0.65f, 0.72f, 0.8f, 1f));
                label.alignment = TextAlignmentOptions.Center;
                label.raycastTarget = false;

                _craftResearchCountdownLabel = ServiceUIHelper.CreateText(
                    statusCol.transform,
                    GetActiveResearchCountdownText(),
                    22,
                    new Color(0.95f, 0.78f, 0.35f, 1f));
                _craftResearchCountdownLabel.alignment = TextAlignmentOptions.Center;
                _craftResearchCountdownLabel.fontStyle = FontStyles.Bold;
                _craftResearchCountdownLabel.raycastTarget = false;
                _craftResearchCountdownDefId = defId;
                return;
            }

            // Each row's lambda captures its own defId, so the popup opens for the row that was
            // clicked.
            var btn = ServiceUIHelper.CreateButton(
                entry.transform,
                "CraftBtn",
                Loc.Get("crafting.tab.craft"),
                new Vector2(100f, 34f),
                () => ShowCraftConfirmPopup(defId));

            // Fixes the button at 100 x 34 with no flexible width, so the text column absorbs the
            // remaining row width.
            var btnLayout = btn.gameObject.AddComponent<LayoutElement>();
            btnLayout.preferredWidth = 100f;
            btnLayout.minWidth = 100f;
            btnLayout.preferredHeight = 34f;
            btnLayout.minHeight = 34f;
            btnLayout.flexibleWidth = 0f;
        }

        /// <summary>
        /// Replaces any open craft popup. It records the module as pending and builds a popup on
        /// its own canvas with name, size dropdown, materials and time text, and Confirm/Cancel
        /// buttons. Changing the dropdown recomputes the materials and hint text.
        /// </summary>
        private void ShowCraftConfirmPopup(int moduleDefinitionId)
        {
            HideCraftConfirmPopup();
            _pendingCraftModuleDefId = moduleDefinitionId;

            _craftConfirmCanvas = ServiceUIHelper.CreateCanvas("CraftConfirmCanvas");
            _craftConfirmCanvas.transform.SetParent(transform);

            var panel = ServiceUIHelper.CreatePanel(
                _craftConfirmCanvas.transform,
                "CraftConfirmPanel",
                new Vector2(520f, 320f),
                InvitePanelColor);

            ServiceUIHelper.CreateWindowChrome(
                panel,
                Loc.Get("crafting.dialog.title"),
                ServiceUIHelper.AccentColor,
                HideCraftConfirmPopup);

            string moduleName = GetItemName(moduleDefinitionId);
            var nameLabel = ServiceUIHelper.CreateText(
                panel.transform,
                moduleName,
                22,
                Color.white);
            nameLabel.fontStyle = FontStyles.Bold;
            nameLabel.alignment = TextAlignmentOptions.Center;
            nameLabel.raycastTarget = false;
            RectTransform nameRt = nameLabel.rectTransform;
            nameRt.anchorMin = new Vector2(0f, 1f);
            nameRt.anchorMax = new Vector2(1f, 1f);
            nameRt.pivot = new Vector2(0.5f, 1f);
            nameRt.anchoredPosition = new Vector2(0f, -44f);
            nameRt.sizeDelta = new Vector2(-24f, 28f);

            var sizeLabel = ServiceUIHelper.CreateText(
                panel.transform,
                "Craft size",
                16,
                new Color(0.75f, 0.85f, 0.95f, 1f));
            sizeLabel.alignment = TextAlignmentOptions.MidlineLeft;
            sizeLabel.raycastTarget = false;
            RectTransform sizeRt = sizeLabel.rectTransform;
            sizeRt.anchorMin = new Vector2(0f, 1f);
            sizeRt.anchorMax = new Vector2(0f, 1f);
            sizeRt.pivot = new Vector2(0f, 1f);
            sizeRt.anchoredPosition = new Vector2(20f, -80f);
            sizeRt.sizeDelta = new Vector2(120f, 22f);

            _craftSizeDropdown = CreateCraftSizeDropdown(panel.transform, -104f);
            _craftSizeDropdown.onValueChanged.AddListener(_ => RefreshCraftConfirmPopupContent());

            _craftConfirmMaterialsText = ServiceUIHelper.CreateText(
                panel.transform,
                string.Empty,
                15,
                new Color(0.82f, 0.9f, 0.98f, 1f));
            _craftConfirmMaterialsText.alignment = TextAlignmentOptions.TopLeft;
            _craftConfirmMaterialsText.textWrappingMode = TextWrappingModes.Normal;
            _craftConfirmMaterialsText.raycastTarget = false;
            RectTransform materialsRt = _craftConfirmMaterialsText.rectTransform;
            materialsRt.anchorMin = new Vector2(0f, 0.28f);
            materialsRt.anchorMax = new Vector2(1f, 0.72f);
            materialsRt.offsetMin = new Vector2(20f, 0f);
            materialsRt.offsetMax = new Vector2(-20f, 0f);

            _craftConfirmScaleHintText = ServiceUIHelper.CreateText(
                panel.transform,
                string.Empty,
                13,
                new Color(0.65f, 0.74f, 0.82f, 1f));
            _craftConfirmScaleHintText.alignment = TextAlignmentOptions.MidlineLeft;
            _craftConfirmScaleHintText.raycastTarget = false;
            RectTransform scaleHintRt = _craftConfirmScaleHintText.rectTransform;
            scaleHintRt.anchorMin = new Vector2(0f, 0.18f);
            scaleHintRt.anchorMax = new Vector2(1f, 0.28f);
            scaleHintRt.offsetMin = new Vector2(20f, 0f);
            scaleHintRt.offsetMax = new Vector2(-20f, 0f);
            // Called only once both text fields exist, so the first fill covers materials, craft
            // time and the size hint.
            RefreshCraftConfirmPopupContent();

            var footer = new GameObject(
                "CraftConfirmFooter",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup));
            footer.transform.SetParent(panel.transform, false);

            var footerRt = footer.GetComponent<RectTransform>();
            footerRt.anchorMin = new Vector2(0f, 0f);
            footerRt.anchorMax = new Vector2(1f, 0f);
            footerRt.pivot = new Vector2(0.5f, 0f);
            footerRt.anchoredPosition = new Vector2(0f, 16f);
            footerRt.sizeDelta = new Vector2(-32f, 40f);

            var footerLayout = footer.GetComponent<HorizontalLayoutGroup>();
            footerLayout.padding = new RectOffset(0, 0, 0, 0);
            footerLayout.spacing = 16f;
            footerLayout.childAlignment = TextAnchor.MiddleCenter;
            footerLayout.childControlWidth = false;
            footerLayout.childControlHeight = false;
            footerLayout.childForceExpandWidth = false;
            footerLayout.childForceExpandHeight = false;

            ServiceUIHelper.CreateButton(
                footer.transform,
                "CraftConfirmBtn",
                Loc.Get("crafting.dialog.confirm"),
                new Vector2(140f, 36f),
                ConfirmCraft);

            ServiceUIHelper.CreateButton(
                footer.transform,
                "CraftCancelBtn",
                Loc.Get("crafting.dialog.cancel"),
                new Vector2(140f, 36f),
                HideCraftConfirmPopup);

            ServiceUIHelper.NotifyWindowOpened(_craftConfirmCanvas);
        }

        /// <summary>
        /// Builds a TMP dropdown with the four size classes in the order S, M, L, XL, so option
        /// index 0 is S. The first option is selected without raising onValueChanged.
        /// </summary>
        private static TMP_Dropdown CreateCraftSizeDropdown(Transform parent, float topY)
        {
            var dropdownGo = TMP_DefaultControls.CreateDropdown(
                new TMP_DefaultControls.Resources());
            dropdownGo.name = "CraftSizeDropdown";
            dropdownGo.transform.SetParent(parent, false);

            var rt = dropdownGo.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, topY);
            rt.sizeDelta = new Vector2(-40f, 34f);

            var bg = dropdownGo.GetComponent<Image>();
            if (bg != null)
                bg.color = new Color(0.12f, 0.14f, 0.18f, 1f);

            var dropdown = dropdownGo.GetComponent<TMP_Dropdown>();
            dropdown.ClearOptions();
            dropdown.AddOptions(new List<string>
            {
                ModuleCraftScaleUtility.ToDisplayCode(ModuleCraftSizeClass.S),
                ModuleCraftScaleUtility.ToDisplayCode(ModuleCraftSizeClass.M),
                ModuleCraftScaleUtility.ToDisplayCode(ModuleCraftSizeClass.L),
                ModuleCraftScaleUtility.ToDisplayCode(ModuleCraftSizeClass.XL),
            });
            dropdown.SetValueWithoutNotify(0);

            if (dropdown.captionText != null)
            {
                dropdown.captionText.fontSize = 16f;
                dropdown.captionText.alignment = TextAlignmentOptions.MidlineLeft;
            }

            return dropdown;
        }

        /// <summary>
        /// Converts the dropdown index into a scale index through ModuleCraftScaleUtility, falling
        /// back to 1 without a dropdown. Materials are scaled by that index, while craft time comes
        /// from the item definition alone, so it stays the same for every size.
        /// </summary>
        private void RefreshCraftConfirmPopupContent()
        {
            if (_craftConfirmMaterialsText == null || _pendingCraftModuleDefId <= 0)
                return;

            int scaleIndex = _craftSizeDropdown != null
                ? ModuleCraftScaleUtility.GetScaleIndexFromDropdown(_craftSizeDropdown.value)
                : 1;

            string materialsLine = CraftRecipeUtility.FormatScaledMaterialsLine(
                _pendingCraftModuleDefId,
                scaleIndex);
            string sizeCode = ModuleCraftScaleUtility.ToDisplayCode(
                ModuleCraftScaleUtility.FromDropdownIndex(
                    _craftSizeDropdown != null ? _craftSizeDropdown.value : 0));
            string craftTime = FormatDuration(
                CraftingConstants.GetCraftDurationMs(ItemDatabase.GetItem(_pendingCraftModuleDefId)));

            _craftConfirmMaterialsText.text =
                $"{Loc.Get("crafting.dialog.materials")}\n{materialsLine}\n\n" +
                $"{Loc.Get("crafting.dialog.craft_time")} {craftTime}";

            if (_craftConfirmScaleHintText != null)
            {
                float visual = ModuleCraftScaleUtility.GetVisualMultiplier(scaleIndex);
                _craftConfirmScaleHintText.text =
                    $"Size {sizeCode} · model scale x{visual:0.##} · tag {ModuleCraftScaleUtility.BuildMetaTag(scaleIndex)}";
            }
        }

        /// <summary>
        /// Destroys the popup and clears the pending id, so a late ConfirmCraft or dropdown change
        /// sees 0 and does nothing.
        /// </summary>
        private void HideCraftConfirmPopup()
        {
            if (_craftConfirmCanvas == null) return;
            ServiceUIHelper.NotifyWindowClosed(_craftConfirmCanvas);
            Destroy(_craftConfirmCanvas);
            _craftConfirmCanvas = null;
            _craftSizeDropdown = null;
            _craftConfirmMaterialsText = null;
            _craftConfirmScaleHintText = null;
            _pendingCraftModuleDefId = 0;
        }

        /// <summary>
        /// Needs a current station id. The scale and module id are read before
        /// HideCraftConfirmPopup, because hiding the popup clears both.
        /// </summary>
        private void ConfirmCraft()
        {
            if (_pendingCraftModuleDefId <= 0) return;

            var inv = InventoryManager.Instance;
            if (inv == null || string.IsNullOrEmpty(inv.CurrentServiceProviderId))
            {
                SetCraftStatus(Loc.Get("crafting.status.error_station"));
                return;
            }

            int scaleIndex = _craftSizeDropdown != null
                ? ModuleCraftScaleUtility.GetScaleIndexFromDropdown(_craftSizeDropdown.value)
                : 1;
            int moduleDefId = _pendingCraftModuleDefId;

            HideCraftConfirmPopup();
            SetCraftStatus(Loc.Get("crafting.status.crafting"));

            // On failure the server's message is shown, or a localized fallback if it is empty,
            // and the list is left unchanged.
            CraftingClient.Instance.CraftModule(moduleDefId, scaleIndex, inv.CurrentServiceProviderId,
                response =>
                {
                    if (!response.Success)
                    {
                        string err = string.IsNullOrEmpty(response.ErrorMessage)
                            ? Loc.Get("crafting.status.error_crafting")
                            : response.ErrorMessage;
                        SetCraftStatus(err);
                        Debug.LogWarning($"[CraftingUI] Craft failed: {err}");
                        return;
                    }

                    // Rebuild rows after success so counts and any manufacture session state are
                    // shown; the rebuild writes the recipe count line, so the success line follows it.
                    RefreshCraftPanel();
                    SetCraftStatus(Loc.Get("crafting.status.success"));
                });
        }

        /// <summary>
        /// Writes to the craft status line if it exists; null becomes an empty string.
        /// </summary>
        private void SetCraftStatus(string message)
        {
            if (_craftStatusText != null)
                _craftStatusText.text = message ?? string.Empty;
        }

        /// <summary>
        /// Called by the research slot's drop zone. A null drop is ignored, and otherwise the item
        /// is matched to its inventory stack before being shown.
        /// </summary>
        private void OnModulePlaced(ItemInstance item)
        {
            if (item == null)
                return;

            _slotModuleItem = ResolveSlotItem(item);
            RefreshResearchSlotUI();
        }

        /// <summary>
        /// Opens the destroy-to-research confirmation only when a module is in the slot.
        /// </summary>
        private void OnResearchClicked()
        {
            if (_slotModuleItem == null)
                return;

            ShowResearchConfirmPopup();
        }

        /// <summary>
        /// Replaces any open research popup. The warning text is centred between the title and the
        /// buttons. Accept closes the popup before calling ConfirmResearch, so the popup is gone
        /// whatever the request's outcome.
        /// </summary>
        private void ShowResearchConfirmPopup()
        {
            HideResearchConfirmPopup();

            _confirmCanvas = ServiceUIHelper.CreateCanvas("CraftResearchConfirmCanvas");
            _confirmCanvas.transform.SetParent(transform);

            var panel = ServiceUIHelper.CreatePanel(
                _confirmCanvas.transform, 
                "ConfirmPanel",
                new Vector2(460f, 200f),
                InvitePanelColor);

            ServiceUIHelper.CreateWindowChrome(
                panel,
                Loc.Get("crafting.research.popup_title"),
                ServiceUIHelper.AccentColor,
                HideResearchConfirmPopup);

            var text = ServiceUIHelper.CreateText(
                panel.transform, 
                Loc.Get("crafting.research.destroying_msg"),
                20,
                Color.white);
            
            text.alignment = TextAlignmentOptions.Center;
            var textRt = text.rectTransform;
            textRt.anchorMin = new Vector2(0f, 0.22f);
            textRt.anchorMax = new Vector2(1f, 0.82f);
            textRt.offsetMin = new Vector2(16f, 0f);
            textRt.offsetMax = new Vector2(-16f, -36f);

            var acceptBtn = ServiceUIHelper.CreateButton(
                panel.transform,
                "AcceptBtn",
                Loc.Get("common.accept"),
                new Vector2(140f, 36f),
                () => { HideResearchConfirmPopup(); ConfirmResearch(); });
            CraftingUiLayoutExtensions.ApplyTradeInviteButtonLayout(acceptBtn.GetComponent<RectTransform>(), true);

            var cancelBtn = ServiceUIHelper.CreateButton(
                panel.transform,
                "CancelBtn",
                Loc.Get("common.cancel"),
                new Vector2(140f, 36f),
                HideResearchConfirmPopup);
            CraftingUiLayoutExtensions.ApplyTradeInviteButtonLayout(cancelBtn.GetComponent<RectTransform>(), false);

            ServiceUIHelper.NotifyWindowOpened(_confirmCanvas);
        }

        private void HideResearchConfirmPopup()
        {
            if (_confirmCanvas == null) return;
            ServiceUIHelper.NotifyWindowClosed(_confirmCanvas);
            Destroy(_confirmCanvas);
            _confirmCanvas = null;
        }

        /// <summary>
        /// Sends StartResearch for the slotted module's stack at the current station. It stops with
        /// a message if there is no station or the stack id cannot be resolved. On success it
        /// clears the slot, switches to the craft tab and redraws everything. On failure it shows
        /// the error and keeps the module in the slot.
        /// </summary>
        private void ConfirmResearch()
        {
            if (_slotModuleItem == null)
                return;

            var inv = InventoryManager.Instance;
            if (inv == null || string.IsNullOrEmpty(inv.CurrentServiceProviderId))
            {
                Debug.LogWarning("[CraftingUI] Research requires an active crafting station.");
                return;
            }

            string stackId = ResolveStackInstanceId(_slotModuleItem);
            if (string.IsNullOrEmpty(stackId))
            {
                SetResearchStatus("Could not resolve module stack id.");
                Debug.LogWarning("[CraftingUI] Could not resolve module stack id.");
                return;
            }

            SetResearchStatus("Starting research...");

            CraftingClient.Instance.StartResearch(stackId, inv.CurrentServiceProviderId,
                response =>
                {
                    if (!response.Success)
                    {
                        string err = string.IsNullOrEmpty(response.ErrorMessage)
                            ? "Research failed."
                            : response.ErrorMessage;
                        SetResearchStatus(err);
                        Debug.LogWarning($"[CraftingUI] Research failed: {err}");
                        RefreshResearchSlotUI();
                        return;
                    }

                    SetResearchStatus(string.Empty);
                    _slotModuleItem = null;
                    SelectCraftTab();
                    RefreshAll();
                });
        }

        /// <summary>
        /// Research counts as active only with a positive module id, a positive completion time and
        /// an estimated server clock still before completion. For example, with completion at
        /// 50,000 ms the clock at 49,999 gives true and at 50,000 gives false.
        /// </summary>
        private static bool HasActiveResearch(CraftingStatePacket state)
        {
            if (state == null || CraftingClient.Instance == null)
                return false;
            if (state.ActiveResearchModuleDefinitionId <= 0 || state.ActiveResearchCompletionMsUtc <= 0)
                return false;
            return CraftingClient.Instance.GetEstimatedServerTimeMsUtc() < state.ActiveResearchCompletionMsUtc;
        }

        /// <summary>
        /// Swaps a dragged item for the inventory's own instance with the same stack id. If no id
        /// resolves or no inventory matches, the original object is returned.
        /// </summary>
        private static ItemInstance ResolveSlotItem(ItemInstance item)
        {
            if (item == null)
                return null;

            string stackId = ResolveStackInstanceId(item);
            if (string.IsNullOrEmpty(stackId))
                return item;

            if (InventoryManager.Instance?.Items == null)
                return item;

            return InventoryManager.Instance.Items.FirstOrDefault(
                       i => i != null && i.InstanceId == stackId)
                   ?? item;
        }

        /// <summary>
        /// Prefers the item's own InstanceId. Without one, it takes the first inventory item with
        /// the same definition and quantity whose storage matches, ignoring case. For example, a
        /// definition-12, quantity-1 item with no StorageId matches the first definition-12,
        /// quantity-1 stack in any storage.
        /// </summary>
        private static string ResolveStackInstanceId(ItemInstance item)
        {
            if (item == null)
                return null;
            if (!string.IsNullOrEmpty(item.InstanceId))
                return item.InstanceId;
            if (InventoryManager.Instance?.Items == null)
                return null;

            var match = InventoryManager.Instance.Items.FirstOrDefault(
                i => i != null
                     && i.DefinitionId == item.DefinitionId
                     && i.Quantity == item.Quantity
                     && (string.IsNullOrEmpty(item.StorageId)
                         || string.Equals(i.StorageId, item.StorageId, StringComparison.OrdinalIgnoreCase)));
            return match?.InstanceId;
        }

        /// <summary>
        /// Display name from ItemDatabase, or "Unknown" for an id with no definition.
        /// </summary>
        private static string GetItemName(int defId)
        {
            var def = ItemDatabase.GetItem(defId);
            return def != null ? def.Name : "Unknown";
        }

        /// <summary>
        /// Hard cut to maxLen characters with no ellipsis added; null or empty names come back
        /// unchanged.
        /// </summary>
        private static string TruncateName(string name, int maxLen)
        {
            if (string.IsNullOrEmpty(name) || name.Length <= maxLen) return name;
            return name.Substring(0, maxLen);
        }

        /// <summary>
        /// Nonpositive durations give "0:00". Under an hour gives m:ss (125,000 ms is "2:05"). From
        /// one hour up it gives h:mm:ss using total hours, so days fold into the hour count:
        /// 3,725,000 ms is "1:02:05" and 90,061,000 ms is "25:01:01".
        /// </summary>
        private static string FormatDuration(long remainingMs)
        {
            if (remainingMs <= 0)
                return "0:00";

            TimeSpan span = TimeSpan.FromMilliseconds(remainingMs);
            if (span.TotalHours >= 1.0)
                return $"{(int)span.TotalHours}:{span.Minutes:D2}:{span.Seconds:D2}";
            return $"{span.Minutes}:{span.Seconds:D2}";
        }
    }
}

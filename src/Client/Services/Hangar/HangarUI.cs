/*
 * Drives the ship hangar window as a lazily created singleton MonoBehaviour. Opening the window
 * switches the camera and local ship into hangar presentation and loads the module layout from
 * server-pending DNA or the local ship. It then builds the lists and captures the parking pose.
 * Closing reverses those steps and discards uncommitted previews, unless an edit session with
 * entries blocks it behind a warning overlay. Each frame, Update refreshes the manufacture
 * countdown label, recomputes grid columns from the scroll width and re-fits the window when
 * canvas size or UI scale changes. Static entry points let other systems push DNA confirmations,
 * ship-list refreshes, manufacture state and connection resets, and a module-to-slot map keeps
 * every module's position in server DNA order.
 */
using System.Collections.Generic;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI;
using VelteDor.Shared.Gameplay;
using VelteDor.Client.Services.Crafting;

namespace VelteDor.Client.Services.Hangar
{
    public partial class HangarUI : MonoBehaviour
    {
        /// <summary>
        /// Reading Instance always yields a component: if none exists it creates a "HangarUI"
        /// GameObject that survives scene loads. AddComponent runs Awake at once, so _instance is
        /// already set before the assignment here. Callers that must not spawn the window should
        /// test IsCreated instead.
        /// </summary>
        public static HangarUI Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("HangarUI");
                    _instance = go.AddComponent<HangarUI>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }
        /// <summary>
        /// Checks existence without creating anything; the static helpers below use it so that a
        /// notification arriving before the hangar was ever opened stays a no-op.
        /// </summary>
        public static bool IsCreated => _instance != null;

        /// <summary>
        /// True only once the UI has been built and its window root is active; a created but
        /// never-opened instance reports false.
        /// </summary>
        public static bool IsOpen => IsCreated
            && _instance._windowRoot != null
            && _instance._windowRoot.activeSelf;

        /// <summary>
        /// Requires both a module under edit and a visible editor panel, so a module kept after the
        /// panel was hidden does not count.
        /// </summary>
        public static bool IsModuleEditorActive => IsCreated
            && _instance._editingModule != null
            && _instance._editorPanel != null
            && _instance._editorPanel.activeSelf;

        // Same native icon grid as action bar consumables & habitat inventory (ActionBarUI / HabitatActionUI)
        private const float ModuleGridCellW = 76f;
        private const float ModuleGridCellH = 88f;
        private const float ModuleGridIconSize = 56f; // icon + thumbnails
        private const int ModuleGridColumns = 3;        // steady width; 4 caused jitter with scrollbar
        private const float ModuleGridPaddingH = 8f;  // GridLayoutGroup padding (both sides)
        private const float ModuleGridSpacing = 6f;
        private const float ModuleBrowserBodyMarginH = 16f; // body LayoutElement horizontal padding
        private const float ModuleBrowserScrollMarginH = 8f; // gap between left accent and grid
        private const float HangarWin11TabStripMinWidth = 360f; // 3 tabs × ~120px
        private const float HangarModuleGridMinWidth = 272f;
        private const float HangarTabRowMinWidth = 376f;
        private const float HangarPanelMinWidth = 376f;       // root border + body + module grid
        /// <summary>Gap between blueprint label and Available list.</summary>
        private const float BlueprintStripTopPadding = 8f;
        private const float BlueprintStripGapBeforeScroll = 6f;
        private const float BlueprintStripTotalHeight = 102f;
        /// <summary>
        /// The module scroll area starts exactly below the blueprint strip, so both values must
        /// change together.
        /// </summary>
        private const float ModuleScrollTopInset = BlueprintStripTotalHeight; // 102
        /// <summary>HUD edge inset — same as action bar.</summary>
        private const float HangarHudMargin = 20f;
        /// <summary>Gap between hangar window and action toolbox (same role as ActionBarUI.ActionGap).</summary>
        private const float HangarToolboxGap = 8f;
        private const float HangarBottomMargin = 20f;

        private const float PaintDetailPickerTopInset = 56f;
        private const float PaintSaveFooterHeight = 60f;
        private const float PaintSaveCreditIconSize = 22f;
        private const float PaintDetailBottomPadding = 6f;
        private const float PaintDetailMinHeight = 250f;
        private const float HangarPaintBodyMinHeight = 524f;

        /// <summary>
        /// Adds up to 93 units of vertical chrome around the tab body.
        /// </summary>
        private const float HangarWindowVerticalChrome = 49f + 8f + 24f + 12f; // MODULE SYSTEM + tabs + action row + chrome border
        private const float HangarPanelMinHeightDefault = 302f;
        /// <summary>
        /// 524 paint body plus 93 chrome gives 617, and HangarPanelMinHeight takes this paint-tab
        /// figure.
        /// </summary>
        private const float HangarPanelMinHeightForPaint = HangarPaintBodyMinHeight + HangarWindowVerticalChrome;
        private const float HangarPanelMinHeight = HangarPanelMinHeightForPaint;
        private const float HangarPanelWidth = HangarPanelMinWidth;              // user fixed width
        private const float HangarPanelHeight = 542f;
        private const float EditorPanelWidth = 260f;
        private const float EditorPanelHeight = 320f;
        private const float EditorHangarGap = 12f;

        // ── Left-panel layout: List fills space above a parked module name row (My Ships tab) ──
        private const float MyShipsNameRowHeight = 36f;
        /// <summary>Vertical padding around installed name + list columns (+8 / −8).</summary>
        private const float InstalledNameRowTopPadding = 8f;
        private const float InstalledNameRowTotalHeight = 48f;
        private const float MyShipsListHeaderHeight = 30f;
        private const float MyShipsListHeaderTopPadding = 8f;
        private const float MyShipsListTopInset = 42f;
        private const float MyShipsNameEditButtonSize = 36f;
        private const float MyShipsNameRowGap = 8f;
        private const float MyShipsListRowHeight = 34f;
        private const float MyShipsListActionButtonSize = 28f;
        private const float MyShipsListActionButtonGap = 6f;
        /// <summary>
        /// Resource paths of SVG icons; the name edit button switches between the pencil and check
        /// icons while the ship name is being edited.
        /// </summary>
        private const string ShipNameEditSvgPath = "FontAwesome/svg/solid/pencil-solid-full";
        private const string ShipNameCommitSvgPath = "FontAwesome/svg/solid/check-solid-full";
        private const float ShipNameEditIconSize = 26f;
        private const string ShipSwitchSvgPath = "FontAwesome/svg/solid/right-to-bracket-solid-full";
        private const string ModuleCloneSvgPath = "FontAwesome/svg/solid/clone-solid-full";
        private const string ShipRecycleSvgPath = "FontAwesome/svg/solid/recycle-solid-full";

        /// <summary>
        /// Set by Awake of the first component; a later duplicate destroys its own GameObject
        /// instead of replacing it.
        /// </summary>
        private static HangarUI _instance;
        private GameObject _windowRoot;
        private GameObject _canvasRoot; // Parent for the whole screen
        private Transform _installedListContent;
        private Transform _availableListContent;
        private GameObject _installedScrollRoot;
        private GameObject _inventoryScrollRoot;
        private GameObject _myShipsScrollRoot; // New: My Ships list root
        private GameObject _blueprintInsertRow;
        private GameObject _shipNameRow;
        private TextMeshProUGUI _myShipsListStatusLabel;
        private Transform _myShipsListContent;
        private Button _installedTabBtn;
        private Button _myShipsTabBtn;
        private Button _paintTabBtn;
        private Win11TabBar _tabBar;

        // Track columns
        private GridLayoutGroup _installedGrid;
        private GridLayoutGroup _inventoryGrid;
        /// <summary>
        /// OpenWindow resets this to Installed each time, so the tab chosen last time is not
        /// restored.
        /// </summary>
        private HangarModuleTab _activeModuleTab = HangarModuleTab.Installed;
        private ShipModuleData _cameraFocusedModule;
        private ShipScaleClass _currentShipScale = ShipScaleClass.M;
        private GameObject _shipNameDisplayRoot;
        private TMP_InputField _shipNameInput;
        private TextMeshProUGUI _shipNameDisplayLabel;
        private TextMeshProUGUI _shipNameStatusLabel;
        private Unity.VectorGraphics.SVGImage _shipNameEditIcon;
        private bool _shipNameEditing;
        private GameObject _addShipPopupCanvas;
        private TMP_InputField _addShipNameInput;
        private TextMeshProUGUI _addShipStatusLabel;
        private GameObject _recycleConfirmCanvas;
        /// <summary>
        /// Hold the ship chosen for recycling between opening the confirm popup and answering it.
        /// </summary>
        private int _pendingRecycleShipSlotId;
        private string _pendingRecycleDisplayName;
        private bool _shipListRequestPending;
        private TextMeshProUGUI _pendingManufactureStatusLabel;
        /// <summary>
        /// Guards the static ShipManufactureSession.OnChanged event against double subscription,
        /// because several entry points call EnsureManufactureSessionSubscription.
        /// </summary>
        private bool _manufactureSessionSubscribed;
        /// <summary>
        /// Set by RefreshAccountShipListAfterManufacture just before it asks the server for the
        /// ship list.
        /// </summary>
        private bool _clearManufactureOnNextShipList;

        // Paint tab
        private GameObject _paintScrollRoot;
        private GameObject _paintDetailRoot;
        private Transform _paintListContent;
        private TextMeshProUGUI _paintModuleTitle;
        private Transform _paintColorTabStrip;
        private Transform _paintPickerRoot;
        private Button _paintColorTab1;
        private Button _paintColorTab2;
        private Button _paintColorTab3;
        private int _activePaintColorSlot;
        private HangarPaintColorPicker _paintColorPicker;
        private Button _paintSaveBtn;
        private Image _paintSaveCreditIcon;
        private TextMeshProUGUI _paintSavePriceLabel;
        private TextMeshProUGUI _paintSaveStatusLabel;
        /// <summary>
        /// Cleared on open, on close and when the server confirms new DNA, so a lost reply cannot
        /// leave the save button locked across sessions.
        /// </summary>
        private bool _paintSaveInFlight;
        /// <summary>
        /// Lets OnDestroy detach from NetClient.ConsoleResponseReceived only when
        /// EnsurePaintConsoleSubscription attached earlier.
        /// </summary>
        private bool _paintConsoleSubscribed;
        private ShipModuleData _paintSelectedModule;
        private ModulePaintSlotCount _paintSelectedSlotCount;

        // Blueprint slot
        private Image _blueprintSlotIcon;
        private Button _blueprintSaveBtn;
        private Button _blueprintBuildBtn;
        private Button _blueprintPreviewBtn;
        private VelteDor.Shared.Items.ItemInstance _slotBlueprintItem;

        // Module editor
        private GameObject _editorPanel;
        /// <summary>
        /// Checked by OpenWindow so CreateUI builds the widget tree only once per instance.
        /// </summary>
        private bool _isInitialized;
        private bool _isEditingNewModule;
        private string _pendingInstallStorageId;
        private ShipModuleData _editingModule;
        private ShipModuleData _editorSnapshot;
        private TMP_InputField _posX;
        private TMP_InputField _posY;
        private TMP_InputField _posZ;
        private TMP_InputField _rotX;
        private TMP_InputField _rotY;
        private TMP_InputField _rotZ;
        private GameObject _positionRowsGroup;
        private GameObject _rotationRowsGroup;
        private Button _positionTabBtn;
        private Button _rotationTabBtn;
        private Button _editorCloneBtn;
        private Win11TabBar _editorTabBar;
        private ShipModuleData _pendingScrollModule;
        private RectTransform _pendingScrollCellRt;
        private TextMeshProUGUI _editorSizeLabel;
        private Coroutine _editingVisualRefreshCoroutine;

        // Edit mode
        private bool _editModeActive;
        private ModuleBrowserFilter _editModeFilter;
        private List<ShipModuleData> _preEditCommittedModules;
        private bool _finishInFlight;
        private Coroutine _finishTimeoutCoroutine;
        private Coroutine _moduleEditCountdownCoroutine;
        /// <summary>
        /// Set when CloseWindow is refused because of unsaved edit entries; HandleSessionReset
        /// clears it.
        /// </summary>
        private bool _pendingWindowClose;
        private HangarModuleTab _pendingTabSwitch;
        private ModuleSubTab _activeModuleSubTab;
        private GameObject _moduleSubTabBar;
        private Button _structuralSubTabBtn;
        private Button _internalSubTabBtn;
        private GameObject _editModeBar;
        private Button _filterInstalledBtn;
        private Button _filterStockBtn;
        private Button _filterCraftBtn;
        private Button _filterStoreBtn;
        private Button _editModePlusBtn;
        private GameObject _finishFooter;
        private WindowResizeHandler _hangarResizeHandler;
        private Button _finishBtn;
        private TextMeshProUGUI _finishCostLabel;
        private TextMeshProUGUI _finishStatusLabel;
        private GameObject _leaveWarningOverlay;
        private RectTransform _installedScrollRt;
        private RectTransform _inventoryScrollRt;

        /// <summary>
        /// Goes through Instance, so the first Show creates the singleton and builds the UI.
        /// </summary>
        public static void Show() {
            Instance.OpenWindow();
        }

        public static void Hide() {
            // Only an open window has previews to discard: closing a closed one would put the ship
            // back to the layout committed when the hangar was last open, maybe in another session.
            if (IsOpen) {
                Instance.CloseWindow();
            }
        }

        /// <summary>
        /// The Instance getter triggers this Awake from AddComponent, so _instance is claimed here
        /// first; any extra HangarUI placed elsewhere destroys its whole GameObject.
        /// </summary>
        private void Awake() {
            if (_instance != null && _instance != this) {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        /// <summary>
        /// Inventory events are attached only if InventoryManager exists at Start; nothing here
        /// attaches them later, and OnDestroy detaches the same three handlers.
        /// </summary>
        private void Start() {
            if (InventoryManager.Instance != null) {
                InventoryManager.Instance.OnInventoryUpdated += OnServerInventoryUpdated;
                InventoryManager.Instance.OnItemDefinitionsReady += OnItemDefinitionsReady;
                InventoryManager.Instance.OnCreditsChanged += OnCreditsBalanceChanged;
            }
            EnsureManufactureSessionSubscription();
        }

        /// <summary>
        /// Runs every frame even while closed; each step returns early when it has nothing to do.
        /// </summary>
        private void Update() {
            RefreshPendingManufactureStatusLabel();
            UpdateGridColumnCount();
            ReclampWindowToBoundsIfNeeded();
        }

        /// <summary>Re-fits the hangar window when the canvas size or UI scale changes.</summary>
        private void ReclampWindowToBoundsIfNeeded() {
            if (_windowRoot == null || !_windowRoot.activeSelf || _canvasRoot == null) {
                return;
            }

            RectTransform canvasRt = _canvasRoot.GetComponent<RectTransform>();
            if (canvasRt == null) {
                return;
            }

            // The last canvas size and UI scale are cached, so the clamp runs only on frames where
            // either of them changed.
            Vector2 canvasSize = HudIconMetrics.ResolveCanvasLayoutSize(canvasRt);
            int uiScalePercent = GameSettings.UIScalePercent;
            if (canvasSize == _lastLayoutCanvasSize && uiScalePercent == _lastLayoutUiScalePercent) {
                return;
            }

            _lastLayoutCanvasSize = canvasSize;
            _lastLayoutUiScalePercent = uiScalePercent;
            ClampHangarPanelToBounds(canvasRt);
        }

        /// <summary>
        /// Shrinks the window only when it exceeds the allowed bounds by more than half a unit,
        /// which avoids rewriting sizeDelta over float noise. Example: height 700 with maxHeight
        /// 600 becomes 600, while 600.3 stays as it is.
        /// </summary>
        private void ClampHangarPanelToBounds(RectTransform canvasRt) {
            RectTransform windowRt = _windowRoot.GetComponent<RectTransform>();
            if (windowRt == null) {
                return;
            }

            ComputeHangarBounds(out float topInset, out float maxWidth, out float maxHeight);
            Vector2 size = windowRt.sizeDelta;
            bool resized = false;
            if (size.y > maxHeight + 0.5f) {
                size.y = maxHeight;
                resized = true;
            }
            if (size.x > maxWidth + 0.5f) {
                size.x = maxWidth;
                resized = true;
            }
            if (resized) {
                windowRt.sizeDelta = size;
            }

            // The position is re-pinned to the left HUD margin below the top inset on every clamp,
            // even if the size did not change.
            windowRt.anchoredPosition = new Vector2(HangarHudMargin, -topInset);
            // Updating the resize handler's MaxSize stops the user from dragging the window back
            // past the new bounds.
            if (_hangarResizeHandler != null) {
                _hangarResizeHandler.MaxSize = new Vector2(maxWidth, maxHeight);
            }
            // The editor panel is laid out relative to the hangar window, so it is repositioned
            // whenever the window is re-fitted.
            if (_editorPanel != null && _editorPanel.activeSelf) {
                ApplyDefaultEditorPanelLayout();
            }
        }

        /// <summary>
        /// Fits as many cells as the width allows: n cells need n·76 + (n−1)·6 + 8, so n =
        /// floor((width − 8 + 6) / 82). Width 272 gives 270/82 = 3.29, so 3 columns; width 200
        /// gives 2; a zero or tiny width floors negative and is lifted to 1 by Mathf.Max.
        /// </summary>
        private void UpdateGridColumnCount() {
            if (_installedScrollRt == null) {
                return;
            }

            float width = _installedScrollRt.rect.width;
            // Skips the work while the scroll width is unchanged, so the constraintCount writes,
            // which force a grid rebuild, happen only on real resizes.
            if (Mathf.Approximately(width, _lastGridWidth)) {
                return;
            }

            _lastGridWidth = width;
            int columns = Mathf.Max(1, Mathf.FloorToInt(
                (width - ModuleGridPaddingH + ModuleGridSpacing) / (ModuleGridCellW + ModuleGridSpacing)));
            if (_installedGrid != null && _installedGrid.constraintCount != columns) {
                _installedGrid.constraintCount = columns;
            }
            if (_inventoryGrid != null && _inventoryGrid.constraintCount != columns) {
                _inventoryGrid.constraintCount = columns;
            }
        }

        private void EnsureManufactureSessionSubscription() {
            if (_manufactureSessionSubscribed) {
                return;
            }

            ShipManufactureSession.OnChanged += OnManufactureSessionChanged;
            _manufactureSessionSubscribed = true;
        }

        /// <summary>
        /// Redraws the ship list only while the window is open and My Ships is showing; other tabs
        /// pick up the change when they are next rendered.
        /// </summary>
        private void OnManufactureSessionChanged() {
            if (_windowRoot == null || !_windowRoot.activeSelf) {
                return;
            }

            if (_activeModuleTab == HangarModuleTab.MyShips) {
                RenderAccountShipList();
            }
        }

        /// <summary>
        /// Rewrites the pending row's text every frame, but only during the countdown phase of a
        /// pending manufacture.
        /// </summary>
        private void RefreshPendingManufactureStatusLabel() {
            if (_pendingManufactureStatusLabel == null
                || !ShipManufactureSession.HasPendingManufacture
                || ShipManufactureSession.Phase != ShipManufactureTrackPhase.Countdown) {
                return;
            }

            _pendingManufactureStatusLabel.text = ShipManufactureSession.GetPendingRowStatusText();
        }

        private void OnDestroy() {
            if (InventoryManager.Instance != null) {
                InventoryManager.Instance.OnInventoryUpdated -= OnServerInventoryUpdated;
                InventoryManager.Instance.OnItemDefinitionsReady -= OnItemDefinitionsReady;
                InventoryManager.Instance.OnCreditsChanged -= OnCreditsBalanceChanged;
            }
            if (_manufactureSessionSubscribed) {
                ShipManufactureSession.OnChanged -= OnManufactureSessionChanged;
                _manufactureSessionSubscribed = false;
            }
            if (_paintConsoleSubscribed) {
                VelteDor.Client.Networking.NetClient.ConsoleResponseReceived -= OnPaintSaveConsoleResponse;
                _paintConsoleSubscribed = false;
            }
        }

        /// <summary>
        /// The credit icon is resolved first because the paint save footer uses it; the lists are
        /// rebuilt only if the window is open.
        /// </summary>
        private void OnItemDefinitionsReady()
        {
            EnsurePaintSaveCreditIcon();
            if (_windowRoot != null && _windowRoot.activeSelf)
            {
                RefreshLists();
            }
        }

        /// <summary>
        /// CreateUI runs once. Then the window is activated, laid out and announced before any ship
        /// data is loaded, and a missing root is logged but does not stop the rest of the open
        /// sequence.
        /// </summary>
        public void OpenWindow() {
            if (!_isInitialized) CreateUI();
            if (_canvasRoot != null) _canvasRoot.SetActive(true);
            if (_windowRoot != null) {
                _windowRoot.SetActive(true);
            } else {
                Debug.LogError("[HangarUI] Failed to open window: Root is null");
            }
            ApplyDefaultHangarPanelLayout();
            ServiceUIHelper.NotifyWindowOpened(_canvasRoot);
            EnsurePaintConsoleSubscription();

            if (!VelteDor.Shared.Items.ItemDatabase.IsInitialized) {
                Debug.LogWarning(
                    "[HangarUI] ItemDatabase (Client) not initialized — item sync has not completed.");
            }
            
            // Loads the module layout before the lists and visuals below are rendered, since they
            // read _currentModules.
            LoadShipDNA();
            ResetHangarSlotsSequential();
            if (InventoryManager.Instance != null) {
                _activeShipSlotId = InventoryManager.Instance.ActiveShipSlotId;
            }
            EnsureManufactureSessionSubscription();
            SetHangarModuleTab(HangarModuleTab.Installed);

            UpdateShipNameFieldVisuals();
            RefreshLists();
            UpdateVisuals();
            // Records where the ship is parked so CloseWindow can put it back with ApplyToShip and
            // then Clear.
            HangarParkingPose.CaptureFromShip(LocalShipUtility.ResolveLocalShipController());
            RefreshBlueprintSlotUI();
            HangarBlueprintClient.EnsureSessionRestore();
            // The craft and store sources, the cost line and the build plan read these two.
            CraftingClient.Instance.RequestState();
            Client.Services.Store.StoreUI.RequestCatalog();
            // The paint selection and any save message are reset on every open.
            _paintSelectedModule = null;
            _paintSaveInFlight = false;
            SetPaintSaveStatus(string.Empty);

            // Inspection Mode: Zoom in and hide UI
            ToggleInspectionMode(true);
            // The visual lock stays on until CloseWindow releases it.
            ShipController.SetHangarVisualLock(true);
            
        }

        /// <summary>Resumes manufacture UI and shows a pending craft on the My Ships tab.</summary>
        public static void RefreshManufactureSessionUi() {
            if (ShipManufactureSession.HasPendingManufacture) {
                ShipManufactureUI.ResumeIfNeeded();
            }
            if (!IsCreated) {
                return;
            }

            _instance.EnsureManufactureSessionSubscription();
            if (ShipManufactureSession.HasPendingManufacture) {
                _instance.SetHangarModuleTab(HangarModuleTab.MyShips);
            }
            _instance.RenderAccountShipList();
        }

        /// <summary>
        /// Drops the blueprint item held in the slot and redraws the slot; a no-op before the
        /// hangar exists.
        /// </summary>
        public static void ClearBlueprintSlot() {
            if (!IsCreated) {
                return;
            }

            _instance._slotBlueprintItem = null;
            _instance.RefreshBlueprintSlotUI();
        }

        /// <summary>Requests the server ship list for this account.</summary>
        public static void RefreshAccountShipList() {
            if (!IsCreated) {
                return;
            }

            _instance.RequestAccountShipList();
        }

        /// <summary>
        /// Raises the flag before the request so that it is already set when the list reply is
        /// processed.
        /// </summary>
        public static void RefreshAccountShipListAfterManufacture() {
            if (!IsCreated) {
                return;
            }

            _instance._clearManufactureOnNextShipList = true;
            _instance.RequestAccountShipList();
        }

        /// <summary>Open My Ships after local manufacture — pending craft appears at top of list.</summary>
        public static void ShowManufactureOnMyShips() {
            if (!IsCreated) {
                return;
            }

            _instance.EnsureManufactureSessionSubscription();
            _instance.SetHangarModuleTab(HangarModuleTab.MyShips);
            _instance.RenderAccountShipList();
        }

        /// <summary>
        /// Server confirmed new DNA (dock refresh or manufacture). Apply locally then re-sync from
        /// authoritative ship controller state.
        /// </summary>
        public static void NotifyServerDnaConfirmed(string dna) {
            if (!IsCreated || string.IsNullOrEmpty(dna)) {
                return;
            }

            var modules = ShipVisualDNA.DecodeModules(dna);
            if (modules == null) {
                return;
            }

            // Committed and current layouts each receive their own CloneModuleList result rather
            // than one shared list.
            _instance._committedModules = CloneModuleList(modules);
            _instance._currentShipName = ShipVisualDNA.GetShipName(dna);
            _instance._currentShipScale = ShipVisualDNA.GetShipScale(dna);

            if (_instance._windowRoot != null && _instance._windowRoot.activeSelf) {
                _instance._currentModules = CloneModuleList(modules);
                NormalizeInternalModuleTransforms(_instance._currentModules);
                // Slot numbers restart at list position, because the confirmed DNA defines the new
                // module order.
                _instance.ResetHangarSlotsSequential();
                _instance.ApplyActiveShipSwap(dna, 0);
                _instance.RefreshMyShipsTab();
                _instance._paintSaveInFlight = false;
                _instance.SetPaintSaveStatus(string.Empty);
                _instance.RefreshPaintSaveUi();
            }
        }

        /// <summary>
        /// With edit mode on and at least one edit entry, the call only raises the leave warning
        /// and remembers the request; nothing else is closed.
        /// </summary>
        public void CloseWindow() {
            if (_editModeActive && _editSessionEntries.Count > 0) {
                _pendingWindowClose = true;
                if (_leaveWarningOverlay != null) {
                    _leaveWarningOverlay.SetActive(true);
                }
                return;
            }

            HideAddShipPopup();
            HideRecycleConfirmPopup();
            _shipNameEditing = false;
            SetShipNameStatus(string.Empty);
            _paintSaveInFlight = false;
            SetPaintSaveStatus(string.Empty);
            // Persist action bar slots for the current ship
            ActionBarUI.Instance?.PersistForCurrentShip();
            // The editor is cancelled before the window hides, so its open panel and preview state
            // do not outlive the hangar.
            CancelEditor();
            if (_windowRoot != null) _windowRoot.SetActive(false);
            if (_canvasRoot != null) _canvasRoot.SetActive(false);
            ExitHangarPresentationMode();

            // Unlock ship visuals so pilot can see their real modifications immediately after exit
            ShipController.SetHangarVisualLock(false);

            // Discard uncommitted 3D transform previews
            RevertHangarModulesToServer();
            // The parking pose is reapplied after the server layout is restored, then cleared so a
            // later open captures a fresh one.
            HangarParkingPose.ApplyToShip(LocalShipUtility.ResolveLocalShipController());
            HangarParkingPose.Clear();
            _slotBlueprintItem = null;
            RefreshBlueprintSlotUI();
            
            // Notify service system to resume ship movement
            if (_canvasRoot != null)
                ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
            UiInputBlocker.ClearUiFocus();
            ShipHudVisibility.Refresh();
        }

        public static void NotifySessionReset() {
            if (!IsCreated) {
                return;
            }

            _instance.HandleSessionReset();
        }

        /// <summary>Connection lost: drop edit state and close the window if it was open.</summary>
        private void HandleSessionReset() {
            bool wasOpen = _windowRoot != null && _windowRoot.activeSelf;
            bool hadUnsavedChanges = _editModeActive && _editSessionEntries.Count > 0;
            _pendingWindowClose = false;
            if (_leaveWarningOverlay != null) {
                _leaveWarningOverlay.SetActive(false);
            }
            CancelEditor();
            SetEditMode(false);
            if (!wasOpen) {
                return;
            }

            CloseWindow();
            ConnectionNotice.Show(hadUnsavedChanges
                ? "Connection lost — the hangar closed and your unsaved ship changes were discarded."
                : "Connection lost — the hangar was closed.");
        }

        /// <summary>
        /// The camera falls back to a scene search when ShipCamera.Active is null; the local ship
        /// is put into HangarMode when one resolves. Passing false hands off to
        /// ExitHangarPresentationMode.
        /// </summary>
        private void ToggleInspectionMode(bool active) {
            if (active) {
                ShipCamera cam = ShipCamera.Active;
                if (cam == null) cam = Object.FindAnyObjectByType<ShipCamera>();

                if (cam != null) {
                    cam.EnterHangarCameraMode();
                }

                // Use central resolver for authoritative ship reference
                var myShip = LocalShipUtility.ResolveLocalShipController();
                if (myShip != null) {
                    myShip.HangarMode = true;
                }
            }
            else {
                ExitHangarPresentationMode();
            }

            ShipHudVisibility.Refresh();
        }

        /// <summary>
        /// Static so CloseWindow and ToggleInspectionMode share one exit path; each part is skipped
        /// when its camera or ship is missing.
        /// </summary>
        private static void ExitHangarPresentationMode() {
            ShipCamera cam = ShipCamera.Active;
            if (cam == null) cam = Object.FindAnyObjectByType<ShipCamera>();
            if (cam != null) {
                cam.ExitHangarCameraMode();
            }
            var myShip = LocalShipUtility.ResolveLocalShipController();
            if (myShip != null) {
                myShip.HangarMode = false;
            }
        }

        private void SetHangarCloseLocked(bool locked) {
            // Hangar is opened/closed from the Hangar interact prompt.
        }
    
        /// <summary>
        /// DNA is taken from server-pending DNA first, then from the local ship. No DNA or a failed
        /// decode yields an empty module list. The committed layout is cloned from the result, and
        /// slots are renumbered by list position.
        /// </summary>
        private void LoadShipDNA() {
            string rawDna = ResolveAuthoritativeShipDna();
            var ship = LocalShipUtility.ResolveLocalShipController();
            if (string.IsNullOrEmpty(rawDna) && ship != null) {
                rawDna = ship.CurrentDNA;
            }

            if (!string.IsNullOrEmpty(rawDna)) {
                var modules = ShipVisualDNA.DecodeModules(rawDna);
                _currentShipName = ShipVisualDNA.GetShipName(rawDna);
                _currentShipScale = ShipVisualDNA.GetShipScale(rawDna);
                if (modules != null) {
                    _currentModules = modules;
                    NormalizeInternalModuleTransforms(_currentModules);
                    Debug.Log($"[HangarUI] Loaded {modules.Count} modules from authoritative ship DNA.");
                } else {
                    _currentModules = new List<ShipModuleData>();
                }
            } else {
                _currentModules = new List<ShipModuleData>();
            }

            _committedModules = CloneModuleList(_currentModules);
            ResetHangarSlotsSequential();
        }

        /// <summary>
        /// Account server is authoritative: pending ship DNA from the server wins over the local ship.
        /// </summary>
        private static string ResolveAuthoritativeShipDna() {
            var net = VelteDor.Client.Networking.NetClient.Instance;
            // Without a NetClient the pending value is null, and the local ship's DNA is used
            // instead.
            var pending = net?.PendingShipDNA;
            if (!string.IsNullOrEmpty(pending)) {
                return pending;
            }

            var ship = LocalShipUtility.ResolveLocalShipController();
            return ship != null ? ship.CurrentDNA : null;
        }

        /// <summary>
        /// Editor slot map: index = server DNA module order. One transform + paint set per index.
        /// </summary>
        private List<ShipModuleData> GetModulesInDnaOrder() {
            var ordered = new List<ShipModuleData>(_currentModules);
            ordered.Sort((a, b) => {
                int sa = _hangarSlotByModule.TryGetValue(a, out int va) ? va : int.MaxValue;
                int sb = _hangarSlotByModule.TryGetValue(b, out int vb) ? vb : int.MaxValue;
                return sa.CompareTo(sb);
            });
            return ordered;
        }

        /// <summary>
        /// Returns −1 for null or for a module not in _currentModules. Each call builds and sorts
        /// the whole ordered list again.
        /// </summary>
        private int GetDnaIndex(ShipModuleData mod) {
            if (mod == null) {
                return -1;
            }

            return GetModulesInDnaOrder().IndexOf(mod);
        }

        /// <summary>
        /// Slot equals the module's position in _currentModules; any earlier map, including gaps
        /// left by removals, is discarded.
        /// </summary>
        private void ResetHangarSlotsSequential() {
            _hangarSlotByModule.Clear();
            for (int i = 0; i < _currentModules.Count; i++) {
                _hangarSlotByModule[_currentModules[i]] = i;
            }
        }

        /// <summary>
        /// A module that already has a slot keeps it, and a new one takes the lowest free slot.
        /// </summary>
        private void EnsureHangarSlot(ShipModuleData mod) {
            if (mod == null || _hangarSlotByModule.ContainsKey(mod)) {
                return;
            }

            _hangarSlotByModule[mod] = FindLowestFreeHangarSlot();
        }

        /// <summary>
        /// Example: used slots {0, 1, 3} return 2, filling the gap. Only slots 0 to 63 are scanned;
        /// when all of them are taken the map's count is returned instead.
        /// </summary>
        private int FindLowestFreeHangarSlot() {
            var used = new HashSet<int>(_hangarSlotByModule.Values);
            for (int slot = 0; slot < 64; slot++) {
                if (!used.Contains(slot)) {
                    return slot;
                }
            }

            return _hangarSlotByModule.Count;
        }

        /// <summary>
        /// Returns −1 when no module holds a slot.
        /// </summary>
        private int GetMaxHangarSlot() {
            int max = -1;
            foreach (int slot in _hangarSlotByModule.Values) {
                if (slot > max) {
                    max = slot;
                }
            }

            return max;
        }

        /// <summary>
        /// Linear scan of the map; returns null when no module holds the slot.
        /// </summary>
        private ShipModuleData FindModuleAtHangarSlot(int slot) {
            foreach (var kv in _hangarSlotByModule) {
                if (kv.Value == slot) {
                    return kv.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Removal leaves a gap that FindLowestFreeHangarSlot hands to the next module passed to
        /// EnsureHangarSlot.
        /// </summary>
        private void RemoveHangarSlot(ShipModuleData mod) {
            if (mod == null) {
                return;
            }

            _hangarSlotByModule.Remove(mod);
        }
    }
}

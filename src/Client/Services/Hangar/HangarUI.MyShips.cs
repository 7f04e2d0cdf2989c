/*
 * Positions the hangar window and its editor panel at fixed offsets from the canvas's top-left
 * corner, switches which panels are visible for each hangar module tab, and builds and fills the
 * "My Ships" list. The list is first drawn locally from the current ship's DNA and is then redrawn
 * when HangarShipClient returns the account's ship list. A row for a pending manufacture from
 * ShipManufactureSession is added after the ship rows. The methods share _accountShips,
 * _activeShipSlotId, _shipListRequestPending and _clearManufactureOnNextShipList.
 * SetHangarModuleTab can hold back a tab change behind a warning overlay while edit-session
 * entries exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Crafting;
using VelteDor.Client.Services.Hangar;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Icons;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol.Messages;
using Unity.VectorGraphics;

namespace VelteDor.Client.Services.Hangar {
    public partial class HangarUI : MonoBehaviour
    {
        /// <summary>
        /// The top inset is fixed at 84. maxHeight is the canvas height minus that inset and a
        /// 20-unit bottom margin, with a floor of 617. maxWidth is the canvas width minus 40, with
        /// a floor of 376. On a 1920x1080 canvas this gives maxHeight 976 and maxWidth 1880. On an
        /// 800x600 canvas the raw height of 496 is raised to 617, which is taller than the canvas.
        /// </summary>
        private void ComputeHangarBounds(out float topInset, out float maxWidth, out float maxHeight)
        {
            Vector2 parentSize = HudIconMetrics.ResolveCanvasLayoutSize(
                _canvasRoot != null ? _canvasRoot.GetComponent<RectTransform>() : null);
            topInset = 84f;
            maxHeight = Mathf.Max(617f, parentSize.y - topInset - 20f);
            maxWidth = Mathf.Max(376f, parentSize.x - 40f);
        }

        /// <summary>
        /// Pins the hangar window's top-left corner at (20, -84) and gives it the full maxHeight.
        /// maxWidth is never below 376, so the Min call always yields a width of exactly 376.
        /// </summary>
        void ApplyDefaultHangarPanelLayout() {
            if (_windowRoot == null || _canvasRoot == null) return;
            var rt = _windowRoot.GetComponent<RectTransform>();
            if (rt == null) return;

            float topInset;
            float maxWidth;
            float maxHeight;
            ComputeHangarBounds(out topInset, out maxWidth, out maxHeight);

            float w = Mathf.Min(376f, maxWidth);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(20f, -topInset);
            rt.sizeDelta = new Vector2(w, maxHeight);

            // Sets the resize limit to the current bounds, so a user resize cannot grow the window
            // past the canvas margins.
            if (_hangarResizeHandler != null)
                _hangarResizeHandler.MaxSize = new Vector2(maxWidth, maxHeight);

            // The editor's x position depends on the hangar width, so a visible editor is laid out
            // again after the hangar moves.
            if (_editorPanel != null && _editorPanel.activeSelf)
                ApplyDefaultEditorPanelLayout();
        }

        /// <summary>
        /// Places the editor just to the right of the hangar window, using the same top inset of
        /// 84.
        /// </summary>
        void ApplyDefaultEditorPanelLayout() {
            if (_editorPanel == null || _windowRoot == null) return;
            var er = _editorPanel.GetComponent<RectTransform>();
            var wr = _windowRoot.GetComponent<RectTransform>();
            if (er == null || wr == null) return;

            float topInset = 84f;
            // rect.width can still be zero before Unity's first layout pass, so the code falls
            // back to sizeDelta. With point anchors, sizeDelta equals the size. For a 376-wide
            // hangar, leftX is 396 plus EditorHangarGap.
            float hangarW = wr.rect.width > 1f ? wr.rect.width : wr.sizeDelta.x;
            float leftX = 20f + hangarW + EditorHangarGap;

            er.anchorMin = new Vector2(0f, 1f);
            er.anchorMax = new Vector2(0f, 1f);
            er.pivot = new Vector2(0f, 1f);
            er.anchoredPosition = new Vector2(leftX, -topInset);
            er.sizeDelta = new Vector2(EditorPanelWidth, EditorPanelHeight);
        }

        private void EnsurePaintConsoleSubscription()
        {
            // The flag keeps the handler from being attached more than once. Without it, each
            // console response would call OnPaintSaveConsoleResponse once per extra subscription.
            if (_paintConsoleSubscribed)
                return;

            NetClient.ConsoleResponseReceived += OnPaintSaveConsoleResponse;
            _paintConsoleSubscribed = true;
        }

        private void SetHangarModuleTab(HangarModuleTab tab)
        {
            // Leaving the Installed tab while the edit session has entries changes nothing yet.
            // The requested tab is stored in _pendingTabSwitch and the warning overlay is shown.
            // If the overlay is missing, the request is only stored.
            if (tab != HangarModuleTab.Installed
                && _editModeActive && _editSessionEntries.Count > 0) {
                _pendingTabSwitch = tab;
                if (_leaveWarningOverlay != null)
                    _leaveWarningOverlay.SetActive(true);
                return;
            }

            // Ship-name editing survives only on the My Ships and Paint tabs; any other tab ends
            // it and clears its status text.
            if (tab != HangarModuleTab.MyShips
                && tab != HangarModuleTab.Paint
                && _shipNameEditing) {
                _shipNameEditing = false;
                SetShipNameStatus(string.Empty);
            }

            if (tab == HangarModuleTab.Paint)
                CancelEditor();

            // This line is reached only when the edit session is empty or the target is Installed,
            // so leaving Installed here drops edit mode without a warning.
            if (tab != HangarModuleTab.Installed && _editModeActive)
                SetEditMode(false);

            _activeModuleTab = tab;
            bool installed = tab == HangarModuleTab.Installed;

            // On the Installed tab, exactly one of these two lists is shown. The installed list
            // shows outside edit mode or when the edit filter is Installed. The inventory list
            // shows in edit mode with any other filter.
            if (_installedScrollRoot != null)
                _installedScrollRoot.SetActive(installed && (!_editModeActive || _editModeFilter == ModuleBrowserFilter.Installed));
            if (_inventoryScrollRoot != null)
                _inventoryScrollRoot.SetActive(installed && _editModeActive && _editModeFilter != ModuleBrowserFilter.Installed);
            if (_myShipsScrollRoot != null)
                _myShipsScrollRoot.SetActive(tab == HangarModuleTab.MyShips);
            if (_paintScrollRoot != null)
                _paintScrollRoot.SetActive(tab == HangarModuleTab.Paint);
            if (_paintDetailRoot != null)
                _paintDetailRoot.SetActive(tab == HangarModuleTab.Paint);

            // The edit-mode bar and the module sub-tab bar never show together. On the Installed
            // tab, edit mode decides which one appears.
            if (_editModeBar != null)
                _editModeBar.SetActive(installed && _editModeActive);
            if (_moduleSubTabBar != null)
                _moduleSubTabBar.SetActive(installed && !_editModeActive);
            if (_finishFooter != null)
                _finishFooter.SetActive(installed);
            if (tab == HangarModuleTab.Paint)
                RefreshPaintSaveUi();
            if (_shipNameRow != null)
                _shipNameRow.SetActive(installed);

            RefreshHangarModuleTabs();
            if (installed)
                UpdateShipNameFieldVisuals();

            // The tab contents are refreshed only after visibility is set, so the list or paint
            // view is rebuilt while its root is active.
            if (tab == HangarModuleTab.MyShips)
                RefreshMyShipsTab();
            if (tab == HangarModuleTab.Paint)
                RefreshPaintTab();
        }

        /// <summary>Scrollable grid with a fixed column count and vertically growing rows.</summary>
        static GameObject CreateModuleGridScroll(Transform parent, string name, int columns,
            float topInset, out Transform content, out GridLayoutGroup grid) {
            // The root fills its parent, inset 4 units on three sides and topInset from the top,
            // which leaves room for controls above the grid.
            var root = new GameObject(name);
            root.AddComponent<RectTransform>();
            root.transform.SetParent(parent, false);
            root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.15f);
            var rootRt = root.GetComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = new Vector2(4f, 4f);
            rootRt.offsetMax = new Vector2(-4f, -topInset);

            var scrollRoot = ServiceUIHelper.CreateScrollView(root.transform, "Scroll", Vector2.zero);
            content = scrollRoot.transform;
            // The code treats the content's grandparent as the scroll viewport and stretches it to
            // fill the root. The Vector2.zero size passed to CreateScrollView therefore has no
            // effect on the final size.
            var viewportRt = content.parent.parent.GetComponent<RectTransform>();
            if (viewportRt != null) {
                viewportRt.anchorMin = Vector2.zero;
                viewportRt.anchorMax = Vector2.one;
                viewportRt.offsetMin = Vector2.zero;
                viewportRt.offsetMax = Vector2.zero;
            }

            grid = content.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(ModuleGridCellW, ModuleGridCellH);
            grid.spacing = new Vector2(6f, 6f);
            grid.padding = new RectOffset(4, 4, 4, 4);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            grid.childAlignment = TextAnchor.UpperLeft;

            // A vertical preferred-size fitter lets the content grow with each added row of cells,
            // so the scroll range tracks the item count.
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            return root;
        }

        /// <summary>
        /// Stacks the panel from the top down: the blueprint insert row, a header with the add
        /// button at -110, a status label at -142, and the scrolling ship list from 144 units below
        /// the top to 8 above the bottom.
        /// </summary>
        GameObject CreateMyShipsPanel(Transform parent) {
            var root = new GameObject("MyShipsPanel");
            root.AddComponent<RectTransform>();
            root.transform.SetParent(parent, false);
            root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.15f);
            var rootRt = root.GetComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = new Vector2(4f, 4f);
            rootRt.offsetMax = new Vector2(-4f, -4f);

            _blueprintInsertRow = CreateBlueprintInsertRow(root.transform);

            var listHeader = new GameObject("MyShipsListHeader");
            listHeader.AddComponent<RectTransform>();
            listHeader.transform.SetParent(root.transform, false);
            var listHeaderRt = listHeader.GetComponent<RectTransform>();
            listHeaderRt.anchorMin = new Vector2(0f, 1f);
            listHeaderRt.anchorMax = new Vector2(1f, 1f);
            listHeaderRt.pivot = new Vector2(0.5f, 1f);
            listHeaderRt.anchoredPosition = new Vector2(0f, -110f);
            listHeaderRt.sizeDelta = new Vector2(-16f, MyShipsListHeaderHeight);

            var listHeaderLayout = listHeader.AddComponent<HorizontalLayoutGroup>();
            listHeaderLayout.padding = new RectOffset(4, 4, 0, 0);
            listHeaderLayout.spacing = 8f;
            listHeaderLayout.childAlignment = TextAnchor.MiddleRight;
            listHeaderLayout.childControlWidth = true;
            listHeaderLayout.childControlHeight = true;
            listHeaderLayout.childForceExpandWidth = false;
            listHeaderLayout.childForceExpandHeight = false;

            // The spacer takes all spare width, which pushes the "+" button to the right edge of
            // the header.
            var listHeaderSpacer = new GameObject("HeaderSpacer");
            listHeaderSpacer.AddComponent<RectTransform>();
            listHeaderSpacer.transform.SetParent(listHeader.transform, false);
            var spacerLayout = listHeaderSpacer.AddComponent<LayoutElement>();
            spacerLayout.flexibleWidth = 1f;

            var addBtn = ServiceUIHelper.CreateButton(listHeader.transform, "AddShipBtn", "+",
                new Vector2(MyShipsListHeaderHeight, MyShipsListActionButtonSize), () => ShowAddShipPopup());
            var addLayout = addBtn.gameObject.AddComponent<LayoutElement>();
            addLayout.preferredWidth = MyShipsListHeaderHeight;
            addLayout.minWidth = MyShipsListHeaderHeight;
            addLayout.preferredHeight = MyShipsListActionButtonSize;

            // The status label is reddish because it carries error text from a failed ship-list
            // request; an empty string hides its content.
            _myShipsListStatusLabel = ServiceUIHelper.CreateText(root.transform, string.Empty, 11,
                new Color(1f, 0.45f, 0.45f, 1f));
            var statusRt = _myShipsListStatusLabel.rectTransform;
            statusRt.anchorMin = new Vector2(0f, 1f);
            statusRt.anchorMax = new Vector2(1f, 1f);
            statusRt.pivot = new Vector2(0.5f, 1f);
            statusRt.anchoredPosition = new Vector2(0f, -142f);
            statusRt.sizeDelta = new Vector2(-16f, ModuleBrowserBodyMarginH);
            _myShipsListStatusLabel.alignment = TextAlignmentOptions.TopLeft;

            var listScroll = new GameObject("MyShipsListScroll");
            listScroll.AddComponent<RectTransform>();
            listScroll.transform.SetParent(root.transform, false);
            listScroll.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.08f);
            var listScrollRt = listScroll.GetComponent<RectTransform>();
            listScrollRt.anchorMin = Vector2.zero;
            listScrollRt.anchorMax = Vector2.one;
            listScrollRt.offsetMin = new Vector2(8f, 8f);
            listScrollRt.offsetMax = new Vector2(-8f, -144f);

            var scrollRoot = ServiceUIHelper.CreateScrollView(listScroll.transform, "Scroll", Vector2.zero);
            _myShipsListContent = scrollRoot.transform;
            var viewportRt = scrollRoot.transform.parent.parent.GetComponent<RectTransform>();
            if (viewportRt != null) {
                viewportRt.anchorMin = Vector2.zero;
                viewportRt.anchorMax = Vector2.one;
                viewportRt.offsetMin = Vector2.zero;
                viewportRt.offsetMax = Vector2.zero;
            }

            // The vertical group stretches each row to the full width and sets its height from the
            // row's LayoutElement preferred height.
            var listVertical = _myShipsListContent.gameObject.AddComponent<VerticalLayoutGroup>();
            listVertical.spacing = 4f;
            listVertical.padding = new RectOffset(4, 4, 4, 4);
            listVertical.childAlignment = TextAnchor.UpperLeft;
            listVertical.childControlWidth = true;
            listVertical.childControlHeight = true;
            listVertical.childForceExpandWidth = true;
            listVertical.childForceExpandHeight = false;

            var listFitter = _myShipsListContent.gameObject.AddComponent<ContentSizeFitter>();
            listFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            return root;
        }

        /// <summary>
        /// Matches the TMP input-field validation signature. Returning '\0' makes the field drop
        /// the typed character, so only characters that ShipNameRules allows ever reach the name.
        /// </summary>
        static char ValidateShipNameInputChar(string text, int charIndex, char addedChar) {
            if (!ShipNameRules.IsAllowedChar(addedChar))
                return '\0';
            return addedChar;
        }

        /// <summary>
        /// Encodes the installed modules in DNA order together with the current name and scale. The
        /// display name is read back from that encoding, so the local fallback row shows the same
        /// name the DNA carries.
        /// </summary>
        string BuildCurrentDna() {
            return ShipVisualDNA.Encode(GetModulesInDnaOrder(), _currentShipName, _currentShipScale);
        }

        string GetCurrentShipDisplayName() {
            return ShipVisualDNA.GetDisplayName(BuildCurrentDna());
        }

        void RefreshMyShipsTab() {
            if (_myShipsListContent == null)
                return;

            // The pending flag is reset so that a fresh request is always sent, even if an earlier
            // one has not answered yet. Each callback that arrives then redraws the list.
            _shipListRequestPending = false;
            SetMyShipsListStatus(string.Empty);
            // The local single-row list is drawn at once, so the tab is not empty while the server
            // request is outstanding.
            RenderAccountShipListFallback();
            RequestAccountShipList();
        }

        void SetMyShipsListStatus(string message) {
            if (_myShipsListStatusLabel != null)
                _myShipsListStatusLabel.text = message ?? string.Empty;
        }

        void RequestAccountShipList() {
            // Blocks duplicate requests while one is outstanding. The flag is cleared in the
            // callback on both success and failure.
            if (_shipListRequestPending)
                return;

            _shipListRequestPending = true;
            HangarShipClient.Instance.RequestShipList(response => {
                _shipListRequestPending = false;
                // On failure or a null response, any flagged manufacture session is still cleared.
                // The server's error message is shown, or a generic one if it has none, and the
                // list falls back to the local row.
                if (response == null || !response.Success) {
                    if (_clearManufactureOnNextShipList) {
                        _clearManufactureOnNextShipList = false;
                        ShipManufactureSession.Clear();
                    }
                    SetMyShipsListStatus(response != null && !string.IsNullOrEmpty(response.ErrorMessage)
                        ? response.ErrorMessage
                        : "Could not load ship list.");
                    RenderAccountShipListFallback();
                    return;
                }

                _accountShips.Clear();
                if (response.Ships != null)
                    _accountShips.AddRange(response.Ships);
                // A slot id of zero or less from the server is treated as slot 1. The same value
                // later decides which row is active and which one cannot be recycled.
                _activeShipSlotId = response.ActiveShipSlotId > 0 ? response.ActiveShipSlotId : 1;
                SetMyShipsListStatus(string.Empty);
                // A flagged manufacture session is cleared only after the new list has been
                // stored, so the next redraw shows the real ship rows and no stale pending row.
                if (_clearManufactureOnNextShipList) {
                    _clearManufactureOnNextShipList = false;
                    ShipManufactureSession.Clear();
                }
                RenderAccountShipList();
            });
        }

        void RenderAccountShipListFallback() {
            // Unity's Destroy takes effect at the end of the frame, so the old rows stay under the
            // content for the rest of this frame while the new ones are added.
            foreach (Transform child in _myShipsListContent)
                Destroy(child.gameObject);
            // The countdown label belonged to a row that is being destroyed.
            // AppendPendingManufactureRow assigns it again, but only in the countdown phase.
            _pendingManufactureStatusLabel = null;
            CreateMyShipListRow(_activeShipSlotId, GetCurrentShipDisplayName(), true);
            AppendPendingManufactureRow();
        }

        void RenderAccountShipList() {
            foreach (Transform child in _myShipsListContent)
                Destroy(child.gameObject);
            _pendingManufactureStatusLabel = null;

            // An empty server list still shows one row: the active slot with the locally built
            // name.
            if (_accountShips.Count == 0) {
                CreateMyShipListRow(_activeShipSlotId, GetCurrentShipDisplayName(), true);
                AppendPendingManufactureRow();
                return;
            }

            // Rows are sorted by slot id whatever order the server sends, so slots 3, 1, 2 are
            // listed as 1, 2, 3.
            var ordered = _accountShips.OrderBy(s => s.ShipSlotId).ToList();
            foreach (var ship in ordered)
                CreateMyShipListRow(ship.ShipSlotId, ship.DisplayName, ship.IsActive);

            AppendPendingManufactureRow();
        }

        void AppendPendingManufactureRow() {
            // Adds nothing unless a manufacture is pending. A blank pending name is shown as "New
            // Ship".
            if (!ShipManufactureSession.HasPendingManufacture)
                return;

            string pendingName = ShipManufactureSession.ShipName;
            if (string.IsNullOrWhiteSpace(pendingName))
                pendingName = "New Ship";

            var row = new GameObject("PendingManufactureRow");
            row.AddComponent<RectTransform>();
            row.transform.SetParent(_myShipsListContent, false);
            var rowLayout = row.AddComponent<LayoutElement>();
            rowLayout.preferredHeight = MyShipsListRowHeight;
            row.AddComponent<Image>().color = new Color(0.22f, 0.28f, 0.2f, 0.95f);

            var horizontal = row.AddComponent<HorizontalLayoutGroup>();
            horizontal.padding = new RectOffset(10, 4, 0, 0);
            horizontal.spacing = 6f;
            horizontal.childAlignment = TextAnchor.MiddleLeft;
            horizontal.childControlWidth = true;
            horizontal.childControlHeight = true;
            horizontal.childForceExpandWidth = false;
            horizontal.childForceExpandHeight = false;

            var nameLabel = ServiceUIHelper.CreateText(row.transform, pendingName, 13, new Color(0.82f, 0.92f, 0.86f, 1f));
            nameLabel.alignment = TextAlignmentOptions.Left;
            var nameLayout = nameLabel.gameObject.AddComponent<LayoutElement>();
            nameLayout.flexibleWidth = 1f;
            nameLayout.minHeight = MyShipsListRowHeight;

            // The phase sets the row's look. Failed uses a red status with a dismiss button.
            // Countdown uses 15-point bold text. Every other phase uses 12-point normal text in
            // amber.
            var trackPhase = ShipManufactureSession.Phase;
            bool failed = trackPhase == ShipManufactureTrackPhase.Failed;
            bool countdown = trackPhase == ShipManufactureTrackPhase.Countdown;
            string statusText = ShipManufactureSession.GetPendingRowStatusText();

            Color statusColor = failed
                ? new Color(1f, 0.55f, 0.45f, 1f)
                : new Color(0.95f, 0.78f, 0.35f, 1f);
            var pendingStatus = ServiceUIHelper.CreateText(row.transform, statusText, countdown ? 15 : 12, statusColor);
            pendingStatus.alignment = TextAlignmentOptions.Right;
            pendingStatus.fontStyle = countdown ? FontStyles.Bold : FontStyles.Normal;
            var pendingLayout = pendingStatus.gameObject.AddComponent<LayoutElement>();
            pendingLayout.preferredWidth = 110f;
            pendingLayout.minHeight = MyShipsListRowHeight;
            // Only the countdown phase keeps a reference to its status label; in other phases the
            // field stays null after the redraw.
            if (countdown)
                _pendingManufactureStatusLabel = pendingStatus;

            if (failed) {
                var dismissBtn = CreateSvgIconButton(row.transform, "DismissFailedManufactureBtn",
                    ShipRecycleSvgPath, new Vector2(MyShipsListActionButtonSize, MyShipsListActionButtonSize),
                    () => {
                        // Dismissing a failed manufacture clears the session and asks for the list
                        // again. The new response redraws the list without the pending row.
                        ShipManufactureSession.Clear();
                        RequestAccountShipList();
                    }, out _);
                var dismissLayout = dismissBtn.gameObject.AddComponent<LayoutElement>();
                dismissLayout.preferredWidth = MyShipsListActionButtonSize;
                dismissLayout.preferredHeight = MyShipsListActionButtonSize;
            }
        }

        /// <summary>
        /// The active ship's row is tinted blue and has no action buttons. Other rows get switch
        /// and recycle buttons that capture their own slot id.
        /// </summary>
        void CreateMyShipListRow(int shipSlotId, string displayName, bool isActiveShip) {
            var row = new GameObject("ShipRow");
            row.AddComponent<RectTransform>();
            row.transform.SetParent(_myShipsListContent, false);
            var rowLayout = row.AddComponent<LayoutElement>();
            rowLayout.preferredHeight = MyShipsListRowHeight;
            row.AddComponent<Image>().color = isActiveShip
                ? new Color(0.18f, 0.42f, 0.58f, 0.95f)
                : new Color(0.14f, 0.16f, 0.2f, 0.95f);

            var horizontal = row.AddComponent<HorizontalLayoutGroup>();
            horizontal.padding = new RectOffset(10, 4, 0, 0);
            horizontal.spacing = 6f;
            horizontal.childAlignment = TextAnchor.MiddleLeft;
            horizontal.childControlWidth = true;
            horizontal.childControlHeight = true;
            horizontal.childForceExpandWidth = false;
            horizontal.childForceExpandHeight = false;

            // The "Unnamed Ship" fallback is used only for the label. The recycle handler gets the
            // raw displayName, which may be blank.
            string name = string.IsNullOrWhiteSpace(displayName) ? "Unnamed Ship" : displayName;
            var nameLabel = ServiceUIHelper.CreateText(row.transform, name, 13, Color.white);
            nameLabel.alignment = TextAlignmentOptions.Left;
            var nameLayout = nameLabel.gameObject.AddComponent<LayoutElement>();
            nameLayout.flexibleWidth = 1f;
            nameLayout.minHeight = MyShipsListRowHeight;

            if (!isActiveShip) {
                var switchBtn = CreateSvgIconButton(row.transform, "SwitchActiveShipBtn",
                    ShipSwitchSvgPath, new Vector2(MyShipsListActionButtonSize, MyShipsListActionButtonSize),
                    () => OnSwitchActiveShipClicked(shipSlotId), out _);
                var switchLayout = switchBtn.gameObject.AddComponent<LayoutElement>();
                switchLayout.preferredWidth = MyShipsListActionButtonSize;
                switchLayout.preferredHeight = MyShipsListActionButtonSize;

                var recycleBtn = CreateSvgIconButton(row.transform, "RecycleShipBtn",
                    ShipRecycleSvgPath, new Vector2(MyShipsListActionButtonSize, MyShipsListActionButtonSize),
                    () => OnRecycleShipClicked(shipSlotId, displayName), out _);
                var recycleLayout = recycleBtn.gameObject.AddComponent<LayoutElement>();
                recycleLayout.preferredWidth = MyShipsListActionButtonSize;
                recycleLayout.preferredHeight = MyShipsListActionButtonSize;
            }
        }

        /// <summary>
        /// The icon is inset 6 units inside a gray button. It has raycastTarget off so clicks pass
        /// through to the button. A null onClick leaves the button with no listener, and the icon
        /// image is also returned for later recoloring.
        /// </summary>
        static Button CreateSvgIconButton(Transform parent, string name, string svgResourcePath,
            Vector2 size, Action onClick, out SVGImage iconImage) {
            var buttonObject = new GameObject(name);
            buttonObject.AddComponent<RectTransform>();
            buttonObject.transform.SetParent(parent, false);
            var background = buttonObject.AddComponent<Image>();
            background.color = new Color(0.2f, 0.2f, 0.2f, 1f);
            var button = buttonObject.AddComponent<Button>();
            button.targetGraphic = background;
            if (onClick != null)
                button.onClick.AddListener(() => onClick());
            buttonObject.GetComponent<RectTransform>().sizeDelta = size;

            var iconObject = new GameObject("Icon");
            iconObject.AddComponent<RectTransform>();
            iconObject.transform.SetParent(buttonObject.transform, false);
            iconImage = iconObject.AddComponent<SVGImage>();
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
            var iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(6f, 6f);
            iconRect.offsetMax = new Vector2(-6f, -6f);

            FaSvgDisplay.Apply(iconImage, svgResourcePath, Color.white, false);
            return button;
        }

        void OnRecycleShipClicked(int shipSlotId, string displayName) {
            // Ignores slot ids of zero or less and the active slot, so the active ship can never
            // reach the recycle confirmation popup.
            if (shipSlotId <= 0 || shipSlotId == _activeShipSlotId)
                return;
            ShowRecycleConfirmPopup(shipSlotId, displayName);
        }
    }
}

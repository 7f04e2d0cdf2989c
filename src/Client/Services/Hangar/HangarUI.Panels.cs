using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Localization;
using VelteDor.Shared.Items;
using GridLayoutGroup = UnityEngine.UI.GridLayoutGroup;
using GridLayoutConstraint = UnityEngine.UI.GridLayoutGroup.Constraint;
using HorizontalLayoutGroup = UnityEngine.UI.HorizontalLayoutGroup;
using VerticalLayoutGroup = UnityEngine.UI.VerticalLayoutGroup;
using LayoutElement = UnityEngine.UI.LayoutElement;
using ContentSizeFitter = UnityEngine.UI.ContentSizeFitter;
using Outline = UnityEngine.UI.Outline;
using Shadow = UnityEngine.UI.Shadow;
using ScrollRect = UnityEngine.UI.ScrollRect;
using RectOffset = UnityEngine.RectOffset;
using TextAnchor = UnityEngine.TextAnchor;

namespace VelteDor.Client.Services.Hangar
{
    /// <summary>Hangar / Outfitting — module enhancement panel with editor canvas.</summary>
    public partial class HangarUI : MonoBehaviour
    {
        /// <summary>
        /// Builds the whole hangar window under this component and leaves it ready for use. A
        /// helper canvas is created and parented to this GameObject, so it is disabled and
        /// destroyed along with it. The window panel, its outline and chrome, the browser and
        /// editor panels and a bottom-right resize handle are then added. The default layout is
        /// applied last. _isInitialized is set only after every step succeeds. Any exception is
        /// logged and swallowed, which leaves the flag false and the UI only partly built.
        /// </summary>
        private void CreateUI()
        {
            try
            {
                var canvasGo = ServiceUIHelper.CreateCanvas("HangarCanvas");
                _canvasRoot = canvasGo;
                canvasGo.transform.SetParent(transform);
                // The starting width of 376 equals the resize handler's minimum width set below,
                // so the window opens at its narrowest allowed width.
                _windowRoot = ServiceUIHelper.CreatePanel(canvasGo.transform, "HangarPanel",
                    new Vector2(376f, HangarPanelHeight), ServiceUIHelper.PanelColor);
                var winOutline = _windowRoot.AddComponent<Outline>();
                winOutline.effectColor = ServiceUIHelper.PanelOutline;
                winOutline.effectDistance = new Vector2(2, -2);
                // CloseWindow is handed to the chrome, so the title bar's close control runs it.
                ServiceUIHelper.CreateWindowChrome(_windowRoot, Loc.Get("hangar.title"), ServiceUIHelper.AccentColor, CloseWindow);

                // The browser goes in before the editor. It builds the tab strip on _windowRoot
                // and hosts its content inside that strip.
                CreateModuleBrowserPanel();
                CreateEditorPanel();
                var resizeRight = ServiceUIHelper.CreateResizeHandle(
                    _windowRoot.transform,
                    WindowResizeHandler.ResizeCorner.BottomRight,
                    "ResizeRight");
                // The handle object may not carry a WindowResizeHandler. In that case the field
                // stays null and no minimum size is set.
                _hangarResizeHandler = resizeRight.GetComponent<WindowResizeHandler>();
                if (_hangarResizeHandler != null)
                    _hangarResizeHandler.MinSize = new Vector2(376f, 617f);
                // Runs after both panels exist, because the default layout positions their roots.
                ApplyDefaultHangarPanelLayout();
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[HangarUI] CreateUI Error: {ex}");
            }
        }

        /// <summary>
        /// Builds the tab strip and the browser area under it. Each of the three tabs calls
        /// SetHangarModuleTab with its own tab value. The browser is a dark full-size backdrop
        /// inside the strip's content rect. It holds one child section per view: the ship name row,
        /// the installed and inventory grids, the My Ships list, the paint panel, the sub-tab bar,
        /// the edit-mode filter bar, the finish-edit footer and the leave-warning overlay. The
        /// inventory, My Ships and paint sections and the name row are hidden here, so tab
        /// switching must turn them back on.
        /// </summary>
        private void CreateModuleBrowserPanel()
        {
            _tabBar = Win11WindowChrome.BuildTabStrip(_windowRoot, out var tabStripRt);
            _installedTabBtn = _tabBar.AddTab(Loc.Get("hangar.tab.modules"), () => SetHangarModuleTab(HangarModuleTab.Installed));
            _myShipsTabBtn = _tabBar.AddTab(Loc.Get("hangar.tab.my_ships"), () => SetHangarModuleTab(HangarModuleTab.MyShips));
            _paintTabBtn = _tabBar.AddTab(Loc.Get("hangar.tab.paint"), () => SetHangarModuleTab(HangarModuleTab.Paint));

            var browser = new GameObject("ModuleBrowser", typeof(RectTransform), typeof(Image));
            browser.transform.SetParent(tabStripRt, false);
            // Black at 45% alpha darkens whatever sits behind the browser without hiding it fully.
            browser.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);
            var browserRt = browser.GetComponent<RectTransform>();
            // Zero offsets with anchors from 0 to 1 stretch the browser to exactly fill the tab
            // strip rect.
            browserRt.anchorMin = Vector2.zero;
            browserRt.anchorMax = Vector2.one;
            browserRt.offsetMin = Vector2.zero;
            browserRt.offsetMax = Vector2.zero;

            _shipNameRow = CreateShipNameRow(browser.transform);
            // Both grids use the same helper with three as the count argument. They differ only in
            // name, in the numeric argument 80 versus 102, and in which content and grid fields
            // receive the outputs.
            _installedScrollRoot = CreateModuleGridScroll(
                browser.transform, "InstalledScroll", 3, 80f,
                out _installedListContent, out _installedGrid);
            _installedScrollRt = _installedScrollRoot.GetComponent<RectTransform>();
            _inventoryScrollRoot = CreateModuleGridScroll(
                browser.transform, "InventoryScroll", 3, 102f,
                out _availableListContent, out _inventoryGrid);
            // Only the installed grid stays visible at creation.
            _inventoryScrollRoot.SetActive(false);
            _inventoryScrollRt = _inventoryScrollRoot.GetComponent<RectTransform>();
            _myShipsScrollRoot = CreateMyShipsPanel(browser.transform);
            _myShipsScrollRoot.SetActive(false);
            CreatePaintPanel(browser.transform);
            _moduleSubTabBar = CreateModuleSubTabBar(browser.transform);
            _editModeBar = CreateEditModeFilterBar(browser.transform);
            CreateFinishEditFooter(browser.transform);
            // The overlay is created after its siblings, so it is the last child and uGUI draws it
            // above the other browser sections.
            CreateLeaveWarningOverlay(browser.transform);
            // The row is built first so its label, input and buttons exist for later code, then
            // hidden until a view needs it.
            _shipNameRow.SetActive(false);
        }

        /// <summary>
        /// Builds a 36-unit row anchored to the top of the parent, 8 units down and inset 8 units
        /// on each side (sizeDelta -16). A read-only label and an input field share the same area,
        /// and the input starts hidden. An icon button on the right edge triggers
        /// OnShipNameEditClicked. Both the label and the input stop 34 units short of the right
        /// edge so they do not run under that button.
        /// </summary>
        private GameObject CreateShipNameRow(Transform parent)
        {
            var row = new GameObject("ShipNameRow", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            var rowRt = row.GetComponent<RectTransform>();
            rowRt.anchorMin = new Vector2(0f, 1f);
            rowRt.anchorMax = new Vector2(1f, 1f);
            rowRt.pivot = new Vector2(0.5f, 1f);
            rowRt.anchoredPosition = new Vector2(0, -8);
            rowRt.sizeDelta = new Vector2(-16, 36f);

            _shipNameDisplayLabel = ServiceUIHelper.CreateText(row.transform, string.Empty, 16, Color.white);
            _shipNameDisplayLabel.alignment = TextAlignmentOptions.Center;
            var displayRt = _shipNameDisplayLabel.rectTransform;
            displayRt.anchorMin = Vector2.zero;
            displayRt.anchorMax = Vector2.one;
            // The label's left inset is MyShipsListRowHeight and its right inset is 34, while the
            // input below starts at the row's left edge.
            displayRt.offsetMin = new Vector2(MyShipsListRowHeight, 0f);
            displayRt.offsetMax = new Vector2(-34f, 0f);

            var inputGo = ServiceUIHelper.CreateInputField(
                row.transform, "ShipNameInput", Loc.Get("hangar.ship_name.placeholder"));
            _shipNameInput = inputGo.GetComponent<TMP_InputField>();
            var inputRt = inputGo.GetComponent<RectTransform>();
            inputRt.anchorMin = Vector2.zero;
            inputRt.anchorMax = Vector2.one;
            inputRt.offsetMin = new Vector2(0f, 0f);
            inputRt.offsetMax = new Vector2(-34f, 0f);
            // The field accepts at most 30 characters.
            _shipNameInput.characterLimit = 30;
            // Delegate.Combine adds the ship-name validator to any validator already set, or uses
            // it alone if none is set. For a combined delegate that returns a value, the last one
            // added decides the result, so ValidateShipNameInputChar has the final say on each
            // character.
            _shipNameInput.onValidateInput = (TMP_InputField.OnValidateInput)Delegate.Combine(
                _shipNameInput.onValidateInput,
                new TMP_InputField.OnValidateInput(ValidateShipNameInputChar));
            // Submitting the field, for example with Enter, commits the edit. The submitted string
            // is ignored, so CommitShipNameEdit must read the text itself.
            _shipNameInput.onSubmit.AddListener(_ => CommitShipNameEdit());
            _shipNameInput.gameObject.SetActive(false);

            var editBtn = CreateSvgIconButton(
                row.transform, "ShipNameEditBtn", ShipNameEditSvgPath,
                new Vector2(ShipNameEditIconSize, ShipNameEditIconSize),
                OnShipNameEditClicked, out _shipNameEditIcon);
            var editRt = editBtn.GetComponent<RectTransform>();
            // The anchor and pivot are both at the right-middle with no offset, so the button's
            // right edge sits flush with the row's right edge, centred vertically.
            editRt.anchorMin = new Vector2(1f, 0.5f);
            editRt.anchorMax = new Vector2(1f, 0.5f);
            editRt.pivot = new Vector2(1f, 0.5f);
            editRt.anchoredPosition = Vector2.zero;

            // The status text is a light red and starts empty.
            _shipNameStatusLabel = ServiceUIHelper.CreateText(row.transform, string.Empty, 11,
                new Color(1f, 0.45f, 0.45f, 1f));
            var statusRt = _shipNameStatusLabel.rectTransform;
            // With anchors on the row's bottom edge, a top pivot and a y of -2, this 14-unit label
            // hangs just below the row, outside the row's own rect.
            statusRt.anchorMin = new Vector2(0f, 0f);
            statusRt.anchorMax = new Vector2(1f, 0f);
            statusRt.pivot = new Vector2(0.5f, 1f);
            statusRt.anchoredPosition = new Vector2(0f, -2f);
            statusRt.sizeDelta = new Vector2(0f, 14f);
            _shipNameStatusLabel.alignment = TextAlignmentOptions.TopLeft;
            return row;
        }

        /// <summary>
        /// Builds a top-anchored row one grid cell tall. On the left, 8 units in, is a cell-sized
        /// drop slot with a centred icon. The label and three action buttons sit in a column
        /// starting 94 units from the left. All three buttons start hidden. Save and Build share
        /// the same spot at y -28, and Preview sits below at y -60.
        /// </summary>
        private GameObject CreateBlueprintInsertRow(Transform parent)
        {
            var row = new GameObject("BlueprintInsertRow", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            var rowRt = row.GetComponent<RectTransform>();
            rowRt.anchorMin = new Vector2(0f, 1f);
            rowRt.anchorMax = new Vector2(1f, 1f);
            rowRt.pivot = new Vector2(0.5f, 1f);
            rowRt.anchoredPosition = new Vector2(0, -8);
            rowRt.sizeDelta = new Vector2(0, ModuleGridCellH);

            var slotGo = new GameObject("BlueprintSlot", typeof(RectTransform), typeof(Image), typeof(HangarBlueprintSlot));
            slotGo.transform.SetParent(row.transform, false);
            var slotRt = slotGo.GetComponent<RectTransform>();
            slotRt.anchorMin = new Vector2(0f, 1f);
            slotRt.anchorMax = new Vector2(0f, 1f);
            slotRt.pivot = new Vector2(0f, 1f);
            slotRt.anchoredPosition = new Vector2(8, 0);
            slotRt.sizeDelta = new Vector2(ModuleGridCellW, ModuleGridCellH);
            var slotImg = slotGo.GetComponent<Image>();
            var slotColor = new Color(0.14f, 0.16f, 0.20f, 0.95f);
            // The same color is passed to SetNormalColor below, so the slot handler has the
            // resting color it should return to.
            slotImg.color = slotColor;
            // The slot image has to receive raycasts for drops and clicks to reach
            // HangarBlueprintSlot.
            slotImg.raycastTarget = true;
            var dropHandler = slotGo.GetComponent<HangarBlueprintSlot>();
            dropHandler.OnBlueprintPlaced = OnBlueprintPlaced;
            // This lambda reads _slotBlueprintItem on every call, so the handler always sees the
            // current slot state, not the state when the row was built.
            dropHandler.IsSlotEmpty = () => _slotBlueprintItem == null;
            dropHandler.OnEmptySlotClicked = OnBlueprintSlotEmptyClicked;
            dropHandler.SetNormalColor(slotColor);

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(slotGo.transform, false);
            var iconRt = icon.GetComponent<RectTransform>();
            iconRt.anchorMin = new Vector2(0.5f, 0.5f);
            iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.anchoredPosition = Vector2.zero;
            iconRt.sizeDelta = new Vector2(56f, 56f);
            _blueprintSlotIcon = icon.GetComponent<Image>();
            _blueprintSlotIcon.preserveAspect = true;
            _blueprintSlotIcon.color = Color.white;
            // The icon ignores raycasts so pointer and drop events pass through to the slot image
            // beneath it. It stays disabled until something turns it on.
            _blueprintSlotIcon.raycastTarget = false;
            _blueprintSlotIcon.enabled = false;

            var labelTmp = ServiceUIHelper.CreateText(row.transform, Loc.Get("hangar.blueprint.insert"), 13,
                new Color(0.82f, 0.88f, 0.94f, 1f));
            labelTmp.alignment = TextAlignmentOptions.TopLeft;
            // NoWrap keeps the label on one line inside its 160 by 24 rect.
            labelTmp.textWrappingMode = TextWrappingModes.NoWrap;
            labelTmp.raycastTarget = false;
            var labelRt = labelTmp.rectTransform;
            labelRt.anchorMin = new Vector2(0f, 1f);
            labelRt.anchorMax = new Vector2(0f, 1f);
            labelRt.pivot = new Vector2(0f, 1f);
            labelRt.anchoredPosition = new Vector2(94, 0);
            labelRt.sizeDelta = new Vector2(160, 24);

            _blueprintSaveBtn = ServiceUIHelper.CreateButton(row.transform, "SaveCurrent",
                Loc.Get("hangar.blueprint.save_current"), new Vector2(118, 32), OnSaveCurrentBlueprint);
            var saveRt = _blueprintSaveBtn.GetComponent<RectTransform>();
            saveRt.anchorMin = new Vector2(0f, 1f);
            saveRt.anchorMax = new Vector2(0f, 1f);
            saveRt.pivot = new Vector2(0f, 1f);
            saveRt.anchoredPosition = new Vector2(94, -28);
            _blueprintSaveBtn.gameObject.SetActive(false);

            _blueprintBuildBtn = ServiceUIHelper.CreateButton(row.transform, "BuildShip",
                Loc.Get("hangar.blueprint.build_ship"), new Vector2(118f, MyShipsListActionButtonSize),
                OnBuildShipFromBlueprint);
            var buildRt = _blueprintBuildBtn.GetComponent<RectTransform>();
            buildRt.anchorMin = new Vector2(0f, 1f);
            buildRt.anchorMax = new Vector2(0f, 1f);
            buildRt.pivot = new Vector2(0f, 1f);
            // This uses the same anchored position as the save button, so both occupy the same
            // rectangle.
            buildRt.anchoredPosition = new Vector2(94, -28);
            _blueprintBuildBtn.gameObject.SetActive(false);

            _blueprintPreviewBtn = ServiceUIHelper.CreateButton(row.transform, "PreviewBlueprint",
                Loc.Get("hangar.blueprint.ship_preview"), new Vector2(118f, MyShipsListActionButtonSize),
                OnPreviewBlueprint);
            var previewRt = _blueprintPreviewBtn.GetComponent<RectTransform>();
            previewRt.anchorMin = new Vector2(0f, 1f);
            previewRt.anchorMax = new Vector2(0f, 1f);
            previewRt.pivot = new Vector2(0f, 1f);
            previewRt.anchoredPosition = new Vector2(94, -60);
            _blueprintPreviewBtn.gameObject.SetActive(false);
            return row;
        }

        /// <summary>
        /// Highlights the tab button that matches _activeModuleTab. It returns without doing
        /// anything if the tab strip was never built, for example when CreateUI failed early.
        /// </summary>
        private void RefreshHangarModuleTabs()
        {
            if (_tabBar == null)
                return;
            // Installed maps to the Modules tab and Paint maps to the Paint tab. Any other value
            // falls through to My Ships, so a new enum value would silently highlight My Ships.
            var activeTabBtn = _activeModuleTab == HangarModuleTab.Installed
                ? _installedTabBtn
                : _activeModuleTab == HangarModuleTab.Paint
                    ? _paintTabBtn
                    : _myShipsTabBtn;
            _tabBar.SetActiveTab(activeTabBtn);
        }

        // ---------------------------------------------------------------
        // Paint customization panel
        // ---------------------------------------------------------------

        private void CreatePaintPanel(Transform parent)
        {
            // Upper section: hull list
            _paintScrollRoot = new GameObject("PaintScroll", typeof(RectTransform), typeof(Image));
            // The paint panel splits the browser into two sections. The upper section runs from
            // 52% of the height to the top and holds a three-column scrolling grid. The lower
            // section fills the bottom half and holds the color editor: a title, three color-slot
            // tabs, a picker area and a save footer.
            _paintScrollRoot.transform.SetParent(parent, false);
            _paintScrollRoot.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.15f);
            var scrollRt = _paintScrollRoot.GetComponent<RectTransform>();
            scrollRt.anchorMin = new Vector2(0f, 0.52f);
            scrollRt.anchorMax = new Vector2(1f, 1f);
            // A 4-unit inset on every side keeps the list off the browser edges.
            scrollRt.offsetMin = new Vector2(4, 4);
            scrollRt.offsetMax = new Vector2(-4, -4);

            var paintContentGo = ServiceUIHelper.CreateScrollView(_paintScrollRoot.transform, "PaintList", Vector2.zero);
            _paintListContent = paintContentGo.transform;

            // The rect two levels above the content is stretched to fill the paint scroll root. If
            // it has no RectTransform, the helper's sizing is left unchanged.
            var paintVp = paintContentGo.transform.parent.parent.GetComponent<RectTransform>();
            if (paintVp != null)
            {
                paintVp.anchorMin = Vector2.zero;
                paintVp.anchorMax = Vector2.one;
                paintVp.offsetMin = Vector2.zero;
                paintVp.offsetMax = Vector2.zero;
            }

            // The grid uses the module grid's cell size with 6-unit spacing and 4-unit padding,
            // and it is fixed at three columns.
            var paintGrid = paintContentGo.gameObject.AddComponent<GridLayoutGroup>();
            paintGrid.cellSize = new Vector2(ModuleGridCellW, ModuleGridCellH);
            paintGrid.spacing = new Vector2(6f, 6f);
            paintGrid.padding = new RectOffset(4, 4, 4, 4);
            paintGrid.constraint = GridLayoutConstraint.FixedColumnCount;
            paintGrid.constraintCount = 3;
            paintGrid.childAlignment = TextAnchor.UpperLeft;
            // Sizing the content to its preferred height makes it grow with its rows, which is
            // what lets the scroll view scroll. With four items there are two rows, giving a
            // height of 4 + 4 + 2 × ModuleGridCellH + 6.
            var paintFitter = paintContentGo.gameObject.AddComponent<ContentSizeFitter>();
            paintFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Lower section: paint color editor
            _paintDetailRoot = new GameObject("PaintDetail", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            _paintDetailRoot.transform.SetParent(parent, false);
            _paintDetailRoot.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            var detailRt = _paintDetailRoot.GetComponent<RectTransform>();
            // The top edge sits at 50% minus 4 units. Together with the upper section's 52% anchor
            // and 4-unit inset, this leaves a small gap between the two sections.
            detailRt.anchorMin = new Vector2(0f, 0f);
            detailRt.anchorMax = new Vector2(1f, 0.5f);
            detailRt.offsetMin = new Vector2(8f, 8f);
            detailRt.offsetMax = new Vector2(-8f, -4f);

            _paintModuleTitle = ServiceUIHelper.CreateText(_paintDetailRoot.transform,
                Loc.Get("hangar.paint.select_module"), 13, Color.white);
            _paintModuleTitle.alignment = TextAlignmentOptions.TopLeft;
            var titleRt = _paintModuleTitle.rectTransform;
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.anchoredPosition = new Vector2(0f, -4f);
            titleRt.sizeDelta = new Vector2(-8f, 20f);

            var tabsGo = new GameObject("PaintColorTabs", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            tabsGo.transform.SetParent(_paintDetailRoot.transform, false);
            _paintColorTabStrip = tabsGo.transform;
            var tabsRt = tabsGo.GetComponent<RectTransform>();
            tabsRt.anchorMin = new Vector2(0f, 1f);
            tabsRt.anchorMax = new Vector2(1f, 1f);
            tabsRt.pivot = new Vector2(0.5f, 1f);
            tabsRt.anchoredPosition = new Vector2(0f, -24f);
            // The tab strip starts 24 units below the top, just under the 20-unit title, and is
            // MyShipsListActionButtonSize tall.
            tabsRt.sizeDelta = new Vector2(-8f, MyShipsListActionButtonSize);
            var tabsHlg = tabsGo.GetComponent<HorizontalLayoutGroup>();
            tabsHlg.spacing = 4f;
            tabsHlg.childAlignment = TextAnchor.MiddleLeft;
            // The strip neither sizes nor stretches its children, so each tab keeps the size
            // CreatePaintColorTab gives it.
            tabsHlg.childControlWidth = false;
            tabsHlg.childControlHeight = false;
            tabsHlg.childForceExpandWidth = false;
            tabsHlg.childForceExpandHeight = false;
            // The tabs pass slot indices 0, 1 and 2 to SelectPaintColorSlot.
            _paintColorTab1 = CreatePaintColorTab(tabsGo.transform, Loc.Get("hangar.paint.color_1"), () => SelectPaintColorSlot(0));
            _paintColorTab2 = CreatePaintColorTab(tabsGo.transform, Loc.Get("hangar.paint.color_2"), () => SelectPaintColorSlot(1));
            _paintColorTab3 = CreatePaintColorTab(tabsGo.transform, Loc.Get("hangar.paint.color_3"), () => SelectPaintColorSlot(2));

            var pickerGo = new GameObject("PaintPicker", typeof(RectTransform), typeof(VerticalLayoutGroup));
            pickerGo.transform.SetParent(_paintDetailRoot.transform, false);
            _paintPickerRoot = pickerGo.transform;
            var pickerRt = pickerGo.GetComponent<RectTransform>();
            pickerRt.anchorMin = new Vector2(0f, 0f);
            pickerRt.anchorMax = new Vector2(1f, 1f);
            // The picker fills the editor except for 66 units at the bottom, which the footer
            // occupies, and 56 units at the top, which the title and tabs occupy.
            pickerRt.offsetMin = new Vector2(4f, 66f);
            pickerRt.offsetMax = new Vector2(-4f, -56f);
            var pickerVlg = pickerGo.GetComponent<VerticalLayoutGroup>();
            pickerVlg.spacing = 4f;
            pickerVlg.childAlignment = TextAnchor.UpperLeft;
            // Children are stretched to the full picker width but keep their own heights, stacked
            // from the top with 4-unit gaps.
            pickerVlg.childControlWidth = true;
            pickerVlg.childControlHeight = false;
            pickerVlg.childForceExpandWidth = true;
            pickerVlg.childForceExpandHeight = false;

            var footerGo = new GameObject("PaintSaveFooter", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            footerGo.transform.SetParent(_paintDetailRoot.transform, false);
            var footerRt = footerGo.GetComponent<RectTransform>();
            // The footer is a band along the bottom edge from y 6 to y 66, which is 60 units tall.
            // This matches the 66-unit bottom offset of the picker.
            footerRt.anchorMin = new Vector2(0f, 0f);
            footerRt.anchorMax = new Vector2(1f, 0f);
            footerRt.pivot = new Vector2(0.5f, 0f);
            footerRt.offsetMin = new Vector2(0f, 6);
            footerRt.offsetMax = new Vector2(0f, 66f);
            var footerLayout = footerGo.GetComponent<LayoutElement>();
            footerLayout.minHeight = PaintSaveFooterHeight;
            footerLayout.preferredHeight = PaintSaveFooterHeight;
            // The stack is 2 padding, a 14-unit status line, 2 spacing, a 32-unit save cluster and
            // 4 padding. That totals 54 units and fits inside the 60-unit band.
            var footerVlg = footerGo.GetComponent<VerticalLayoutGroup>();
            footerVlg.spacing = 2f;
            footerVlg.padding = new RectOffset(4, 4, 2, 4);
            footerVlg.childAlignment = TextAnchor.MiddleCenter;
            footerVlg.childControlWidth = true;
            footerVlg.childControlHeight = false;
            footerVlg.childForceExpandWidth = true;
            footerVlg.childForceExpandHeight = false;

            _paintSaveStatusLabel = ServiceUIHelper.CreateText(footerGo.transform, string.Empty, 13,
                new Color(1f, 0.55f, 0.45f, 1f));
            _paintSaveStatusLabel.alignment = TextAlignmentOptions.Center;
            // NoWrap keeps the status on its single 14-unit line.
            _paintSaveStatusLabel.textWrappingMode = TextWrappingModes.NoWrap;
            var statusLayout = _paintSaveStatusLabel.gameObject.AddComponent<LayoutElement>();
            statusLayout.minHeight = 14f;
            statusLayout.preferredHeight = 14f;

            var saveBarGo = new GameObject("PaintSaveCluster", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            saveBarGo.transform.SetParent(footerGo.transform, false);
            var saveBarHlg = saveBarGo.GetComponent<HorizontalLayoutGroup>();
            saveBarHlg.spacing = 6f;
            saveBarHlg.childAlignment = TextAnchor.MiddleCenter;
            // This layout group only positions its children and never resizes them, so each child
            // needs its own size set: the button's size, the icon's sizeDelta and the label's
            // rect.
            saveBarHlg.childControlWidth = false;
            saveBarHlg.childControlHeight = false;
            saveBarHlg.childForceExpandWidth = false;
            saveBarHlg.childForceExpandHeight = false;
            var saveBarFooterLayout = saveBarGo.AddComponent<LayoutElement>();
            saveBarFooterLayout.minHeight = 32f;
            saveBarFooterLayout.preferredHeight = 32f;

            _paintSaveBtn = ServiceUIHelper.CreateButton(saveBarGo.transform, "PaintSaveBtn",
                Loc.Get("hangar.paint.save"), new Vector2(96f, 32f), OnPaintSaveClicked);

            var saveCrGo = new GameObject("PaintSaveCrIcon", typeof(RectTransform), typeof(Image));
            saveCrGo.transform.SetParent(saveBarGo.transform, false);
            _paintSaveCreditIcon = saveCrGo.GetComponent<Image>();
            _paintSaveCreditIcon.preserveAspect = true;
            _paintSaveCreditIcon.raycastTarget = false;
            _paintSaveCreditIcon.color = Color.white;
            var creditLayoutEl = saveCrGo.AddComponent<LayoutElement>();
            creditLayoutEl.minWidth = PaintSaveCreditIconSize;
            creditLayoutEl.preferredWidth = PaintSaveCreditIconSize;
            creditLayoutEl.minHeight = PaintSaveCreditIconSize;
            creditLayoutEl.preferredHeight = PaintSaveCreditIconSize;
            // Without this explicit sizeDelta, the icon would keep its default rect size, because
            // the cluster does not size children from their LayoutElement.
            saveCrGo.GetComponent<RectTransform>().sizeDelta = new Vector2(PaintSaveCreditIconSize, PaintSaveCreditIconSize);

            _paintSavePriceLabel = ServiceUIHelper.CreateText(saveBarGo.transform, string.Empty, 16,
                new Color(1f, 0.88f, 0.35f, 1f));
            // The price is drawn in bold gold next to the credit icon and starts empty until it is
            // filled in.
            _paintSavePriceLabel.fontStyle = FontStyles.Bold;
            _paintSavePriceLabel.alignment = TextAlignmentOptions.Left;
            _paintSavePriceLabel.textWrappingMode = TextWrappingModes.NoWrap;
            var priceLayout = _paintSavePriceLabel.gameObject.AddComponent<LayoutElement>();
            priceLayout.minWidth = 20f;
            priceLayout.preferredWidth = MyShipsListActionButtonSize;

            // Both paint sections start hidden and are shown only when the Paint tab is selected.
            _paintScrollRoot.SetActive(false);
            _paintDetailRoot.SetActive(false);
        }

    }
}

/*
 * Edits the hangar ship's modules in two lists: _committedModules holds the server's layout, and
 * _currentModules is the working copy that the local ship shows through BuildCurrentDna and
 * UpdateVisuals. Entering edit mode opens a session. Each module added from stock, craft or store
 * gets an EditEntry that records its source, and committed modules that are removed go to
 * _pendingRefunds. The editor works on one module at a time and keeps a snapshot so Cancel can
 * restore it; a DNA apply rebuilds the module objects, so the gizmo is reattached one frame later.
 * The same window also handles the ship name, the add and recycle popups, switching ships, the
 * blueprint slot (save, preview, build) and the paint tab, which saves a recolour by syncing the
 * working DNA and waiting for a console response.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.VectorGraphics;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Crafting;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Icons;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.Hangar
{
    /// <summary>
    /// Module editor, edit session, ship name, popups, blueprint slot and paint handlers of the
    /// hangar window.
    /// </summary>
    public partial class HangarUI : MonoBehaviour
    {
        /// <summary>
        /// CreateBar uses this top and this height for both the sub-tab bar and the edit-mode
        /// filter bar, so the two share one strip. SetEditMode shows only one of them at a time.
        /// </summary>
        private const float SubTabBarTop = 46f;
        private const float SubTabBarHeight = 30f;
        /// <summary>
        /// The footer height also sets the bottom offset of the module grids in
        /// CreateFinishEditFooter, so changing it moves both.
        /// </summary>
        private const float FinishFooterHeight = 40f;
        /// <summary>
        /// CreateAxisRows uses this as each row's height and as the stacking step. With 6 of
        /// spacing, X sits at 0, Y at 36 and Z at 72.
        /// </summary>
        private const float EditorRowHeight = 30f;

        /// <summary>Session entry added for each module installed in this edit session.</summary>
        private readonly Dictionary<ShipModuleData, EditEntry> _entryByModule = new Dictionary<ShipModuleData, EditEntry>();
        /// <summary>
        /// Set by a successful blueprint save and consumed in OnServerInventoryUpdated once a stack
        /// with this id shows up. While it is set, the slot is not re-resolved against its old
        /// stack.
        /// </summary>
        private string _pendingBlueprintStackId;
        /// <summary>
        /// True while the local ship shows a blueprint's DNA instead of the working list.
        /// OnPreviewBlueprint uses it as a toggle, and a revert, a ship swap or EndBlueprintPreview
        /// clears it.
        /// </summary>
        private bool _blueprintPreviewActive;

        // ---------------------------------------------------------------
        // Module lists
        // ---------------------------------------------------------------

        /// <summary>Deep copy, so edits to the result never touch the source modules.</summary>
        private static List<ShipModuleData> CloneModuleList(List<ShipModuleData> modules)
        {
            // The capacity counts null entries too, but the loop skips them, so the copy can be
            // shorter. Three entries with one null give two clones. A null input returns an empty
            // list, never null.
            var copy = new List<ShipModuleData>(modules != null ? modules.Count : 0);
            if (modules == null)
                return copy;
            foreach (var module in modules)
            {
                if (module != null)
                    copy.Add(CloneModule(module));
            }
            return copy;
        }

        /// <summary>
        /// Copies exactly these eleven fields into a new instance. The argument must not be null,
        /// and anything else on ShipModuleData is not carried into the clone.
        /// </summary>
        private static ShipModuleData CloneModule(ShipModuleData m)
        {
            return new ShipModuleData
            {
                PrefabName = m.PrefabName,
                Size = m.Size,
                ColorPrimary = m.ColorPrimary,
                ColorSecondary = m.ColorSecondary,
                ColorAccent = m.ColorAccent,
                PosX = m.PosX, PosY = m.PosY, PosZ = m.PosZ,
                RotX = m.RotX, RotY = m.RotY, RotZ = m.RotZ
            };
        }

        /// <summary>
        /// Writes into the existing instance instead of replacing it. That keeps references to it
        /// valid: the _entryByModule key, the editor's _editingModule and the scene lookup by
        /// module. CancelEditor relies on this to restore a snapshot.
        /// </summary>
        private static void CopyModuleValues(ShipModuleData from, ShipModuleData to)
        {
            to.PrefabName = from.PrefabName;
            to.Size = from.Size;
            to.ColorPrimary = from.ColorPrimary;
            to.ColorSecondary = from.ColorSecondary;
            to.ColorAccent = from.ColorAccent;
            to.PosX = from.PosX; to.PosY = from.PosY; to.PosZ = from.PosZ;
            to.RotX = from.RotX; to.RotY = from.RotY; to.RotZ = from.RotZ;
        }

        /// <summary>
        /// Internal modules have no visual model, so their transform means nothing; it is zeroed
        /// so DNA comparisons (paint pricing matches by position) stay stable.
        /// </summary>
        private static void NormalizeInternalModuleTransforms(List<ShipModuleData> modules)
        {
            if (modules == null)
                return;
            foreach (var m in modules)
            {
                // Only modules without a visual model are zeroed. Placed hull modules keep their
                // transforms.
                if (m == null || LocalShipUtility.ModuleHasVisualModel(m))
                    continue;
                m.PosX = m.PosY = m.PosZ = 0f;
                m.RotX = m.RotY = m.RotZ = 0f;
            }
        }

        public bool IsModule(int definitionId)
        {
            // An unknown definition id gives null, so it counts as not a module.
            ItemDefinition def = ItemDatabase.GetItem(definitionId);
            return def != null && def.Type == ItemType.Module;
        }

        private void RefreshLists()
        {
            // The countdown is checked first, so a ship still in its edit cooldown keeps the
            // once-per-second redraw going. The paint tab is rebuilt only while it is the visible
            // tab.
            EnsureModuleEditCountdown();
            RenderInstalledList();
            RenderSourceList();
            UpdateFinishButton();
            if (_activeModuleTab == HangarModuleTab.Paint)
                RefreshPaintTab();
        }

        private void RenderInstalledList()
        {
            if (_installedListContent == null)
                return;
            // Destroy takes effect at the end of the frame, so the old cells still exist while the
            // new ones are built.
            foreach (Transform child in _installedListContent)
                Destroy(child.gameObject);

            // The scroll target is cleared, then set only when the module named in
            // _pendingScrollModule gets a cell. The request is consumed afterwards even when no
            // cell matched, so it never carries over to a later redraw.
            _pendingScrollCellRt = null;
            foreach (var module in GetModulesInDnaOrder())
            {
                bool isInternal = !LocalShipUtility.ModuleHasVisualModel(module);
                // Outside edit mode only the active sub-tab's kind is listed. An internal module
                // under the Structural tab gives isInternal true against false and is skipped. In
                // edit mode every installed module is listed.
                if (isInternal != (_activeModuleSubTab == ModuleSubTab.Internal) && !_editModeActive)
                    continue;

                ItemDefinition def = ItemDatabase.GetItemByName(module.PrefabName);
                var target = module;
                // An unknown prefab name gives definition id 0, so the cell gets no icon and shows
                // the prefab name. The cell is highlighted when its module is being edited or has
                // the camera focus.
                var cell = CreateModuleCell(_installedListContent, def != null ? def.Id : 0,
                    def != null ? def.Name : module.PrefabName, $"S{module.Size}",
                    ReferenceEquals(module, _editingModule) || ReferenceEquals(module, _cameraFocusedModule),
                    () => OnInstalledModuleClicked(target));
                if (ReferenceEquals(module, _pendingScrollModule))
                    _pendingScrollCellRt = cell;
            }
            _pendingScrollModule = null;
        }

        /// <summary>Stock, craft or store modules the edit session can install.</summary>
        private void RenderSourceList()
        {
            if (_availableListContent == null)
                return;
            foreach (Transform child in _availableListContent)
                Destroy(child.gameObject);
            // The grid is cleared before this check, so leaving edit mode or choosing the
            // Installed filter leaves it empty.
            if (!_editModeActive || _editModeFilter == ModuleBrowserFilter.Installed)
                return;

            InventoryManager igm = InventoryManager.Instance;
            if (_editModeFilter == ModuleBrowserFilter.Stock && igm?.Items != null)
            {
                string provider = igm.CurrentServiceProviderId;
                foreach (var item in igm.Items)
                {
                    if (item == null || item.Quantity <= 0 || !IsModule(item.DefinitionId))
                        continue;
                    // An item in storage owned by a different provider is skipped. Items with no
                    // provider entry, or an empty one, stay listed.
                    string itemProvider = igm.StorageProviders.TryGetValue(item.StorageId, out var p) ? p : null;
                    if (!string.IsNullOrEmpty(itemProvider) && itemProvider != provider)
                        continue;
                    // Units already taken by this session's entries from the same stack are
                    // subtracted. A stack of 3 with two modules installed from it shows "x1"; with
                    // three installed it is skipped.
                    int left = item.Quantity - ReservedUnits(item.DefinitionId, item.StorageId);
                    if (left <= 0)
                        continue;
                    // IsModule has already confirmed this definition exists, so def.Name is
                    // reached only for a known item.
                    var def = ItemDatabase.GetItem(item.DefinitionId);
                    string storageId = item.StorageId;
                    int defId = item.DefinitionId;
                    CreateModuleCell(_availableListContent, defId, def.Name, $"x{left}", false,
                        () => BeginInstallModule(defId, storageId));
                }
            }
            else if (_editModeFilter == ModuleBrowserFilter.Craft)
            {
                CraftingStatePacket craftState = CraftingClient.Instance?.CurrentState;
                // Without a crafting state the loop runs over an empty list and no craft cells
                // appear.
                foreach (int defId in craftState?.UnlockedModuleDefinitionIds ?? new List<int>())
                {
                    var def = ItemDatabase.GetItem(defId);
                    if (def == null || def.Type != ItemType.Module)
                        continue;
                    // Milliseconds are truncated to whole seconds. 95000 ms becomes 95 s and reads
                    // "1m 35s"; 45000 ms reads "45s". The "Craft" storage id marks the session
                    // entry as crafted.
                    long sec = CraftingConstants.GetCraftDurationMs(def) / 1000;
                    int id = defId;
                    CreateModuleCell(_availableListContent, defId, def.Name,
                        sec >= 60 ? $"{sec / 60}m {sec % 60}s" : $"{sec}s", false,
                        () => BeginInstallModule(id, "Craft"));
                }
            }
            else if (_editModeFilter == ModuleBrowserFilter.Store)
            {
                // Each module listing becomes a cell priced in credits, and installing it records
                // "Store" as the source.
                foreach (StoreListingDto listing in Client.Services.Store.StoreUI.CurrentListings)
                {
                    if (listing == null || !IsModule(listing.DefinitionId))
                        continue;
                    var def = ItemDatabase.GetItem(listing.DefinitionId);
                    int id = listing.DefinitionId;
                    CreateModuleCell(_availableListContent, id, def.Name, $"{listing.PriceCredits} Cr", false,
                        () => BeginInstallModule(id, "Store"));
                }
            }
        }

        /// <summary>
        /// Sums Quantity over session entries with the same definition and storage id.
        /// AddSessionEntry always sets Quantity to 1, so the result is the number of modules taken
        /// from that stack in this session.
        /// </summary>
        private int ReservedUnits(int definitionId, string storageId)
        {
            int used = 0;
            foreach (EditEntry entry in _editSessionEntries)
            {
                if (entry.DefinitionId == definitionId && entry.StorageId == storageId)
                    used += entry.Quantity;
            }
            return used;
        }

        /// <summary>Icon cell of the module grids: icon, name and a small caption.</summary>
        private RectTransform CreateModuleCell(Transform parent, int definitionId, string name, string caption,
            bool selected, Action onClick)
        {
            var cell = new GameObject("ModuleCell", typeof(RectTransform), typeof(Image), typeof(Button));
            cell.transform.SetParent(parent, false);
            var bg = cell.GetComponent<Image>();
            // The blue background marks a selected cell; the rest use the dark grey.
            bg.color = selected ? new Color(0.18f, 0.42f, 0.58f, 0.95f) : new Color(0.14f, 0.16f, 0.2f, 0.95f);
            var btn = cell.GetComponent<Button>();
            btn.targetGraphic = bg;
            btn.onClick.AddListener(() => onClick());

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(cell.transform, false);
            var iconRt = icon.GetComponent<RectTransform>();
            // The icon is anchored to the top centre, 4 below the top edge, as a square of
            // ModuleGridIconSize.
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 1f);
            iconRt.pivot = new Vector2(0.5f, 1f);
            iconRt.anchoredPosition = new Vector2(0f, -4f);
            iconRt.sizeDelta = new Vector2(ModuleGridIconSize, ModuleGridIconSize);
            var iconImg = icon.GetComponent<Image>();
            iconImg.preserveAspect = true;
            iconImg.raycastTarget = false;
            // Definition id 0, used for unknown modules, leaves the icon image empty.
            if (definitionId > 0 && InventoryManager.Instance != null)
                InventoryManager.Instance.ApplyItemIcon(iconImg, definitionId);

            var label = ServiceUIHelper.CreateText(cell.transform, name ?? string.Empty, 10, Color.white);
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
            var labelRt = label.rectTransform;
            // The name sits 14 above the bottom edge and is 14 high. The caption sits 1 above the
            // bottom and is 13 high, so they stack as caption from 1 to 14 and name from 14 to 28.
            // Both are inset 2 on each side.
            labelRt.anchorMin = new Vector2(0f, 0f);
            labelRt.anchorMax = new Vector2(1f, 0f);
            labelRt.pivot = new Vector2(0.5f, 0f);
            labelRt.anchoredPosition = new Vector2(0f, 14f);
            labelRt.sizeDelta = new Vector2(-4f, 14f);

            var cap = ServiceUIHelper.CreateText(cell.transform, caption ?? string.Empty, 10, new Color(1f, 0.88f, 0.35f, 1f));
            cap.alignment = TextAlignmentOptions.Center;
            cap.raycastTarget = false;
            var capRt = cap.rectTransform;
            capRt.anchorMin = new Vector2(0f, 0f);
            capRt.anchorMax = new Vector2(1f, 0f);
            capRt.pivot = new Vector2(0.5f, 0f);
            capRt.anchoredPosition = new Vector2(0f, 1f);
            capRt.sizeDelta = new Vector2(-4f, 13f);
            // The cell's RectTransform is returned so RenderInstalledList can keep it as the
            // scroll target.
            return cell.GetComponent<RectTransform>();
        }

        private void OnInstalledModuleClicked(ShipModuleData module)
        {
            // Outside edit mode a click only frames the module; the editor needs an edit session.
            if (!_editModeActive)
            {
                // The list is redrawn so the focused module's cell takes the selected colour.
                _cameraFocusedModule = module;
                FocusCameraOnModule(module);
                RenderInstalledList();
                return;
            }

            // An installed module opens as an existing module with no install source, so Cancel
            // restores its snapshot instead of removing it.
            OpenEditor(module, false, null);
        }

        private void FocusCameraOnModule(ShipModuleData module)
        {
            ShipCamera cam = ShipCamera.Active;
            if (cam == null || module == null)
                return;
            // The module is found by its DNA index together with the module itself. When no scene
            // object matches, the camera drops its hangar focus point instead of keeping a stale
            // one.
            if (LocalShipUtility.TryFindLocalModuleByDnaIndex(GetDnaIndex(module), module, out Transform t) && t != null)
                cam.CenterLockedInspectionOn(t.position);
            else
                cam.ClearHangarFocusPoint();
        }

        /// <summary>Shows the working module list on the local ship (hangar preview).</summary>
        private void UpdateVisuals()
        {
            var ship = LocalShipUtility.ResolveLocalShipController();
            if (ship == null)
                return;

            // Applying the DNA rebuilds the module objects, which replaces the ones the gizmo was
            // on. That is why the gizmo is restarted after the rebuild and not before.
            ship.ForceApplyShipDNA(BuildCurrentDna());
            ShipCamera.RequestActiveRefresh(false);
            RestartEditorGizmo();
        }

        /// <summary>Drops every uncommitted change and shows the committed (server) ship again.</summary>
        private void RevertHangarModulesToServer()
        {
            // Leaving edit mode may already restore the committed layout. The steps below run
            // anyway, so every revert path ends in the same state whether or not a session was
            // open.
            if (_editModeActive)
                SetEditMode(false);
            _currentModules = CloneModuleList(_committedModules);
            NormalizeInternalModuleTransforms(_currentModules);
            ResetHangarSlotsSequential();
            _editSessionEntries.Clear();
            _entryByModule.Clear();
            _clonedModules.Clear();
            _pendingRefunds.Clear();
            _blueprintPreviewActive = false;

            var ship = LocalShipUtility.ResolveLocalShipController();
            if (ship == null)
                return;
            string dna = BuildCurrentDna();
            // Ordinal comparison with the ship's DNA avoids a rebuild when the ship already shows
            // the committed layout.
            if (!string.Equals(ship.CurrentDNA, dna))
                ship.ForceApplyShipDNA(dna);
        }

        /// <summary>
        /// Sends the committed layout as the ship's visual DNA, so the server and other players see
        /// the applied edit.
        /// </summary>
        private void SyncToServer()
        {
            var ship = LocalShipUtility.ResolveLocalShipController();
            // This encodes the working list through BuildCurrentDna and does not touch
            // _committedModules itself.
            if (ship != null)
                ship.SyncVisuals(BuildCurrentDna());
        }

        /// <summary>
        /// Shows another ship's DNA on the local ship. A positive slot id also makes that slot the
        /// active one.
        /// </summary>
        private void ApplyActiveShipSwap(string dna, int shipSlotId)
        {
            // A slot id of zero or below keeps the current active slot.
            if (shipSlotId > 0)
                _activeShipSlotId = shipSlotId;

            // The editor points at module objects of the old list, so it is closed without restoring.
            DropEditorState();
            _cameraFocusedModule = null;
            _blueprintPreviewActive = false;

            var ship = LocalShipUtility.ResolveLocalShipController();
            // An empty DNA leaves the ship's current model, but the name field and lists are still
            // refreshed from the swapped state.
            if (ship != null && !string.IsNullOrEmpty(dna))
                ship.ForceApplyShipDNA(dna);
            ShipCamera.RequestActiveRefresh(true);

            UpdateShipNameFieldVisuals();
            RefreshLists();
        }

        // ---------------------------------------------------------------
        // Edit mode
        // ---------------------------------------------------------------

        /// <summary>Starts the once-per-second redraw while any ship is locked for module edits.</summary>
        private void EnsureModuleEditCountdown()
        {
            // Only one countdown coroutine runs at a time. None is started while the component is
            // inactive, because Unity cannot start a coroutine on an inactive object.
            if (_moduleEditCountdownCoroutine != null || !isActiveAndEnabled)
                return;
            long now = DateTime.UtcNow.Ticks;
            // The redraw starts only when at least one account ship's ready time is still ahead of
            // now.
            if (_accountShips.Any(s => s.ModuleEditReadyAtUtcTicks > now))
                _moduleEditCountdownCoroutine = StartCoroutine(ModuleEditCountdownCoroutine());
        }

        private void SetEditMode(bool active)
        {
            if (active && !_editModeActive)
            {
                // The active ship may still be in its module-edit cooldown from the last applied edit.
                var activeSummary = _accountShips.FirstOrDefault(s => s.ShipSlotId == _activeShipSlotId);
                // An active slot with no summary counts as zero remaining, so edit mode opens.
                long remainingTicks = activeSummary != null ? activeSummary.ModuleEditReadyAtUtcTicks - DateTime.UtcNow.Ticks : 0;
                if (remainingTicks > 0)
                {
                    var left = TimeSpan.FromTicks(remainingTicks);
                    // Minutes are truncated and seconds padded: 125 s remaining reads "2:05". The
                    // return leaves edit mode off, and none of the bar changes below run.
                    SetFinishStatus($"Module edits unlock in {(int)left.TotalMinutes}:{left.Seconds:00}.");
                    return;
                }

                // The committed layout is kept as it was when the session opened. The four
                // collections are cleared so the new session starts with no entries, clones or
                // refunds.
                _preEditCommittedModules = CloneModuleList(_committedModules);
                _editSessionEntries.Clear();
                _entryByModule.Clear();
                _clonedModules.Clear();
                _pendingRefunds.Clear();
                // The store source lists the station's catalog, which is only fetched on request.
                Client.Services.Store.StoreUI.RequestCatalog();
                // A ship without a cockpit first needs one, so the first source offering a cockpit opens.
                _editModeFilter = ShipHasCockpit() ? FindFirstFilterWithModules() : FindFirstFilterWithCockpits();
                SetFinishStatus(string.Empty);
            }
            else if (!active && _editModeActive)
            {
                // The editor is cancelled first, so a new module that was never kept is removed
                // and an edited one is restored before the change check.
                CancelEditor();
                // Entries catch added modules. The DNA comparison catches moved, recoloured or
                // removed committed modules, which have no entry. Removing a committed module only
                // fills _pendingRefunds, so without the comparison that change would go unseen.
                bool changed = _editSessionEntries.Count > 0
                    || BuildCurrentDna() != ShipVisualDNA.Encode(_committedModules, _currentShipName, _currentShipScale);
                _editSessionEntries.Clear();
                _entryByModule.Clear();
                _clonedModules.Clear();
                _pendingRefunds.Clear();
                _preEditCommittedModules = null;
                _editModeActive = false;
                // When nothing changed, the working list and the ship's model are left as they
                // are, and no rebuild happens.
                if (changed)
                {
                    _currentModules = CloneModuleList(_committedModules);
                    NormalizeInternalModuleTransforms(_currentModules);
                    ResetHangarSlotsSequential();
                    UpdateVisuals();
                }
            }

            // Visibility rules: the filter bar shows only in edit mode on the Installed tab, and
            // the sub-tab bar only outside edit mode on that tab. The plus button hides during
            // edit mode, while the Finish and source filter buttons show only then.
            // ApplyEditFilter reapplies the stored filter and redraws the lists.
            _editModeActive = active;
            bool installedTab = _activeModuleTab == HangarModuleTab.Installed;
            if (_editModeBar != null) _editModeBar.SetActive(active && installedTab);
            if (_moduleSubTabBar != null) _moduleSubTabBar.SetActive(!active && installedTab);
            if (_editModePlusBtn != null) _editModePlusBtn.gameObject.SetActive(!active);
            if (_finishBtn != null) _finishBtn.gameObject.SetActive(active);
            foreach (var btn in new[] { _filterInstalledBtn, _filterStockBtn, _filterCraftBtn, _filterStoreBtn })
                if (btn != null) btn.gameObject.SetActive(active);
            ApplyEditFilter(_editModeFilter);
        }

        private void ApplyEditFilter(ModuleBrowserFilter filter)
        {
            _editModeFilter = filter;
            bool installedTab = _activeModuleTab == HangarModuleTab.Installed;
            // The installed grid shows outside edit mode or under the Installed filter. The source
            // grid shows only in edit mode under a source filter. Both stay hidden on other module
            // tabs.
            if (_installedScrollRoot != null)
                _installedScrollRoot.SetActive(installedTab && (!_editModeActive || filter == ModuleBrowserFilter.Installed));
            if (_inventoryScrollRoot != null)
                _inventoryScrollRoot.SetActive(installedTab && _editModeActive && filter != ModuleBrowserFilter.Installed);
            ApplyFilterButtonStyle(_filterInstalledBtn, filter == ModuleBrowserFilter.Installed);
            ApplyFilterButtonStyle(_filterStockBtn, filter == ModuleBrowserFilter.Stock);
            ApplyFilterButtonStyle(_filterCraftBtn, filter == ModuleBrowserFilter.Craft);
            ApplyFilterButtonStyle(_filterStoreBtn, filter == ModuleBrowserFilter.Store);
            RefreshLists();
        }

        private void SetModuleSubTab(ModuleSubTab tab)
        {
            // Only the installed grid depends on the sub-tab, so the source list and the finish
            // state are left alone.
            _activeModuleSubTab = tab;
            ApplyFilterButtonStyle(_structuralSubTabBtn, tab == ModuleSubTab.Structural);
            ApplyFilterButtonStyle(_internalSubTabBtn, tab == ModuleSubTab.Internal);
            RenderInstalledList();
        }

        /// <summary>Adds a module from a source and opens the editor to place it.</summary>
        private void BeginInstallModule(int definitionId, string storageId)
        {
            ItemDefinition def = ItemDatabase.GetItem(definitionId);
            if (def == null)
                return;
            // The subtype rules are checked against the working list, so modules added earlier in
            // this session count as well.
            if (!ShipModuleSubtypeRules.CanAddModule(_currentModules, def.Name, out string error))
            {
                SetFinishStatus(error);
                return;
            }

            // An earlier new module that was never kept is removed here, before the next one is
            // added.
            CancelEditor();
            // The new module starts with default size, colours and a zero transform until the
            // editor places it.
            var module = new ShipModuleData { PrefabName = def.Name };
            _currentModules.Add(module);
            EnsureHangarSlot(module);
            // The entry exists as long as the module does, so Finish always sends a sourced layout.
            AddSessionEntry(module, def.Id, storageId);
            SetFinishStatus(string.Empty);
            // The editor opens before UpdateVisuals, so the gizmo restart in UpdateVisuals already
            // sees this module as the one being edited.
            OpenEditor(module, true, storageId);
            UpdateVisuals();
            // The redraw lowers the source counts, since ReservedUnits now includes the new entry.
            RefreshLists();
        }

        /// <summary>Picks where a further copy of a module comes from: stock, then craft, then store.</summary>
        private string ResolveInstallSource(int definitionId)
        {
            InventoryManager igm = InventoryManager.Instance;
            if (igm?.Items != null)
            {
                // Stacks are tried in inventory order. The first one with reachable storage and an
                // unreserved unit wins. This check uses IsStorageAccessible, not the provider
                // match of the Stock grid.
                foreach (var item in igm.Items)
                {
                    if (item != null && item.DefinitionId == definitionId && igm.IsStorageAccessible(item.StorageId)
                        && item.Quantity - ReservedUnits(definitionId, item.StorageId) > 0)
                        return item.StorageId;
                }
            }
            var unlocked = CraftingClient.Instance?.CurrentState?.UnlockedModuleDefinitionIds;
            if (unlocked != null && unlocked.Contains(definitionId))
                return "Craft";
            if (Client.Services.Store.StoreUI.CurrentListings.Any(l => l.DefinitionId == definitionId))
                return "Store";
            // Null means no source has a unit left, and the caller turns it into a status message.
            return null;
        }

        private void AddSessionEntry(ShipModuleData module, int definitionId, string storageId)
        {
            // Each entry stands for one module. The map lets CancelEditor and
            // OnEditorRemoveClicked find and drop the entry for a given module.
            var entry = new EditEntry { DefinitionId = definitionId, Quantity = 1, StorageId = storageId };
            _editSessionEntries.Add(entry);
            _entryByModule[module] = entry;
            UpdateFinishButton();
        }

        private void OnCancelEditClicked()
        {
            // Only session entries trigger the warning. Moving, repainting or removing committed
            // modules leaves edit mode at once and reverts them. The pending tab is set to
            // Installed so Discard lands back there.
            if (_editSessionEntries.Count > 0)
            {
                _pendingTabSwitch = HangarModuleTab.Installed;
                if (_leaveWarningOverlay != null)
                    _leaveWarningOverlay.SetActive(true);
                return;
            }
            SetEditMode(false);
        }

        private void OnLeaveWarningDiscard()
        {
            if (_leaveWarningOverlay != null)
                _leaveWarningOverlay.SetActive(false);
            // Leaving edit mode reverts the session first, and then the stored close or tab switch
            // runs.
            SetEditMode(false);
            if (_pendingWindowClose)
            {
                _pendingWindowClose = false;
                CloseWindow();
                return;
            }
            SetHangarModuleTab(_pendingTabSwitch);
        }

        private void OnLeaveWarningStay()
        {
            // Stay keeps the session open and forgets any requested close. The stored tab switch
            // is left for the next Discard.
            _pendingWindowClose = false;
            if (_leaveWarningOverlay != null)
                _leaveWarningOverlay.SetActive(false);
        }

        // ---------------------------------------------------------------
        // Module editor
        // ---------------------------------------------------------------

        private void OpenEditor(ShipModuleData module, bool isNew, string installStorageId)
        {
            if (module == null || _editorPanel == null)
                return;
            // Opening a different module cancels the current one first. Reopening the same module
            // keeps its edits and takes a fresh snapshot below, so a later Cancel reverts only to
            // the state at reopen.
            if (!ReferenceEquals(module, _editingModule))
                CancelEditor();

            _editingModule = module;
            _editorSnapshot = CloneModule(module);
            _isEditingNewModule = isNew;
            _pendingInstallStorageId = installStorageId;
            // The module is marked as the scroll target, so the RenderInstalledList call at the
            // end records its cell.
            _pendingScrollModule = module;

            ItemDefinition def = ItemDatabase.GetItemByName(module.PrefabName);
            if (_editorSizeLabel != null)
                _editorSizeLabel.text = $"{(def != null ? def.Name : module.PrefabName)}  (size {module.Size})";
            bool hasVisual = LocalShipUtility.ModuleHasVisualModel(module);
            // A module not yet kept cannot be cloned, so the clone button shows only for existing
            // ones.
            if (_editorCloneBtn != null)
                _editorCloneBtn.gameObject.SetActive(!isNew);
            // A module without a visual model shows neither axis group; only its name and size
            // line and the buttons are shown.
            if (_positionRowsGroup != null) _positionRowsGroup.SetActive(hasVisual && _editorPositionMode);
            if (_rotationRowsGroup != null) _rotationRowsGroup.SetActive(hasVisual && !_editorPositionMode);
            WriteEditorFields(module);

            _editorPanel.SetActive(true);
            // Moving the panel to the last sibling draws it above the rest of the canvas.
            _editorPanel.transform.SetAsLastSibling();
            ApplyDefaultEditorPanelLayout();
            FocusCameraOnModule(module);
            RestartEditorGizmo();
            RenderInstalledList();
        }

        private void WriteEditorFields(ShipModuleData m)
        {
            SetFieldText(_posX, m.PosX); SetFieldText(_posY, m.PosY); SetFieldText(_posZ, m.PosZ);
            SetFieldText(_rotX, m.RotX); SetFieldText(_rotY, m.RotY); SetFieldText(_rotZ, m.RotZ);
        }

        private static void SetFieldText(TMP_InputField field, float value)
        {
            // A focused field is skipped so typing is not overwritten. "0.##" with invariant
            // culture turns 1.256 into "1.26", 2 into "2" and -0.5 into "-0.5", with the '.'
            // decimal that ReadField parses.
            if (field != null && !field.isFocused)
                field.text = value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private void OnEditorFieldEdited()
        {
            if (_editingModule == null)
                return;
            // All six fields are read on any edit. A field that does not parse keeps the module's
            // current value.
            _editingModule.PosX = ReadField(_posX, _editingModule.PosX);
            _editingModule.PosY = ReadField(_posY, _editingModule.PosY);
            _editingModule.PosZ = ReadField(_posZ, _editingModule.PosZ);
            _editingModule.RotX = ReadField(_rotX, _editingModule.RotX);
            _editingModule.RotY = ReadField(_rotY, _editingModule.RotY);
            _editingModule.RotZ = ReadField(_rotZ, _editingModule.RotZ);
            // The scene object is moved directly, with no DNA rebuild, so the gizmo stays
            // attached.
            ApplyEditingTransformToScene();
        }

        private static float ReadField(TMP_InputField field, float fallback)
        {
            // Invariant parsing without thousands separators rejects "1,5" and an empty field, and
            // both return the fallback.
            return field != null && float.TryParse(field.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? v
                : fallback;
        }

        private void ApplyEditingTransformToScene()
        {
            if (_editingModule == null)
                return;
            if (LocalShipUtility.TryFindLocalModuleByDnaIndex(GetDnaIndex(_editingModule), _editingModule, out Transform t) && t != null)
            {
                // Quaternion.Euler applies the Z, then X, then Y rotation, so the rotation fields
                // follow Unity's Euler order.
                t.localPosition = new Vector3(_editingModule.PosX, _editingModule.PosY, _editingModule.PosZ);
                t.localRotation = Quaternion.Euler(_editingModule.RotX, _editingModule.RotY, _editingModule.RotZ);
            }
        }

        /// <summary>Gizmo drag: false while dragging (fields only), true on release (stored in the module).</summary>
        public void ApplyGizmoLocalPosition(Vector3 localPosition, bool commit)
        {
            if (_editingModule == null)
                return;
            // During a drag only the fields follow the gizmo. The module's data changes only on
            // release, when commit is true.
            SetFieldText(_posX, localPosition.x);
            SetFieldText(_posY, localPosition.y);
            SetFieldText(_posZ, localPosition.z);
            if (!commit)
                return;
            _editingModule.PosX = localPosition.x;
            _editingModule.PosY = localPosition.y;
            _editingModule.PosZ = localPosition.z;
        }

        public void ApplyGizmoLocalRotation(Vector3 localEuler, bool commit)
        {
            if (_editingModule == null)
                return;
            SetFieldText(_rotX, localEuler.x);
            SetFieldText(_rotY, localEuler.y);
            SetFieldText(_rotZ, localEuler.z);
            if (!commit)
                return;
            _editingModule.RotX = localEuler.x;
            _editingModule.RotY = localEuler.y;
            _editingModule.RotZ = localEuler.z;
        }

        private void SetEditorPositionMode(bool positionMode)
        {
            _editorPositionMode = positionMode;
            // Axis rows stay hidden for modules without a visual model, whichever tab is chosen.
            bool hasVisual = _editingModule != null && LocalShipUtility.ModuleHasVisualModel(_editingModule);
            if (_positionRowsGroup != null) _positionRowsGroup.SetActive(hasVisual && positionMode);
            if (_rotationRowsGroup != null) _rotationRowsGroup.SetActive(hasVisual && !positionMode);
            if (_editorTabBar != null)
                _editorTabBar.SetActiveTab(positionMode ? _positionTabBtn : _rotationTabBtn);
            HangarModuleMoveGizmo.SetKind(positionMode ? HangarModuleMoveGizmo.GizmoKind.Move : HangarModuleMoveGizmo.GizmoKind.Rotate);
        }

        /// <summary>
        /// The module objects are rebuilt by a DNA apply and only exist from the next frame, so the
        /// gizmo is attached one frame later.
        /// </summary>
        private void RestartEditorGizmo()
        {
            // Any attach still waiting from an earlier rebuild is stopped, so only the latest one
            // runs.
            if (_editingVisualRefreshCoroutine != null)
                StopCoroutine(_editingVisualRefreshCoroutine);
            _editingVisualRefreshCoroutine = null;
            // No attach is scheduled without an edited module or while the component is disabled.
            if (_editingModule == null || !isActiveAndEnabled)
                return;
            _editingVisualRefreshCoroutine = StartCoroutine(AttachGizmoNextFrame());
        }

        private IEnumerator AttachGizmoNextFrame()
        {
            yield return null;
            // The handle is cleared first, because this coroutine is done once it resumes and a
            // later restart must not stop a finished one.
            _editingVisualRefreshCoroutine = null;
            if (_editingModule == null || !LocalShipUtility.ModuleHasVisualModel(_editingModule))
                yield break;
            HangarModuleMoveGizmo.ApplyToModuleIndex(GetDnaIndex(_editingModule), _editingModule);
            // The gizmo kind is set again to match the current Position or Rotation tab.
            HangarModuleMoveGizmo.SetKind(_editorPositionMode ? HangarModuleMoveGizmo.GizmoKind.Move : HangarModuleMoveGizmo.GizmoKind.Rotate);
        }

        /// <summary>Keeps the edited module where it was placed.</summary>
        private void CommitEditor()
        {
            if (_editingModule == null)
                return;
            // Keeping a module only throws the snapshot away. A new module keeps its session
            // entry, and its transform is already in the scene, so no rebuild is needed.
            DropEditorState();
            RefreshLists();
        }

        /// <summary>Closes the editor and undoes its changes; a module placed but not kept is removed.</summary>
        private void CancelEditor()
        {
            if (_editingModule != null)
            {
                if (_isEditingNewModule)
                {
                    // A new module that was never kept is taken out of the working list, its
                    // hangar slot and the session entries, so it reserves no stock.
                    _currentModules.Remove(_editingModule);
                    RemoveHangarSlot(_editingModule);
                    if (_entryByModule.TryGetValue(_editingModule, out var entry))
                    {
                        _editSessionEntries.Remove(entry);
                        _entryByModule.Remove(_editingModule);
                    }
                }
                else if (_editorSnapshot != null)
                {
                    // An existing module gets its snapshot values back, and the scene object is
                    // moved back without a rebuild.
                    CopyModuleValues(_editorSnapshot, _editingModule);
                    ApplyEditingTransformToScene();
                }
                // The flag is read before DropEditorState resets it. Only a removal changes the
                // module set and needs a DNA rebuild.
                bool removedNew = _isEditingNewModule;
                DropEditorState();
                if (removedNew)
                    UpdateVisuals();
                RefreshLists();
                return;
            }
            // With nothing being edited, this only hides the panel and clears the gizmo.
            DropEditorState();
        }

        private void DropEditorState()
        {
            if (_editingVisualRefreshCoroutine != null)
                StopCoroutine(_editingVisualRefreshCoroutine);
            _editingVisualRefreshCoroutine = null;
            // This forgets the editor state without reverting or redrawing anything. Callers that
            // need a restore or a list refresh do it themselves.
            _editingModule = null;
            _editorSnapshot = null;
            _isEditingNewModule = false;
            _pendingInstallStorageId = null;
            if (_editorPanel != null)
                _editorPanel.SetActive(false);
            HangarModuleMoveGizmo.ClearAll();
        }

        private void OnEditorCloneClicked()
        {
            if (_editingModule == null || !_editModeActive)
                return;
            ItemDefinition def = ItemDatabase.GetItemByName(_editingModule.PrefabName);
            if (def == null)
                return;
            if (!ShipModuleSubtypeRules.CanAddModule(_currentModules, def.Name, out string error))
            {
                SetFinishStatus(error);
                return;
            }
            // The clone needs its own source, just like an installed module. When stock, craft and
            // store all come up empty, nothing is added.
            string source = ResolveInstallSource(def.Id);
            if (source == null)
            {
                SetFinishStatus($"No {def.Name} available in stock, crafting or store.");
                return;
            }

            // The clone copies the module's current transform and paint, so it starts at the same
            // spot: cloning a module at (1, 0, 2) puts the copy at (1, 0, 2).
            var clone = CloneModule(_editingModule);
            CommitEditor();
            _currentModules.Add(clone);
            EnsureHangarSlot(clone);
            _clonedModules.Add(clone);
            AddSessionEntry(clone, def.Id, source);
            SetFinishStatus(string.Empty);
            // The clone opens as an existing module, so Cancel restores its snapshot and does not
            // remove it. The Remove button drops it along with its entry.
            OpenEditor(clone, false, null);
            UpdateVisuals();
        }

        private void OnEditorRemoveClicked()
        {
            if (_editingModule == null || !_editModeActive)
                return;
            var module = _editingModule;
            if (_isEditingNewModule)
            {
                // A module that was never kept is removed through CancelEditor, which also drops
                // its entry.
                CancelEditor();
                return;
            }
            DropEditorState();
            _currentModules.Remove(module);
            RemoveHangarSlot(module);
            _clonedModules.Remove(module);
            // A module added in this session only drops its entry; a committed one is refunded.
            if (_entryByModule.TryGetValue(module, out var entry))
            {
                _editSessionEntries.Remove(entry);
                _entryByModule.Remove(module);
            }
            else
            {
                _pendingRefunds.Add(module);
            }
            UpdateVisuals();
            RefreshLists();
        }

        // ---------------------------------------------------------------
        // UI builders
        // ---------------------------------------------------------------

        private void CreateEditorPanel()
        {
            _editorPanel = ServiceUIHelper.CreatePanel(_canvasRoot.transform, "ModuleEditorPanel",
                new Vector2(EditorPanelWidth, EditorPanelHeight), ServiceUIHelper.PanelColor);
            var outline = _editorPanel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2, -2);
            // Closing the editor window through its chrome cancels the edit.
            ServiceUIHelper.CreateWindowChrome(_editorPanel, "Module Editor", ServiceUIHelper.AccentColor, CancelEditor);

            _editorSizeLabel = ServiceUIHelper.CreateText(_editorPanel.transform, string.Empty, 13, Color.white);
            _editorSizeLabel.alignment = TextAlignmentOptions.Left;
            ServiceUIHelper.PlaceTop(_editorSizeLabel.rectTransform, 44f, 20f, 12f);

            _editorTabBar = Win11WindowChrome.BuildTabStrip(_editorPanel, out var tabContent);
            _positionTabBtn = _editorTabBar.AddTab("Position", () => SetEditorPositionMode(true));
            _rotationTabBtn = _editorTabBar.AddTab("Rotation", () => SetEditorPositionMode(false));

            _positionRowsGroup = CreateAxisRows(tabContent, "PositionRows", out _posX, out _posY, out _posZ);
            _rotationRowsGroup = CreateAxisRows(tabContent, "RotationRows", out _rotX, out _rotY, out _rotZ);
            // The rotation rows start hidden. OpenEditor and SetEditorPositionMode later set both
            // groups from _editorPositionMode.
            _rotationRowsGroup.SetActive(false);

            var buttons = new GameObject("EditorButtons", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            buttons.transform.SetParent(_editorPanel.transform, false);
            var buttonsRt = buttons.GetComponent<RectTransform>();
            buttonsRt.anchorMin = new Vector2(0f, 0f);
            buttonsRt.anchorMax = new Vector2(1f, 0f);
            buttonsRt.pivot = new Vector2(0.5f, 0f);
            buttonsRt.anchoredPosition = new Vector2(0f, 10f);
            buttonsRt.sizeDelta = new Vector2(-16f, 30f);
            var hlg = buttons.GetComponent<HorizontalLayoutGroup>();
            hlg.spacing = 6f;
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childControlWidth = false;
            hlg.childControlHeight = false;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;

            _editorCloneBtn = CreateSvgIconButton(buttons.transform, "EditorCloneBtn", ModuleCloneSvgPath,
                new Vector2(30f, 30f), OnEditorCloneClicked, out _);
            ServiceUIHelper.CreateButton(buttons.transform, "EditorRemoveBtn", "Remove", new Vector2(70f, 30f), OnEditorRemoveClicked);
            ServiceUIHelper.CreateButton(buttons.transform, "EditorCancelBtn", "Cancel", new Vector2(64f, 30f), CancelEditor);
            ServiceUIHelper.CreateButton(buttons.transform, "EditorDoneBtn", "Done", new Vector2(60f, 30f), CommitEditor);
            // Buttons are placed left to right: clone 30, Remove 70, Cancel 64, Done 60, with 6
            // between, 242 wide in total.
            LayoutRow(buttons.transform, 6f);

            _editorPanel.SetActive(false);
        }

        private GameObject CreateAxisRows(Transform parent, string name, out TMP_InputField x, out TMP_InputField y, out TMP_InputField z)
        {
            var group = new GameObject(name, typeof(RectTransform), typeof(VerticalLayoutGroup));
            group.transform.SetParent(parent, false);
            var rt = group.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // The rows fill the tab content, inset 8 at the sides, 56 at the bottom and 30 at the
            // top.
            rt.offsetMin = new Vector2(8f, 56f);
            rt.offsetMax = new Vector2(-8f, -30f);
            var vlg = group.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 6f;
            vlg.childAlignment = TextAnchor.UpperLeft;
            vlg.childControlWidth = true;
            vlg.childControlHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            x = CreateAxisRow(group.transform, "X", AxisLabelColorX);
            y = CreateAxisRow(group.transform, "Y", AxisLabelColorY);
            z = CreateAxisRow(group.transform, "Z", AxisLabelColorZ);
            // Stacked top-down as the vertical layout group does, also where no layout pass runs.
            float top = 0f;
            foreach (Transform child in group.transform)
            {
                ServiceUIHelper.PlaceTop((RectTransform)child, top, EditorRowHeight, 0f);
                top += EditorRowHeight + vlg.spacing;
            }
            return group;
        }

        private TMP_InputField CreateAxisRow(Transform parent, string axis, Color color)
        {
            var row = new GameObject("Axis" + axis, typeof(RectTransform), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            row.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, EditorRowHeight);
            row.GetComponent<LayoutElement>().preferredHeight = EditorRowHeight;

            var label = ServiceUIHelper.CreateText(row.transform, axis, 15, color);
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center;
            var labelRt = label.rectTransform;
            labelRt.anchorMin = new Vector2(0f, 0f);
            labelRt.anchorMax = new Vector2(0f, 1f);
            labelRt.pivot = new Vector2(0f, 0.5f);
            // The axis letter takes a 24-wide strip on the left, and the input starts at 30,
            // leaving a 6 gap.
            labelRt.sizeDelta = new Vector2(24f, 0f);

            var inputGo = ServiceUIHelper.CreateInputField(row.transform, "Input" + axis, "0");
            var inputRt = inputGo.GetComponent<RectTransform>();
            inputRt.anchorMin = Vector2.zero;
            inputRt.anchorMax = Vector2.one;
            inputRt.offsetMin = new Vector2(30f, 0f);
            inputRt.offsetMax = Vector2.zero;
            var input = inputGo.GetComponent<TMP_InputField>();
            input.contentType = TMP_InputField.ContentType.DecimalNumber;
            // Ending an edit on any axis reads all six fields and moves the scene object.
            input.onEndEdit.AddListener(_ => OnEditorFieldEdited());
            return input;
        }

        /// <summary>
        /// Places the children left to right with the bar's spacing, as its layout group does, so
        /// the row reads the same where no layout pass runs.
        /// </summary>
        private static void LayoutRow(Transform row, float spacing)
        {
            float x = 0f;
            foreach (Transform child in row)
            {
                var rt = child as RectTransform;
                if (rt == null) continue;
                // Equal anchors make sizeDelta.x the child's width, and the running x depends on
                // that. For the sub-tab bar: Structural at 0, Internal at 114, plus button at 228.
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.anchoredPosition = new Vector2(x, 0f);
                x += rt.sizeDelta.x + spacing;
            }
        }

        private static GameObject CreateBar(Transform parent, string name)
        {
            var bar = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup));
            bar.transform.SetParent(parent, false);
            // Both bars use this same placement, 8 in from each side.
            ServiceUIHelper.PlaceTop(bar.GetComponent<RectTransform>(), SubTabBarTop, SubTabBarHeight, 8f);
            var hlg = bar.GetComponent<HorizontalLayoutGroup>();
            hlg.spacing = 4f;
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.childControlWidth = false;
            hlg.childControlHeight = false;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            return bar;
        }

        private GameObject CreateModuleSubTabBar(Transform parent)
        {
            var bar = CreateBar(parent, "ModuleSubTabBar");
            _structuralSubTabBtn = ServiceUIHelper.CreateButton(bar.transform, "StructuralTab", "Structural",
                new Vector2(110f, MyShipsListActionButtonSize), () => SetModuleSubTab(ModuleSubTab.Structural));
            _internalSubTabBtn = ServiceUIHelper.CreateButton(bar.transform, "InternalTab", "Internal",
                new Vector2(110f, MyShipsListActionButtonSize), () => SetModuleSubTab(ModuleSubTab.Internal));
            // The plus button is the only way into edit mode shown here, and it is as wide as
            // MyShipsListHeaderHeight.
            _editModePlusBtn = ServiceUIHelper.CreateButton(bar.transform, "EditModePlusBtn", "+",
                new Vector2(MyShipsListHeaderHeight, MyShipsListActionButtonSize), () => SetEditMode(true));
            // Structural starts as the highlighted sub-tab.
            ApplyFilterButtonStyle(_structuralSubTabBtn, true);
            ApplyFilterButtonStyle(_internalSubTabBtn, false);
            LayoutRow(bar.transform, 4f);
            return bar;
        }

        private GameObject CreateEditModeFilterBar(Transform parent)
        {
            var bar = CreateBar(parent, "EditModeFilterBar");
            var size = new Vector2(70f, MyShipsListActionButtonSize);
            _filterInstalledBtn = ServiceUIHelper.CreateButton(bar.transform, "FilterInstalled", "Installed", size,
                () => ApplyEditFilter(ModuleBrowserFilter.Installed));
            _filterStockBtn = ServiceUIHelper.CreateButton(bar.transform, "FilterStock", "Stock", size,
                () => ApplyEditFilter(ModuleBrowserFilter.Stock));
            _filterCraftBtn = ServiceUIHelper.CreateButton(bar.transform, "FilterCraft", "Craft", size,
                () => ApplyEditFilter(ModuleBrowserFilter.Craft));
            _filterStoreBtn = ServiceUIHelper.CreateButton(bar.transform, "FilterStore", "Store", size,
                () => ApplyEditFilter(ModuleBrowserFilter.Store));
            ServiceUIHelper.CreateButton(bar.transform, "CancelEditBtn", "X",
                new Vector2(MyShipsListActionButtonSize, MyShipsListActionButtonSize), OnCancelEditClicked);
            LayoutRow(bar.transform, 4f);
            // The filter bar starts hidden, and SetEditMode shows it.
            bar.SetActive(false);
            return bar;
        }

        private void CreateFinishEditFooter(Transform parent)
        {
            _finishFooter = new GameObject("FinishEditFooter", typeof(RectTransform), typeof(Image));
            _finishFooter.transform.SetParent(parent, false);
            _finishFooter.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.3f);
            var rt = _finishFooter.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 2f);
            // The footer stretches across the bottom with 4 inset on each side and is
            // FinishFooterHeight high.
            rt.sizeDelta = new Vector2(-8f, FinishFooterHeight);

            _finishBtn = ServiceUIHelper.CreateButton(_finishFooter.transform, "FinishEditBtn", "Finish",
                new Vector2(96f, 32f), OnFinishEditClicked);
            var btnRt = _finishBtn.GetComponent<RectTransform>();
            btnRt.anchorMin = btnRt.anchorMax = new Vector2(1f, 0.5f);
            btnRt.pivot = new Vector2(1f, 0.5f);
            btnRt.anchoredPosition = new Vector2(-4f, 0f);
            _finishBtn.gameObject.SetActive(false);

            _finishCostLabel = ServiceUIHelper.CreateText(_finishFooter.transform, string.Empty, 12, new Color(1f, 0.88f, 0.35f, 1f));
            _finishCostLabel.alignment = TextAlignmentOptions.Left;
            var costRt = _finishCostLabel.rectTransform;
            costRt.anchorMin = new Vector2(0f, 0.5f);
            costRt.anchorMax = new Vector2(1f, 1f);
            costRt.offsetMin = new Vector2(6f, 0f);
            // Both labels stop 104 short of the right edge, which clears the 96-wide Finish button
            // and its 4 inset with 4 to spare. The cost sits in the upper half, the status in the
            // lower half.
            costRt.offsetMax = new Vector2(-104f, 0f);
            _finishCostLabel.gameObject.SetActive(false);

            _finishStatusLabel = ServiceUIHelper.CreateText(_finishFooter.transform, string.Empty, 11, new Color(1f, 0.45f, 0.45f, 1f));
            _finishStatusLabel.alignment = TextAlignmentOptions.Left;
            var statusRt = _finishStatusLabel.rectTransform;
            statusRt.anchorMin = new Vector2(0f, 0f);
            statusRt.anchorMax = new Vector2(1f, 0.5f);
            statusRt.offsetMin = new Vector2(6f, 0f);
            statusRt.offsetMax = new Vector2(-104f, 0f);

            // The module grids end above the footer.
            foreach (var scrollRt in new[] { _installedScrollRt, _inventoryScrollRt })
            {
                if (scrollRt == null) continue;
                Vector2 bottom = scrollRt.offsetMin;
                // Each grid's bottom is raised to 44, just above the 40-high footer.
                bottom.y = FinishFooterHeight + 4f;
                scrollRt.offsetMin = bottom;
            }
        }

        private void CreateLeaveWarningOverlay(Transform parent)
        {
            _leaveWarningOverlay = new GameObject("LeaveWarningOverlay", typeof(RectTransform), typeof(Image));
            _leaveWarningOverlay.transform.SetParent(parent, false);
            // The overlay stretches over the whole window. Its Image is a raycast target by
            // default, so it blocks clicks below until Discard or Stay.
            _leaveWarningOverlay.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
            var rt = _leaveWarningOverlay.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var text = ServiceUIHelper.CreateText(_leaveWarningOverlay.transform,
                "You have unsaved module changes. Leaving discards them.", 15, Color.white);
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.Normal;
            var textRt = text.rectTransform;
            textRt.anchorMin = new Vector2(0f, 0.5f);
            textRt.anchorMax = new Vector2(1f, 0.5f);
            textRt.anchoredPosition = new Vector2(0f, 30f);
            textRt.sizeDelta = new Vector2(-32f, 60f);

            var discard = ServiceUIHelper.CreateButton(_leaveWarningOverlay.transform, "DiscardBtn", "Discard",
                new Vector2(110f, 34f), OnLeaveWarningDiscard);
            var discardRt = discard.GetComponent<RectTransform>();
            discardRt.anchorMin = discardRt.anchorMax = new Vector2(0.5f, 0.5f);
            // Discard and Stay sit 60 left and right of the centre, below the message.
            discardRt.anchoredPosition = new Vector2(-60f, -24f);
            var stay = ServiceUIHelper.CreateButton(_leaveWarningOverlay.transform, "StayBtn", "Stay",
                new Vector2(110f, 34f), OnLeaveWarningStay);
            var stayRt = stay.GetComponent<RectTransform>();
            stayRt.anchorMin = stayRt.anchorMax = new Vector2(0.5f, 0.5f);
            stayRt.anchoredPosition = new Vector2(60f, -24f);
            _leaveWarningOverlay.SetActive(false);
        }

        private Button CreatePaintColorTab(Transform parent, string label, Action onClick)
        {
            var btn = ServiceUIHelper.CreateButton(parent, "PaintColorTab", label,
                new Vector2(84f, MyShipsListActionButtonSize), onClick);
            // Paint colour tabs start unhighlighted, and SelectPaintColorSlot styles the active
            // one.
            ApplyFilterButtonStyle(btn, false);
            return btn;
        }

        // ---------------------------------------------------------------
        // Ship name
        // ---------------------------------------------------------------

        private void UpdateShipNameFieldVisuals()
        {
            if (_shipNameDisplayLabel != null)
            {
                _shipNameDisplayLabel.text = GetCurrentShipDisplayName();
                // Exactly one of the display label and the input is visible, and the icon switches
                // between the edit glyph and the commit glyph.
                _shipNameDisplayLabel.gameObject.SetActive(!_shipNameEditing);
            }
            if (_shipNameInput != null)
                _shipNameInput.gameObject.SetActive(_shipNameEditing);
            if (_shipNameEditIcon != null)
                FaSvgDisplay.Apply(_shipNameEditIcon, _shipNameEditing ? ShipNameCommitSvgPath : ShipNameEditSvgPath, Color.white, false);
        }

        private void SetShipNameStatus(string message)
        {
            if (_shipNameStatusLabel != null)
                _shipNameStatusLabel.text = message ?? string.Empty;
        }

        private void OnShipNameEditClicked()
        {
            // The same button toggles, so a second click commits the name.
            if (_shipNameEditing)
            {
                CommitShipNameEdit();
                return;
            }

            _shipNameEditing = true;
            SetShipNameStatus(string.Empty);
            if (_shipNameInput != null)
                _shipNameInput.text = _currentShipName ?? string.Empty;
            UpdateShipNameFieldVisuals();
            if (_shipNameInput != null)
                _shipNameInput.ActivateInputField();
        }

        /// <summary>
        /// A name is part of the DNA; it is sent with the committed modules only, so an open edit
        /// session is not applied by a rename.
        /// </summary>
        private void CommitShipNameEdit()
        {
            if (!_shipNameEditing)
                return;

            string input = _shipNameInput != null ? _shipNameInput.text : string.Empty;
            // An invalid name keeps the field open and shows the error.
            if (!ShipNameRules.TryNormalize(input, out string normalized, out string error))
            {
                SetShipNameStatus(error);
                return;
            }

            _shipNameEditing = false;
            SetShipNameStatus(string.Empty);
            // Nothing is synced when the normalised name is unchanged.
            if (normalized != _currentShipName)
            {
                _currentShipName = normalized;
                var ship = LocalShipUtility.ResolveLocalShipController();
                if (ship != null)
                    ship.SyncVisuals(ShipVisualDNA.Encode(_committedModules, _currentShipName, _currentShipScale));
                // In edit mode the preview is rebuilt so the working DNA carries the new name.
                if (_editModeActive)
                    UpdateVisuals();
                RequestAccountShipList();
            }
            UpdateShipNameFieldVisuals();
        }

        // ---------------------------------------------------------------
        // Popups
        // ---------------------------------------------------------------

        private GameObject CreatePopup(string canvasName, string title, Vector2 size, Action onClose, out GameObject panel)
        {
            var canvas = ServiceUIHelper.CreateCanvas(canvasName);
            // Each popup gets its own canvas under this object, so destroying that canvas removes
            // the whole popup.
            canvas.transform.SetParent(transform);
            panel = ServiceUIHelper.CreatePanel(canvas.transform, "Panel", size, ServiceUIHelper.PanelColor);
            var outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2, -2);
            ServiceUIHelper.CreateWindowChrome(panel, title, ServiceUIHelper.AccentColor, () => onClose());
            // Each open is paired with NotifyWindowClosed in the matching Hide method.
            ServiceUIHelper.NotifyWindowOpened(canvas);
            return canvas;
        }

        private static void PlaceButton(Button btn, float x, float y)
        {
            var rt = btn.GetComponent<RectTransform>();
            // Buttons are anchored at the bottom centre, so x is measured from the middle and y
            // from the bottom edge.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(x, y);
        }

        private void ShowAddShipPopup()
        {
            // Any earlier popup is removed first, so only one add-ship popup exists.
            HideAddShipPopup();
            _addShipPopupCanvas = CreatePopup("AddShipPopupCanvas", "New Ship", new Vector2(360f, 200f), HideAddShipPopup, out var panel);

            var inputGo = ServiceUIHelper.CreateInputField(panel.transform, "AddShipNameInput", VelteDor.Client.UI.Localization.Loc.Get("hangar.ship_name.placeholder"));
            ServiceUIHelper.PlaceTop(inputGo.GetComponent<RectTransform>(), 56f, 36f, 16f);
            _addShipNameInput = inputGo.GetComponent<TMP_InputField>();
            _addShipNameInput.characterLimit = 30;
            // The character check is chained onto any existing validator. A multicast delegate
            // returns the last handler's result, so ValidateShipNameInputChar decides.
            _addShipNameInput.onValidateInput = (TMP_InputField.OnValidateInput)Delegate.Combine(
                _addShipNameInput.onValidateInput, new TMP_InputField.OnValidateInput(ValidateShipNameInputChar));
            _addShipNameInput.text = ShipNameRules.BuildDefaultNewShipName(NetClient.Instance?.PlayerName);
            // Pressing submit in the field confirms, just like the Create button.
            _addShipNameInput.onSubmit.AddListener(_ => OnAddShipConfirmed());

            _addShipStatusLabel = ServiceUIHelper.CreateText(panel.transform, string.Empty, 12, new Color(1f, 0.45f, 0.45f, 1f));
            _addShipStatusLabel.alignment = TextAlignmentOptions.TopLeft;
            ServiceUIHelper.PlaceTop(_addShipStatusLabel.rectTransform, 96f, 32f, 16f);

            PlaceButton(ServiceUIHelper.CreateButton(panel.transform, "CreateShipBtn", "Create",
                new Vector2(120f, 34f), OnAddShipConfirmed), -66f, 14f);
            PlaceButton(ServiceUIHelper.CreateButton(panel.transform, "CancelBtn", "Cancel",
                new Vector2(120f, 34f), HideAddShipPopup), 66f, 14f);
        }

        private void OnAddShipConfirmed()
        {
            if (_addShipNameInput == null)
                return;
            if (!ShipNameRules.TryNormalize(_addShipNameInput.text, out string normalized, out string error))
            {
                _addShipStatusLabel.text = error;
                return;
            }

            _addShipStatusLabel.text = "Creating…";
            HangarShipClient.Instance.CreateShip(normalized, response => {
                if (response == null || !response.Success)
                {
                    // The popup may have been closed while the request ran; Hide nulls the label,
                    // so it is checked first.
                    if (_addShipStatusLabel != null)
                        _addShipStatusLabel.text = response != null && !string.IsNullOrEmpty(response.ErrorMessage)
                            ? response.ErrorMessage
                            : "Could not create ship.";
                    return;
                }

                HideAddShipPopup();
                // The created ship is added only when its slot is not listed yet, so a list
                // refresh that already brought it does not produce a duplicate.
                if (response.CreatedShip != null && _accountShips.All(s => s.ShipSlotId != response.CreatedShip.ShipSlotId))
                    _accountShips.Add(response.CreatedShip);
                RenderAccountShipList();
                RequestAccountShipList();
            });
        }

        private void HideAddShipPopup()
        {
            if (_addShipPopupCanvas == null)
                return;
            ServiceUIHelper.NotifyWindowClosed(_addShipPopupCanvas);
            Destroy(_addShipPopupCanvas);
            _addShipPopupCanvas = null;
            _addShipNameInput = null;
            _addShipStatusLabel = null;
        }

        private void ShowRecycleConfirmPopup(int shipSlotId, string displayName)
        {
            HideRecycleConfirmPopup();
            _pendingRecycleShipSlotId = shipSlotId;
            _pendingRecycleDisplayName = string.IsNullOrWhiteSpace(displayName) ? "Unnamed Ship" : displayName;
            _recycleConfirmCanvas = CreatePopup("RecycleShipConfirmCanvas", "Recycle Ship", new Vector2(400f, 190f),
                HideRecycleConfirmPopup, out var panel);

            var text = ServiceUIHelper.CreateText(panel.transform,
                $"Recycle \"{_pendingRecycleDisplayName}\"? Its modules return to storage. This cannot be undone.",
                15, Color.white);
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.Normal;
            ServiceUIHelper.PlaceTop(text.rectTransform, 50f, 70f, 16f);

            PlaceButton(ServiceUIHelper.CreateButton(panel.transform, "RecycleBtn", "Recycle",
                new Vector2(120f, 34f), OnRecycleConfirmed), -66f, 14f);
            PlaceButton(ServiceUIHelper.CreateButton(panel.transform, "CancelBtn", "Cancel",
                new Vector2(120f, 34f), HideRecycleConfirmPopup), 66f, 14f);
        }

        private void OnRecycleConfirmed()
        {
            // The slot is read before the hide, because HideRecycleConfirmPopup resets it to 0.
            int slot = _pendingRecycleShipSlotId;
            HideRecycleConfirmPopup();
            // The active ship cannot be recycled, and no request is sent for it.
            if (slot <= 0 || slot == _activeShipSlotId)
                return;

            string provider = InventoryManager.Instance?.CurrentServiceProviderId ?? string.Empty;
            HangarShipClient.Instance.RecycleShip(slot, provider, response => {
                if (response == null || !response.Success)
                {
                    SetMyShipsListStatus(response != null && !string.IsNullOrEmpty(response.ErrorMessage)
                        ? response.ErrorMessage
                        : "Could not recycle ship.");
                    return;
                }

                _accountShips.RemoveAll(s => s.ShipSlotId == slot);
                // The server may name a new active slot; zero or below keeps the current one.
                if (response.ActiveShipSlotId > 0)
                    _activeShipSlotId = response.ActiveShipSlotId;
                SetMyShipsListStatus(string.Empty);
                RenderAccountShipList();
                RequestAccountShipList();
                // Inventory is requested because recycled modules return to storage.
                InventoryManager.Instance?.RequestInventory();
            });
        }

        private void HideRecycleConfirmPopup()
        {
            if (_recycleConfirmCanvas == null)
                return;
            ServiceUIHelper.NotifyWindowClosed(_recycleConfirmCanvas);
            Destroy(_recycleConfirmCanvas);
            _recycleConfirmCanvas = null;
            _pendingRecycleShipSlotId = 0;
            _pendingRecycleDisplayName = null;
        }

        private void OnSwitchActiveShipClicked(int shipSlotId)
        {
            if (shipSlotId <= 0 || shipSlotId == _activeShipSlotId)
                return;

            // Any open session is discarded before the switch.
            CancelEditor();
            SetEditMode(false);
            // The action bar is saved for the ship being left.
            ActionBarUI.Instance?.PersistForCurrentShip();
            // The departing ship is sent with its committed layout, not the working list.
            string departingDna = ShipVisualDNA.Encode(_committedModules, _currentShipName, _currentShipScale);
            SetMyShipsListStatus("Switching ship…");
            HangarShipClient.Instance.SwitchActiveShip(shipSlotId, departingDna, response => {
                if (response == null || !response.Success)
                {
                    SetMyShipsListStatus(response != null && !string.IsNullOrEmpty(response.ErrorMessage)
                        ? response.ErrorMessage
                        : "Could not switch ship.");
                    return;
                }

                string dna = response.ShipVisualDna ?? string.Empty;
                var modules = ShipVisualDNA.DecodeModules(dna) ?? new List<ShipModuleData>();
                // Both lists are cloned separately from the decoded modules, so working edits
                // never change the committed layout. Only the working copy gets its internal
                // transforms zeroed.
                _committedModules = CloneModuleList(modules);
                _currentModules = CloneModuleList(modules);
                NormalizeInternalModuleTransforms(_currentModules);
                _currentShipName = ShipVisualDNA.GetShipName(dna);
                _currentShipScale = ShipVisualDNA.GetShipScale(dna);
                ResetHangarSlotsSequential();
                SetMyShipsListStatus(string.Empty);
                // When the response names no active slot, the requested slot is used.
                ApplyActiveShipSwap(dna, response.ActiveShipSlotId > 0 ? response.ActiveShipSlotId : shipSlotId);
                RequestAccountShipList();
                InventoryManager.Instance?.RequestInventory();
            });
        }

        // ---------------------------------------------------------------
        // Blueprint slot
        // ---------------------------------------------------------------

        private void RefreshBlueprintSlotUI()
        {
            var item = _slotBlueprintItem;
            // A blueprint counts as filled when it carries valid DNA or is registered. With no
            // item all three buttons hide; an empty blueprint shows only Save.
            bool filled = item != null
                && (HangarBlueprintUtility.HasValidFilledBlueprintDna(item) || HangarBlueprintUtility.HasRegisteredBlueprint(item));

            if (_blueprintSlotIcon != null)
            {
                _blueprintSlotIcon.enabled = item != null;
                _blueprintSlotIcon.sprite = item != null && InventoryManager.Instance != null
                    ? InventoryManager.Instance.GetItemIcon(item.DefinitionId)
                    : null;
            }
            if (_blueprintSaveBtn != null) _blueprintSaveBtn.gameObject.SetActive(item != null && !filled);
            if (_blueprintBuildBtn != null) _blueprintBuildBtn.gameObject.SetActive(filled);
            if (_blueprintPreviewBtn != null) _blueprintPreviewBtn.gameObject.SetActive(filled);
        }

        private void OnBlueprintPlaced(ItemInstance item)
        {
            if (!HangarBlueprintUtility.IsBlueprintItem(item))
                return;
            // Any preview ends before the slot changes, so the local ship shows the working list
            // again.
            EndBlueprintPreview();
            _slotBlueprintItem = item;
            SetMyShipsListStatus(string.Empty);
            RefreshBlueprintSlotUI();
        }

        /// <summary>An empty slot click inserts the first blueprint found in reachable storage.</summary>
        private void OnBlueprintSlotEmptyClicked()
        {
            var igm = InventoryManager.Instance;
            // The first matching stack in inventory order is taken.
            var item = igm?.Items?.FirstOrDefault(i => i != null && i.Quantity > 0
                && HangarBlueprintUtility.IsBlueprintItem(i) && igm.IsStorageAccessible(i.StorageId));
            if (item == null)
            {
                SetMyShipsListStatus("No blueprint in reachable storage.");
                return;
            }
            OnBlueprintPlaced(item);
        }

        /// <summary>Writes the committed ship layout onto the blueprint in the slot.</summary>
        private void OnSaveCurrentBlueprint()
        {
            if (_slotBlueprintItem == null)
                return;

            // The committed layout is what gets saved, so uncommitted session edits are not
            // written to the blueprint.
            string dna = ShipVisualDNA.Encode(_committedModules, _currentShipName, _currentShipScale);
            if (!HangarBlueprintUtility.HasValidDnaString(dna))
            {
                SetMyShipsListStatus("The ship has no modules to save.");
                return;
            }

            // The button is disabled during the request and re-enabled in the callback whether the
            // save succeeds or fails.
            if (_blueprintSaveBtn != null) _blueprintSaveBtn.interactable = false;
            SetMyShipsListStatus("Saving blueprint…");
            HangarBlueprintClient.Instance.SaveBlueprint(dna, response => {
                if (_blueprintSaveBtn != null) _blueprintSaveBtn.interactable = true;
                if (response == null || !response.Success)
                {
                    SetMyShipsListStatus(response != null && !string.IsNullOrEmpty(response.Error)
                        ? response.Error
                        : "Could not save blueprint.");
                    return;
                }

                SetMyShipsListStatus("Blueprint saved.");
                // The written blueprint arrives with the next inventory update under its new stack id.
                _pendingBlueprintStackId = response.NewStackInstanceId;
                InventoryManager.Instance?.RequestInventory();
            });
        }

        private void ResolveBlueprintDna(ItemInstance item, Action<string> onDna)
        {
            // Inline DNA is used first. Otherwise a positive registry id asks the server, and
            // onDna then runs later, from the response.
            if (HangarBlueprintUtility.TryGetBlueprintDna(item, out string dna) && HangarBlueprintUtility.HasValidDnaString(dna))
            {
                onDna(dna);
                return;
            }
            if (HangarBlueprintUtility.TryGetBlueprintRegistryId(item, out int registryId) && registryId > 0)
            {
                HangarBlueprintClient.Instance.RequestBlueprintDna(registryId, response => {
                    if (response == null || !response.Success || !HangarBlueprintUtility.HasValidDnaString(response.DnaString))
                    {
                        SetMyShipsListStatus(response != null && !string.IsNullOrEmpty(response.Error)
                            ? response.Error
                            : "Blueprint has no ship design.");
                        return;
                    }
                    onDna(response.DnaString);
                });
                return;
            }
            SetMyShipsListStatus("Blueprint has no ship design.");
        }

        private void OnBuildShipFromBlueprint()
        {
            var item = _slotBlueprintItem;
            if (item == null)
                return;
            // A failed manufacture does not block a new build; any other tracked phase does.
            if (ShipManufactureSession.HasPendingManufacture && ShipManufactureSession.Phase != ShipManufactureTrackPhase.Failed)
            {
                SetMyShipsListStatus("A ship is already being manufactured.");
                return;
            }

            ResolveBlueprintDna(item, dna => {
                // The preview ends before the build starts, so the local ship shows its own layout
                // again.
                EndBlueprintPreview();
                ShipManufactureUI.StartBuild(item, dna, SetMyShipsListStatus, () => {
                    // The slot empties only once the server has accepted the build. Errors reach
                    // the My Ships status line through SetMyShipsListStatus.
                    _slotBlueprintItem = null;
                    RefreshBlueprintSlotUI();
                    ShowManufactureOnMyShips();
                });
            });
        }

        /// <summary>Shows the blueprint's ship on the local ship; a second click restores it.</summary>
        private void OnPreviewBlueprint()
        {
            if (_blueprintPreviewActive)
            {
                EndBlueprintPreview();
                return;
            }
            if (_slotBlueprintItem == null)
                return;

            ResolveBlueprintDna(_slotBlueprintItem, dna => {
                var ship = LocalShipUtility.ResolveLocalShipController();
                if (ship == null)
                    return;
                // The flag is set only once the DNA has resolved and a local ship exists. The
                // module lists stay untouched, and EndBlueprintPreview restores the working DNA
                // through UpdateVisuals.
                _blueprintPreviewActive = true;
                ship.ForceApplyShipDNA(dna);
                ShipCamera.RequestActiveRefresh(true);
                SetMyShipsListStatus("Previewing " + ShipVisualDNA.GetDisplayName(dna));
            });
        }

        private void EndBlueprintPreview()
        {
            if (!_blueprintPreviewActive)
                return;
            _blueprintPreviewActive = false;
            SetMyShipsListStatus(string.Empty);
            UpdateVisuals();
        }

        // ---------------------------------------------------------------
        // Paint
        // ---------------------------------------------------------------

        private GameObject FindModuleObject(ShipModuleData module)
        {
            // Null for a null module or when no scene object matches its DNA index.
            return module != null
                && LocalShipUtility.TryFindLocalModuleByDnaIndex(GetDnaIndex(module), module, out Transform t) && t != null
                ? t.gameObject
                : null;
        }

        private void RefreshPaintTab()
        {
            if (_paintListContent == null)
                return;
            foreach (Transform child in _paintListContent)
                Destroy(child.gameObject);

            bool selectedStillPresent = false;
            foreach (var module in GetModulesInDnaOrder())
            {
                var root = FindModuleObject(module);
                // A module with no scene object, or with no paint slots, is left out of the paint
                // grid.
                if (root == null || ModulePaintUtility.GetPaintSlotCount(root) == ModulePaintSlotCount.None)
                    continue;
                ItemDefinition def = ItemDatabase.GetItemByName(module.PrefabName);
                var target = module;
                bool selected = ReferenceEquals(module, _paintSelectedModule);
                selectedStillPresent |= selected;
                CreateModuleCell(_paintListContent, def != null ? def.Id : 0, def != null ? def.Name : module.PrefabName,
                    string.Empty, selected, () => SelectPaintModule(target));
            }

            // A selection missing from the grid is cleared. SelectPaintModule(null) does not call
            // back into this method, so this does not recurse.
            if (!selectedStillPresent)
                SelectPaintModule(null);
            RefreshPaintSaveUi();
        }

        private void SelectPaintModule(ShipModuleData module)
        {
            bool changed = !ReferenceEquals(_paintSelectedModule, module);
            _paintSelectedModule = module;
            var root = FindModuleObject(module);
            // The slot count comes from the scene object, so a module without one counts as having
            // no slots.
            _paintSelectedSlotCount = root != null ? ModulePaintUtility.GetPaintSlotCount(root) : ModulePaintSlotCount.None;

            if (_paintModuleTitle != null)
            {
                ItemDefinition def = module != null ? ItemDatabase.GetItemByName(module.PrefabName) : null;
                _paintModuleTitle.text = module == null
                    ? VelteDor.Client.UI.Localization.Loc.Get("hangar.paint.select_module")
                    : def != null ? def.Name : module.PrefabName;
            }
            bool three = _paintSelectedSlotCount == ModulePaintSlotCount.Three;
            if (_paintColorTabStrip != null) _paintColorTabStrip.gameObject.SetActive(module != null);
            if (_paintColorTab2 != null) _paintColorTab2.gameObject.SetActive(three);
            if (_paintColorTab3 != null) _paintColorTab3.gameObject.SetActive(three);
            if (_paintColorPicker != null) _paintColorPicker.gameObject.SetActive(module != null);

            // A three-slot module keeps the current colour slot; any other module goes back to
            // slot 0.
            if (module != null)
                SelectPaintColorSlot(three ? _activePaintColorSlot : 0);
            // A new selection redraws the grid for its highlight. That redraw finds the module
            // still present and does not select again, so the cycle ends after one pass.
            if (changed && module != null)
                RefreshPaintTab();
        }

        private void SelectPaintColorSlot(int slot)
        {
            int maxSlot = _paintSelectedSlotCount == ModulePaintSlotCount.Three ? 2 : 0;
            // Asking for slot 2 on a one-slot module clamps it to 0.
            _activePaintColorSlot = Mathf.Clamp(slot, 0, maxSlot);
            ApplyFilterButtonStyle(_paintColorTab1, _activePaintColorSlot == 0);
            ApplyFilterButtonStyle(_paintColorTab2, _activePaintColorSlot == 1);
            ApplyFilterButtonStyle(_paintColorTab3, _activePaintColorSlot == 2);
            if (_paintSelectedModule == null || _paintPickerRoot == null)
                return;

            Color color = ModulePaintUtility.ResolveDisplayColor(_paintSelectedModule,
                FindModuleObject(_paintSelectedModule), _activePaintColorSlot);
            // The picker is created the first time a colour is needed, and later selections only
            // set its colour.
            if (_paintColorPicker == null)
                _paintColorPicker = HangarPaintColorPicker.Create(_paintPickerRoot, color, OnPaintColorChanged);
            else
                _paintColorPicker.SetColor(color, false);
            _paintColorPicker.gameObject.SetActive(true);
        }

        private void OnPaintColorChanged(Color color)
        {
            // Colour changes are ignored while a paint save is in flight, so the pending DNA and
            // the module data stay in step.
            if (_paintSelectedModule == null || _paintSaveInFlight)
                return;
            var root = FindModuleObject(_paintSelectedModule);
            ModulePaintUtility.WriteColor(_paintSelectedModule, _activePaintColorSlot, color, root);
            // The colour goes into the module's data first, then onto its scene materials.
            ModulePaintUtility.ApplyToModule(root, _paintSelectedModule, _paintSelectedSlotCount);
            SetPaintSaveStatus(string.Empty);
            RefreshPaintSaveUi();
        }

        /// <summary>Price is one credit per repainted module; only a pure recolour can be saved.</summary>
        private void RefreshPaintSaveUi()
        {
            EnsurePaintSaveCreditIcon();
            // The price is the number of repainted modules times CreditsPerPaintedModule, and it
            // is 0 when the change is more than a recolour.
            bool pureRecolor = ShipPaintPricing.TryCountPaintedModules(_committedModules, GetModulesInDnaOrder(), out int painted);
            int price = pureRecolor ? painted * ShipPaintPricing.CreditsPerPaintedModule : 0;
            int credits = InventoryManager.Instance != null ? InventoryManager.Instance.GetTotalCredits() : 0;

            if (_paintSavePriceLabel != null)
                _paintSavePriceLabel.text = price.ToString(CultureInfo.InvariantCulture);
            if (_paintSaveBtn != null)
                _paintSaveBtn.interactable = pureRecolor && painted > 0 && !_paintSaveInFlight && credits >= price;
            // The status is set only when credits fall short, and it is not cleared here.
            if (pureRecolor && painted > 0 && credits < price && !_paintSaveInFlight)
                SetPaintSaveStatus("Not enough credits.");
        }

        private void SetPaintSaveStatus(string message)
        {
            if (_paintSaveStatusLabel != null)
                _paintSaveStatusLabel.text = message ?? string.Empty;
        }

        private void EnsurePaintSaveCreditIcon()
        {
            // The credit icon is loaded once; after that the sprite is already set.
            if (_paintSaveCreditIcon == null || _paintSaveCreditIcon.sprite != null || InventoryManager.Instance == null)
                return;
            _paintSaveCreditIcon.sprite = InventoryManager.Instance.GetItemIcon(ShipPaintPricing.GalacticCreditDefinitionId);
        }

        /// <summary>
        /// Sends the recoloured ship as its visual DNA; the server prices it and answers with a
        /// console response, then confirms the DNA.
        /// </summary>
        private void OnPaintSaveClicked()
        {
            if (_paintSaveInFlight)
                return;
            var ordered = GetModulesInDnaOrder();
            if (!ShipPaintPricing.TryCountPaintedModules(_committedModules, ordered, out int painted) || painted == 0)
                return;

            foreach (var module in ordered)
            {
                // Each module's colour chain is filled in before validation. The first invalid
                // chain stops the save, and nothing is sent.
                ModulePaintUtility.EnsureColorChainBeforeSave(module, FindModuleObject(module));
                if (!ModuleColorCodec.TryValidateColorChain(module.ColorPrimary, module.ColorSecondary, module.ColorAccent, out string error))
                {
                    SetPaintSaveStatus(error);
                    return;
                }
            }

            var ship = LocalShipUtility.ResolveLocalShipController();
            if (ship == null)
                return;
            // The flag goes up before the sync, so colour edits and further clicks are ignored
            // until the console response arrives.
            _paintSaveInFlight = true;
            SetPaintSaveStatus("Saving…");
            RefreshPaintSaveUi();
            ship.SyncVisuals(BuildCurrentDna());
        }

        private void OnPaintSaveConsoleResponse(bool success, string message)
        {
            // A response with no save in flight is ignored.
            if (!_paintSaveInFlight)
                return;
            _paintSaveInFlight = false;
            // A success makes the working list the new committed layout, so the next price counts
            // from here. A failure keeps the colours as unsaved changes.
            if (success)
                _committedModules = CloneModuleList(GetModulesInDnaOrder());
            SetPaintSaveStatus(message);
            RefreshPaintSaveUi();
        }

        // ---------------------------------------------------------------
        // Events
        // ---------------------------------------------------------------

        private void OnServerInventoryUpdated()
        {
            var igm = InventoryManager.Instance;
            if (igm?.Items != null)
            {
                // Until the saved stack appears, the slot keeps its current item.
                if (!string.IsNullOrEmpty(_pendingBlueprintStackId))
                {
                    var saved = igm.Items.FirstOrDefault(i => i != null && i.InstanceId == _pendingBlueprintStackId);
                    if (saved != null)
                    {
                        _slotBlueprintItem = saved;
                        _pendingBlueprintStackId = null;
                    }
                }
                else if (_slotBlueprintItem != null)
                {
                    // The slot follows its stack; a stack that left the inventory empties the slot.
                    _slotBlueprintItem = igm.Items.FirstOrDefault(i => i != null && i.InstanceId == _slotBlueprintItem.InstanceId);
                }
            }

            // Slot tracking runs even while the window is hidden; only the UI updates wait for it
            // to be visible.
            if (_windowRoot == null || !_windowRoot.activeSelf)
                return;
            RefreshBlueprintSlotUI();
            // The source list is redrawn so stock counts follow the new inventory.
            if (_editModeActive && _editModeFilter != ModuleBrowserFilter.Installed)
                RenderSourceList();
            RefreshPaintSaveUi();
        }

        private void OnCreditsBalanceChanged(int credits)
        {
            if (_windowRoot == null || !_windowRoot.activeSelf)
                return;
            // A credit change can enable or disable the paint save and changes the finish button's
            // affordability.
            RefreshPaintSaveUi();
            UpdateFinishButton();
        }
    }
}

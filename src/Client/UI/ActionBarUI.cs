/*
 * Builds a ten-slot action bar on the HUD canvas that binds ship modules, identified by a module
 * name plus DNA slot indices, to hotkeys. One static instance is created by EnsureExists, which
 * builds the bar's own sorting canvas and slot objects and subscribes to account, keybind, DNA and
 * item-database events. Layouts are stored per account key and active ship slot id:
 * LoadAssignments reads them back and resolves them against the current ship DNA, and
 * PersistAssignments writes the current slots whenever the layout, account or ship slot changes.
 * The loading and drag paths reject assignments whose DNA slot indices another bar slot already
 * holds, and most changes end with a toolbox menu refresh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    public class ActionBarUI : MonoBehaviour
    {
        /// <summary>
        /// Scale applied to the shared HUD icon slot size; iconSize and every other bar dimension
        /// in Build derive from it.
        /// </summary>
        private const float VisualScale = 0.85f;
        /// <summary>
        /// Horizontal space between neighbouring slots, used in both the bar width and the slot
        /// stride.
        /// </summary>
        private const float SlotGap = 5.1000004f;
        private const float BarPadding = 6.8f;
        private const float BarBottomGap = 12f;
        /// <summary>
        /// Sorting order given to the bar's overriding canvas, so it draws above canvases with a
        /// lower order.
        /// </summary>
        private const int SortOrder = 85;

        /// <summary>
        /// The single live bar; EnsureExists sets it, and DestroyInstance or OnDestroy clears it.
        /// </summary>
        private static ActionBarUI _instance;

        /// <summary>
        /// Root of the bar's own canvas. It is null until Build runs, and EnsureUi treats it as the
        /// marker that the UI exists.
        /// </summary>
        private RectTransform _barRoot;
        private RectTransform _barRt;
        private CanvasGroup _barGroup;
        /// <summary>
        /// Bar index i maps to the keybind from GetActionBarSlotAction(i) and to the barSlot value
        /// stored in saved assignments.
        /// </summary>
        private readonly ActionBarSlot[] _slots = new ActionBarSlot[10];
        /// <summary>
        /// Storage key from ActionBarLayoutStorage.ResolveAccountKey; it stays empty until Build
        /// resolves it.
        /// </summary>
        private string _accountId = string.Empty;
        /// <summary>
        /// Ship slot whose layout is shown; kept at 1 or more by the clamp in
        /// OnActiveShipSlotChanged and the fallback in ResolveActiveShipSlotId.
        /// </summary>
        private int _activeShipSlotId = 1;
        /// <summary>
        /// -1 means no load is waiting; otherwise it holds the ship slot id whose layout should
        /// load once its DNA is applied.
        /// </summary>
        private int _pendingShipSlotLoad = -1;

        public RectTransform BarRect => _barRt;
        public static ActionBarUI Instance => _instance;

        public static void TryCompletePendingShipSlotLoad()
        {
        }

        /// <summary>
        /// Does nothing when no bar exists, so a change made before creation is picked up only when
        /// Build calls ResolveActiveShipSlotId.
        /// </summary>
        public static void NotifyActiveShipSlotChanged(int newShipSlotId, bool dnaReadyForLoad = false)
        {
            if (_instance == null)
                return;

            _instance.OnActiveShipSlotChanged(newShipSlotId, dnaReadyForLoad);
        }

        /// <summary>
        /// Uses the inventory's active ship slot when it is positive; a missing inventory, zero or
        /// a negative id yields 1.
        /// </summary>
        private static int ResolveActiveShipSlotId()
        {
            InventoryManager inventory = InventoryManager.Instance;
            if (inventory != null && inventory.ActiveShipSlotId > 0)
                return inventory.ActiveShipSlotId;

            return 1;
        }

        /// <summary>
        /// Idempotent entry point: the first call creates and builds the bar under the given
        /// canvas, and later calls rebuild only missing UI, reapply visibility and reload from
        /// storage. A null canvas is ignored.
        /// </summary>
        public static void EnsureExists(Transform hudCanvasTransform)
        {
            if (hudCanvasTransform == null)
                return;

            if (_instance != null)
            {
                _instance.EnsureUi(hudCanvasTransform);
                _instance.ApplyVisibility();
                _instance.ReloadFromStorage();
                return;
            }

            var go = new GameObject("ActionBarUI");
            go.transform.SetParent(hudCanvasTransform, false);
            _instance = go.AddComponent<ActionBarUI>();
            _instance.Build(hudCanvasTransform);
        }

        public static void DestroyInstance()
        {
            if (_instance == null)
                return;

            // The static field is cleared before Destroy, so OnDestroy's identity check finds it
            // already null.
            var instance = _instance.gameObject;
            _instance = null;
            if (instance != null)
                Destroy(instance);
        }

        private void EnsureUi(Transform hudCanvasTransform)
        {
            // Rebuilds only when the root canvas is gone; otherwise the existing slots and their
            // assignments stay as they are.
            if (_barRoot != null)
                return;

            Build(hudCanvasTransform);
        }

        /// <summary>
        /// Creates the bar's canvas, frame and ten slots, then resolves the storage keys,
        /// subscribes to events and loads the saved layout. The order matters: slots must exist
        /// before LoadAssignments fills them.
        /// </summary>
        private void Build(Transform hudCanvasTransform)
        {
            ServiceUIHelper.EnsureEventSystem();

            // The root carries its own Canvas and raycaster, so its sorting override and pointer
            // hit testing work apart from the parent canvas.
            var rootGo = new GameObject("ActionBarRoot",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(GraphicRaycaster));
            rootGo.transform.SetParent(hudCanvasTransform, false);

            var overlayCanvas = rootGo.GetComponent<Canvas>();
            overlayCanvas.overrideSorting = true;
            overlayCanvas.sortingOrder = SortOrder;
            CanvasScaler rootScaler = rootGo.AddComponent<CanvasScaler>();
            HudIconMetrics.ConfigureHudCanvasScaler(rootScaler, GameSettings.TouchControlsEnabled);
            _barRoot = rootGo.GetComponent<RectTransform>();
            // These four lines stretch the root to fill its parent exactly.
            _barRoot.anchorMin = Vector2.zero;
            _barRoot.anchorMax = Vector2.one;
            _barRoot.offsetMin = Vector2.zero;
            _barRoot.offsetMax = Vector2.zero;

            // Worked example with a slot size of 60: iconSize is 51, barHeight is 51 + 13.6 =
            // 64.6, and barWidth is 510 + about 45.9 + 13.6, roughly 569.5.
            float iconSize = HudIconMetrics.HudIconSlotSize * VisualScale;
            float barHeight = iconSize + BarPadding * 2f;
            float barWidth = 10f * iconSize + 9f * SlotGap + BarPadding * 2f;
            // The default x offset is 24. The bar moves to 2 units right of the thrust panel, and
            // the ship speed panel wins when present because it is checked second.
            float barX = 24f;
            RectTransform thrustPanel = TouchThrustHud.Instance != null ? TouchThrustHud.Instance.PanelRect : null;
            if (thrustPanel != null)
                barX = thrustPanel.anchoredPosition.x + thrustPanel.sizeDelta.x + 2f;

            RectTransform shipSpeedRect = ShipSpeedHud.Instance != null ? ShipSpeedHud.Instance.PanelRect : null;
            if (shipSpeedRect != null)
                barX = shipSpeedRect.anchoredPosition.x + shipSpeedRect.sizeDelta.x + 2f;

            var barBg = new GameObject("Bar", typeof(RectTransform), typeof(Win11RoundedGraphic));
            barBg.transform.SetParent(_barRoot, false);
            var barRt = barBg.GetComponent<RectTransform>();
            barRt.anchorMin = Vector2.zero;
            barRt.anchorMax = Vector2.zero;
            // With the anchor and pivot both at the bottom-left, anchoredPosition is the offset of
            // the bar's corner from the root's corner.
            barRt.pivot = Vector2.zero;
            barRt.anchoredPosition = new Vector2(barX, 24f);
            barRt.sizeDelta = new Vector2(barWidth, barHeight);
            Win11WindowChrome.ApplyStandardHudFrame(barBg);
            _barRt = barRt;
            HudDragHandle.Attach(barRt, "actionbar");
            // LoadAndApply runs after the computed position is set, so whatever layout it applies
            // takes precedence.
            HudDragHandle.LoadAndApply(barRt, "actionbar");

            TMP_FontAsset font = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
            float slotStride = iconSize + SlotGap;
            // Centres the row on the bar: the ten slots sit at -4.5 to +4.5 strides, so with a
            // stride of 56.1 they run from -252.45 to 252.45.
            float startX = -((10 - 1) * slotStride) * 0.5f;

            for (int i = 0; i < 10; i++)
            {
                var slotGo = new GameObject($"Slot{i + 1}", typeof(RectTransform), typeof(Image), typeof(ActionBarSlot));
                slotGo.transform.SetParent(barBg.transform, false);
                var rt = slotGo.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(iconSize, iconSize);
                rt.anchoredPosition = new Vector2(startX + i * slotStride, 0f);

                var bg = slotGo.GetComponent<Image>();
                bg.color = new Color(0.12f, 0.14f, 0.18f, 0.82f);
                bg.raycastTarget = true;

                var slot = slotGo.GetComponent<ActionBarSlot>();
                // The index passed here is the bar position the slot uses for its key binding.
                slot.Initialize(i, font);
                _slots[i] = slot;
            }

            // The account key and ship slot are resolved before the first load, so the layout is
            // read from the right storage entry.
            _accountId = ActionBarLayoutStorage.ResolveAccountKey();
            _activeShipSlotId = ResolveActiveShipSlotId();

            // These static-event subscriptions are removed in OnDestroy.
            TokenStorage.ActiveAccountChanged += OnAccountChanged;
            GameKeybinds.Changed += OnKeybindsChanged;
            ShipController.OnShipDNAApplied += OnShipDnaApplied;
            ItemDatabase.ItemsInitialized += OnItemDatabaseReady;
            ApplyVisibility();
            // Loading may return early when the toolbox menu or DNA is not ready; the
            // item-database and DNA events trigger it again later.
            LoadAssignments();
        }

        private void OnItemDatabaseReady()
        {
            // Clears the active-skill cache, then reloads so resolution runs again once item
            // definitions exist.
            ShipActiveSkills.InvalidateCache();
            LoadAssignments();
        }

        public void ReloadFromStorage()
        {
            LoadAssignments();
        }

        public void PersistForCurrentShip()
        {
            PersistAssignments();
        }

        /// <summary>
        /// Static events would otherwise keep referencing the destroyed component, so every handler
        /// is unsubscribed here.
        /// </summary>
        private void OnDestroy()
        {
            TokenStorage.ActiveAccountChanged -= OnAccountChanged;
            GameKeybinds.Changed -= OnKeybindsChanged;
            ShipController.OnShipDNAApplied -= OnShipDnaApplied;
            ItemDatabase.ItemsInitialized -= OnItemDatabaseReady;
            // The bar's root sits beside this object on the HUD canvas, so it goes with it.
            if (_barRoot != null)
                Destroy(_barRoot.gameObject);
            // The static field is cleared only if it still points here, so destroying a stale bar
            // cannot drop a newer one.
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Polls hotkeys each frame, but only during a session with the combat HUD shown and no UI
        /// blocking shortcuts. Each assigned slot whose key was pressed toggles, so several slots
        /// can toggle in the same frame.
        /// </summary>
        private void Update()
        {
            if (!ShipHudVisibility.IsSessionActive() || !ShipHudVisibility.ShouldShowCombatHud())
                return;

            if (UiInputBlocker.ShouldBlockGameplayShortcuts())
                return;

            for (int i = 0; i < _slots.Length; i++)
            {
                var slot = _slots[i];
                if (slot == null || !slot.HasAssignment)
                    continue;

                if (!GameKeybinds.WasPressedThisFrame(GameKeybinds.GetActionBarSlotAction(i)))
                    continue;

                slot.ToggleActivation();
            }
        }

        private void OnAccountChanged(string previousAccountId, string newAccountId)
        {
            // The layout is saved under the old account key before the key changes; reversing the
            // order would write the old layout under the new account.
            PersistAssignments();
            _accountId = ActionBarLayoutStorage.ResolveAccountKey();
            _activeShipSlotId = ResolveActiveShipSlotId();
            LoadAssignments();
        }

        private void OnActiveShipSlotChanged(int newShipSlotId, bool dnaReadyForLoad)
        {
            // Ids below 1 are clamped to 1. Re-selecting the same slot only reloads and drops any
            // pending load.
            newShipSlotId = Mathf.Max(1, newShipSlotId);
            if (newShipSlotId == _activeShipSlotId)
            {
                _pendingShipSlotLoad = -1;
                LoadAssignments();
                return;
            }

            // Switching ships: the layout is saved under the old id, then the new id becomes
            // active and pending. For example, moving from 1 to 3 without ready DNA saves slot 1,
            // sets pending to 3, and leaves the old icons until OnShipDNAApplied.
            PersistAssignments();
            _activeShipSlotId = newShipSlotId;
            _pendingShipSlotLoad = newShipSlotId;

            if (dnaReadyForLoad)
                TryCompleteShipSlotLoad();
        }

        private void OnShipDnaApplied()
        {
            // DNA application finishes a load left waiting by a ship slot change.
            if (_pendingShipSlotLoad >= 0)
                TryCompleteShipSlotLoad();
        }

        private void TryCompleteShipSlotLoad()
        {
            // With no pending load (-1) the ids never match, because the active id is at least 1,
            // so nothing happens.
            if (_pendingShipSlotLoad != _activeShipSlotId)
                return;

            _pendingShipSlotLoad = -1;
            LoadAssignments();
        }

        private void OnKeybindsChanged()
        {
            for (int i = 0; i < _slots.Length; i++)
                _slots[i]?.RefreshKeyLabel();
        }

        public void ApplyVisibility()
        {
            // When there is no session the root is deactivated. During a session it stays active,
            // and the CanvasGroup hides it with alpha 0 and disables clicks, so objects and layout
            // survive while the combat HUD is hidden.
            if (_barRoot == null)
                return;

            if (!ShipHudVisibility.IsSessionActive())
            {
                _barRoot.gameObject.SetActive(false);
                return;
            }

            if (!_barRoot.gameObject.activeSelf)
                _barRoot.gameObject.SetActive(true);

            if (_barGroup == null)
            {
                _barGroup = _barRoot.GetComponent<CanvasGroup>();
                if (_barGroup == null)
                    _barGroup = _barRoot.gameObject.AddComponent<CanvasGroup>();
            }

            bool show = ShipHudVisibility.ShouldShowCombatHud();
            _barGroup.alpha = show ? 1f : 0f;
            _barGroup.blocksRaycasts = show;
            _barGroup.interactable = show;
        }

        public void SyncWithActiveSkills(IReadOnlyList<ActiveSkillEntry> activeEntries)
        {
            if (_slots[0] == null)
                return;

            if (!ItemDatabase.IsInitialized)
                return;

            // A null list or entries without a named definition leave this set empty, which makes
            // every assigned module count as inactive below.
            var activeNames = new HashSet<string>();
            if (activeEntries != null)
            {
                foreach (ActiveSkillEntry entry in activeEntries)
                {
                    if (entry.Definition != null && !string.IsNullOrEmpty(entry.Definition.Name))
                        activeNames.Add(entry.Definition.Name);
                }
            }

            string dna = ResolveLocalShipDna();
            bool slotsChanged = false;

            for (int i = 0; i < _slots.Length; i++)
            {
                var slot = _slots[i];
                if (slot == null || !slot.HasAssignment)
                    continue;

                ToolboxSkillIcon icon = slot.SkillIcon;
                if (icon == null)
                    continue;

                // For an inactive module, bar slot 0 tries the first miner and bar slot 1 the
                // first blaster; other slots, or a failed replacement, are cleared.
                if (!activeNames.Contains(icon.ModuleName))
                {
                    ActiveSkillEntry replacement = default;
                    bool hasReplacement = false;
                    if (i == 0 && ShipActiveSkills.TryFindFirstMiner(activeEntries, out replacement))
                        hasReplacement = true;
                    else if (i == 1 && ShipActiveSkills.TryFindFirstBlaster(activeEntries, out replacement))
                        hasReplacement = true;

                    if (hasReplacement && replacement.Definition != null && !string.IsNullOrEmpty(replacement.Definition.Name))
                    {
                        ToolboxMenuUI replacementMenu = ToolboxMenuUI.Instance;
                        if (replacementMenu != null)
                        {
                            // Replacement indices are resolved starting from the entry's own DNA
                            // module index.
                            List<byte> replacementIndices = ShipVisualDNA.ResolveModuleSlotIndices(
                                dna,
                                replacement.Definition.Name,
                                new List<byte> { (byte)replacement.DnaModuleIndex });
                            if (replacementIndices.Count > 0)
                            {
                                slot.AssignModule(replacement.Definition.Name, replacementIndices, replacementMenu);
                                slotsChanged = true;
                                continue;
                            }
                        }
                    }

                    slot.ClearAssignment();
                    slotsChanged = true;
                    continue;
                }

                // An active module whose stored indices are still valid for this DNA is left
                // untouched.
                if (ShipVisualDNA.ModuleSlotIndicesValid(dna, slot.AssignedModuleName, slot.AssignedSlotIndices))
                    continue;

                // Otherwise its indices are remapped against the DNA, and an empty result clears
                // the slot.
                List<byte> remaps = ShipVisualDNA.ResolveModuleSlotIndices(
                    dna,
                    slot.AssignedModuleName,
                    slot.AssignedSlotIndices);
                if (remaps.Count == 0)
                {
                    slot.ClearAssignment();
                    slotsChanged = true;
                    continue;
                }

                slot.UpdateSlotIndices(remaps);
                slotsChanged = true;
            }

            // The toolbox is refreshed only when at least one slot changed.
            if (slotsChanged)
                ToolboxMenuUI.RefreshAfterActionBarChange();
        }

        /// <summary>
        /// True when any assigned slot lists the given DNA slot index.
        /// </summary>
        public bool IsSlotOnBar(byte slotIndex)
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                var slot = _slots[i];
                if (slot == null || !slot.HasAssignment)
                    continue;

                foreach (byte idx in slot.AssignedSlotIndices)
                {
                    if (idx == slotIndex)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A conflict exists when any requested index is held by an assigned slot other than
        /// except. For example, if slot 3 holds {4,5}, a request for {5} conflicts unless except is
        /// slot 3. A null or empty request never conflicts.
        /// </summary>
        public bool HasDnaSlotConflictOnBar(IReadOnlyList<byte> slotIndices, ActionBarSlot except = null)
        {
            if (slotIndices == null || slotIndices.Count == 0)
                return false;

            for (int i = 0; i < _slots.Length; i++)
            {
                var slot = _slots[i];
                if (slot == null || slot == except || !slot.HasAssignment)
                    continue;

                foreach (byte assigned in slot.AssignedSlotIndices)
                {
                    foreach (byte requested in slotIndices)
                    {
                        if (assigned == requested)
                            return true;
                    }
                }
            }

            return false;
        }

        public bool CanAcceptAssignment(IReadOnlyList<byte> slotIndices, ActionBarSlot targetSlot)
        {
            // An empty index list is rejected here, even though HasDnaSlotConflictOnBar reports no
            // conflict for it, so a slot never receives a module without indices.
            if (slotIndices == null || slotIndices.Count == 0)
                return false;

            return !HasDnaSlotConflictOnBar(slotIndices, targetSlot);
        }

        public static bool IsSlotOnActionBar(byte slotIndex)
        {
            return _instance != null && _instance.IsSlotOnBar(slotIndex);
        }

        public static bool TryGetModuleSlotVisuals(
            string moduleName,
            out Graphic flashGraphic,
            out RectTransform cellRect)
        {
            flashGraphic = null;
            cellRect = null;

            if (_instance == null || string.IsNullOrEmpty(moduleName))
                return false;

            // Stops at the first assigned slot whose module name matches, ignoring case, and
            // returns false if that slot lacks its visuals, even when a later slot matches.
            for (int i = 0; i < _instance._slots.Length; i++)
            {
                ActionBarSlot slot = _instance._slots[i];
                if (slot == null || !slot.HasAssignment)
                    continue;

                if (!string.Equals(slot.AssignedModuleName, moduleName, System.StringComparison.OrdinalIgnoreCase))
                    continue;

                flashGraphic = slot.SlotBackground;
                cellRect = slot.SlotRect;
                return flashGraphic != null && cellRect != null;
            }

            return false;
        }

        public ActionBarSlot FindSlotForIcon(ToolboxSkillIcon icon)
        {
            if (icon == null)
                return null;

            // The icon's recorded host slot is preferred over scanning for a slot that holds it.
            if (icon.ActionBarHostSlot != null)
                return icon.ActionBarHostSlot;

            for (int i = 0; i < _slots.Length; i++)
            {
                var slot = _slots[i];
                if (slot != null && slot.SkillIcon == icon)
                    return slot;
            }

            return null;
        }

        /// <summary>
        /// Drop outcomes, checked in order: no drag returns the icon to its source; a drop on the
        /// toolbox zone clears the slot and destroys the icon; a drop on another slot that accepts
        /// it moves the icon; anything else clears the source and floats the icon, or destroys it
        /// without a menu.
        /// </summary>
        public void HandleActionBarIconDragEnd(
            ActionBarSlot source,
            ToolboxSkillIcon icon,
            PointerEventData eventData,
            bool didDrag)
        {
            if (source == null || icon == null)
                return;

            if (!didDrag)
            {
                source.AdoptIcon(icon);
                return;
            }

            ToolboxMenuUI menu = ToolboxMenuUI.Instance;
            if (menu != null && menu.IsOverToolboxDropZone(eventData.position, eventData.pressEventCamera))
            {
                source.ClearAssignment();
                Destroy(icon.gameObject);
                PersistAssignments();
                ToolboxMenuUI.RefreshAfterActionBarChange();
                return;
            }

            ActionBarSlot targetSlot = FindSlotUnderPointer(eventData, icon, source);
            if (targetSlot != null && targetSlot != source)
            {
                if (!CanAcceptAssignment(icon.SlotIndices, targetSlot))
                {
                    source.AdoptIcon(icon);
                    return;
                }

                // Other slots that SharesAssignment reports for this module or these indices are
                // cleared before adoption, so the module appears once on the bar.
                ClearAssignmentsForModule(icon.ModuleName, icon.SlotIndices, targetSlot);
                targetSlot.AdoptIcon(icon);
                source.ClearAssignment();
                PersistAssignments();
                ToolboxMenuUI.RefreshAfterActionBarChange();
                return;
            }

            source.ClearAssignment();
            if (menu != null)
                menu.ReleaseActionBarIconToFloat(icon, eventData);
            else
                Destroy(icon.gameObject);

            PersistAssignments();
        }

        /// <summary>
        /// Returns false for a null icon, an empty module name, missing pointer data, no slot under
        /// the pointer, or an index conflict.
        /// </summary>
        public bool TryAssignFromDrag(ToolboxSkillIcon icon, PointerEventData eventData)
        {
            if (icon == null || string.IsNullOrEmpty(icon.ModuleName) || eventData == null)
                return false;

            ActionBarSlot targetSlot = FindSlotUnderPointer(eventData, icon);
            if (targetSlot == null)
                return false;

            if (!CanAcceptAssignment(icon.SlotIndices, targetSlot))
                return false;

            ClearAssignmentsForModule(icon.ModuleName, icon.SlotIndices, targetSlot);
            targetSlot.AdoptIcon(icon);
            PersistAssignments();
            ToolboxMenuUI.RefreshAfterActionBarChange();
            return true;
        }

        private void ClearAssignmentsForModule(string moduleName, IReadOnlyList<byte> slotIndices, ActionBarSlot except = null)
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                ActionBarSlot slot = _slots[i];
                if (slot == null || slot == except)
                    continue;

                if (slot.SharesAssignment(moduleName, slotIndices))
                    slot.ClearAssignment();
            }
        }

        private ActionBarSlot FindSlotUnderPointer(PointerEventData eventData, ToolboxSkillIcon exclude, ActionBarSlot skipSlot = null)
        {
            if (eventData == null || EventSystem.current == null)
                return null;

            var results = new List<RaycastResult>();
            // Raycast results come in the event system's sorted order, so the first usable slot
            // wins; a slot is found on the hit object or any ancestor.
            EventSystem.current.RaycastAll(eventData, results);
            foreach (RaycastResult result in results)
            {
                if (result.gameObject == null)
                    continue;

                var slot = result.gameObject.GetComponent<ActionBarSlot>();
                if (slot == null)
                    slot = result.gameObject.GetComponentInParent<ActionBarSlot>();

                if (slot == null)
                    continue;

                if (skipSlot != null && slot == skipSlot)
                    continue;

                // The slot that currently hosts the dragged icon is never returned as a target.
                if (exclude != null && slot.SkillIcon == exclude)
                    continue;

                return slot;
            }

            return null;
        }

        private void LoadAssignments()
        {
            // The current icons stay unless both the toolbox menu and DNA with at least one
            // decoded module are available. Only then are all slots cleared and rebuilt from
            // storage.
            ToolboxMenuUI menu = ToolboxMenuUI.Instance;
            if (menu == null)
                return;

            string dna = ResolveLocalShipDna();
            if (string.IsNullOrEmpty(dna) || ShipVisualDNA.DecodeModules(dna).Count == 0)
                return;

            for (int i = 0; i < _slots.Length; i++)
                _slots[i]?.ClearAssignment();

            List<ActiveSkillEntry> activeEntries = ShipActiveSkills.CollectEntriesFromDna(dna);
            var usedSlots = new HashSet<byte>();
            List<ActionBarSlotAssignment> assignments = ActionBarLayoutStorage.Load(_accountId, _activeShipSlotId, dna);
            foreach (var assignment in assignments)
            {
                // Saved entries with an out-of-range bar index or a blank module name are skipped.
                if (assignment.barSlot < 0 || assignment.barSlot >= _slots.Length)
                    continue;

                string moduleName = assignment.moduleName?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(moduleName))
                    continue;

                List<byte> requested = ActionBarLayoutStorage.ParseSlots(assignment.slotKeys);
                List<byte> resolved = ShipVisualDNA.ResolveModuleSlotIndices(dna, moduleName, requested);
                if (resolved.Count == 0)
                {
                    // When saved indices no longer resolve, bar slot 0 falls back to the first
                    // miner and bar slot 1 to the first blaster, resolved with no requested
                    // indices.
                    if (assignment.barSlot == 0 && ShipActiveSkills.TryFindFirstMiner(activeEntries, out ActiveSkillEntry minerFallback) && minerFallback.Definition != null)
                    {
                        moduleName = minerFallback.Definition.Name;
                        resolved = ShipVisualDNA.ResolveModuleSlotIndices(dna, moduleName, null);
                    }
                    else if (assignment.barSlot == 1 && ShipActiveSkills.TryFindFirstBlaster(activeEntries, out ActiveSkillEntry blasterFallback) && blasterFallback.Definition != null)
                    {
                        moduleName = blasterFallback.Definition.Name;
                        resolved = ShipVisualDNA.ResolveModuleSlotIndices(dna, moduleName, null);
                    }

                    if (resolved.Count == 0)
                        continue;
                }

                requested = resolved;
                // The first saved entry to claim an index wins. If bar slot 2 resolves {3} and a
                // later entry on bar slot 5 resolves {3,4}, the later entry is dropped.
                bool usedConflict = false;
                foreach (byte slotIdx in requested)
                {
                    if (usedSlots.Contains(slotIdx))
                    {
                        usedConflict = true;
                        break;
                    }
                }

                if (usedConflict)
                    continue;

                _slots[assignment.barSlot].AssignModule(moduleName, requested, menu);
                foreach (byte slotIdx in requested)
                    usedSlots.Add(slotIdx);
            }

            // The toolbox is refreshed even when no assignment was loaded.
            ToolboxMenuUI.RefreshAfterActionBarChange();
        }

        /// <summary>
        /// Tries the local ship's current DNA, then the network client's pending DNA, then a
        /// hard-coded DNA string, so the result is never empty.
        /// </summary>
        public static string ResolveLocalShipDna()
        {
            PlayerTracker tracker = PlayerTracker.Instance;
            var local = tracker != null ? tracker.LocalPlayer : null;
            ShipController ship = local != null ? local.GetComponent<ShipController>() : null;
            if (!string.IsNullOrEmpty(ship?.CurrentDNA))
                return ship.CurrentDNA;

            var net = NetClient.Instance;
            if (!string.IsNullOrEmpty(net?.PendingShipDNA))
                return net.PendingShipDNA;

            return "~s:S|Shuttle One,0,0,0,0,0,0|Phoenix Wing,-1.5,-0.4,-1.23,1,-15,0|Phoenix Wing,1.5,-0.4,-1.21,1,15,-180|Basic Engine,0,0,-1,0,0,0|Basic Blaster,0,-0.5583064,1.567213,0,0,180|Basic Miner,0,0.6039768,-0.261411,0,0,0|Basic Heat Control Unit,0,0,0,0,0,0|Basic Energy Reactor,0,0,0,0,0,0";
        }

        private void PersistAssignments()
        {
            // Snapshots every assigned slot and saves the snapshot under the current account key
            // and ship slot; an empty bar saves an empty list.
            var assignments = new List<ActionBarSlotAssignment>();
            for (int i = 0; i < _slots.Length; i++)
            {
                ActionBarSlot slot = _slots[i];
                if (slot == null || !slot.HasAssignment)
                    continue;

                assignments.Add(slot.ToAssignment());
            }

            ActionBarLayoutStorage.Save(_accountId, _activeShipSlotId, assignments);
        }
    }
}

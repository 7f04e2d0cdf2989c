/*
 * Drives one fitted-module icon that can sit in the toolbox dock, float over the playfield or live
 * inside an action-bar slot, and that may stand for several merged slots of the same module. Drag
 * events split into two routes: action-bar icons are lifted onto the menu's float layer and their
 * drop is handed to ActionBarUI, while dock and floating icons pass movement, merge preview and
 * drop to ToolboxMenuUI. Clicks on floating or hosted icons pass tutorial hooks first, then go to
 * the local player's WeaponEngagementController to fire one shot or toggle engagement. Magazine
 * rounds and reload countdowns are read from and written to RocketMagazineStore under a key built
 * from the module name and slot list, while a swap of ammo type runs a local timed coroutine and
 * is saved through BlasterAmmoStorage. Init fills the entry and slot list and subscribes to store
 * updates, which OnDestroy removes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Shared.Items;
using VelteDor.Client.UI.Localization;
using VelteDor.Client.UI.Tutorial;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// A fitted-module icon inside the ship toolbox dock (or floating on<br/>
    /// the playfield, or hosted in an action-bar slot). Drag to reposition;<br/>
    /// click a floating or hotbar icon to fire or toggle its weapon.
    /// </summary>
    public class ToolboxSkillIcon : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        /// <summary>
        /// Menu passed to Init; ResolveMenu falls back to ToolboxMenuUI.Instance when this is null.
        /// </summary>
        private ToolboxMenuUI _menu;
        private ToolboxMenuUI.ToolboxMenuEntry _entry;
        private RectTransform _rt;
        /// <summary>
        /// Pointer position minus anchoredPosition, in the parent's local space, captured when a
        /// drag begins and passed to MoveSkillIcon on every drag step.
        /// </summary>
        private Vector2 _dragOffset;
        /// <summary>
        /// When set, the next click is swallowed and the flag is cleared.
        /// </summary>
        private bool _suppressClick;
        /// <summary>
        /// Set by OnDrag so the click Unity raises on release after a drag is swallowed;
        /// DragMovedMeaningfully also treats it as proof of movement.
        /// </summary>
        private bool _didDrag;
        private bool _isFloating;
        /// <summary>
        /// True while an action-bar slot owns the icon; it sends drag events down the action-bar
        /// route.
        /// </summary>
        private bool _actionBarHosted;

        public string ModuleName => _entry.ModuleName;

        public bool IsFloating => _isFloating;
        public bool IsActionBarHosted => _actionBarHosted;

        /// <summary>Action-bar slot hosting this icon, if any.</summary>
        public ActionBarSlot ActionBarHostSlot => _actionBarHostSlot;

        /// <summary>
        /// Child labels are built on first need by the Create helpers and afterwards only shown,
        /// hidden or retexted.
        /// </summary>
        private GameObject _activeLabel;
        private Text _stackCountLabel;
        private Text _markerLabel;
        private Text _ammoLabel;
        private Text _magazineLabel;
        private Coroutine _reloadDisplayRoutine;
        /// <summary>
        /// Unscaled time at which the local ammo reload ends; OnEnable uses it to resume a reload
        /// cut off by deactivation.
        /// </summary>
        private float _reloadEndTime;
        /// <summary>
        /// Ammo type loaded locally and saved through BlasterAmmoStorage; LoadedAmmoDefinitionId
        /// reads RocketMagazineStore instead.
        /// </summary>
        private int _loadedAmmoDefinitionId;
        /// <summary>
        /// Ammo type chosen by BeginAmmoReload; it becomes the loaded type only when
        /// ReloadingDisplayRoutine finishes, then resets to 0.
        /// </summary>
        private int _pendingAmmoDefinitionId;
        private bool _isReloading;
        /// <summary>
        /// Local copy of the store's round count, refreshed in Init and on every store Updated
        /// event.
        /// </summary>
        private int _roundsLoaded;
        /// <summary>
        /// Store reload state seen on the previous frame, so Update redraws once more on the frame
        /// a reload ends.
        /// </summary>
        private bool _wasReloading;

        /// <summary>
        /// Fixed length of a local ammo-type swap; the magazine reload countdown comes from
        /// RocketMagazineStore.
        /// </summary>
        public const float ReloadDurationSeconds = 3f;

        public ToolboxMenuUI.ToolboxMenuEntry Entry => _entry;
        public IReadOnlyList<byte> SlotIndices => _slotIndices;
        /// <summary>
        /// Never below 1: after SetSlotIndices(null) the list is empty but the icon still counts as
        /// one module.
        /// </summary>
        public int StackCount => _slotIndices.Count > 0 ? _slotIndices.Count : 1;

        public int LoadedAmmoDefinitionId =>
            RocketMagazineStore.GetLoadedAmmo(RocketMagazineStore.BuildModuleKey(ModuleName, _slotIndices));

        public bool IsReloading => _isReloading;

        /// <summary>
        /// A local swap in progress blocks firing. Magazine weapons also need no store reload and
        /// at least one round. Other weapons only need a valid ammo type in the store.
        /// </summary>
        public bool IsAmmoReadyForFire
        {
            get
            {
                if (_isReloading)
                    return false;
                var stats = ResolveWeaponStats();
                if (stats != null && stats.HasMagazine())
                {
                    if (RocketMagazineStore.IsReloading(MagazineModuleKey))
                        return false;
                    return _roundsLoaded > 0;
                }

                return ItemDatabase.IsAmmoDefinition(LoadedAmmoDefinitionId);
            }
        }
        public bool IsCombatActive { get; private set; }

        /// <summary>
        /// When slotIndices is null or empty, the entry's own slot index is used, so the list
        /// always holds at least one index after Init. Saved ammo is restored before rounds are
        /// synced from the store.
        /// </summary>
        public void Init(ToolboxMenuUI menu, ToolboxMenuUI.ToolboxMenuEntry entry, bool floating,
            IReadOnlyList<byte> slotIndices = null)
        {
            _menu = menu;
            _entry = entry;
            _isFloating = floating;
            _rt = GetComponent<RectTransform>();
            _slotIndices.Clear();
            if (slotIndices != null && slotIndices.Count > 0)
                _slotIndices.AddRange(slotIndices);
            else
                _slotIndices.Add(entry.SkillSlotIndex);
            RefreshMarkerLabel();
            RefreshStackCountLabel();
            RestorePersistedAmmo();
            SyncRoundsFromServer();

            RocketMagazineStore.Updated += OnMagazineStoreUpdated;
        }

        private void OnMagazineStoreUpdated()
        {
            SyncRoundsFromServer();
        }

        /// <summary>
        /// Returns early unless a store reload is running or has just ended. While reloading it
        /// redraws every frame so the countdown and pulse animate; on the first frame after it
        /// ends, _wasReloading is still true, so the label is drawn once more to show rounds, and
        /// later frames return at once.
        /// </summary>
        private void Update()
        {
            bool reloading = RocketMagazineStore.IsReloading(MagazineModuleKey);
            if (!reloading && !_wasReloading)
                return;

            _wasReloading = reloading;
            RefreshMagazineLabel();
        }

        /// <summary>
        /// Unity stops coroutines when a GameObject is deactivated, which leaves _isReloading true
        /// with no routine. If the end time already passed while inactive, ReloadingDisplayRoutine
        /// raises the negative duration to 0.1 s, so the reload completes almost at once.
        /// </summary>
        private void OnEnable()
        {
            // A reload interrupted by deactivation resumes with its remaining time.
            if (_isReloading)
                _reloadDisplayRoutine = StartCoroutine(ReloadingDisplayRoutine(_reloadEndTime - Time.unscaledTime));
        }

        private void OnDestroy()
        {
            RocketMagazineStore.Updated -= OnMagazineStoreUpdated;
        }

        /// <summary>
        /// Reads the round count from RocketMagazineStore rather than from any local counter, then
        /// redraws the magazine label.
        /// </summary>
        private void SyncRoundsFromServer()
        {
            _roundsLoaded = RocketMagazineStore.GetRounds(
                RocketMagazineStore.BuildModuleKey(ModuleName, _slotIndices));
            RefreshMagazineLabel();
        }

        /// <summary>
        /// The key depends on the current slot list, so merging or replacing slot indices makes the
        /// icon read a different store entry.
        /// </summary>
        public string MagazineModuleKey =>
            RocketMagazineStore.BuildModuleKey(ModuleName, _slotIndices);

        /// <summary>
        /// Any weapon module accepts a drop whatever the ammo type; AcceptsAmmoDefinition does the
        /// type check.
        /// </summary>
        public bool AcceptsAmmoDrop()
        {
            var stats = ResolveWeaponStats();
            return stats != null && stats.IsWeapon();
        }

        /// <summary>
        /// Matches by the ammo item's name against the weapon's accepted ammunition names; returns
        /// false when the item database is not ready or the id is unknown.
        /// </summary>
        public bool AcceptsAmmoDefinition(int ammoDefinitionId)
        {
            var stats = ResolveWeaponStats();
            if (stats == null || !stats.IsWeapon() || !ItemDatabase.IsInitialized)
                return false;

            var ammoItem = ItemDatabase.GetItem(ammoDefinitionId);
            return ammoItem != null && stats.AcceptsAmmunitionName(ammoItem.Name);
        }

        /// <summary>
        /// Negative input is clamped, so -2 stores 0. The value is written through to the store
        /// under this icon's key.
        /// </summary>
        public void SetRoundsLoaded(int rounds)
        {
            _roundsLoaded = Mathf.Max(0, rounds);
            RocketMagazineStore.SetRounds(
                RocketMagazineStore.BuildModuleKey(ModuleName, _slotIndices), _roundsLoaded);
            RefreshMagazineLabel();
        }

        /// <summary>
        /// Clearing hosting also drops the host slot; setting it true leaves any current host slot
        /// as it is.
        /// </summary>
        public void SetActionBarHosted(bool hosted)
        {
            _actionBarHosted = hosted;
            if (!hosted)
                _actionBarHostSlot = null;
        }

        /// <summary>
        /// Keeps both fields in step: a null slot means the icon is not hosted.
        /// </summary>
        public void SetActionBarHostSlot(ActionBarSlot slot)
        {
            _actionBarHostSlot = slot;
            _actionBarHosted = slot != null;
        }

        public void SetFloating(bool floating)
        {
            _isFloating = floating;
        }

        /// <summary>
        /// Replaces the whole slot list; null leaves it empty, which hides the marker while
        /// StackCount still reports 1.
        /// </summary>
        public void SetSlotIndices(IReadOnlyList<byte> slotIndices)
        {
            _slotIndices.Clear();
            if (slotIndices != null)
                _slotIndices.AddRange(slotIndices);
            RefreshMarkerLabel();
            RefreshStackCountLabel();
        }

        /// <summary>
        /// Merges and skips duplicates: {2,4} plus {4,5} gives {2,4,5}, and the marker then shows
        /// x3.
        /// </summary>
        public void AddSlotIndices(IReadOnlyList<byte> slotIndices)
        {
            if (slotIndices == null)
                return;
            foreach (byte slot in slotIndices)
            {
                if (!_slotIndices.Contains(slot))
                    _slotIndices.Add(slot);
            }
            RefreshMarkerLabel();
            RefreshStackCountLabel();
        }

        public bool ContainsSlot(byte slotIndex) => _slotIndices.Contains(slotIndex);

        private readonly List<byte> _slotIndices = new List<byte>();

        private ToolboxMenuUI ResolveMenu()
        {
            return _menu != null ? _menu : ToolboxMenuUI.Instance;
        }

        /// <summary>
        /// Tries the explicit host slot, then an ActionBarSlot among the parents, then
        /// ActionBarUI's lookup; returns null when none match.
        /// </summary>
        private ActionBarSlot ResolveActionBarDragSource()
        {
            if (_actionBarHostSlot != null)
                return _actionBarHostSlot;

            var slot = GetComponentInParent<ActionBarSlot>();
            if (slot != null)
                return slot;

            return ActionBarUI.Instance != null
                ? ActionBarUI.Instance.FindSlotForIcon(this)
                : null;
        }

        /// <summary>
        /// Any OnDrag call counts as a move. Otherwise the pointer must travel more than 10 px from
        /// the press point, compared squared: an offset of (6,8) is exactly 10 px, giving 100,
        /// which is not above 100, so it does not count.
        /// </summary>
        private static bool DragMovedMeaningfully(PointerEventData eventData, bool didDrag)
        {
            if (didDrag)
                return true;
            if (eventData == null)
                return false;
            const float threshold = 10f;
            return (eventData.pressPosition - eventData.position).sqrMagnitude > threshold * threshold;
        }

        /// <summary>
        /// On the action-bar route, a source slot is required. The slot is told the drag started,
        /// and the icon is moved onto the float layer as the last sibling so it draws above other
        /// UI. The offset is captured after reparenting because it is measured in the new parent's
        /// space. Without a float layer it stops after OnDragStarted and captures no offset.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            var actionBarSource = ResolveActionBarDragSource();
            if (_actionBarHosted || actionBarSource != null)
            {
                var menu = ResolveMenu();
                if (menu == null || !menu.SkillDragEnabled || actionBarSource == null)
                    return;
                _didDrag = false;
                _dragSourceActionBarSlot = actionBarSource;
                if (_actionBarHostSlot == null)
                    _actionBarHostSlot = actionBarSource;
                _actionBarHosted = true;
                _dragSourceActionBarSlot.OnDragStarted(this);
                var hostLayer = menu.FloatLayer;
                if (hostLayer == null)
                    return;
                transform.SetParent(hostLayer, false);
                transform.SetAsLastSibling();
                menu.PrepareActionBarIconForFloatDrag(this, eventData);
                CaptureDragOffset(eventData);
                return;
            }

            // Only docked icons tell the menu that a drag out of the dock is starting; floating
            // icons just move.
            var dockMenu = ResolveMenu();
            if (dockMenu == null || !dockMenu.SkillDragEnabled)
                return;

            _didDrag = false;
            if (!_isFloating)
                dockMenu.OnSkillDragBeginFromDock(this, eventData);
            CaptureDragOffset(eventData);
        }

        /// <summary>
        /// Converts the screen point into the parent's local space. For example, local (120,40)
        /// with anchoredPosition (100,30) gives an offset of (20,10). The offset stays unchanged if
        /// the conversion fails.
        /// </summary>
        private void CaptureDragOffset(PointerEventData eventData)
        {
            if (_rt == null)
                return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _rt.parent as RectTransform, eventData.position, eventData.pressEventCamera,
                    out var local))
                _dragOffset = local - _rt.anchoredPosition;
        }

        private ActionBarSlot _dragSourceActionBarSlot;
        private ActionBarSlot _actionBarHostSlot;

        /// <summary>
        /// On the action-bar route the icon moves only if OnBeginDrag recorded a source slot; dock
        /// and floating drags also update the merge preview.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (_dragSourceActionBarSlot != null || _actionBarHosted || _actionBarHostSlot != null)
            {
                var menu = ResolveMenu();
                if (menu == null || !menu.SkillDragEnabled || _dragSourceActionBarSlot == null)
                    return;
                _didDrag = true;
                menu.MoveSkillIcon(this, eventData, _dragOffset);
                return;
            }

            var dockMenu = ResolveMenu();
            if (dockMenu == null || !dockMenu.SkillDragEnabled)
                return;

            _didDrag = true;
            dockMenu.MoveSkillIcon(this, eventData, _dragOffset);
            dockMenu.UpdateDragMergePreview(this, eventData);
        }

        /// <summary>
        /// If drag was turned off during an action-bar drag, the slot takes the icon back through
        /// AdoptIcon. Otherwise ActionBarUI places it, told whether it moved meaningfully. On the
        /// dock route _didDrag is left set, so the click after release is still swallowed.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (_dragSourceActionBarSlot != null || _actionBarHosted || _actionBarHostSlot != null)
            {
                var menu = ResolveMenu();
                var slot = _dragSourceActionBarSlot ?? ResolveActionBarDragSource();
                bool movedActionBarIcon = DragMovedMeaningfully(eventData, _didDrag);
                if (menu == null || !menu.SkillDragEnabled)
                {
                    if (slot != null)
                        slot.AdoptIcon(this);
                    _dragSourceActionBarSlot = null;
                    return;
                }

                if (slot != null)
                    ActionBarUI.Instance?.HandleActionBarIconDragEnd(slot, this, eventData, movedActionBarIcon);
                _dragSourceActionBarSlot = null;
                _didDrag = false;
                return;
            }

            var dockMenu = ResolveMenu();
            if (dockMenu == null || !dockMenu.SkillDragEnabled)
                return;

            // The merge preview is cleared before the drop is handled.
            dockMenu.ClearDragMergePreview();
            dockMenu.OnSkillDragEnd(this, eventData);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_suppressClick || _didDrag)
            {
                _didDrag = false;
                _suppressClick = false;
                return;
            }

            // Tutorial hooks get first claim on the click and consume it when they handle it.
            if (TutorialManager.TryHandleMiningLaserClick(this))
                return;
            if (TutorialManager.TryHandleBlasterClick(this))
                return;

            // Docked icons do nothing on click beyond the tutorial hooks.
            if (!_isFloating && _actionBarHostSlot == null)
                return;

            // Manual-fire is checked before engageable, so a module that is both fires one shot
            // instead of toggling.
            var weapon = ResolveWeaponEngagement();
            if (weapon != null && weapon.IsManualFireModule(ModuleName))
            {
                // Manual-fire modules launch one shot per click.
                weapon.FireManualShot(this);
                return;
            }

            // The local flag is flipped first, then the controller is told the new state.
            if (weapon != null && weapon.IsEngageableModule(ModuleName))
            {
                SetCombatActive(!IsCombatActive);
                weapon.OnWeaponToggled(this, IsCombatActive);
                return;
            }

            // Fallback for non-weapon modules: it only toggles the indicator, and only when a menu
            // was given and the toolbox is closed.
            if (_menu != null && !ToolboxMenuUI.IsOpen)
                ToggleActiveIndicator();
        }

        /// <summary>
        /// Returns null when the module name is empty, the database is not ready, or no item has
        /// that name.
        /// </summary>
        private ModuleStats ResolveWeaponStats()
        {
            if (string.IsNullOrEmpty(ModuleName) || !ItemDatabase.IsInitialized)
                return null;

            var item = ItemDatabase.GetItemByName(ModuleName);
            return item?.ModuleStats;
        }

        /// <summary>
        /// Null when no InventoryManager exists; callers treat null as no compatible ammo.
        /// </summary>
        private List<int> GetCompatibleAmmoIds()
        {
            var inventory = InventoryManager.Instance;
            if (inventory == null)
                return null;

            return inventory.GetAccessibleAmmoDefinitionIds(ResolveWeaponStats());
        }

        /// <summary>
        /// Keeps the current ammo if it is still valid and accessible. Otherwise it starts a reload
        /// with the first compatible id, for example [17, 23] loads 17, or clears the ammo when the
        /// list is empty. Ids of 0 or below count as none.
        /// </summary>
        public void EnsureDefaultAmmoLoaded()
        {
            if (_isReloading)
                return;

            var ammoIds = GetCompatibleAmmoIds();
            if (ItemDatabase.IsAmmoDefinition(_loadedAmmoDefinitionId)
                && ammoIds != null && ammoIds.Contains(_loadedAmmoDefinitionId))
            {
                return;
            }

            int first = ammoIds != null && ammoIds.Count > 0 ? ammoIds[0] : 0;
            if (first > 0)
            {
                BeginAmmoReload(first);
                return;
            }

            _loadedAmmoDefinitionId = 0;
            RefreshAmmoLabel();
        }

        public List<int> GetCompatibleAmmoDefinitionIds()
        {
            return GetCompatibleAmmoIds();
        }

        /// <summary>
        /// Sets the ammo at once, with no reload, and only to an id the inventory currently offers;
        /// otherwise it clears to 0. Nothing is saved here.
        /// </summary>
        public void SetLoadedAmmo(int ammoDefinitionId)
        {
            if (!ItemDatabase.IsAmmoDefinition(ammoDefinitionId))
            {
                _loadedAmmoDefinitionId = 0;
            }
            else
            {
                var ammoIds = GetCompatibleAmmoIds();
                _loadedAmmoDefinitionId = ammoIds != null && ammoIds.Contains(ammoDefinitionId)
                    ? ammoDefinitionId
                    : 0;
            }
            RefreshAmmoLabel();
        }

        /// <summary>
        /// Ignored for unknown or inaccessible ammo. A call during a running reload restarts the
        /// full 3 s timer and replaces the pending type; the loaded type changes only when the
        /// routine ends.
        /// </summary>
        public void BeginAmmoReload(int ammoDefinitionId)
        {
            if (!ItemDatabase.IsAmmoDefinition(ammoDefinitionId))
                return;

            var ammoIds = GetCompatibleAmmoIds();
            if (ammoIds == null || !ammoIds.Contains(ammoDefinitionId))
                return;

            _pendingAmmoDefinitionId = ammoDefinitionId;
            if (_reloadDisplayRoutine != null)
                StopCoroutine(_reloadDisplayRoutine);

            _isReloading = true;
            _reloadEndTime = Time.unscaledTime + ReloadDurationSeconds;
            if (_ammoLabel == null)
                _ammoLabel = CreateAmmoLabel();
            _reloadDisplayRoutine = StartCoroutine(ReloadingDisplayRoutine(ReloadDurationSeconds));
        }

        /// <summary>
        /// SetLoadedAmmo checks against the inventory, so a restore while the inventory is still
        /// loading yields 0; TryRestorePersistedAmmoIfNeeded retries. Saved values of 0 or below
        /// are ignored.
        /// </summary>
        private void RestorePersistedAmmo()
        {
            if (string.IsNullOrEmpty(ModuleName))
                return;

            int savedAmmo = BlasterAmmoStorage.Load(ModuleName, _slotIndices);
            if (savedAmmo > 0)
                SetLoadedAmmo(savedAmmo);
        }

        /// <summary>Retry restore if inventory was still loading when this icon was created.</summary>
        public void TryRestorePersistedAmmoIfNeeded()
        {
            // Skips while a reload runs or the icon can already fire, so a restore never overrides
            // live ammo.
            if (_isReloading || IsAmmoReadyForFire)
                return;
            RestorePersistedAmmo();
        }

        /// <summary>
        /// Saves the local loaded id, including 0 when nothing is loaded.
        /// </summary>
        private void PersistLoadedAmmo()
        {
            if (string.IsNullOrEmpty(ModuleName))
                return;
            BlasterAmmoStorage.Save(ModuleName, _slotIndices, _loadedAmmoDefinitionId);
        }

        /// <summary>
        /// `this == null` uses Unity's overloaded equality, which is true once the object is
        /// destroyed, so calls through stale references do nothing.
        /// </summary>
        public void SetCombatActive(bool active)
        {
            if (this == null)
                return;

            IsCombatActive = active;
            if (_activeLabel == null)
                _activeLabel = CreateActiveLabel();
            _activeLabel.SetActive(active);
        }

        public void ToggleActiveIndicator()
        {
            SetCombatActive(!IsCombatActive);
        }

        /// <summary>
        /// Searches the scene on every call; returns null when there is no PlayerTracker or no
        /// local player.
        /// </summary>
        public static WeaponEngagementController ResolveWeaponEngagement()
        {
            var tracker = UnityEngine.Object.FindAnyObjectByType<PlayerTracker>();
            if (tracker?.LocalPlayer == null)
                return null;

            return tracker.LocalPlayer.GetComponent<WeaponEngagementController>();
        }

        /// <summary>
        /// Shows "xN" only for two or more slots; three slots give "x3".
        /// </summary>
        private void RefreshMarkerLabel()
        {
            if (_slotIndices.Count <= 1)
            {
                if (_markerLabel != null)
                    _markerLabel.gameObject.SetActive(false);
                return;
            }

            if (_markerLabel == null)
                _markerLabel = CreateMarkerLabel();

            _markerLabel.gameObject.SetActive(true);
            _markerLabel.text = $"x{_slotIndices.Count}";
        }

        /// <summary>
        /// Hides any existing stack-count label.
        /// </summary>
        private void RefreshStackCountLabel()
        {
            if (_stackCountLabel != null)
                _stackCountLabel.gameObject.SetActive(false);
        }

        private Text CreateMarkerLabel()
        {
            var go = new GameObject(
                "MarkerLabel", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(transform, false);

            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            // Top-right corner, inset 3 px left and 2 px down.
            rt.anchoredPosition = new Vector2(-3f, -2f);
            rt.sizeDelta = new Vector2(24f, 14f);

            var text = go.GetComponent<Text>();
            text.alignment = TextAnchor.UpperRight;
            text.fontSize = 11;
            text.fontStyle = FontStyle.Bold;
            text.color = new Color(1f, 0.92f, 0.35f, 1f);
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Not a raycast target, so clicks and drags pass through to the icon.
            text.raycastTarget = false;

            return text;
        }

        private Text CreateMagazineLabel()
        {
            var go = new GameObject(
                "MagazineLabel", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(transform, false);

            var rt = go.GetComponent<RectTransform>();
            // Anchored bottom-centre, 2 px above the icon's bottom edge.
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 2f);
            rt.sizeDelta = new Vector2(96f, 14f);

            var text = go.GetComponent<Text>();
            text.alignment = TextAnchor.LowerCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.fontSize = 11;
            text.fontStyle = FontStyle.Bold;
            text.color = new Color(1f, 0.92f, 0.35f, 1f);
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.raycastTarget = false;

            return text;
        }

        /// <summary>
        /// Hidden for non-magazine modules. During a store reload it shows the remaining time
        /// rounded up, 2.3 s as 3s. Otherwise it shows loaded over capacity, and capacity scales
        /// with slot count: a 6-round magazine on 3 slots gives 18.
        /// </summary>
        private void RefreshMagazineLabel()
        {
            var stats = ResolveWeaponStats();
            if (stats == null || !stats.HasMagazine())
            {
                if (_magazineLabel != null)
                    _magazineLabel.gameObject.SetActive(false);
                return;
            }

            if (_magazineLabel == null)
                _magazineLabel = CreateMagazineLabel();

            float reloadRemaining = RocketMagazineStore.ReloadSecondsRemaining(MagazineModuleKey);
            if (reloadRemaining > 0f)
            {
                _magazineLabel.gameObject.SetActive(true);
                _magazineLabel.text = $"{Loc.Get("toolbox_skill_icon.reloading")} {Mathf.CeilToInt(reloadRemaining)}s";
                // Maps sin from -1..1 to 0..1, then to an alpha of 0.55..1.0, at 7 rad/s, about
                // 1.1 pulses a second.
                float pulse = 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 7f));
                _magazineLabel.color = new Color(1f, 0.55f, 0.12f, pulse);
                return;
            }

            // Resets the colour the reload branch changed.
            _magazineLabel.color = new Color(1f, 0.92f, 0.35f, 1f);
            int maxRounds = stats.MagazineRounds() * Mathf.Max(1, _slotIndices.Count);
            _magazineLabel.gameObject.SetActive(true);
            _magazineLabel.text = $"{_roundsLoaded}/{maxRounds}";
        }

        private Text CreateStackCountLabel()
        {
            var go = new GameObject(
                "StackCount", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(transform, false);

            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -4f);
            rt.sizeDelta = new Vector2(40f, 22f);

            var text = go.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleCenter;
            text.fontSize = 16;
            text.fontStyle = FontStyle.Bold;
            text.color = new Color(0.35f, 1f, 0.5f, 1f);
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.raycastTarget = false;

            return text;
        }

        /// <summary>
        /// Returns while the reload routine runs so its text stays in place; otherwise it hides the
        /// ammo label and shows the magazine label instead.
        /// </summary>
        private void RefreshAmmoLabel()
        {
            if (_reloadDisplayRoutine != null)
                return;

            if (_ammoLabel != null)
                _ammoLabel.gameObject.SetActive(false);

            RefreshMagazineLabel();
        }

        private IEnumerator ReloadingDisplayRoutine(float durationSeconds)
        {
            if (_ammoLabel == null)
                _ammoLabel = CreateAmmoLabel();

            _ammoLabel.gameObject.SetActive(true);
            // Durations below 0.1 s are raised to 0.1 s, covering a negative remainder passed by
            // OnEnable.
            float end = Time.unscaledTime + Mathf.Max(0.1f, durationSeconds);
            var reloadColor = new Color(1f, 0.55f, 0.12f, 1f);
            while (Time.unscaledTime < end)
            {
                float pulse = 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 7f));
                _ammoLabel.text = Loc.Get("toolbox_skill_icon.reloading");
                _ammoLabel.color = new Color(
                    reloadColor.r, reloadColor.g, reloadColor.b, pulse);
                yield return null;
            }

            // Must be cleared before RefreshAmmoLabel, which returns early while a routine is
            // recorded.
            _reloadDisplayRoutine = null;
            _isReloading = false;
            // The pending type is promoted only if it is still a valid ammo definition; either way
            // the pending id resets and the result is saved.
            if (ItemDatabase.IsAmmoDefinition(_pendingAmmoDefinitionId))
                _loadedAmmoDefinitionId = _pendingAmmoDefinitionId;
            _pendingAmmoDefinitionId = 0;
            PersistLoadedAmmo();
            RefreshAmmoLabel();
            // The weapon controller is told last, after the state and labels are final.
            ResolveWeaponEngagement()?.OnAmmoReloaded(this);
        }

        private Text CreateAmmoLabel()
        {
            var go = new GameObject(
                "AmmoLabel", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(transform, false);

            var rt = go.GetComponent<RectTransform>();
            // Anchored top-centre with its pivot at the bottom, so it sits 4 px above the icon.
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 4f);
            rt.sizeDelta = new Vector2(96f, 18f);

            var text = go.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleCenter;
            text.fontSize = 11;
            text.color = new Color(0.45f, 0.95f, 1f, 1f);
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.raycastTarget = false;
            return text;
        }

        private GameObject CreateActiveLabel()
        {
            var go = new GameObject(
                "ActiveLabel", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(transform, false);

            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, 2f);
            rt.sizeDelta = new Vector2(96f, 16f);

            var text = go.GetComponent<Text>();
            text.text = Loc.Get("toolbox_skill_icon.active");
            text.alignment = TextAnchor.MiddleCenter;
            text.fontSize = 12;
            text.color = new Color(0.4f, 1f, 0.5f, 1f);
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.raycastTarget = false;

            // Starts hidden; SetCombatActive shows or hides it.
            go.SetActive(false);
            return go;
        }

        public void RefreshReloadAffordance()
        {
        }
    }
}

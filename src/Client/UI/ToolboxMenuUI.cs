/*
 * Builds and runs the top-left HUD toolbox: a square closed button toggles an open bar that holds
 * the fixed items and the toolbox services, plus one cell for each equipped active skill module. A
 * full-screen float layer holds skill icons dragged out of the bar. Scene hooks create the single
 * static instance in any non-login scene and tear it down on login scenes. RebuildEntries is the
 * central path: it rebuilds _entries from a skill snapshot, turns the account's saved floating
 * layout into icons, syncs the action bar and lays out the bar again. A skill cell shows in the
 * bar only while its slot is neither floating nor bound on the action bar, so every drag, merge,
 * dock or action-bar change ends by refreshing the bar and, in most paths, saving the layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.Core;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI.Icons;
using VelteDor.Client.UI.Localization;
using VelteDor.Client.UI.Tutorial;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Win11 工具箱：关闭态方块入口、打开态自动扩展功能条。
    /// 皮肤打开时佩戴中的技能模块自动停靠到工具箱，避免重复误唤技能。
    /// 用户拖出的图标独立于进入游戏场景/飞船皮肤，钉死在屏幕浮动层。
    /// </summary>
    public class ToolboxMenuUI : MonoBehaviour
    {
        /// <summary>
        /// OnToolboxItemClicked switches on this kind. ActiveSkill entries are built as draggable
        /// ToolboxSkillIcon cells instead of buttons, and clicking them does nothing.
        /// </summary>
        public enum ToolboxItemKind
        {
            Inventory,
            Radar,
            Menu,
            Social,
            ActiveSkill,
            Service
        }

        /// <summary>
        /// Immutable description of one toolbox item. FindEntryForSlot returns
        /// default(ToolboxMenuEntry) when no slot matches, and its Kind is then Inventory, the
        /// first enum member, so callers test Kind against ActiveSkill to detect a miss.
        /// </summary>
        public readonly struct ToolboxMenuEntry
        {
            public readonly ToolboxItemKind Kind;
            public readonly string Label;
            public readonly Sprite Icon;
            public readonly string FaIconKey;
            public readonly Sprite TextureFallback;
            /// <summary>
            /// Set only for ActiveSkill entries, to the item definition name. It matches floating
            /// icons, saved layout records and the miner highlight.
            /// </summary>
            public readonly string ModuleName;
            /// <summary>
            /// DNA module index narrowed to a byte; RebuildEntries skips skills whose index is
            /// outside 0..255 before casting.
            /// </summary>
            public readonly byte SkillSlotIndex;
            public readonly ServiceType ServiceType;

            public ToolboxMenuEntry(ToolboxItemKind kind, string label, Sprite icon,
                string faIconKey = null, Sprite textureFallback = null, string moduleName = null, byte skillSlotIndex = 0,
                ServiceType serviceType = ServiceType.Generic)
            {
                Kind = kind;
                Label = label;
                Icon = icon;
                // A null key becomes empty, so CreateItemSlot needs only an IsNullOrEmpty check to
                // choose between the icon resolver and the plain sprite.
                FaIconKey = faIconKey ?? string.Empty;
                TextureFallback = textureFallback;
                ModuleName = moduleName;
                SkillSlotIndex = skillSlotIndex;
                ServiceType = serviceType;
            }
        }

        /// <summary>
        /// Count of the fixed items at the start of _entries, and the value the static counters
        /// report when no instance exists.
        /// </summary>
        public const int CoreItemCount = 4;

        /// <summary>
        /// Fixed items in display order. RebuildEntries reads the kind and localization key from
        /// each row and loads the inventory, radar and menu sprites by their own paths; the Social
        /// row gets an icon key and no sprite.
        /// </summary>
        private static readonly (ToolboxItemKind kind, string resource, string locKey)[] CoreItems =
        {
            (ToolboxItemKind.Inventory, "UI/icon_inventory", "toolbox.inventory"),
            (ToolboxItemKind.Radar, "UI/icon_radar", "toolbox.radar"),
            (ToolboxItemKind.Menu, "UI/icon_menu", "toolbox.menu"),
            (ToolboxItemKind.Social, "", "toolbox.designs"),
        };

        /// <summary>
        /// A floating icon waiting to be recreated. ApplyPersistedLayout fills the list of these
        /// from storage after it checks the slots, and RestoreFloatingIcons consumes the list and
        /// clears it.
        /// </summary>
        private sealed class PendingFloatingRestore
        {
            public ToolboxMenuEntry Entry;
            public List<byte> Slots = new List<byte>();
            /// <summary>
            /// Saved position as a fraction of the float layer size, where (0.5, 0.5) is the
            /// centre; see GetNormalizedPosition.
            /// </summary>
            public Vector2 NormalizedPos;
        }

        /// <summary>
        /// The sizes below are native pixels. S multiplies them by _uiScale before they reach a
        /// RectTransform.
        /// </summary>
        private const float HudMargin = 20f;
        private const float InventoryButtonSize = 64f;
        private const float ClosedPanelSize = 56f;
        private const float OpenItemSlotSize = 48f;
        private const float OpenPanelPadding = 8f;
        private const float OpenItemSpacing = 6f;
        private const float CloseButtonWidth = 28f;
        private const float SkipTutorialGap = 4f;
        private const float SkipTutorialButtonWidth = 108f;
        private const float SkipTutorialButtonHeight = 22f;
        private const float CollapseIconScale = 0.7f;
        private const float CollapseIconPadding = 4f;
        /// <summary>Toolbox 矢量图缩放系数（折叠态 / 展开栏入口）。</summary>
        private const float ToolboxVisualScale = 0.75f * 0.75f;
        private const string ToolboxLogoPath = "UI/icon_0GNA_256";
        private const string CollapseIconPath = "FontAwesome/svg/solid/angle-left-solid-full";
        /// <summary>
        /// Offset of the toolbox root from the canvas top-left corner, 20 right and 20 down. It is
        /// assigned without S, unlike the inner sizes.
        /// </summary>
        private static readonly Vector2 ScreenAnchor = new Vector2(HudMargin, -HudMargin);
        /// <summary>
        /// Screen-pixel offset added to the pointer position, so the merge hint sits below and to
        /// the right of the cursor instead of under it.
        /// </summary>
        private static readonly Vector2 CursorMergeHintScreenOffset = new Vector2(22f, -22f);

        /// <summary>
        /// The single live toolbox. The static accessors read it and return null, false or defaults
        /// when it is absent.
        /// </summary>
        private static ToolboxMenuUI _instance;
        /// <summary>
        /// Set on the first bootstrap so sceneLoaded is subscribed only once for the whole process.
        /// </summary>
        private static bool _sceneHooked;

        /// <summary>
        /// Factor that S applies to every native size; Build sets it before it makes the first
        /// layout call.
        /// </summary>
        private float _uiScale = 1f;
        private GameObject _root;
        private GameObject _closedVisual;
        private GameObject _openVisual;
        private Win11RoundedGraphic _closedBgGraphic;
        private RectTransform _openBarRt, _closeBtnRt, _skipTutorialRt;
        private bool _tutorialUiHooksRegistered;
        private RectTransform _itemsContentRt;
        private RectTransform _floatLayerRt;
        /// <summary>
        /// All entries in display order: the four core items, the toolbox services, then one entry
        /// per active skill slot. Skills that float or sit on the action bar stay in this list;
        /// docked visibility is decided per entry at layout time.
        /// </summary>
        private readonly List<ToolboxMenuEntry> _entries = new List<ToolboxMenuEntry>();
        /// <summary>
        /// Icons now on the float layer. After merges one icon can cover several slots, and
        /// IsSlotFloating scans this set to hide those slots from the bar.
        /// </summary>
        private readonly HashSet<ToolboxSkillIcon> _floatingSkillIcons = new HashSet<ToolboxSkillIcon>();
        private readonly List<PendingFloatingRestore> _pendingFloatingRestores = new List<PendingFloatingRestore>();
        /// <summary>
        /// Icons whose saved position could not be applied because the float layer had no size yet.
        /// ApplyDeferredFloatingPositions retries them a frame later.
        /// </summary>
        private readonly List<(RectTransform rt, Vector2 normalized)> _deferredPositionApplies = new List<(RectTransform, Vector2)>();
        /// <summary>
        /// Key under which the floating layout is loaded and saved. It is resolved again before
        /// saves and on account changes.
        /// </summary>
        private string _currentAccountId = string.Empty;
        private bool _isOpen;
        /// <summary>
        /// Cell count the open bar was last laid out for; the static counters return it.
        /// </summary>
        private int _itemCount = CoreItemCount;
        /// <summary>
        /// Definition name of the first miner in the last snapshot, or empty. CreateItemSlot
        /// compares it to pick the cell that the tutorial flashes.
        /// </summary>
        private string _resolvedMinerModuleName = string.Empty;
        /// <summary>
        /// Last snapshot given to RebuildEntries, kept so that service refreshes and account
        /// switches can rebuild without a new snapshot. It may be null.
        /// </summary>
        private IReadOnlyList<ActiveSkillEntry> _lastActiveSkillEntries;
        private RectTransform _cursorMergeHintRt;
        /// <summary>
        /// LayoutItemRow clears these flash graphics and cell rects, and sets them again only when
        /// the matching item is laid out. They refer to the current row or are null.
        /// </summary>
        private Graphic _radarItemFlashGraphic;
        private RectTransform _radarItemCellRect;
        private Graphic _menuItemFlashGraphic;
        private RectTransform _menuItemCellRect;
        private Graphic _storeServiceFlashGraphic;
        private RectTransform _storeServiceCellRect;
        private Graphic _minerFlashGraphic;
        private RectTransform _minerCellRect;

        public static ToolboxMenuUI Instance => _instance;
        /// <summary>
        /// True only when a live instance exists and its bar is open.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._isOpen;
        public static Graphic ClosedBackgroundGraphic => _instance?._closedBgGraphic;
        /// <summary>
        /// Rect of the closed square button, or null when there is no instance or before Build.
        /// </summary>
        public static RectTransform ClosedButtonRect =>
            _instance?._closedVisual != null ? _instance._closedVisual.GetComponent<RectTransform>() : null;
        /// <summary>雷达技能条目闪光（派发消息闪烁）。</summary>
        public static Graphic RadarItemFlashGraphic => _instance?._radarItemFlashGraphic;
        public static RectTransform RadarItemCellRect => _instance?._radarItemCellRect;
        /// <summary>信息/菜单服务条目闪光（Enter 菜单）。</summary>
        public static Graphic MenuItemFlashGraphic => _instance?._menuItemFlashGraphic;
        public static RectTransform MenuItemCellRect => _instance?._menuItemCellRect;
        public static Graphic StoreServiceFlashGraphic => _instance?._storeServiceFlashGraphic;
        public static RectTransform StoreServiceCellRect => _instance?._storeServiceCellRect;
        /// <summary>已佩戴采矿模块条目闪光（教程引导）。</summary>
        public static Graphic MinerItemFlashGraphic => _instance?._minerFlashGraphic;
        public static RectTransform MinerItemCellRect => _instance?._minerCellRect;

        /// <summary>飞船技能模块闪光（主闭合的佩戴模块，而非停靠栏）。</summary>
        public static bool TryGetFloatingModuleVisuals(string moduleName, out Graphic flashGraphic, out RectTransform cellRect)
        {
            flashGraphic = null;
            cellRect = null;
            if (_instance == null || string.IsNullOrEmpty(moduleName))
                return false;

            foreach (ToolboxSkillIcon icon in _instance._floatingSkillIcons)
            {
                // Destroyed or inactive icons are skipped, so a hidden icon is never returned as a
                // flash target.
                if (icon == null || !icon.gameObject.activeInHierarchy)
                    continue;
                if (!string.Equals(icon.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase))
                    continue;
                cellRect = icon.GetComponent<RectTransform>();
                flashGraphic = icon.GetComponent<Image>();
                return cellRect != null && flashGraphic != null;
            }

            return false;
        }
        /// <summary>
        /// Both counters give the same value: the last laid-out cell count, or CoreItemCount when
        /// no instance exists.
        /// </summary>
        public static int CurrentSegmentCount => _instance != null ? _instance._itemCount : CoreItemCount;
        public static int CurrentItemCount => _instance != null ? _instance._itemCount : CoreItemCount;
        /// <summary>栏内技能条目数量（不含 4 项基础服务）。</summary>
        public static int ActiveSkillModuleCount =>
            _instance == null ? 0 : _instance._entries.Count(e => e.Kind == ToolboxItemKind.ActiveSkill);

        /// <summary>
        /// Runs after the first scene loads. The sceneLoaded subscription is made after that scene
        /// has loaded, so the active scene is handled directly here and later loads go through
        /// OnSceneLoaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void BootstrapOnLoad()
        {
            if (!_sceneHooked)
            {
                _sceneHooked = true;
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            }

            HandleScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
        }

        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            HandleScene(scene);
        }

        /// <summary>
        /// A scene counts as login when its name contains "Login" in any case; any other valid
        /// scene counts as gameplay.
        /// </summary>
        private static bool IsLoginScene(UnityEngine.SceneManagement.Scene scene)
        {
            return scene.IsValid() && scene.name.IndexOf("Login", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsGameplayScene(UnityEngine.SceneManagement.Scene scene)
        {
            return scene.IsValid() && !IsLoginScene(scene);
        }

        /// <summary>
        /// Login scenes drop both the tutorial manager and the toolbox, and the layout is saved
        /// through TeardownVisuals. Gameplay scenes ask the HUD to create the toolbox when none
        /// exists. An invalid scene changes nothing.
        /// </summary>
        private static void HandleScene(UnityEngine.SceneManagement.Scene scene)
        {
            if (IsLoginScene(scene))
            {
                TutorialManager.DestroyInstance();
                DestroyInstance();
                return;
            }

            if (IsGameplayScene(scene))
                EnsureExists();
        }

        /// <summary>
        /// Visuals are torn down first, and the static is cleared before Destroy. OnDestroy then
        /// sees _instance != this and a null _root, so it skips a second teardown.
        /// </summary>
        public static void DestroyInstance()
        {
            if (_instance == null)
                return;

            GameObject go = _instance.gameObject;
            _instance.TeardownVisuals();
            _instance = null;
            if (go != null)
                Destroy(go);
        }

        /// <summary>销毁前保存布局并清除悬浮图标。</summary>
        private void TeardownVisuals()
        {
            // The layout must be saved before ClearFloatingState, because the snapshot is built
            // from the floating icons that step destroys.
            SyncCurrentAccountId();
            PersistLayoutForAccount(_currentAccountId);
            // Only the account and tutorial subscriptions are dropped here. The ship-visibility
            // and inventory subscriptions are removed in OnDestroy.
            VelteDor.Client.Auth.TokenStorage.ActiveAccountChanged -= OnActiveAccountChanged;
            ClearFloatingState();
            if (_cursorMergeHintRt != null)
            {
                Destroy(_cursorMergeHintRt.gameObject);
                _cursorMergeHintRt = null;
            }

            // Destroying _root removes the closed button, the open bar, its item row and the skip
            // button under it. Nulling the fields lets CreateOnCanvas see that the instance has no
            // visuals and call Build again.
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }

            _closedVisual = null;
            _openVisual = null;
            _closedBgGraphic = null;
            _openBarRt = null;
            _closeBtnRt = null;
            _itemsContentRt = null;
            _skipTutorialRt = null;
            if (_tutorialUiHooksRegistered)
            {
                GameSettings.Changed -= OnTutorialUiStateChanged;
                TutorialProgress.Changed -= OnTutorialUiStateChanged;
                _tutorialUiHooksRegistered = false;
            }
            // The float layer is a sibling of _root under the canvas, not a child, so it needs its
            // own Destroy.
            if (_floatLayerRt != null)
            {
                Destroy(_floatLayerRt.gameObject);
                _floatLayerRt = null;
            }
            // _lastActiveSkillEntries is kept, so a rebuilt toolbox can be filled again from the
            // same snapshot.
            _isOpen = false;
            _entries.Clear();
        }

        /// <summary>
        /// Does nothing when an instance exists; otherwise the HUD is asked to create the toolbox.
        /// </summary>
        public static void EnsureExists()
        {
            if (_instance != null)
                return;

            GameHUD.Instance.EnsureToolbox();
        }

        /// <summary>
        /// Parent of every floating icon; null before Build and after teardown.
        /// </summary>
        public RectTransform FloatLayer => _floatLayerRt;

        /// <summary>
        /// Skill icons can be dragged only while the bar is open.
        /// </summary>
        public bool SkillDragEnabled => _isOpen;

        /// <summary>
        /// Replaces the skill snapshot and rebuilds everything. A null or empty list leaves only
        /// the core items and services in the bar and keeps the existing floating icons.
        /// </summary>
        public static void RefreshActiveSkills(IReadOnlyList<ActiveSkillEntry> activeEntries)
        {
            if (_instance == null)
                return;

            _instance.RebuildEntries(activeEntries);
        }

        /// <summary>
        /// 皮肤装配/切换时从飞船 DNA 刷新技能条目。
        /// </summary>
        public static void RefreshSkillsFromDna(string dna)
        {
            // Nothing happens without an instance, a DNA string or an initialized item database.
            // Otherwise the skills parsed from the DNA replace the snapshot, and the action bar is
            // then asked to finish any pending slot load.
            if (_instance == null || string.IsNullOrEmpty(dna) || !ItemDatabase.IsInitialized)
                return;

            IReadOnlyList<ActiveSkillEntry> entries = ShipActiveSkills.CollectEntriesFromDna(dna);
            _instance.RebuildEntries(entries);
            ActionBarUI.TryCompletePendingShipSlotLoad();
        }

        /// <summary>行动栏绑定变更后，重算工具箱可视条目与宽度。</summary>
        public static void RefreshAfterActionBarChange()
        {
            if (_instance == null)
                return;

            _instance.RefreshToolboxBar();
        }

        /// <summary>
        /// Lays out the bar for at least one cell. A count above the visible entries widens the bar
        /// without adding cells, and a smaller count drops the trailing entries, until
        /// RefreshToolboxBar sets the docked count again.
        /// </summary>
        public static void SetMenuItemCount(int itemCount)
        {
            if (_instance == null)
                return;

            _instance.ApplyMenuLayout(Mathf.Max(1, itemCount));
        }

        /// <summary>
        /// Same path as SetMenuItemCount without storing through ApplyMenuLayout; both end in
        /// ApplyOpenLayout with the count clamped to at least 1.
        /// </summary>
        public static void SetSegmentCount(int segmentCount)
        {
            if (_instance == null)
                return;

            _instance.ApplyOpenLayout(Mathf.Max(1, segmentCount));
        }

        /// <summary>
        /// Creates the instance under the given canvas, or rebuilds its visuals when the instance
        /// outlived them. Leftover toolbox nodes are removed by name first. Nothing happens when
        /// the instance already has a root.
        /// </summary>
        public static void CreateOnCanvas(Transform canvasTransform)
        {
            if (canvasTransform == null)
                return;

            if (_instance == null)
            {
                PurgeStaleToolboxArtifacts(canvasTransform);
                // _instance is assigned before Build because helpers such as ApplyInsetFill read
                // the static instead of this.
                GameObject go = new GameObject("ToolboxMenuUI");
                go.transform.SetParent(canvasTransform, false);
                _instance = go.AddComponent<ToolboxMenuUI>();
                _instance.Build(canvasTransform);
            }
            else if (_instance._root == null)
            {
                PurgeStaleToolboxArtifacts(canvasTransform);
                _instance.Build(canvasTransform);
            }
        }

        /// <summary>换肤重建工具箱前清掉旧版残留节点，避免第二套浮层/技能条挡角。</summary>
        private static void PurgeStaleToolboxArtifacts(Transform canvasTransform)
        {
            if (canvasTransform == null)
                return;

            // Direct children whose exact name matches one of the three node names the toolbox
            // creates are destroyed; other children are left alone.
            for (int i = canvasTransform.childCount - 1; i >= 0; i--)
            {
                Transform child = canvasTransform.GetChild(i);
                if (child == null)
                    continue;

                string childName = child.name;
                if (childName == "ToolboxMenu" || childName == "ToolboxFloatLayer"
                    || childName == "ToolboxMenuUI")
                {
                    Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// 切换飞船皮肤/重生重建时会 Destroy 旧工具箱；浮层在 Canvas 下，
        /// 随父节点一起销毁（与 DestroyInstance 路径一致）。
        /// </summary>
        private static GameObject FindOrCreateFloatLayer(Transform canvasTransform)
        {
            // Keeps one float layer. The walk starts at the last child, the first match is kept
            // and every other layer with the same name is destroyed. A new layer is created only
            // when none exists, and Build stretches it afterwards.
            Transform existing = null;
            for (int i = canvasTransform.childCount - 1; i >= 0; i--)
            {
                Transform child = canvasTransform.GetChild(i);
                if (child.name != "ToolboxFloatLayer")
                    continue;
                if (existing == null)
                    existing = child;
                else
                    Destroy(child.gameObject);
            }

            if (existing != null)
                return existing.gameObject;

            GameObject go = new GameObject("ToolboxFloatLayer", typeof(RectTransform));
            go.transform.SetParent(canvasTransform, false);
            return go;
        }

        /// <summary>
        /// Click handler of the closed square button.
        /// </summary>
        public static void Toggle()
        {
            if (_instance == null)
                return;

            _instance.SetOpen(!_instance._isOpen);
        }

        public static void Open()
        {
            if (_instance == null)
                return;

            _instance.SetOpen(true);
        }

        public static void Close()
        {
            if (_instance == null || !_instance._isOpen)
                return;

            _instance.SetOpen(false);
        }

        /// <summary>设置加载完成后刷新「跳过教程」按钮显隐。</summary>
        public static void RefreshSkipTutorialButton()
        {
            if (_instance == null)
                return;

            _instance.ApplySkipTutorialVisibility();
        }

        /// <summary>
        /// Rebuilds with the last snapshot, so the service list is read again while the skills stay
        /// as they were.
        /// </summary>
        public static void RefreshAvailableServices()
        {
            if (_instance == null)
                return;

            _instance.RebuildEntries(_instance._lastActiveSkillEntries);
        }

        /// <summary>
        /// Sends every floating icon back to the bar and clears the saved layout for the current
        /// account. Action-bar bindings are not changed here.
        /// </summary>
        public static void ResetFloatingModulesToToolbox()
        {
            if (_instance == null)
                return;

            _instance.ResetLayoutToDefault();
        }

        private void ResetLayoutToDefault()
        {
            ClearFloatingState();
            ToolboxLayoutStorage.Clear(_currentAccountId);
            RefreshToolboxBar();
        }

        /// <summary>
        /// Gives other toolbox code access to S: 48 native pixels become 48 × _uiScale.
        /// </summary>
        public float ScaleNative(float nativePixels)
        {
            return S(nativePixels);
        }

        /// <summary>
        /// Teardown runs here unless DestroyInstance already did it. The static instance is cleared only if
        /// it still points at this object.
        /// </summary>
        private void OnDestroy()
        {
            // ReferenceEquals tests the C# reference, so teardown still runs when Unity has
            // already destroyed the root object but the field was never cleared. After
            // DestroyInstance or TeardownVisuals the field is null and this call is skipped.
            if (!ReferenceEquals(_root, null))
                TeardownVisuals();
            // Removing the handler again is harmless when teardown already did it; the other two
            // subscriptions are removed only here.
            VelteDor.Client.Auth.TokenStorage.ActiveAccountChanged -= OnActiveAccountChanged;
            ShipHudVisibility.UserHiddenChanged -= OnUserHiddenChanged;
            if (InventoryManager.Instance != null)
                InventoryManager.Instance.OnInventoryUpdated -= OnInventoryUpdated;
            // An instance created later keeps its static reference.
            if (_instance == this)
                _instance = null;
        }

        /// <summary>隐/显 船只整机时同步工具箱闭合根与技能浮动层，避免残留侧边栏。</summary>
        private void OnUserHiddenChanged()
        {
            // Hiding the ship HUD closes the bar. Showing it moves the root and then the float
            // layer to the end of the canvas, so both draw above their siblings and the floating
            // icons draw above the toolbox.
            if (ShipHudVisibility.IsUserHidden)
            {
                SetOpen(false);
                return;
            }

            if (_root != null)
                _root.transform.SetAsLastSibling();
            if (_floatLayerRt != null)
                _floatLayerRt.SetAsLastSibling();
        }

        /// <summary>
        /// Inventory changes can affect the ammo that floating icons show, so each icon restores
        /// saved ammo if needed and updates its reload state. Docked cells are not refreshed here.
        /// </summary>
        private void OnInventoryUpdated()
        {
            foreach (ToolboxSkillIcon icon in _floatingSkillIcons)
            {
                if (icon == null)
                    continue;
                icon.TryRestorePersistedAmmoIfNeeded();
                icon.RefreshReloadAffordance();
            }
        }

        /// <summary>
        /// Saves the layout when the app is paused, only for the live instance and only outside
        /// login scenes, using the same name test as IsLoginScene.
        /// </summary>
        private void OnApplicationPause(bool pause)
        {
            if (!pause || !ReferenceEquals(_instance, this))
                return;
            if (!UnityEngine.SceneManagement.SceneManager.GetActiveScene().IsValid()
                || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name
                    .IndexOf("Login", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }
            PersistCurrentLayout();
        }

        /// <summary>
        /// Skipped while the app reports shutdown; otherwise the current layout is saved on quit.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (DesktopAppUtility.IsShuttingDown)
                return;

            PersistCurrentLayout();
        }

        private void SyncCurrentAccountId()
        {
            _currentAccountId = ToolboxLayoutStorage.ResolveAccountKey();
        }

        /// <summary>
        /// Build is idempotent: a second call with a live root does nothing, and CreateOnCanvas
        /// calls it again only after teardown nulled _root.
        /// </summary>
        private void Build(Transform canvasTransform)
        {
            if (_root != null)
                return;

            // Set before the first S call below; every scaled size in the toolbox depends on it.
            _uiScale = 0.6428572f;

            // The float layer is created or reused first and stretched over the canvas, so
            // normalized positions are fractions of the whole canvas.
            GameObject floatGo = FindOrCreateFloatLayer(canvasTransform);
            _floatLayerRt = floatGo.GetComponent<RectTransform>();
            StretchFill(_floatLayerRt);

            _root = new GameObject("ToolboxMenu", typeof(RectTransform));
            _root.transform.SetParent(canvasTransform, false);
            _floatLayerRt.SetAsLastSibling();

            RectTransform rootRt = _root.GetComponent<RectTransform>();
            rootRt.anchorMin = new Vector2(0f, 1f);
            rootRt.anchorMax = new Vector2(0f, 1f);
            rootRt.pivot = new Vector2(0f, 1f);
            // The root, the closed button and the open bar share a top-left anchor and pivot. The
            // open bar therefore grows rightward from the same corner the closed button occupies.
            rootRt.anchoredPosition = ScreenAnchor;

            _closedVisual = new GameObject("Closed",
                typeof(RectTransform), typeof(Win11RoundedGraphic), typeof(Button));
            _closedVisual.transform.SetParent(_root.transform, false);
            RectTransform closedRt = _closedVisual.GetComponent<RectTransform>();
            closedRt.anchorMin = new Vector2(0f, 1f);
            closedRt.anchorMax = new Vector2(0f, 1f);
            closedRt.pivot = new Vector2(0f, 1f);
            closedRt.anchoredPosition = Vector2.zero;
            // The closed button is 64 native pixels square, the same as OpenBarHeight, so the top
            // and bottom edges line up when the bar opens.
            float closedSize = InventoryButtonSize;
            SetRectSize(closedRt, closedSize, closedSize);

            Win11RoundedGraphic closedGraphic = _closedVisual.GetComponent<Win11RoundedGraphic>();
            _closedBgGraphic = closedGraphic;
            closedGraphic.color = Win11WindowChrome.ActiveTabColor;
            closedGraphic.Radius = 8f;
            closedGraphic.BorderWidth = 1f;
            closedGraphic.BorderColor = Win11WindowChrome.BorderColor;
            closedGraphic.raycastTarget = true;

            GameObject logoGo = new GameObject("LogoIcon", typeof(RectTransform), typeof(Image));
            logoGo.transform.SetParent(_closedVisual.transform, false);
            RectTransform logoRt = logoGo.GetComponent<RectTransform>();
            logoRt.anchorMin = Vector2.zero;
            logoRt.anchorMax = Vector2.one;
            // The logo fills the button minus an inset of 8 native pixels on every side.
            logoRt.offsetMin = new Vector2(S(8f), S(8f));
            logoRt.offsetMax = new Vector2(-S(8f), -S(8f));
            Image logoImg = logoGo.GetComponent<Image>();
            logoImg.sprite = Resources.Load<Sprite>(ToolboxLogoPath);
            logoImg.preserveAspect = true;
            logoImg.raycastTarget = false;
            Button closedBtn = _closedVisual.GetComponent<Button>();
            closedBtn.targetGraphic = closedGraphic;
            WireButtonColors(closedBtn);
            // Once the bar opens, the closed visual is hidden, so closing goes through the
            // collapse button or the static Close.
            closedBtn.onClick.AddListener(Toggle);

            _openVisual = new GameObject("Open",
                typeof(RectTransform), typeof(Win11RoundedGraphic));
            // The open bar starts inactive; ApplyOpenVisualState at the end of Build sets the
            // closed state explicitly.
            _openVisual.SetActive(false);
            _openVisual.transform.SetParent(_root.transform, false);
            _openBarRt = _openVisual.GetComponent<RectTransform>();
            _openBarRt.anchorMin = new Vector2(0f, 1f);
            _openBarRt.anchorMax = new Vector2(0f, 1f);
            _openBarRt.pivot = new Vector2(0f, 1f);
            _openBarRt.anchoredPosition = Vector2.zero;

            Win11RoundedGraphic openGraphic = _openVisual.GetComponent<Win11RoundedGraphic>();
            openGraphic.color = Win11WindowChrome.ActiveTabColor;
            openGraphic.Radius = 8f;
            openGraphic.BorderWidth = 1f;
            openGraphic.BorderColor = Win11WindowChrome.BorderColor;
            openGraphic.raycastTarget = true;

            // ItemsContent holds one ItemRow at a time. ApplyOpenLayout insets it, and
            // LayoutItemRow replaces the row.
            GameObject itemsGo = new GameObject("ItemsContent", typeof(RectTransform));
            itemsGo.transform.SetParent(_openBarRt, false);
            _itemsContentRt = itemsGo.GetComponent<RectTransform>();

            _closeBtnRt = CreateCollapseButton(_openBarRt);
            BuildSkipTutorialButton();

            // The account key is resolved before RebuildEntries, so the first layout load uses the
            // right account.
            _currentAccountId = ToolboxLayoutStorage.ResolveAccountKey();
            VelteDor.Client.Auth.TokenStorage.ActiveAccountChanged += OnActiveAccountChanged;
            ShipHudVisibility.UserHiddenChanged += OnUserHiddenChanged;
            if (InventoryManager.Instance != null)
                InventoryManager.Instance.OnInventoryUpdated += OnInventoryUpdated;

            // The icon registry is initialized before the first RebuildEntries builds the item
            // cells.
            FaIconRegistry.Initialize();
            // With a null snapshot only the core items and services appear, until a skill refresh
            // arrives.
            RebuildEntries(null);
            ApplyOpenVisualState(false);
            _isOpen = false;
            // The float layer is moved last after the root, so floating icons draw above the bar.
            _root.transform.SetAsLastSibling();
            _floatLayerRt.SetAsLastSibling();

            Debug.Log("[ToolboxMenuUI] Win11 toolbox account=" + _currentAccountId);
            ScriptManager.ReportInitialization("ToolboxMenuUI", "3.0", "UI", "Win11 toolbox with auto-sized open bar");
        }

        /// <summary>
        /// The old account's layout is saved before its icons are cleared. The new account's layout
        /// is then applied to the current entries; without entries only the skip button visibility
        /// is updated.
        /// </summary>
        private void OnActiveAccountChanged(string previousAccountId, string newAccountId)
        {
            if (!string.IsNullOrEmpty(previousAccountId))
                PersistLayoutForAccount(previousAccountId);

            ClearFloatingState();
            // An empty new id falls back to the key that storage resolves.
            _currentAccountId = string.IsNullOrEmpty(newAccountId)
                ? ToolboxLayoutStorage.ResolveAccountKey()
                : newAccountId;
            // Order matters: the layout becomes pending restores, and the action bar reloads and
            // syncs before RestoreFloatingIcons, which skips slots already bound on the bar. The
            // bar is laid out last.
            if (_entries.Count > 0)
            {
                ApplyPersistedLayout();
                ActionBarUI.Instance?.ReloadFromStorage();
                if (ActionBarUI.Instance != null)
                    ActionBarUI.Instance.SyncWithActiveSkills(_lastActiveSkillEntries);
                RestoreFloatingIcons();
                RefreshToolboxBar();
            }
            ApplySkipTutorialVisibility();
        }

        /// <summary>
        /// Destroys all floating icons and drops pending restores, deferred positions and the merge
        /// hint. The saved layout is not changed.
        /// </summary>
        private void ClearFloatingState()
        {
            foreach (ToolboxSkillIcon icon in _floatingSkillIcons)
            {
                if (icon != null)
                    Destroy(icon.gameObject);
            }

            _floatingSkillIcons.Clear();
            _pendingFloatingRestores.Clear();
            _deferredPositionApplies.Clear();
            ClearDragMergePreview();
        }

        /// <summary>
        /// A slot counts as floating when any floating icon contains it, including slots added to
        /// an icon by a merge.
        /// </summary>
        private bool IsSlotFloating(byte slotIndex)
        {
            foreach (ToolboxSkillIcon icon in _floatingSkillIcons)
            {
                if (icon != null && icon.ContainsSlot(slotIndex))
                    return true;
            }

            return false;
        }

        private bool IsSlotOnActionBar(byte slotIndex)
        {
            return ActionBarUI.IsSlotOnActionBar(slotIndex);
        }

        /// <summary>
        /// A hidden skill is on the float layer or bound on the action bar. Such entries are
        /// neither counted nor laid out in the bar.
        /// </summary>
        private bool IsSkillHiddenFromToolbox(byte slotIndex)
        {
            return IsSlotFloating(slotIndex) || IsSlotOnActionBar(slotIndex);
        }

        /// <summary>
        /// Returns default, whose Kind is Inventory, when no skill entry uses the slot.
        /// </summary>
        private ToolboxMenuEntry FindEntryForSlot(byte slotIndex)
        {
            foreach (ToolboxMenuEntry entry in _entries)
            {
                if (entry.Kind == ToolboxItemKind.ActiveSkill && entry.SkillSlotIndex == slotIndex)
                    return entry;
            }

            return default;
        }

        private HashSet<byte> CollectActiveSkillSlots()
        {
            HashSet<byte> slots = new HashSet<byte>();
            foreach (ToolboxMenuEntry entry in _entries)
            {
                if (entry.Kind == ToolboxItemKind.ActiveSkill)
                    slots.Add(entry.SkillSlotIndex);
            }

            return slots;
        }

        private void ApplyPersistedLayout()
        {
            // Rebuilds the pending restore list from the stored records for the current account
            // and the current skill entries.
            _pendingFloatingRestores.Clear();
            SyncCurrentAccountId();
            HashSet<byte> activeSlots = CollectActiveSkillSlots();
            HashSet<byte> reservedSlots = new HashSet<byte>();
            List<ToolboxModuleLayoutEntry> layout = ToolboxLayoutStorage.Load(_currentAccountId);
            foreach (ToolboxModuleLayoutEntry item in layout)
            {
                // Records without a module name, or not marked floating, are ignored.
                if (string.IsNullOrEmpty(item.moduleName) || !item.isFloating)
                    continue;

                List<byte> slots = ToolboxLayoutStorage.ParseSlots(item.slotKeys);
                // A record saved without slot keys claims the first skill entry of the same module
                // that no earlier record has claimed. Example: two keyless records for one module
                // with skills in slots 3 and 5; the first claims 3, the second skips 3 and claims
                // 5.
                if (slots.Count == 0)
                {
                    foreach (ToolboxMenuEntry entry in _entries)
                    {
                        if (entry.Kind != ToolboxItemKind.ActiveSkill)
                            continue;
                        if (!string.Equals(entry.ModuleName, item.moduleName, StringComparison.Ordinal))
                            continue;
                        if (reservedSlots.Contains(entry.SkillSlotIndex))
                            continue;

                        slots.Add(entry.SkillSlotIndex);
                        break;
                    }
                }

                // Slots missing from the current entries, or claimed by an earlier record, are
                // dropped. Each slot is restored into at most one icon, and a record left with no
                // slots is skipped.
                List<byte> validSlots = new List<byte>();
                foreach (byte slot in slots)
                {
                    if (!activeSlots.Contains(slot) || reservedSlots.Contains(slot))
                        continue;

                    validSlots.Add(slot);
                    reservedSlots.Add(slot);
                }

                if (validSlots.Count == 0)
                    continue;

                // The entry of the first valid slot supplies the icon and label, and every valid
                // slot goes into the same floating icon.
                ToolboxMenuEntry baseEntry = FindEntryForSlot(validSlots[0]);
                if (baseEntry.Kind != ToolboxItemKind.ActiveSkill)
                    continue;

                _pendingFloatingRestores.Add(new PendingFloatingRestore
                {
                    Entry = baseEntry,
                    Slots = validSlots,
                    NormalizedPos = new Vector2(item.posX, item.posY)
                });
            }
        }

        private void PersistLayoutForAccount(string accountId)
        {
            // An empty id falls back to the resolved key, and the snapshot of the current floating
            // icons is stored under that key.
            accountId = string.IsNullOrEmpty(accountId) ? ToolboxLayoutStorage.ResolveAccountKey() : accountId;
            List<ToolboxModuleLayoutEntry> layout = BuildLayoutSnapshot();
            ToolboxLayoutStorage.Save(accountId, layout);
        }

        private void PersistCurrentLayout()
        {
            SyncCurrentAccountId();
            PersistLayoutForAccount(_currentAccountId);
        }

        /// <summary>
        /// One record per floating icon, holding its module name, its joined slot list and its
        /// normalized position. Docked and action-bar skills produce no record.
        /// </summary>
        private List<ToolboxModuleLayoutEntry> BuildLayoutSnapshot()
        {
            List<ToolboxModuleLayoutEntry> layout = new List<ToolboxModuleLayoutEntry>();
            foreach (ToolboxSkillIcon icon in _floatingSkillIcons)
            {
                if (icon == null)
                    continue;
                Vector2 normalized = GetNormalizedPosition(icon.GetComponent<RectTransform>());
                layout.Add(new ToolboxModuleLayoutEntry
                {
                    moduleName = icon.ModuleName,
                    isFloating = true,
                    slotKeys = ToolboxLayoutStorage.JoinSlots(icon.SlotIndices),
                    posX = normalized.x,
                    posY = normalized.y
                });
            }

            return layout;
        }

        /// <summary>
        /// Inverse of SetNormalizedPosition for a centre-anchored icon: anchoredPosition is divided
        /// by the layer size and shifted by 0.5. Example: on a 1920×1080 layer, position (480,
        /// -270) gives (0.75, 0.25). It returns the centre when there is no layer, no icon or no
        /// size.
        /// </summary>
        private Vector2 GetNormalizedPosition(RectTransform rt)
        {
            if (_floatLayerRt == null || rt == null)
                return new Vector2(0.5f, 0.5f);
            Rect rect = _floatLayerRt.rect;
            if (rect.width <= 0f || rect.height <= 0f)
                return new Vector2(0.5f, 0.5f);
            return new Vector2(rt.anchoredPosition.x / rect.width + 0.5f,
                rt.anchoredPosition.y / rect.height + 0.5f);
        }

        /// <summary>
        /// The icon is anchored at the centre, and the fraction is mapped back: (0.75, 0.25) on
        /// 1920×1080 gives (480, -270), then clamped inside the layer. A layer of zero size, as
        /// before the canvas has laid out, queues the pair instead.
        /// </summary>
        private void SetNormalizedPosition(RectTransform rt, Vector2 normalized)
        {
            if (_floatLayerRt == null || rt == null)
                return;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            Rect rect = _floatLayerRt.rect;
            if (rect.width <= 0f || rect.height <= 0f)
            {
                _deferredPositionApplies.Add((rt, normalized));
                return;
            }

            rt.anchoredPosition = new Vector2(
                (normalized.x - 0.5f) * rect.width,
                (normalized.y - 0.5f) * rect.height);
            MovableUIClamp.ClampToParent(rt, _floatLayerRt);
        }

        /// <summary>
        /// Waits one frame and forces a canvas update so the layer has a size, then applies the
        /// queued pairs from a copy. SetNormalizedPosition adds to the same list again if the size
        /// is still zero.
        /// </summary>
        private IEnumerator ApplyDeferredFloatingPositions()
        {
            yield return null;
            Canvas.ForceUpdateCanvases();
            if (_deferredPositionApplies.Count == 0)
                yield break;

            List<(RectTransform rt, Vector2 normalized)> pending =
                new List<(RectTransform, Vector2)>(_deferredPositionApplies);
            _deferredPositionApplies.Clear();
            foreach ((RectTransform rt, Vector2 normalized) in pending)
                SetNormalizedPosition(rt, normalized);
        }

        /// <summary>
        /// A pending record is skipped as a whole when any of its slots is already floating or
        /// bound on the action bar; the others become icons. The list is then cleared, and the
        /// retry coroutine starts if positions were deferred.
        /// </summary>
        private void RestoreFloatingIcons()
        {
            foreach (PendingFloatingRestore pending in _pendingFloatingRestores)
            {
                bool blocked = false;
                bool blockedOnBar = false;
                foreach (byte slot in pending.Slots)
                {
                    if (IsSlotFloating(slot))
                    {
                        blocked = true;
                        break;
                    }

                    if (IsSlotOnActionBar(slot))
                    {
                        blockedOnBar = true;
                        continue;
                    }
                }

                if (blocked || blockedOnBar)
                    continue;

                CreateFloatingSkillIcon(pending.Entry, pending.Slots, pending.NormalizedPos);
            }

            _pendingFloatingRestores.Clear();
            if (_deferredPositionApplies.Count > 0)
                StartCoroutine(ApplyDeferredFloatingPositions());
        }

        /// <summary>
        /// The Image on the icon object is the raycast target used for dragging. The icon is S(48)
        /// square and placed last in the layer; an entry without a sprite gets a translucent green
        /// placeholder tint. The icon joins the floating set before it is positioned.
        /// </summary>
        private void CreateFloatingSkillIcon(ToolboxMenuEntry entry, IReadOnlyList<byte> slotIndices,
            Vector2 normalizedPos)
        {
            float size = S(OpenItemSlotSize);
            GameObject go = new GameObject($"Float_{entry.Label}_{entry.SkillSlotIndex}",
                typeof(RectTransform), typeof(Image), typeof(ToolboxSkillIcon));
            go.transform.SetParent(_floatLayerRt, false);
            go.transform.SetAsLastSibling();
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(size, size);
            Image img = go.GetComponent<Image>();
            img.sprite = entry.Icon;
            img.preserveAspect = true;
            img.type = Image.Type.Simple;
            img.raycastTarget = true;
            if (entry.Icon == null)
                img.color = new Color(0.2f, 0.85f, 0.4f, 0.35f);

            ToolboxSkillIcon icon = go.GetComponent<ToolboxSkillIcon>();
            icon.Init(this, entry, floating: true, slotIndices: slotIndices);
            _floatingSkillIcons.Add(icon);
            SetNormalizedPosition(rt, normalizedPos);
        }

        private void RebuildEntries(IReadOnlyList<ActiveSkillEntry> activeEntries)
        {
            _lastActiveSkillEntries = activeEntries;
            // The miner name is cleared and derived again on each rebuild, so a snapshot without a
            // miner clears the tutorial highlight.
            _resolvedMinerModuleName = string.Empty;
            if (activeEntries != null
                && ShipActiveSkills.TryFindFirstMiner(activeEntries, out ActiveSkillEntry minerEntry)
                && minerEntry.Definition != null
                && !string.IsNullOrEmpty(minerEntry.Definition.Name))
            {
                _resolvedMinerModuleName = minerEntry.Definition.Name;
            }

            HashSet<byte> activeSlots = new HashSet<byte>();
            // Pruning needs a non-empty snapshot, so a null or empty refresh never destroys
            // floating icons.
            bool hasActiveSnapshot = activeEntries != null && activeEntries.Count > 0;
            if (hasActiveSnapshot)
            {
                foreach (ActiveSkillEntry entry in activeEntries)
                {
                    if (entry.Definition == null || string.IsNullOrEmpty(entry.Definition.Name))
                        continue;
                    if (entry.DnaModuleIndex >= 0 && entry.DnaModuleIndex <= byte.MaxValue)
                        activeSlots.Add((byte)entry.DnaModuleIndex);
                }
            }

            // A floating icon survives if at least one of its slots is still active and not bound
            // on the action bar. Destroyed icons and icons with no such slot are removed, and the
            // set is scanned through a copy.
            if (hasActiveSnapshot)
            {
                List<ToolboxSkillIcon> toDestroy = new List<ToolboxSkillIcon>();
                foreach (ToolboxSkillIcon floatingIcon in new List<ToolboxSkillIcon>(_floatingSkillIcons))
                {
                    if (floatingIcon == null)
                    {
                        toDestroy.Add(floatingIcon);
                        continue;
                    }

                    bool stillPresent = false;
                    foreach (byte slot in floatingIcon.SlotIndices)
                    {
                        if (activeSlots.Contains(slot) && !IsSlotOnActionBar(slot))
                        {
                            stillPresent = true;
                            break;
                        }
                    }

                    if (!stillPresent)
                        toDestroy.Add(floatingIcon);
                }

                foreach (ToolboxSkillIcon icon in toDestroy)
                {
                    if (icon != null)
                        Destroy(icon.gameObject);
                    // Remove also runs for destroyed icons, so the set drops dead references.
                    _floatingSkillIcons.Remove(icon);
                }
            }

            // _entries is rebuilt from scratch in display order, and the labels are localized
            // again on each rebuild.
            _entries.Clear();
            foreach ((ToolboxItemKind kind, string resource, string locKey) in CoreItems)
            {
                string label = Loc.Get(locKey);
                if (kind == ToolboxItemKind.Inventory)
                {
                    Sprite tex = LoadSprite("UI/icon_inventory");
                    _entries.Add(new ToolboxMenuEntry(
                        kind,
                        label,
                        tex,
                        "ui.storage",
                        tex));
                    continue;
                }

                if (kind == ToolboxItemKind.Radar)
                {
                    Sprite tex = LoadSprite("UI/icon_radar");
                    _entries.Add(new ToolboxMenuEntry(
                        kind,
                        label,
                        tex,
                        "ui.radar",
                        tex));
                    continue;
                }

                if (kind == ToolboxItemKind.Menu)
                {
                    Sprite tex = LoadSprite("UI/icon_menu");
                    _entries.Add(new ToolboxMenuEntry(
                        kind,
                        label,
                        tex,
                        "ui.menu",
                        tex));
                    continue;
                }

                if (kind == ToolboxItemKind.Social)
                {
                    _entries.Add(new ToolboxMenuEntry(kind, label, null, "ui.social"));
                    continue;
                }

                Sprite sprite = LoadSprite(resource);
                _entries.Add(new ToolboxMenuEntry(kind, label, sprite));
            }

            // One entry per toolbox service type. Its label is the enum name, and the resolved
            // texture serves both as sprite and as fallback for the icon key.
            foreach (ServiceType serviceType in ServiceUIManager.GetToolboxServiceTypes())
            {
                ServiceUIManager.ResolveServiceIcon(serviceType, out string faKey, out Sprite tex);
                _entries.Add(new ToolboxMenuEntry(
                    ToolboxItemKind.Service,
                    serviceType.ToString(),
                    tex,
                    faKey,
                    tex,
                    serviceType: serviceType));
            }

            // A skill is listed only with a named definition and a DNA index in 0..255, the same
            // filter used for activeSlots above.
            if (activeEntries != null)
            {
                foreach (ActiveSkillEntry activeEntry in activeEntries)
                {
                    ItemDefinition def = activeEntry.Definition;
                    if (def == null || string.IsNullOrEmpty(def.Name))
                        continue;
                    if (activeEntry.DnaModuleIndex < 0 || activeEntry.DnaModuleIndex > byte.MaxValue)
                        continue;

                    // The sprite is looked up by definition name; without an inventory manager it
                    // stays null and is drawn as the green placeholder.
                    Sprite sprite = InventoryManager.Instance != null
                        ? InventoryManager.Instance.GetItemIconByName(def.Name)
                        : null;
                    string moduleLabel = ModuleMarkerUtility.ToLabel(activeEntry.DnaModuleIndex);
                    _entries.Add(new ToolboxMenuEntry(
                        ToolboxItemKind.ActiveSkill,
                        moduleLabel,
                        sprite,
                        moduleName: def.Name,
                        skillSlotIndex: (byte)activeEntry.DnaModuleIndex));
                }
            }

            // Entries must be complete before the persisted layout is applied, because it checks
            // slots against them. The action bar syncs before the restore, which skips slots bound
            // on the bar, and the bar is laid out last so it counts only docked entries.
            ApplyPersistedLayout();
            if (ActionBarUI.Instance != null)
                ActionBarUI.Instance.SyncWithActiveSkills(activeEntries);
            RestoreFloatingIcons();
            RefreshToolboxBar();
            // Tutorial steps are evaluated again after the row and its flash targets have been
            // rebuilt.
            TutorialManager.RefreshPendingSteps();
        }

        /// <summary>
        /// Counts the cells the bar shows: every non-skill entry plus each skill that is neither
        /// floating nor on the action bar, at least 1. Example: 4 core items, 2 services and 3
        /// skills, one floating and one bound, give 7.
        /// </summary>
        private int CountDockedEntries()
        {
            int count = 0;
            foreach (ToolboxMenuEntry entry in _entries)
            {
                if (entry.Kind == ToolboxItemKind.ActiveSkill && IsSkillHiddenFromToolbox(entry.SkillSlotIndex))
                    continue;
                count++;
            }

            return Mathf.Max(1, count);
        }

        private void RefreshToolboxBar()
        {
            // Skipped during shutdown. Otherwise it runs whether the bar is open or closed, so the
            // bar is already laid out when it opens.
            if (DesktopAppUtility.IsShuttingDown)
                return;

            int itemCount = CountDockedEntries();
            ApplyOpenLayout(itemCount);
        }

        /// <summary>
        /// A docked cell turns floating by moving the same object to the float layer. It is
        /// reparented before RefreshToolboxBar destroys and rebuilds the item row, and would
        /// otherwise be destroyed with the old row. The layout is saved right away.
        /// </summary>
        public void OnSkillDragBeginFromDock(ToolboxSkillIcon icon, PointerEventData eventData)
        {
            if (icon == null || string.IsNullOrEmpty(icon.ModuleName))
                return;

            icon.SetFloating(true);
            icon.transform.SetParent(_floatLayerRt, false);
            icon.transform.SetAsLastSibling();
            _floatingSkillIcons.Add(icon);
            PositionSkillIconAtScreen(icon, eventData.position);
            RefreshToolboxBar();
            PersistCurrentLayout();
        }

        /// <summary>
        /// Follows the pointer in float-layer space. dragOffset keeps the grab point under the
        /// cursor, so the icon does not jump to centre on it, and the icon stays clamped inside the
        /// layer. Nothing moves when the point cannot be mapped.
        /// </summary>
        public void MoveSkillIcon(ToolboxSkillIcon icon, PointerEventData eventData, Vector2 dragOffset)
        {
            if (icon == null)
                return;

            RectTransform rt = icon.GetComponent<RectTransform>();
            if (rt == null || _floatLayerRt == null)
                return;

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _floatLayerRt, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
            {
                rt.anchoredPosition = localPoint - dragOffset;
                MovableUIClamp.ClampToParent(rt, _floatLayerRt);
            }
        }

        public void UpdateDragMergePreview(ToolboxSkillIcon draggedIcon, PointerEventData eventData)
        {
            // The hint is hidden first on every call, so it shows only while the pointer is over a
            // valid merge target.
            ClearDragMergePreview();
            if (draggedIcon == null || eventData == null)
                return;

            ToolboxSkillIcon target = FindSkillIconUnderPointer(eventData, draggedIcon);
            if (target == null || !CanMergeSkillIcons(draggedIcon, target))
                return;

            ShowCursorMergeHint(eventData);
        }

        public void ClearDragMergePreview()
        {
            if (_cursorMergeHintRt != null)
                _cursorMergeHintRt.gameObject.SetActive(false);
        }

        /// <summary>
        /// Places the "+" hint at the pointer plus a fixed screen offset, mapped into float-layer
        /// space, and draws it on top of the layer.
        /// </summary>
        private void ShowCursorMergeHint(PointerEventData eventData)
        {
            if (_floatLayerRt == null)
                return;

            EnsureCursorMergeHint();
            _cursorMergeHintRt.gameObject.SetActive(true);
            _cursorMergeHintRt.SetAsLastSibling();

            Vector2 hintScreen = eventData.position + CursorMergeHintScreenOffset;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _floatLayerRt, hintScreen, eventData.pressEventCamera, out Vector2 localPoint))
            {
                _cursorMergeHintRt.anchoredPosition = localPoint;
            }
        }

        /// <summary>
        /// Created once, inactive, under the float layer. TeardownVisuals destroys it explicitly,
        /// and it would also go with the layer.
        /// </summary>
        private void EnsureCursorMergeHint()
        {
            if (_cursorMergeHintRt != null)
                return;

            GameObject go = new GameObject("CursorMergeHint", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(_floatLayerRt, false);
            _cursorMergeHintRt = go.GetComponent<RectTransform>();
            _cursorMergeHintRt.anchorMin = new Vector2(0.5f, 0.5f);
            _cursorMergeHintRt.anchorMax = new Vector2(0.5f, 0.5f);
            _cursorMergeHintRt.pivot = new Vector2(0.5f, 0.5f);
            _cursorMergeHintRt.sizeDelta = new Vector2(36f, 36f);

            Text label = go.GetComponent<Text>();
            label.text = "+";
            label.alignment = TextAnchor.MiddleCenter;
            label.fontSize = 22;
            label.fontStyle = FontStyle.Bold;
            label.color = new Color(0.3f, 1f, 0.45f, 0.95f);
            label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.raycastTarget = false;

            go.SetActive(false);
        }

        /// <summary>
        /// A merge needs two different icons, at least one floating, the same module name compared
        /// exactly, and no shared slot. Example: a floating icon with slot 2 onto a docked cell for
        /// slot 4 of that module is allowed; onto a floating icon that already holds slot 2 it is
        /// not.
        /// </summary>
        private bool CanMergeSkillIcons(ToolboxSkillIcon source, ToolboxSkillIcon target)
        {
            if (source == null || target == null || source == target)
                return false;
            if (!source.IsFloating && !target.IsFloating)
                return false;
            if (source.ModuleName != target.ModuleName)
                return false;

            foreach (byte slot in source.SlotIndices)
            {
                if (target.ContainsSlot(slot))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the raycast hits in EventSystem order and returns the first skill icon other than
        /// exclude. The icon may sit on the hit object or on a parent, as with the Icon child of a
        /// docked cell.
        /// </summary>
        private ToolboxSkillIcon FindSkillIconUnderPointer(PointerEventData eventData, ToolboxSkillIcon exclude)
        {
            if (eventData == null || EventSystem.current == null)
                return null;

            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, results);
            foreach (RaycastResult result in results)
            {
                if (result.gameObject == null)
                    continue;

                ToolboxSkillIcon icon = result.gameObject.GetComponent<ToolboxSkillIcon>();
                if (icon == null)
                    icon = result.gameObject.GetComponentInParent<ToolboxSkillIcon>();

                if (icon != null && icon != exclude)
                    return icon;
            }

            return null;
        }

        /// <summary>
        /// A drop is handled in this order: action-bar binding, then merging onto another icon,
        /// then docking over the open bar. Any other drop leaves the icon floating where it is and
        /// saves its position.
        /// </summary>
        public void OnSkillDragEnd(ToolboxSkillIcon icon, PointerEventData eventData)
        {
            if (icon == null || string.IsNullOrEmpty(icon.ModuleName))
                return;

            if (ActionBarUI.Instance != null && ActionBarUI.Instance.TryAssignFromDrag(icon, eventData))
            {
                // The action bar accepted the icon, so it stops being tracked as floating before
                // the bar refresh and the save.
                _floatingSkillIcons.Remove(icon);
                RefreshToolboxBar();
                PersistCurrentLayout();
                RefreshAfterActionBarChange();
                return;
            }

            ToolboxSkillIcon mergeTarget = FindSkillIconUnderPointer(eventData, icon);
            if (mergeTarget != null && CanMergeSkillIcons(icon, mergeTarget))
            {
                MergeSkillIcons(icon, mergeTarget);
                PersistCurrentLayout();
                return;
            }

            if (_isOpen && IsOverToolboxDropZone(eventData.position, eventData.pressEventCamera))
            {
                DockSkillIcon(icon);
                return;
            }

            PersistCurrentLayout();
        }

        /// <summary>
        /// The target takes the source's slots. A floating source dropped on a docked cell first
        /// turns that cell into a floating icon. A floating source is destroyed; a source that is
        /// not floating stays, and the refresh hides its cell because its slots now float with the
        /// target.
        /// </summary>
        private void MergeSkillIcons(ToolboxSkillIcon source, ToolboxSkillIcon target)
        {
            if (source == null || target == null || source == target)
                return;

            if (source.IsFloating && !target.IsFloating)
            {
                target.SetFloating(true);
                target.transform.SetParent(_floatLayerRt, false);
                target.transform.SetAsLastSibling();
                _floatingSkillIcons.Add(target);
            }

            target.AddSlotIndices(source.SlotIndices);
            // The weapon controller is told after the slot transfer and before the source is
            // destroyed, so both icons are still valid during the call.
            NotifySkillIconsMerged(target, source);
            if (source.IsFloating)
            {
                _floatingSkillIcons.Remove(source);
                Destroy(source.gameObject);
            }

            RefreshToolboxBar();
        }

        /// <summary>
        /// PlayerTracker is found by a scene search on each merge. Without a local player or weapon
        /// controller nothing happens.
        /// </summary>
        private static void NotifySkillIconsMerged(ToolboxSkillIcon target, ToolboxSkillIcon source)
        {
            PlayerTracker tracker = FindAnyObjectByType<PlayerTracker>();
            WeaponEngagementController weapon = tracker?.LocalPlayer != null
                ? tracker.LocalPlayer.GetComponent<WeaponEngagementController>()
                : null;
            weapon?.OnSkillIconsMerged(target, source);
        }

        /// <summary>
        /// Docking destroys the floating object. The bar cell comes back on refresh because its
        /// slot no longer counts as floating.
        /// </summary>
        private void DockSkillIcon(ToolboxSkillIcon icon)
        {
            if (icon == null)
                return;

            _floatingSkillIcons.Remove(icon);
            Destroy(icon.gameObject);
            RefreshToolboxBar();
            PersistCurrentLayout();
        }

        /// <summary>
        /// The drop zone exists only while the bar is open: the open bar rect, or any cell inside
        /// the rows of ItemsContent.
        /// </summary>
        public bool IsOverToolboxDropZone(Vector2 screenPos, Camera eventCamera)
        {
            if (!_isOpen || _openBarRt == null)
                return false;

            if (RectTransformUtility.RectangleContainsScreenPoint(_openBarRt, screenPos, eventCamera))
                return true;

            // Walks two levels: rows under ItemsContent, then the cells in each row.
            foreach (Transform lane in _itemsContentRt)
            {
                foreach (Transform child in lane)
                {
                    if (child is not RectTransform childRt)
                        continue;

                    if (RectTransformUtility.RectangleContainsScreenPoint(childRt, screenPos, eventCamera))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Switches the icon to floating, re-centres its anchors and pivot and sizes it to the HUD
        /// icon slot size, which is used as given and not scaled by S.
        /// </summary>
        public void PrepareActionBarIconForFloatDrag(ToolboxSkillIcon icon, PointerEventData eventData)
        {
            if (icon == null)
                return;
            icon.SetFloating(true);
            RectTransform rt = icon.GetComponent<RectTransform>();
            if (rt == null)
                return;
            float defaultSize = HudIconMetrics.HudIconSlotSize;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(defaultSize, defaultSize);
            if (eventData != null)
                PositionSkillIconAtScreen(icon, eventData.position, eventData.pressEventCamera);
        }

        /// <summary>
        /// Moves an icon from the action bar to the float layer, adds it to the floating set only
        /// once, positions it at the pointer, then refreshes the bar and saves the layout.
        /// </summary>
        public void ReleaseActionBarIconToFloat(ToolboxSkillIcon icon, PointerEventData eventData)
        {
            if (icon == null)
                return;
            icon.SetActionBarHosted(false);
            icon.SetFloating(true);
            if (!_floatingSkillIcons.Contains(icon))
                _floatingSkillIcons.Add(icon);
            if (_floatLayerRt != null)
            {
                icon.transform.SetParent(_floatLayerRt, false);
                icon.transform.SetAsLastSibling();
            }

            PrepareActionBarIconForFloatDrag(icon, eventData);
            if (eventData != null)
                PositionSkillIconAtScreen(icon, eventData.position, eventData.pressEventCamera);
            RefreshToolboxBar();
            PersistCurrentLayout();
        }

        private void PositionSkillIconAtScreen(ToolboxSkillIcon icon, Vector2 screenPos)
        {
            PositionSkillIconAtScreen(icon, screenPos, null);
        }

        /// <summary>
        /// Centres the icon on the screen point through PositionFloatingIconAtScreen.
        /// </summary>
        public void PositionSkillIconAtScreen(ToolboxSkillIcon icon, Vector2 screenPos, Camera eventCamera)
        {
            if (icon == null)
                return;
            RectTransform rt = icon.GetComponent<RectTransform>();
            PositionFloatingIconAtScreen(rt, screenPos, null);
        }

        /// <summary>
        /// Build stretches the float layer with a centre pivot, so the local point from
        /// ScreenPointToLocalPointInRectangle is measured from the layer centre and fits a centre
        /// anchor directly.
        /// </summary>
        private void PositionFloatingIconAtScreen(RectTransform rt, Vector2 screenPos, Camera eventCamera)
        {
            if (rt == null || _floatLayerRt == null)
                return;

            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _floatLayerRt, screenPos, eventCamera, out Vector2 localPoint))
            {
                rt.anchoredPosition = localPoint;
                MovableUIClamp.ClampToParent(rt, _floatLayerRt);
            }
        }

        /// <summary>
        /// Stores the count and lays out the bar; ApplyOpenLayout stores the same value again.
        /// </summary>
        private void ApplyMenuLayout(int itemCount)
        {
            _itemCount = itemCount;
            ApplyOpenLayout(itemCount);
        }

        /// <summary>
        /// Padding, cells, gaps between cells, the close button and trailing padding, all native.
        /// Example: 8 cells give 8 + 384 + 42 + 28 + 8 = 470; one cell gives 92.
        /// </summary>
        private float ComputeOpenBarWidth(int itemCount)
        {
            int count = Mathf.Max(1, itemCount);
            float itemsWidth = OpenPanelPadding
                               + count * OpenItemSlotSize
                               + Mathf.Max(0, count - 1) * OpenItemSpacing;
            return itemsWidth + CloseButtonWidth + OpenPanelPadding;
        }

        /// <summary>
        /// Same as the closed button size, so the two states share their top and bottom edges.
        /// </summary>
        private float OpenBarHeight => InventoryButtonSize;

        /// <summary>
        /// The items area is inset 8 on the left, top and bottom and 36 on the right. The 28×48
        /// close button sits 8 below the top at x = width − 36, for example 434 on a 470-wide bar.
        /// Placing it last draws it above the items.
        /// </summary>
        private void ApplyOpenLayout(int itemCount)
        {
            _itemCount = itemCount;
            float openBarWidth = ComputeOpenBarWidth(itemCount);
            float openBarHeight = OpenBarHeight;

            SetRectSize(_openBarRt, openBarWidth, openBarHeight);
            ApplyInsetFill(_itemsContentRt, OpenPanelPadding, OpenPanelPadding, CloseButtonWidth + OpenPanelPadding,
                OpenPanelPadding);

            float closeX = openBarWidth - CloseButtonWidth - OpenPanelPadding;
            PlaceTopLeft(_closeBtnRt, closeX, OpenPanelPadding, CloseButtonWidth, OpenItemSlotSize);

            LayoutItemRow(itemCount);

            _itemsContentRt.SetAsLastSibling();
            _closeBtnRt.SetAsLastSibling();
        }

        private void LayoutItemRow(int itemCount)
        {
            // The row is rebuilt on each layout, and the flash references are cleared so none
            // points at a cell that is being destroyed.
            ClearChildren(_itemsContentRt);
            _radarItemFlashGraphic = null;
            _radarItemCellRect = null;
            _menuItemFlashGraphic = null;
            _menuItemCellRect = null;
            _storeServiceFlashGraphic = null;
            _storeServiceCellRect = null;
            _minerFlashGraphic = null;
            _minerCellRect = null;

            GameObject row = new GameObject("ItemRow",
                typeof(RectTransform), typeof(HorizontalLayoutGroup));
            row.transform.SetParent(_itemsContentRt, false);
            StretchFill(row.GetComponent<RectTransform>());

            HorizontalLayoutGroup group = row.GetComponent<HorizontalLayoutGroup>();
            // Spacing is scaled, and each cell keeps its own size because the group neither
            // controls nor expands the children.
            group.spacing = S(OpenItemSpacing);
            group.padding = new RectOffset(0, 0, 0, 0);
            group.childAlignment = TextAnchor.MiddleCenter;
            group.childControlWidth = false;
            group.childControlHeight = false;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;

            int slot = 0;
            foreach (ToolboxMenuEntry entry in _entries)
            {
                if (entry.Kind == ToolboxItemKind.ActiveSkill && IsSkillHiddenFromToolbox(entry.SkillSlotIndex))
                    continue;

                // Cells stop at itemCount even when more docked entries remain.
                if (slot >= itemCount)
                    break;

                CreateItemSlot(row.transform, entry);
                slot++;
            }
        }

        /// <summary>
        /// A transparent image is both the hit area and the tint target, with an SVG chevron inset
        /// inside it. Example: the side inset is (28 − 20 × 0.7) / 2 = 7 and the vertical inset is
        /// (48 − 40 × 0.7) / 2 = 10, both then scaled by S.
        /// </summary>
        private RectTransform CreateCollapseButton(Transform parent)
        {
            GameObject go = new GameObject("CollapseButton",
                typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            Image bg = go.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0f);
            bg.raycastTarget = true;

            GameObject iconGo = new GameObject("Icon",
                typeof(RectTransform), typeof(SVGImage));
            iconGo.transform.SetParent(go.transform, false);
            RectTransform iconRt = iconGo.GetComponent<RectTransform>();
            const float iconSize = HudMargin;
            const float iconHeight = 40f;
            float btnPad = (CloseButtonWidth - (iconSize * CollapseIconScale)) * 0.5f;
            float yPad = (OpenItemSlotSize - iconHeight * CollapseIconScale) * 0.5f;
            iconRt.anchorMin = Vector2.zero;
            iconRt.anchorMax = Vector2.one;
            iconRt.offsetMin = new Vector2(S(btnPad), S(yPad));
            iconRt.offsetMax = new Vector2(-S(btnPad), -S(yPad));
            ApplyToolboxSvgIcon(iconGo.GetComponent<SVGImage>(), CollapseIconPath);

            Button btn = go.GetComponent<Button>();
            btn.targetGraphic = bg;
            WireButtonColors(btn);
            btn.onClick.AddListener(() => Close());

            return go.GetComponent<RectTransform>();
        }

        private void BuildSkipTutorialButton()
        {
            GameObject go = new GameObject("SkipTutorial",
                typeof(RectTransform), typeof(Win11RoundedGraphic), typeof(Button));
            go.transform.SetParent(_root.transform, false);
            _skipTutorialRt = go.GetComponent<RectTransform>();

            // The button sits 68 native pixels below the root's top, under the 64-pixel closed
            // button plus a 4-pixel gap.
            float y = InventoryButtonSize + SkipTutorialGap;
            PlaceTopLeft(_skipTutorialRt, 0f, y, SkipTutorialButtonWidth, SkipTutorialButtonHeight);

            Win11RoundedGraphic bg = go.GetComponent<Win11RoundedGraphic>();
            bg.color = new Color(0.14f, 0.18f, 0.24f, 0.92f);
            bg.Radius = 6f;
            bg.BorderWidth = 1f;
            bg.BorderColor = Win11WindowChrome.BorderColor;
            bg.raycastTarget = true;

            GameObject labelGo = new GameObject("Label",
                typeof(RectTransform), typeof(Text));
            labelGo.transform.SetParent(go.transform, false);
            StretchFill(labelGo.GetComponent<RectTransform>());
            Text label = labelGo.GetComponent<Text>();
            label.text = Loc.Get("toolbox.skip_tutorial");
            label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.fontSize = 11;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = new Color(0.85f, 0.9f, 0.95f, 1f);
            label.raycastTarget = false;

            Button btn = go.GetComponent<Button>();
            btn.targetGraphic = bg;
            WireButtonColors(btn);
            btn.onClick.AddListener(OnSkipTutorialClicked);

            // The flag keeps a rebuild from subscribing twice; TeardownVisuals removes both
            // handlers and resets it.
            if (!_tutorialUiHooksRegistered)
            {
                GameSettings.Changed += OnTutorialUiStateChanged;
                TutorialProgress.Changed += OnTutorialUiStateChanged;
                _tutorialUiHooksRegistered = true;
            }

            ApplySkipTutorialVisibility();
        }

        private static void OnSkipTutorialClicked()
        {
            VelteDor.Client.UI.Tutorial.TutorialSkip.FinishTutorial();
        }

        private void OnTutorialUiStateChanged()
        {
            ApplySkipTutorialVisibility();
        }

        /// <summary>
        /// Shown only when the tutorial setting is on and the tutorial catalog requires the
        /// tutorial for the current account. It does nothing before the button exists.
        /// </summary>
        private void ApplySkipTutorialVisibility()
        {
            if (_skipTutorialRt == null)
                return;

            bool show = GameSettings.PlayTutorialEnabled
                        && VelteDor.Client.UI.Tutorial.TutorialCatalog.RequiresTutorial(_currentAccountId);
            _skipTutorialRt.gameObject.SetActive(show);
        }

        /// <summary>
        /// Renders the SVG at the given path in white.
        /// </summary>
        private static void ApplyToolboxSvgIcon(SVGImage icon, string resourcePath)
        {
            FaSvgDisplay.Apply(icon, resourcePath, Color.white, false);
        }

        /// <summary>
        /// Static, so it scales through _instance and does nothing without one. Left and bottom go
        /// into offsetMin, and right and top are negated into offsetMax, which insets every edge.
        /// </summary>
        private static void ApplyInsetFill(RectTransform rt, float left, float top, float right, float bottom)
        {
            if (rt == null || _instance == null)
                return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(_instance.S(left), _instance.S(bottom));
            rt.offsetMax = new Vector2(-_instance.S(right), -_instance.S(top));
        }

        private void CreateItemSlot(Transform parent, ToolboxMenuEntry entry)
        {
            float size = S(OpenItemSlotSize);

            // Skill cells carry a ToolboxSkillIcon for dragging instead of a Button; all other
            // items are buttons.
            if (entry.Kind == ToolboxItemKind.ActiveSkill)
            {
                GameObject slotGo = new GameObject(
                    $"Item_{entry.Label}_{entry.SkillSlotIndex}",
                    typeof(RectTransform), typeof(LayoutElement), typeof(ToolboxSkillIcon));
                slotGo.transform.SetParent(parent, false);

                LayoutElement slotLe = slotGo.GetComponent<LayoutElement>();
                slotLe.preferredWidth = size;
                slotLe.preferredHeight = size;
                slotLe.minWidth = size;
                slotLe.minHeight = size;

                RectTransform slotRt = slotGo.GetComponent<RectTransform>();
                slotRt.sizeDelta = new Vector2(size, size);

                GameObject cellGo = new GameObject("CellBackground",
                    typeof(RectTransform), typeof(Image));
                cellGo.transform.SetParent(slotGo.transform, false);
                StretchFill(cellGo.GetComponent<RectTransform>());
                Image cellBg = cellGo.GetComponent<Image>();
                cellBg.color = new Color(0.12f, 0.16f, 0.22f, 1f);
                // The background ignores raycasts, while the Icon child is the raycast target, so
                // hits land on the child and FindSkillIconUnderPointer walks up to the cell.
                cellBg.raycastTarget = false;

                GameObject iconGo = new GameObject("Icon",
                    typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(slotGo.transform, false);
                StretchFill(iconGo.GetComponent<RectTransform>());
                Image iconImg = iconGo.GetComponent<Image>();
                iconImg.sprite = entry.Icon;
                iconImg.preserveAspect = true;
                iconImg.type = Image.Type.Simple;
                iconImg.raycastTarget = true;
                if (entry.Icon == null)
                    iconImg.color = new Color(0.2f, 0.85f, 0.4f, 0.35f);

                // The cell whose module matches the resolved miner name, ignoring case, becomes
                // the miner flash target; its background is the graphic that flashes.
                if (!string.IsNullOrEmpty(_resolvedMinerModuleName)
                    && string.Equals(entry.ModuleName, _resolvedMinerModuleName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    _minerFlashGraphic = cellBg;
                    _minerCellRect = slotRt;
                }

                ToolboxSkillIcon skillIcon = slotGo.GetComponent<ToolboxSkillIcon>();
                // Initialized as docked; dragging it out goes through OnSkillDragBeginFromDock.
                skillIcon.Init(this, entry, floating: false);
                return;
            }

            GameObject go = new GameObject("Item_" + entry.Label,
                typeof(RectTransform), typeof(LayoutElement), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.preferredWidth = size;
            le.preferredHeight = size;
            le.minWidth = size;
            le.minHeight = size;

            RectTransform rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(size, size);
            Image img = go.GetComponent<Image>();
            img.preserveAspect = true;
            img.type = Image.Type.Simple;
            img.raycastTarget = true;
            // With an icon key, the resolver gets the texture fallback, or the sprite when no
            // fallback is set; without a key the sprite is used directly, with the green
            // placeholder when it is missing.
            if (!string.IsNullOrEmpty(entry.FaIconKey))
                UiIconResolver.Apply(img, entry.FaIconKey, entry.TextureFallback != null ? entry.TextureFallback : entry.Icon, Color.white);
            else
            {
                img.sprite = entry.Icon;
                if (entry.Icon == null)
                    img.color = new Color(0.2f, 0.85f, 0.4f, 0.35f);
            }

            if (entry.Kind == ToolboxItemKind.Radar)
            {
                // A UiIconDisplay found on the object after the icon is applied supplies the flash
                // graphic; otherwise the Image itself flashes.
                UiIconDisplay radarDisplay = go.GetComponent<UiIconDisplay>();
                _radarItemFlashGraphic = radarDisplay != null ? radarDisplay.PrimaryGraphic : img;
                _radarItemCellRect = rt;
            }

            if (entry.Kind == ToolboxItemKind.Menu)
            {
                UiIconDisplay menuDisplay = go.GetComponent<UiIconDisplay>();
                _menuItemFlashGraphic = menuDisplay != null ? menuDisplay.PrimaryGraphic : img;
                _menuItemCellRect = rt;
            }

            if (entry.Kind == ToolboxItemKind.Service && entry.ServiceType == ServiceType.Store)
            {
                UiIconDisplay storeDisplay = go.GetComponent<UiIconDisplay>();
                _storeServiceFlashGraphic = storeDisplay != null ? storeDisplay.PrimaryGraphic : img;
                _storeServiceCellRect = rt;
            }

            Button btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            WireButtonColors(btn);

            // The closure keeps its own copy of the struct for the click handler.
            ToolboxMenuEntry captured = entry;
            btn.onClick.AddListener(() => OnToolboxItemClicked(captured));
        }

        /// <summary>
        /// Each item toggles its window. Only the opening paths of the menu and radar notify the
        /// tutorial, and the store service notifies it on every click.
        /// </summary>
        private void OnToolboxItemClicked(ToolboxMenuEntry entry)
        {
            switch (entry.Kind)
            {
                case ToolboxItemKind.Inventory:
                    if (StorageUI.IsOpen)
                        StorageUI.Hide();
                    else
                        StorageUI.Show();
                    break;
                case ToolboxItemKind.Menu:
                    if (GameMenuUI.IsMenuOpen)
                        GameMenuUI.Hide();
                    else
                    {
                        GameMenuUI.ShowCentered();
                        TutorialManager.NotifyMenuOpenedFromToolbox();
                    }

                    break;
                case ToolboxItemKind.Social:
                    if (FleetFeedUI.IsOpen)
                        FleetFeedUI.Hide();
                    else
                        FleetFeedUI.Show();
                    break;
                case ToolboxItemKind.Radar:
                    if (RadarUI.Instance != null)
                    {
                        if (RadarUI.Instance.IsExpanded)
                            RadarUI.Instance.DockToToolbox();
                        else
                        {
                            RadarUI.Instance.OpenFromToolbox();
                            TutorialManager.NotifyRadarTappedFromToolbox();
                        }
                    }

                    break;
                case ToolboxItemKind.Service:
                    ServiceUIManager.OpenServiceWindow(entry.ServiceType);
                    if (entry.ServiceType == ServiceType.Store)
                        TutorialManager.NotifyStoreServiceClicked();
                    break;
                case ToolboxItemKind.ActiveSkill:
                    // 技能模块点击不再直接触发，需长按拖拽到行动栏
                    break;
            }
        }

        /// <summary>
        /// Exactly one of the two visuals is active at a time.
        /// </summary>
        private void ApplyOpenVisualState(bool open)
        {
            if (_closedVisual != null)
                _closedVisual.SetActive(!open);
            if (_openVisual != null)
                _openVisual.SetActive(open);
        }

        private void SetOpen(bool open)
        {
            // A repeated state does nothing, so the tutorial is not notified twice.
            if (_isOpen == open)
                return;

            _isOpen = open;
            ApplyOpenVisualState(open);
            if (_openVisual == null)
                return;

            if (open)
            {
                // The bar is laid out again on opening so its cells match the current docked
                // entries.
                RefreshToolboxBar();
                TutorialManager.NotifyToolboxOpened();
            }
            else
            {
                TutorialManager.NotifyToolboxClosed();
            }
        }

        /// <summary>
        /// Native y counts downward from the top edge and is negated for the top-left anchor.
        /// Example: y = 68 gives anchoredPosition.y = −S(68).
        /// </summary>
        private void PlaceTopLeft(RectTransform rt, float xNative, float yNative, float wNative, float hNative)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(S(xNative), -S(yNative));
            rt.sizeDelta = new Vector2(S(wNative), S(hNative));
            rt.localScale = Vector3.one;
        }

        private float S(float nativePixels)
        {
            return nativePixels * _uiScale;
        }

        private void SetRectSize(RectTransform rt, float nativeWidth, float nativeHeight)
        {
            rt.sizeDelta = new Vector2(S(nativeWidth), S(nativeHeight));
        }

        /// <summary>
        /// Colour-tint transition: white when normal, light blue when highlighted, darker blue when
        /// pressed.
        /// </summary>
        private static void WireButtonColors(Button btn)
        {
            btn.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = btn.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.92f, 0.96f, 1f, 1f);
            colors.pressedColor = new Color(0.78f, 0.86f, 0.95f, 1f);
            btn.colors = colors;
        }

        /// <summary>
        /// Fills the parent exactly, with a centre pivot.
        /// </summary>
        private static void StretchFill(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Walks backwards over the children and destroys each one.
        /// </summary>
        private static void ClearChildren(RectTransform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
                Destroy(parent.GetChild(i).gameObject);
        }

        /// <summary>
        /// Tries a Sprite asset first, then a Texture2D wrapped as a centre-pivot sprite at 100
        /// pixels per unit. It logs a warning and returns null when neither exists.
        /// </summary>
        private static Sprite LoadSprite(string resourcePath)
        {
            Sprite sprite = Resources.Load<Sprite>(resourcePath);
            if (sprite != null)
                return sprite;

            Texture2D tex = Resources.Load<Texture2D>(resourcePath);
            if (tex == null)
            {
                Debug.LogWarning("[ToolboxMenuUI] Missing resource: " + resourcePath);
                return null;
            }

            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}

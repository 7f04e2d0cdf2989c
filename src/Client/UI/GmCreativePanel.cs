/*
 * Adds a creative item-spawn window for moderator-and-above accounts that opens and closes with a
 * keybind in any scene whose name does not contain "Login". A static load hook creates one
 * persistent instance, and the UI is built lazily on the first toggle. Opening the window also
 * shows the inventory and places the two windows side by side. Each grid slot carries a template
 * item. Dropping it on a storage either gives one unit directly or asks for a quantity first, then
 * sends a give request whose reply is written to the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// GM-only creative spawn window. Shows every item definition in a grid, filtered by tab;
    /// dropping an item onto a storage sends a "give" request with the chosen quantity to the server.
    /// </summary>
    public class GmCreativePanel : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake. Later copies destroy themselves, so at most one panel lives
        /// across scene loads.
        /// </summary>
        public static GmCreativePanel Instance { get; private set; }

        private const float PanelMinWidth = 560f;
        private const float PanelMinHeight = 420f;
        private const float SlotSize = 76f;

        /// <summary>Storage id given to items dragged out of the creative panel.</summary>
        public const string CreativeSourceStorageId = "GM_CREATIVE_SOURCE";

        private enum CreativeTab
        {
            All,
            Structural,
            Internal,
        }

        private GameObject _canvasRoot;
        private GameObject _windowRoot;
        private GameObject _tabContent;
        private GameObject _gridContent;
        private TextMeshProUGUI _statusText;
        private Win11TabBar _tabBar;
        private Button _allTabButton;
        private Button _structuralTabButton;
        private Button _internalTabButton;
        private CreativeTab _activeTab = CreativeTab.All;
        private bool _isOpen;
        private bool _uiBuilt;

        private static bool _sceneHooked;

        /// <summary>
        /// Runs once after the first scene loads. The static flag keeps the sceneLoaded handler
        /// from being added twice, and the direct call covers the scene that is already loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void BootstrapOnLoad()
        {
            if (!_sceneHooked)
            {
                _sceneHooked = true;
                // The lambda ignores the scene argument and reads the active scene at call time.
                SceneManager.sceneLoaded += (_, _) =>
                    TryBootstrap(SceneManager.GetActiveScene());
            }

            TryBootstrap(SceneManager.GetActiveScene());
        }

        /// <summary>
        /// Any valid scene counts as gameplay unless its name contains "Login", compared without
        /// regard to case.
        /// </summary>
        private static bool IsGameplayScene(Scene scene)
        {
            return scene.IsValid()
                && scene.name.IndexOf("Login", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static void TryBootstrap(Scene scene)
        {
            if (!IsGameplayScene(scene))
            {
                return;
            }

            // The panel is created at most once, even though this runs on every qualifying scene
            // load.
            if (Instance != null)
            {
                return;
            }

            var go = new GameObject("GmCreativePanel");
            go.AddComponent<GmCreativePanel>();
            DontDestroyOnLoad(go);
        }

        /// <summary>
        /// Guards against duplicates added by other means than TryBootstrap, such as a copy placed
        /// in a scene.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// The checks run in order: the UI input blocker first, then the keybind, then the role.
        /// The toggle only fires when the key is pressed this frame, gameplay shortcuts are not
        /// blocked, and the token reports moderator or above.
        /// </summary>
        private void Update()
        {
            if (UiInputBlocker.ShouldBlockGameplayShortcuts())
            {
                return;
            }

            if (!GameKeybinds.WasPressedThisFrame(GameKeybindAction.CreativePanel))
            {
                return;
            }

            if (!TokenStorage.IsModeratorOrAbove)
            {
                return;
            }

            Toggle();
        }

        /// <summary>
        /// Builds the UI on first use, then flips the open state and applies it to both the canvas
        /// and the window. Toggle is public, so callers can open the panel without the role check
        /// that Update applies.
        /// </summary>
        public void Toggle()
        {
            if (!_uiBuilt)
            {
                BuildUI();
            }

            GmCreativeItemsClient.EnsureHandlers();
            _isOpen = !_isOpen;
            if (_canvasRoot != null)
            {
                _canvasRoot.SetActive(_isOpen);
            }

            if (_windowRoot != null)
            {
                _windowRoot.SetActive(_isOpen);
            }

            if (_isOpen)
            {
                // Opening also shows the inventory, because items are dropped into it. Arranging
                // must happen after StorageUI.Show so the inventory's rect exists to be measured.
                ServiceUIHelper.NotifyWindowOpened(_canvasRoot);
                StorageUI.Show();
                ArrangeNextToInventory();
                RenderGrid();
                // Forcing the canvas and grid layout rebuild makes the slots just created by
                // RenderGrid get their positions in this frame, not the next one.
                Canvas.ForceUpdateCanvases();
                if (_gridContent != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(
                        _gridContent.GetComponent<RectTransform>());
                }
            }
            else
            {
                ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
            }
        }

        /// <summary>Place this panel beside the Inventory window, at the same size.</summary>
        private void ArrangeNextToInventory()
        {
            if (_windowRoot == null || !StorageUI.IsCreated)
            {
                return;
            }

            RectTransform invRect = StorageUI.Instance.WindowRect;
            if (invRect == null)
            {
                return;
            }

            RectTransform creativeRect = _windowRoot.GetComponent<RectTransform>();
            creativeRect.sizeDelta = invRect.sizeDelta;

            const float gap = 12f;
            float shift = (invRect.sizeDelta.x + gap) * 0.5f;
            invRect.anchoredPosition = new Vector2(-shift, invRect.anchoredPosition.y);
            creativeRect.anchoredPosition = new Vector2(shift, invRect.anchoredPosition.y);
        }

        /// <summary>
        /// The build order matters. The canvas and window come first, then the chrome, then the
        /// tabs, because BuildGrid parents the scroll view under the tab content that BuildTabBar
        /// creates.
        /// </summary>
        private void BuildUI()
        {
            ServiceUIHelper.EnsureEventSystem();

            _canvasRoot = ServiceUIHelper.CreateCanvas("GmCreativeCanvas");
            _canvasRoot.transform.SetParent(transform);

            _windowRoot = ServiceUIHelper.CreatePanel(
                _canvasRoot.transform,
                "GmCreativePanel",
                new Vector2(PanelMinWidth, PanelMinHeight),
                ServiceUIHelper.PanelColor);
            Outline panelOutline = _windowRoot.AddComponent<Outline>();
            panelOutline.effectColor = ServiceUIHelper.PanelOutline;
            panelOutline.effectDistance = new Vector2(2f, -2f);

            ServiceUIHelper.CreateWindowChrome(
                _windowRoot,
                "CREATIVE PANEL",
                new Color(0.30f, 0.75f, 0.45f),
                () =>
                {
                    _isOpen = false;
                    if (_windowRoot != null)
                    {
                        _windowRoot.SetActive(false);
                    }
                });

            BuildTabBar();
            BuildGrid();

            WindowResizeHandler resizeHandler = ServiceUIHelper.CreateResizeHandle(
                _windowRoot.transform,
                WindowResizeHandler.ResizeCorner.BottomRight,
                "Resize")
                .GetComponent<WindowResizeHandler>();
            // The resize handle keeps the window from shrinking below the panel's minimum size
            // constants.
            if (resizeHandler != null)
            {
                resizeHandler.MinSize = new Vector2(PanelMinWidth, PanelMinHeight);
            }

            // The window starts hidden, and the Toggle that called BuildUI then shows it.
            _windowRoot.SetActive(false);
            _uiBuilt = true;
        }

        private void BuildTabBar()
        {
            // The tab strip returns a content area, which holds the status text and the scroll
            // view.
            _tabBar = Win11WindowChrome.BuildTabStrip(_windowRoot, out RectTransform tabContent);
            _tabContent = tabContent.gameObject;
            _allTabButton = _tabBar.AddTab("All", () => SelectTab(CreativeTab.All));
            _structuralTabButton = _tabBar.AddTab("Structural", () => SelectTab(CreativeTab.Structural));
            _internalTabButton = _tabBar.AddTab("Internal", () => SelectTab(CreativeTab.Internal));

            _statusText = ServiceUIHelper.CreateText(
                _tabContent.transform,
                "Drag an item into your inventory to spawn it.",
                11,
                new Color(0.70f, 0.78f, 0.86f, 1f));
            // The status text is pinned to the bottom edge of the tab content, stretched across
            // its full width and 24 units tall. BuildGrid's 28-unit bottom offset leaves room for
            // it.
            _statusText.textWrappingMode = TextWrappingModes.Normal;
            _statusText.alignment = TextAlignmentOptions.BottomLeft;
            RectTransform statusRect = _statusText.rectTransform;
            statusRect.anchorMin = new Vector2(0f, 0f);
            statusRect.anchorMax = new Vector2(1f, 0f);
            statusRect.pivot = new Vector2(0f, 0f);
            statusRect.anchoredPosition = new Vector2(0f, 0f);
            statusRect.sizeDelta = new Vector2(0f, 24f);
        }

        /// <summary>
        /// Switching tabs rebuilds the whole grid from the filtered item list.
        /// </summary>
        private void SelectTab(CreativeTab tab)
        {
            _activeTab = tab;
            RenderGrid();
        }

        private void BuildGrid()
        {
            _gridContent = ServiceUIHelper.CreateScrollView(
                _tabContent.transform,
                "CreativeGrid",
                new Vector2(520f, 320f));

            // The scroll root is found two levels above the content object that CreateScrollView
            // returns. It is then stretched to fill the tab content, except for the bottom 28
            // units.
            RectTransform scrollContainer = _gridContent.transform.parent.parent.GetComponent<RectTransform>();
            scrollContainer.anchorMin = Vector2.zero;
            scrollContainer.anchorMax = Vector2.one;
            scrollContainer.offsetMin = new Vector2(0f, 28f);
            scrollContainer.offsetMax = Vector2.zero;

            // A flexible grid with 76-unit cells fits as many columns as the width allows. The
            // content size fitter then grows the content's height with the number of rows, which
            // lets the scroll view scroll.
            GridLayoutGroup grid = _gridContent.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(SlotSize, SlotSize);
            grid.spacing = new Vector2(6f, 6f);
            grid.padding = new RectOffset(6, 6, 6, 6);
            grid.childAlignment = TextAnchor.UpperLeft;
            grid.constraint = GridLayoutGroup.Constraint.Flexible;

            ContentSizeFitter fitter = _gridContent.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        }

        /// <summary>
        /// Drops null definitions and sorts by Id. The Structural tab keeps items that have the
        /// Structural subtype. The Internal tab keeps items that have some subtype but not
        /// Structural, and the All tab applies no filter.
        /// </summary>
        private IEnumerable<ItemDefinition> FilteredItems()
        {
            IEnumerable<ItemDefinition> all = ItemDatabase.GetAll()
                .Where(d => d != null)
                .OrderBy(d => d.Id);

            return _activeTab switch
            {
                CreativeTab.Structural => all.Where(d => d.HasSubtype(ItemSubtype.Structural)),
                CreativeTab.Internal => all.Where(d =>
                    d.Subtype != ItemSubtype.None
                    && !d.HasSubtype(ItemSubtype.Structural)),
                _ => all,
            };
        }

        private void RenderGrid()
        {
            if (_gridContent == null)
            {
                return;
            }

            // Old slots are destroyed before new ones are made. Unity carries out Destroy at the
            // end of the frame.
            foreach (Transform child in _gridContent.transform)
            {
                Destroy(child.gameObject);
            }

            // The grid stays empty until the item database is initialised. Reopening the panel or
            // switching tabs renders it again.
            if (!ItemDatabase.IsInitialized)
            {
                SetStatus("Item database not loaded yet.");
                return;
            }

            foreach (ItemDefinition def in FilteredItems())
            {
                CreateSlot(def);
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(_gridContent.GetComponent<RectTransform>());
            SetStatus("Drag an item into your inventory to spawn it.");
        }

        /// <summary>
        /// Each slot is a dark tile with a 40-unit icon above centre and a name label in the bottom
        /// 32 percent. Neither the icon nor the label takes raycasts, so drags start on the slot
        /// itself.
        /// </summary>
        private void CreateSlot(ItemDefinition def)
        {
            GameObject slot = new GameObject(
                $"Slot_{def.Id}",
                typeof(RectTransform),
                typeof(Image));
            slot.transform.SetParent(_gridContent.transform, false);

            Image slotImage = slot.GetComponent<Image>();
            slotImage.color = new Color(0.16f, 0.18f, 0.22f, 1f);

            GameObject iconObj = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObj.transform.SetParent(slot.transform, false);
            RectTransform iconRect = iconObj.GetComponent<RectTransform>();
            iconRect.anchorMin = new Vector2(0.5f, 0.62f);
            iconRect.anchorMax = new Vector2(0.5f, 0.62f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(40f, 40f);
            Image icon = iconObj.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            // If there is no inventory manager, the icon is left without a sprite.
            if (InventoryManager.Instance != null)
            {
                icon.sprite = InventoryManager.Instance.GetItemIcon(def.Id);
            }

            TextMeshProUGUI label = ServiceUIHelper.CreateText(
                slot.transform,
                def.Name,
                9,
                Color.white);
            label.alignment = TextAlignmentOptions.Bottom;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
            RectTransform labelRect = label.rectTransform;
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(1f, 0.32f);
            labelRect.offsetMin = new Vector2(2f, 2f);
            labelRect.offsetMax = new Vector2(-2f, 0f);

            InventoryDragHandler drag = slot.AddComponent<InventoryDragHandler>();
            // The template item always has a quantity of 1, a fresh instance id and slot index -1.
            // The amount actually given is chosen after the drop, in OnCreativeItemDropped.
            drag.Item = new ItemInstance
            {
                InstanceId = Guid.NewGuid().ToString(),
                DefinitionId = def.Id,
                Quantity = 1,
                StorageId = CreativeSourceStorageId,
                SlotIndex = -1,
            };
            drag.OnItemDroppedOnTarget = OnCreativeItemDropped;
        }

        /// <summary>
        /// Turns a drop into a give request. The entity ammo slot gets exactly one unit with no
        /// prompt. Any other target opens a quantity dialog, and its confirm callback sends the
        /// request.
        /// </summary>
        private void OnCreativeItemDropped(ItemInstance item, string targetStorageId)
        {
            Debug.Log($"[GmCreativePanel] OnCreativeItemDropped called. item={(item != null ? item.DefinitionId.ToString() : "null")} targetStorageId={targetStorageId}");
            if (item == null || string.IsNullOrEmpty(targetStorageId))
            {
                Debug.LogWarning("[GmCreativePanel] Drop ignored — item or targetStorageId was null/empty.");
                return;
            }

            if (targetStorageId == "GmEntityAmmoSlot")
            {
                GiveItem(item.DefinitionId, 1, targetStorageId);
                return;
            }

            ItemDefinition def = ItemDatabase.GetItem(item.DefinitionId);
            // The dialog cap is the item's MaxStack only when that value is above 1 and below
            // int.MaxValue. Otherwise the cap is 999. For example, MaxStack 50 allows 1 to 50,
            // while MaxStack 1, a missing definition or int.MaxValue all allow 1 to 999.
            int maxUnits = def != null && def.MaxStack > 1 && def.MaxStack < int.MaxValue
                ? def.MaxStack
                : 999;

            Sprite icon = InventoryManager.Instance != null
                ? InventoryManager.Instance.GetItemIcon(item.DefinitionId)
                : null;

            TransferQuantityDialog.Show(
                _canvasRoot.transform,
                icon,
                maxUnits,
                units => GiveItem(item.DefinitionId, units, targetStorageId),
                minQuantity: 1);
        }

        /// <summary>
        /// The "Giving" status is shown before sending. It is replaced either right away when the
        /// send fails, or later by OnGiveComplete.
        /// </summary>
        private void GiveItem(int definitionId, int units, string targetStorageId)
        {
            SetStatus($"Giving {ItemDisplayName(definitionId)}...");
            bool sent = GmCreativeItemsClient.SendGiveItem(
                definitionId,
                units,
                targetStorageId,
                OnGiveComplete);
            Debug.Log($"[GmCreativePanel] SendGiveItem returned sent={sent}");
            if (!sent)
            {
                SetStatus("Not connected to server.");
            }
        }

        /// <summary>
        /// Denied is checked before Success, so a denied reply always shows the server's error or
        /// "Access denied." Any other failure shows the error, or "Give failed." when the error is
        /// empty.
        /// </summary>
        private void OnGiveComplete(GmCreativeGiveItemResponse response)
        {
            Debug.Log($"[GmCreativePanel] OnGiveComplete: success={response.Success} denied={response.Denied} error='{response.Error}' def={response.DefinitionId} units={response.Units} storage={response.StorageId}");
            if (response.Denied)
            {
                SetStatus(response.Error ?? "Access denied.");
                return;
            }

            if (!response.Success)
            {
                SetStatus(string.IsNullOrEmpty(response.Error) ? "Give failed." : response.Error);
                return;
            }

            SetStatus($"Gave {ItemDisplayName(response.DefinitionId)} x{response.Units}.");
        }

        /// <summary>
        /// Unknown ids show as "#" followed by the id.
        /// </summary>
        private static string ItemDisplayName(int definitionId)
        {
            ItemDefinition def = ItemDatabase.GetItem(definitionId);
            return def == null ? $"#{definitionId}" : def.Name;
        }

        private void SetStatus(string msg)
        {
            if (_statusText != null)
            {
                _statusText.text = msg;
            }
        }
    }
}

/*
 * Builds the inventory window once, hidden, the first time Instance is read, and keeps it across
 * scene loads. Show subscribes to the current InventoryManager and redraws; afterwards every
 * inventory update redraws it again while it is open, and Hide only deactivates the canvas. Each
 * redraw destroys the list and rebuilds it from the manager's items and storage tables, placing
 * sections and cells by hand with the same spacing the layout groups use. Drags, drops, renames,
 * purchases and uninstalls only send requests through the manager; the window changes when the
 * resulting update arrives.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Inventory window: one section per storage the player can reach right now (ship cargo
    /// first, then the storages of the station the ship is at), each with its used volume and a
    /// grid of item stacks. Stacks are dragged between sections to move them (asking how many
    /// when there is more than one unit); a right click opens the item's info window. Station
    /// storages can be renamed, and at a station a new storage box can be bought and installed
    /// modules can be uninstalled. The
    /// contents come from <see cref="InventoryManager"/> and redraw when it reports an update.
    /// Opened from the toolbox, a storage service or the <see cref="GameKeybindAction.OpenInventory"/> key.
    /// </summary>
    public class StorageUI : MonoBehaviour
    {
        private const float WindowWidth = 560f;
        private const float WindowHeight = 600f;
        /// <summary>
        /// Side of each square item cell; CreateSection combines it with the 6-unit grid spacing to
        /// work out how many cells fit per row.
        /// </summary>
        private const float CellSize = 64f;

        /// <summary>
        /// Backs Instance; OnDestroy clears it so the next read of Instance builds a new window.
        /// </summary>
        private static StorageUI _instance;

        /// <summary>Reading it creates the window (hidden) on first use.</summary>
        public static StorageUI Instance
        {
            get
            {
                // DontDestroyOnLoad keeps the built window through scene changes, so this branch
                // runs once per session unless the object is destroyed.
                if (_instance == null)
                {
                    var go = new GameObject("StorageUI");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<StorageUI>();
                    _instance.Build();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Unlike Instance, reading this never creates the window.
        /// </summary>
        public static bool IsCreated => _instance != null;

        /// <summary>
        /// Open means built and with the canvas active; a destroyed canvas reads as closed.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvas != null && _instance._canvas.activeSelf;

        /// <summary>The window panel (position and size), e.g. for placing other windows beside it.</summary>
        public RectTransform WindowRect { get; private set; }

        private GameObject _canvas;
        private Transform _listContent;
        private TextMeshProUGUI _creditsText;
        /// <summary>
        /// The manager whose OnInventoryUpdated this window listens to, remembered so the handler
        /// can be removed when InventoryManager.Instance changes or the window is destroyed.
        /// </summary>
        private InventoryManager _subscribedManager;
        /// <summary>
        /// Shown only while the ship is at a station; Rebuild toggles it and moves the list's
        /// bottom edge to match.
        /// </summary>
        private GameObject _purchaseRow;
        private TMP_InputField _boxNameInput;
        /// <summary>
        /// Outer rect of the scroll view; its bottom offset is rewritten on every Rebuild.
        /// </summary>
        private RectTransform _scrollRect;

        /// <summary>
        /// Calling it while already open redraws again. Subscribe runs before Rebuild so a manager
        /// replaced since the last opening is listened to before drawing from it.
        /// </summary>
        public static void Show()
        {
            StorageUI ui = Instance;
            ui._canvas.SetActive(true);
            ui.Subscribe();
            ui.Rebuild();
            ServiceUIHelper.NotifyWindowOpened(ui._canvas);
        }

        public static void Hide()
        {
            // Does nothing when the window is closed or was never created, so closing never builds
            // it.
            if (!IsOpen) return;
            _instance._canvas.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_instance._canvas);
        }

        private void OnDestroy()
        {
            if (_subscribedManager != null)
                _subscribedManager.OnInventoryUpdated -= OnInventoryUpdated;
            if (_instance == this)
                _instance = null;
        }

        private void Update()
        {
            // This Update lives on the window's own object, so the inventory key does nothing
            // until something has read Instance at least once.
            if (!GameKeybinds.WasPressedThisFrame(GameKeybindAction.OpenInventory)) return;
            if (UiInputBlocker.ShouldBlockGameplayShortcuts() || !ShipHudVisibility.IsSessionActive()) return;

            if (IsOpen)
                Hide();
            else
                Show();
        }

        private void Subscribe()
        {
            InventoryManager manager = InventoryManager.Instance;
            // Re-subscribing to the same manager is skipped, which keeps one handler per manager
            // so each update redraws once.
            if (manager == _subscribedManager) return;
            if (_subscribedManager != null)
                _subscribedManager.OnInventoryUpdated -= OnInventoryUpdated;
            _subscribedManager = manager;
            // A null manager leaves the window unsubscribed; the next Show tries again.
            if (manager != null)
                manager.OnInventoryUpdated += OnInventoryUpdated;
        }

        private void OnInventoryUpdated()
        {
            // Updates while hidden are dropped; Show always redraws, so nothing is missed.
            if (IsOpen)
                Rebuild();
        }

        private void Build()
        {
            ServiceUIHelper.EnsureEventSystem();
            _canvas = ServiceUIHelper.CreateCanvas("StorageCanvas");
            _canvas.transform.SetParent(transform, false);

            GameObject panel = ServiceUIHelper.CreatePanel(_canvas.transform, "StoragePanel",
                new Vector2(WindowWidth, WindowHeight), ServiceUIHelper.PanelColor);
            WindowRect = panel.GetComponent<RectTransform>();
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            ServiceUIHelper.CreateWindowChrome(panel, "INVENTORY", ServiceUIHelper.AccentColor, Hide);

            _creditsText = ServiceUIHelper.CreateText(panel.transform, string.Empty, 14, new Color(1f, 0.85f, 0.4f, 1f));
            _creditsText.gameObject.name = "Credits";
            RectTransform creditsRect = _creditsText.rectTransform;
            creditsRect.anchorMin = new Vector2(0f, 1f);
            creditsRect.anchorMax = new Vector2(1f, 1f);
            creditsRect.pivot = new Vector2(0.5f, 1f);
            creditsRect.anchoredPosition = new Vector2(0f, -(ServiceUIHelper.TitleBarHeight + 6f));
            creditsRect.sizeDelta = new Vector2(-24f, 24f);

            GameObject list = ServiceUIHelper.CreateScrollView(panel.transform, "StorageList", Vector2.zero);
            _listContent = list.transform;
            // The scroll view's outer rect sits two levels above the content object
            // CreateScrollView returns; it is stretched over the panel between the credits line
            // and the bottom margin.
            RectTransform scrollRect = list.transform.parent.parent.GetComponent<RectTransform>();
            scrollRect.anchorMin = Vector2.zero;
            scrollRect.anchorMax = Vector2.one;
            scrollRect.offsetMin = new Vector2(10f, 22f);
            scrollRect.offsetMax = new Vector2(-10f, -(ServiceUIHelper.TitleBarHeight + 36f));
            // The content grows to its sections' preferred height so the scroll range covers every
            // section.
            VerticalLayoutGroup layout = list.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 10f;
            layout.padding = new RectOffset(6, 6, 6, 6);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = list.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Buying a storage box is offered while the ship is at a station.
            _purchaseRow = new GameObject("PurchaseRow", typeof(RectTransform));
            _purchaseRow.transform.SetParent(panel.transform, false);
            RectTransform purchaseRect = _purchaseRow.GetComponent<RectTransform>();
            purchaseRect.anchorMin = new Vector2(0f, 0f);
            purchaseRect.anchorMax = new Vector2(1f, 0f);
            purchaseRect.pivot = new Vector2(0.5f, 0f);
            purchaseRect.anchoredPosition = new Vector2(0f, 20f);
            purchaseRect.sizeDelta = new Vector2(-20f, 32f);
            GameObject boxNameGo = ServiceUIHelper.CreateInputField(_purchaseRow.transform, "BoxNameInput", "New storage box name");
            RectTransform boxNameRect = boxNameGo.GetComponent<RectTransform>();
            boxNameRect.anchorMin = Vector2.zero;
            boxNameRect.anchorMax = Vector2.one;
            boxNameRect.offsetMin = Vector2.zero;
            // The field stops 190 units short of the right edge: the 180-wide button plus a
            // 10-unit gap.
            boxNameRect.offsetMax = new Vector2(-190f, 0f);
            _boxNameInput = boxNameGo.GetComponent<TMP_InputField>();
            _boxNameInput.characterLimit = 32;
            Button buy = ServiceUIHelper.CreateButton(_purchaseRow.transform, "BuyStorageButton", "Buy storage box", new Vector2(180f, 32f), PurchaseStorage);
            RectTransform buyRect = buy.GetComponent<RectTransform>();
            buyRect.anchorMin = new Vector2(1f, 0f);
            buyRect.anchorMax = new Vector2(1f, 1f);
            buyRect.pivot = new Vector2(1f, 0.5f);
            buyRect.anchoredPosition = Vector2.zero;
            buyRect.sizeDelta = new Vector2(180f, 0f);
            _scrollRect = scrollRect;

            GameObject resize = ServiceUIHelper.CreateResizeHandle(panel.transform, WindowResizeHandler.ResizeCorner.BottomRight, "Resize");
            WindowResizeHandler handler = resize.GetComponent<WindowResizeHandler>();
            if (handler != null)
                handler.MinSize = new Vector2(360f, 320f);

            // The window starts hidden; in this class only Show activates it.
            _canvas.SetActive(false);
        }

        private void Rebuild()
        {
            if (_listContent == null) return;
            // Every redraw starts from an empty list; Destroy removes the old children at the end
            // of the frame, after the new ones are added.
            for (int i = _listContent.childCount - 1; i >= 0; i--)
                Destroy(_listContent.GetChild(i).gameObject);

            InventoryManager manager = InventoryManager.Instance;
            // Without a manager the list stays empty and the credits line and purchase row keep
            // whatever the last redraw set.
            if (manager == null) return;
            _creditsText.text = $"Credits: {manager.GetTotalCredits():N0}";
            // A non-empty service provider id means the ship is at a station.
            bool atStation = !string.IsNullOrEmpty(manager.CurrentServiceProviderId);
            _purchaseRow.SetActive(atStation);
            // The purchase row sits 20 units up and is 32 high, so a 60-unit bottom inset keeps
            // the list clear of it; away from a station the inset drops to 22.
            _scrollRect.offsetMin = new Vector2(10f, atStation ? 60f : 22f);

            List<string> storages = CollectStorageIds(manager);
            // With no reachable storage the note replaces the list and the installed-modules
            // section is not drawn even at a station.
            if (storages.Count == 0)
            {
                TextMeshProUGUI note = ServiceUIHelper.CreateText(_listContent, "No storage within reach.", 14, new Color(0.7f, 0.75f, 0.8f, 1f));
                note.alignment = TextAlignmentOptions.Center;
                note.gameObject.AddComponent<LayoutElement>().preferredHeight = 60f;
                return;
            }

            // Stacked top-down as the vertical layout group does, also where no layout pass runs.
            float top = 6f;
            // Each section adds its height plus the 10-unit spacing: a one-row section (110) then
            // an empty one (66) sit at 6 and 126, and the installed section follows at 202.
            foreach (string storageId in storages)
                top += CreateSection(manager, storageId, top) + 10f;
            if (atStation)
                CreateInstalledSection(manager, top);
        }

        /// <summary>The ship's installed modules (its DNA), each with an Uninstall button; offered at a station.</summary>
        private void CreateInstalledSection(InventoryManager manager, float top)
        {
            // Rows are spaced 32 apart from 38 below the section's top, so three modules give a
            // section 38 + 96 + 4 = 138 high.
            List<ShipModuleData> modules = ShipVisualDNA.DecodeModules(ActionBarUI.ResolveLocalShipDna());
            var section = new GameObject("InstalledModules", typeof(RectTransform), typeof(Image));
            section.transform.SetParent(_listContent, false);
            section.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.04f);
            TextMeshProUGUI title = ServiceUIHelper.CreateText(section.transform, "Installed modules", 14, Color.white);
            title.fontStyle = FontStyles.Bold;
            ServiceUIHelper.PlaceTop(title.rectTransform, 6f, 26f, 6f);
            for (int i = 0; i < modules.Count; i++)
            {
                ShipModuleData module = modules[i];
                var row = new GameObject("Module_" + i, typeof(RectTransform));
                row.transform.SetParent(section.transform, false);
                ServiceUIHelper.PlaceTop(row.GetComponent<RectTransform>(), 38f + i * 32f, 28f, 6f);
                ServiceUIHelper.CreateText(row.transform, module.PrefabName, 13, new Color(0.85f, 0.9f, 0.95f, 1f)).rectTransform.offsetMax = new Vector2(-130f, 0f);
                // The lambda captures this iteration's module and reads the station id only when
                // clicked, so each button sends its own module's name, position and rotation with
                // the station current at that moment.
                Button uninstall = ServiceUIHelper.CreateButton(row.transform, "UninstallButton", "Uninstall", new Vector2(110f, 28f),
                    () => manager.SendUninstallModuleRequest(module.PrefabName, new Vector3(module.PosX, module.PosY, module.PosZ),
                        new Vector3(module.RotX, module.RotY, module.RotZ), manager.CurrentServiceProviderId));
                RectTransform buttonRect = uninstall.GetComponent<RectTransform>();
                buttonRect.anchorMin = buttonRect.anchorMax = buttonRect.pivot = new Vector2(1f, 0.5f);
                buttonRect.anchoredPosition = new Vector2(-8f, 0f);
            }
            // The section is placed after its rows because its height depends on the module count.
            ServiceUIHelper.PlaceTop(section.GetComponent<RectTransform>(), top, 38f + modules.Count * 32f + 4f, 6f);
        }

        /// <summary>Reachable storages: ship cargo first, then the default storage, then the rest by name.</summary>
        private static List<string> CollectStorageIds(InventoryManager manager)
        {
            // Storages can be known from containers, names or only from the items inside them; the
            // set merges all three without repeats.
            var ids = new HashSet<string>();
            foreach (string id in manager.StorageContainers.Keys) ids.Add(id);
            foreach (string id in manager.StorageNames.Keys) ids.Add(id);
            foreach (ItemInstance item in manager.Items)
            {
                if (item != null && !string.IsNullOrEmpty(item.StorageId))
                    ids.Add(item.StorageId);
            }

            string defaultId = manager.GetDefaultStorageId();
            // Storages the manager reports as inaccessible are dropped before sorting; the default
            // storage is matched ignoring case.
            return ids.Where(manager.IsStorageAccessible)
                .OrderBy(id => manager.IsShipCargo(id) ? 0 : string.Equals(id, defaultId, System.StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                .ThenBy(id => StorageName(manager, id), System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static string StorageName(InventoryManager manager, string storageId)
        {
            // An empty stored name falls back just like a missing one.
            if (manager.StorageNames.TryGetValue(storageId, out string name) && !string.IsNullOrEmpty(name))
                return name;
            return manager.IsShipCargo(storageId) ? "Ship cargo" : "Storage";
        }

        /// <summary>Builds a storage's section <paramref name="top"/> units below the list's top; returns its height.</summary>
        private float CreateSection(InventoryManager manager, string storageId, float top)
        {
            var section = new GameObject("Storage_" + storageId, typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            section.transform.SetParent(_listContent, false);
            section.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.04f);
            VerticalLayoutGroup layout = section.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset(8, 8, 6, 8);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // Tags the section with its storage id so a drop on it moves items there.
            section.AddComponent<StorageDropTarget>().StorageId = storageId;

            CreateSectionHeader(manager, section.transform, storageId);

            var grid = new GameObject("Items", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
            grid.transform.SetParent(section.transform, false);
            GridLayoutGroup gridLayout = grid.GetComponent<GridLayoutGroup>();
            gridLayout.cellSize = new Vector2(CellSize, CellSize);
            gridLayout.spacing = new Vector2(6f, 6f);
            gridLayout.childAlignment = TextAnchor.UpperLeft;
            gridLayout.constraint = GridLayoutGroup.Constraint.Flexible;
            grid.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Only this storage's stacks with a positive quantity, matched ignoring case and shown
            // in slot order.
            List<ItemInstance> items = manager.Items
                .Where(i => i != null && i.Quantity > 0 && string.Equals(i.StorageId, storageId, System.StringComparison.OrdinalIgnoreCase))
                .OrderBy(i => i.SlotIndex)
                .ToList();
            if (items.Count == 0)
            {
                TextMeshProUGUI empty = ServiceUIHelper.CreateText(section.transform, "Empty", 12, new Color(0.6f, 0.65f, 0.7f, 1f));
                empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
                // Placed where the grid would start, 38 below the section top.
                ServiceUIHelper.PlaceTop(empty.rectTransform, 38f, 20f, 6f);
            }

            foreach (ItemInstance item in items)
                CreateCell(manager, grid.transform, item);

            // Header, cells and the section itself placed as the layout groups would place them.
            ServiceUIHelper.PlaceTop((RectTransform)section.transform.Find("Header"), 6f, 26f, 6f);
            // Usable width is the list width minus 28 (6+6 list padding, 8+8 section padding);
            // adding one spacing before dividing by 70 accounts for n cells needing only n-1 gaps.
            // A 540-wide list gives 518 / 70, so 7 per row; a list not laid out yet still gets 1.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((((RectTransform)_listContent).rect.width - 28f + 6f) / (CellSize + 6f)));
            // Rounds up: 15 items at 7 per row need 3 rows, so the grid is 3·64 + 2·6 = 204 high.
            int rows = (items.Count + perRow - 1) / perRow;
            float gridHeight = rows * CellSize + Mathf.Max(0, rows - 1) * 6f;
            ServiceUIHelper.PlaceTop(grid.GetComponent<RectTransform>(), 38f, gridHeight, 6f);
            for (int i = 0; i < grid.transform.childCount; i++)
            {
                var cell = (RectTransform)grid.transform.GetChild(i);
                cell.anchorMin = cell.anchorMax = cell.pivot = new Vector2(0f, 1f);
                // Cells fill rows left to right, 70 apart: with 7 per row the ninth cell (i = 8)
                // lands in column 1, row 1, at (78, -70).
                cell.anchoredPosition = new Vector2(8f + i % perRow * (CellSize + 6f), -(i / perRow) * (CellSize + 6f));
                cell.sizeDelta = new Vector2(CellSize, CellSize);
            }
            // 38 covers the top padding and header row, then comes the grid or the 20-high Empty
            // note, then 8 of bottom padding; an empty section is 66 high.
            float height = 38f + (items.Count == 0 ? 20f : gridHeight) + 8f;
            ServiceUIHelper.PlaceTop(section.GetComponent<RectTransform>(), top, height, 6f);
            return height;
        }

        /// <summary>
        /// Name and used volume of a storage. Station storages show their name in a field: editing
        /// it asks the server to rename the storage; ship cargo keeps its name.
        /// </summary>
        private static void CreateSectionHeader(InventoryManager manager, Transform section, string storageId)
        {
            var header = new GameObject("Header", typeof(RectTransform), typeof(LayoutElement));
            header.transform.SetParent(section, false);
            header.GetComponent<LayoutElement>().preferredHeight = 26f;

            string name = StorageName(manager, storageId);
            // Ship cargo is not renamable, so it gets a plain bold title.
            if (manager.IsShipCargo(storageId))
            {
                TextMeshProUGUI title = ServiceUIHelper.CreateText(header.transform, name, 14, Color.white);
                title.fontStyle = FontStyles.Bold;
                title.rectTransform.offsetMax = new Vector2(-150f, 0f);
            }
            else
            {
                GameObject nameGo = ServiceUIHelper.CreateInputField(header.transform, "NameInput", "Storage name");
                RectTransform nameRect = nameGo.GetComponent<RectTransform>();
                nameRect.anchorMin = Vector2.zero;
                nameRect.anchorMax = Vector2.one;
                nameRect.offsetMin = Vector2.zero;
                nameRect.offsetMax = new Vector2(-150f, 0f);
                TMP_InputField nameInput = nameGo.GetComponent<TMP_InputField>();
                nameInput.characterLimit = 32;
                nameInput.text = name;
                // onEndEdit also fires when the field loses focus. A blank or unchanged name puts
                // the current name back without a request; otherwise the rename is asked for, the
                // field keeps the typed text, and the stored name changes only through the
                // manager.
                nameInput.onEndEdit.AddListener(typed =>
                {
                    string newName = typed != null ? typed.Trim() : string.Empty;
                    if (newName.Length == 0 || newName == StorageName(manager, storageId))
                    {
                        nameInput.text = StorageName(manager, storageId);
                        return;
                    }
                    manager.SendStorageRenameRequest(storageId, newName);
                });
            }

            // Volume appears only for storages with container info and a positive capacity; "0.#"
            // keeps at most one decimal, e.g. 12.5 / 40 m³.
            if (manager.StorageContainers.TryGetValue(storageId, out StorageContainerInfo info) && info.Capacity > 0f)
            {
                TextMeshProUGUI volume = ServiceUIHelper.CreateText(header.transform, $"{info.UsedVolume:0.#} / {info.Capacity:0.#} m³", 13,
                    new Color(0.7f, 0.78f, 0.86f, 1f));
                volume.alignment = TextAlignmentOptions.MidlineRight;
            }
        }

        private static void CreateCell(InventoryManager manager, Transform parent, ItemInstance item)
        {
            // No definition when the database is not ready or the id is unknown; the cell then
            // gets no name label.
            ItemDefinition def = ItemDatabase.IsInitialized ? ItemDatabase.GetItem(item.DefinitionId) : null;
            var cell = new GameObject("Item_" + item.DefinitionId, typeof(RectTransform), typeof(Image), typeof(InventoryDragHandler), typeof(ItemCell));
            cell.transform.SetParent(parent, false);
            cell.GetComponent<Image>().color = new Color(0.14f, 0.18f, 0.24f, 0.95f);
            // The stack's instance rides on the drag handler; ItemCell also reads the stack's
            // storage id from there for consume requests.
            cell.GetComponent<InventoryDragHandler>().Item = item;
            cell.GetComponent<ItemCell>().DefinitionId = item.DefinitionId;

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(cell.transform, false);
            RectTransform iconRect = icon.GetComponent<RectTransform>();
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(6f, 6f);
            iconRect.offsetMax = new Vector2(-6f, -6f);
            Image iconImage = icon.GetComponent<Image>();
            iconImage.preserveAspect = true;
            // The icon ignores raycasts so pointer presses reach the cell's drag and click
            // handlers.
            iconImage.raycastTarget = false;
            manager.ApplyItemIcon(iconImage, item.DefinitionId);

            // Single units show no count; larger stacks use digit grouping, e.g. 1,250 in English
            // cultures.
            TextMeshProUGUI quantity = ServiceUIHelper.CreateText(cell.transform, item.Quantity > 1 ? item.Quantity.ToString("N0") : string.Empty, 12, Color.white);
            quantity.alignment = TextAlignmentOptions.BottomRight;
            quantity.rectTransform.offsetMin = new Vector2(2f, 2f);
            quantity.rectTransform.offsetMax = new Vector2(-4f, -2f);

            // The name shows over the icon, so stacks read alike with and without icon art.
            if (def != null)
            {
                TextMeshProUGUI name = ServiceUIHelper.CreateText(cell.transform, def.Name, 10, new Color(0.85f, 0.9f, 0.95f, 1f));
                name.alignment = TextAlignmentOptions.Center;
                name.textWrappingMode = TextWrappingModes.Normal;
                name.overflowMode = TextOverflowModes.Ellipsis;
            }
        }

        private void PurchaseStorage()
        {
            InventoryManager manager = InventoryManager.Instance;
            if (manager == null) return;
            // The trimmed name is sent even when empty, and the field is cleared at once without
            // waiting for the server's answer.
            string boxName = _boxNameInput.text != null ? _boxNameInput.text.Trim() : string.Empty;
            manager.SendPurchaseStorageRequest(boxName);
            _boxNameInput.text = string.Empty;
        }

        /// <summary>Moves a stack into <paramref name="targetStorageId"/>, asking how many units when there is more than one.</summary>
        private void MoveItem(ItemInstance item, string targetStorageId)
        {
            InventoryManager manager = InventoryManager.Instance;
            if (manager == null || item == null) return;

            // Single units move straight away; larger stacks open the quantity dialog on this
            // window's canvas, and choosing every unit, e.g. 20 of 20, sends the whole-stack form.
            if (item.Quantity <= 1)
            {
                manager.SendMoveItemRequest(item.InstanceId, targetStorageId);
                return;
            }

            // 0 units means the whole stack.
            TransferQuantityDialog.Show(_canvas.transform, manager.GetItemIcon(item.DefinitionId), item.Quantity,
                units => manager.SendMoveItemRequest(item.InstanceId, targetStorageId, units >= item.Quantity ? 0 : units));
        }

        /// <summary>
        /// A storage section: takes stacks dragged from another storage (and, through the drag
        /// source's own callback, items such as the creative panel's).
        /// </summary>
        private sealed class StorageDropTarget : MonoBehaviour, IItemDropTarget
        {
            /// <summary>
            /// Set by CreateSection to the storage the section shows.
            /// </summary>
            public string StorageId { get; set; }

            public bool CanAcceptItem(ItemInstance item)
            {
                InventoryManager manager = InventoryManager.Instance;
                // Refuses a drop into the storage the stack already sits in (ignoring case) and
                // into storages the manager no longer reports as accessible.
                return item != null && manager != null
                    && !string.Equals(item.StorageId, StorageId, System.StringComparison.OrdinalIgnoreCase)
                    && manager.IsStorageAccessible(StorageId);
            }

            public void OnItemDropped(ItemInstance item)
            {
                // The same checks run again here, so a drop is ignored if it no longer qualifies
                // or the window has been destroyed.
                if (!CanAcceptItem(item) || _instance == null) return;
                _instance.MoveItem(item, StorageId);
            }
        }

        /// <summary>Right click on a stack opens the item's info window; a double click uses one unit of a consumable.</summary>
        private sealed class ItemCell : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// Set from the stack's definition id when the cell is built.
            /// </summary>
            public int DefinitionId;

            public void OnPointerClick(PointerEventData eventData)
            {
                // A right press during a drag skips the info window; otherwise a double click on a
                // consumable asks to use one unit from the storage this stack is in.
                if (eventData.button == PointerEventData.InputButton.Right && !eventData.dragging)
                    ItemInfoUI.Show(DefinitionId);
                else if (eventData.clickCount == 2 && ItemDatabase.GetItem(DefinitionId)?.Type == ItemType.Consumable)
                    InventoryManager.Instance?.SendConsumeItemRequest(DefinitionId, 1, storageId: GetComponent<InventoryDragHandler>().Item.StorageId);
            }
        }
    }
}

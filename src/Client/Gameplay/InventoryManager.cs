/*
 * Keeps the client's copy of the player's items, storage containers, current service provider and
 * credit balance, and sends inventory-related requests to the server. A persistent singleton
 * registers packet handlers on the current NetClient when it is enabled, when a scene loads and
 * when a connection is made. Each inventory packet replaces the item and storage tables wholesale,
 * rebuilds per-container info, recomputes credits from credit stacks and raises
 * OnInventoryUpdated. Purchase and sell results carry no state of their own; on success they
 * request a fresh inventory, so those changes arrive through the next inventory packet. Queries
 * for ship cargo, storage access, module availability and ammo read only the last received
 * snapshot, and loading the Login scene or switching account clears all of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using VelteDor.Client.Auth;
using VelteDor.Client.Core;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Core;
using VelteDor.Client.Services.Trading;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Icons;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace VelteDor.Client.Gameplay
{
    public class InventoryManager : MonoBehaviour
    {
        // === Singleton Instance ===
        private static InventoryManager _instance;
        /// <summary>
        /// Set on application quit and never reset, so Instance returns null from then on instead
        /// of finding or creating a new object while the app shuts down.
        /// </summary>
        private static bool _quitting;
        /// <summary>
        /// Item definition id treated as currency: credit totals sum stacks with this id,
        /// acquisition toasts skip it, batch sells reject it, and moving a credit stack schedules
        /// an extra refresh.
        /// </summary>
        public const int GalacticCreditDefinitionId = 1;

        /// <summary>
        /// NetClient the handlers were registered on. It is compared with NetClient.Instance so
        /// that, when the client object is replaced, handlers are removed from the old one before
        /// being added to the new one.
        /// </summary>
        private NetClient _registeredNetClient;
        private bool _inventoryHandlerRegistered;
        private bool _purchaseResultHandlerRegistered;
        private bool _sellBatchResultHandlerRegistered;
        /// <summary>
        /// False until the first inventory packet after a clear. The first snapshot therefore only
        /// seeds _unitsSnapshot, and existing items are not toasted as newly acquired.
        /// </summary>
        private bool _inventoryDiffReady;
        /// <summary>
        /// Total units per definition id from the last inventory packet, kept only so the next
        /// packet can be diffed against it.
        /// </summary>
        private readonly Dictionary<int, int> _unitsSnapshot = new();
        /// <summary>
        /// Trimmed box name from the last storage purchase request, or null. OnStoragePurchased
        /// uses it when the server reports no name, and clears it in either case.
        /// </summary>
        private string _pendingPurchaseName;

        /// <summary>Singleton instance. Null after app quit (MessagePack reply from server cannot resurrect an instance).</summary>
        public static InventoryManager Instance
        {
            get
            {
                if (_quitting)
                    return null;

                // Looks for an existing component in the loaded scenes before creating one, so a
                // manager already placed in a scene is reused rather than duplicated.
                if (_instance == null)
                {
                    _instance = FindAnyObjectByType<InventoryManager>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("InventoryManager");
                        _instance = go.AddComponent<InventoryManager>();
                        Debug.Log("[InventoryManager] Created dynamically.");
                    }
                }
                return _instance;
            }
        }

        // === Data State ===
        private static readonly Dictionary<int, Sprite> IconCache = new Dictionary<int, Sprite>();

        /// <summary>
        /// Result of GetModuleStorageAvailability: Local when a stack sits in an accessible
        /// storage, RemoteOnly when stacks exist only in storages that are not accessible, None
        /// when there are no stacks or no matching module definition.
        /// </summary>
        public enum ModuleStorageAvailability
        {
            None,
            RemoteOnly,
            Local
        }

        // Current player inventory
        public List<ItemInstance> Items { get; private set; } = new List<ItemInstance>();
        
        // Storage ID -> Name mapping (e.g. "uuid-123": "Mining Equipment")
        public Dictionary<string, string> StorageNames { get; private set; } = new Dictionary<string, string>();
        
        // Storage ID -> Service Provider mapping (e.g. "uuid-123": "mining-provider-1")
        public Dictionary<string, string> StorageProviders { get; private set; } = new Dictionary<string, string>();

        /// <summary>storageId → capacity and used volume (fetched from server inventory).</summary>
        public Dictionary<string, StorageContainerInfo> StorageContainers { get; private set; } = new Dictionary<string, StorageContainerInfo>();

        // Default storage ID
        public string DefaultStorageId { get; private set; } = string.Empty;

        /// <summary>Matches Ship ActionBar slot for ship-attached cargo (server sets; HUD only).</summary>
        public int ActiveShipSlotId { get; private set; } = 1;

        /// <summary>Live ship cargo storage id (server sets).</summary>
        public string ActiveShipCargoStorageId { get; private set; } = string.Empty;
        
        // Current service provider player is at (if any)
        public string CurrentServiceProviderId { get; private set; } = string.Empty;
        /// <summary>
        /// Null while the player is outside every service provider zone; set and cleared only
        /// through SetCurrentServiceProvider.
        /// </summary>
        public ServiceProviderInfo CurrentServiceProvider { get; private set; }
        
        /// <summary>Fires when inventory data changes (items/storages updated)</summary>
        public event Action OnInventoryUpdated;

        /// <summary>
        /// Raised from OnEnable when the item database is already initialized, and again each time
        /// the database reports initialization, so listeners can rebuild icons from definitions.
        /// </summary>
        public event Action OnItemDefinitionsReady;
        
        /// <summary>Fires when player enters/exits a service provider zone</summary>
        public event Action<ServiceProviderInfo> OnServiceProviderUpdated;

        /// <summary>
        /// Raised by UpdateCreditsBalance only when the computed total differs from CreditsBalance,
        /// with the new total as argument.
        /// </summary>
        public event Action<int> OnCreditsChanged;

        public int CreditsBalance { get; private set; }

        private void OnApplicationQuit()
        {
            _quitting = true;
        }

        private void Awake()
        {
            // A second manager, for example one placed in a scene loaded later, destroys its own
            // GameObject so only the first instance keeps handlers and state.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            // The object survives scene changes, so stale state is cleared by the Login scene and
            // account-change handlers rather than by object teardown.
            DontDestroyOnLoad(gameObject);
            ScriptManager.ReportInitialization("InventoryManager", "1.1", "Core", "Manages player inventory data and server sync");
        }

        private void OnEnable()
        {
            try
            {
                // Subscriptions here are mirrored in OnDisable; enabling the component twice
                // without a disable in between would add each handler twice.
                ItemDatabase.ItemsInitialized += OnItemDatabaseInitialized;
                TokenStorage.ActiveAccountChanged += OnActiveAccountChanged;
                SceneManager.sceneLoaded += OnSceneLoaded;
                // Runs the scene handler for the scene that is already active, because sceneLoaded
                // only reports scenes loaded after the subscription.
                OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[InventoryManager] OnEnable error: {ex}");
            }

            // Outside the try so listeners still hear about ready definitions even if a
            // subscription step above threw.
            if (ItemDatabase.IsInitialized)
            {
                OnItemDefinitionsReady?.Invoke();
            }
        }

        private void OnDisable()
        {
            ItemDatabase.ItemsInitialized -= OnItemDatabaseInitialized;
            TokenStorage.ActiveAccountChanged -= OnActiveAccountChanged;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Handlers and the OnConnected subscription are dropped on disable so packets are not
            // delivered to a disabled manager.
            UnregisterInventoryHandler();
            UnsubscribeNetConnected();
        }

        private void OnItemDatabaseInitialized()
        {
            // Both icon caches are cleared so sprites resolved against the old definitions are
            // looked up again, then the UI is told to redraw.
            IconCache.Clear();
            ItemIconCatalog.ClearCache();
            Debug.Log("[InventoryManager] Item definitions synced — notifying UI to refresh icons.");
            OnItemDefinitionsReady?.Invoke();
            OnInventoryUpdated?.Invoke();
        }

        private void OnActiveAccountChanged(string previousAccountId, string newAccountId)
        {
            // Skipped during shutdown so clearing state does not fire UI events while objects are
            // being torn down.
            if (DesktopAppUtility.IsShuttingDown)
            {
                return;
            }

            Debug.Log($"[InventoryManager] Active account changed: '{previousAccountId}' -> '{newAccountId}'. Clearing local inventory.");
            // Another account's items must not remain visible. The handlers are dropped too, and
            // the next scene load or call to EnsureHandlerRegistered registers them again.
            ClearLocalState();
            UnregisterInventoryHandler();
        }

        /// <summary>
        /// Resets every cached field to its empty default. SetCurrentServiceProvider(null) raises
        /// OnServiceProviderUpdated with null, UpdateCreditsBalance(0) raises OnCreditsChanged only
        /// when the old balance was not 0, and OnInventoryUpdated is always raised last.
        /// </summary>
        public void ClearLocalState()
        {
            IconCache.Clear();
            Items.Clear();
            StorageNames.Clear();
            StorageProviders.Clear();
            StorageContainers.Clear();
            DefaultStorageId = string.Empty;
            ActiveShipSlotId = 1;
            ActiveShipCargoStorageId = string.Empty;
            _pendingPurchaseName = null;
            _unitsSnapshot.Clear();
            // Resetting this makes the first packet after a clear seed the snapshot without
            // toasting the whole inventory.
            _inventoryDiffReady = false;
            SetCurrentServiceProvider(null);
            UpdateCreditsBalance(0);
            OnInventoryUpdated?.Invoke();
        }

        /// <summary>Re-register after login if diagnostics showed no subscriber (e.g. connect raced OnEnable).</summary>
        public void EnsureHandlerRegistered()
        {
            EnsureInventoryHandler();
        }

        /// <summary>
        /// Safe to call repeatedly. It does nothing without a client, moves the handlers when the
        /// client was replaced, and returns early when they are already on the current client.
        /// </summary>
        private void EnsureInventoryHandler()
        {
            if (NetClient.Instance == null)
                return;

            // A replaced client gets all three handlers removed from the old instance and all
            // flags reset, so the code below registers them fresh on the new one.
            if (_registeredNetClient != null && _registeredNetClient != NetClient.Instance)
                UnregisterInventoryHandler();

            // The early return checks only the inventory flag. The purchase and sell handlers are
            // registered alongside it and are checked by their own flags below.
            if (_inventoryHandlerRegistered && _registeredNetClient == NetClient.Instance)
                return;

            _registeredNetClient = NetClient.Instance;
            _registeredNetClient.RegisterHandler(NetMsgId.Inventory, OnInventoryPacketReceived);
            _inventoryHandlerRegistered = true;

            if (!_purchaseResultHandlerRegistered)
            {
                _registeredNetClient.RegisterHandler(NetMsgId.PurchaseStoreItemResult, OnPurchaseStoreItemResultPayload);
                _purchaseResultHandlerRegistered = true;
            }

            if (!_sellBatchResultHandlerRegistered)
            {
                _registeredNetClient.RegisterHandler(NetMsgId.SellStoreItemsBatchResult, OnSellStoreItemsBatchResultPayload);
                _sellBatchResultHandlerRegistered = true;
            }
            Debug.Log("[InventoryManager] Registered Inventory packet handler on NetClient.");
        }

        /// <summary>
        /// Removes only the handlers whose flags are set, then forgets the client, so a later
        /// EnsureInventoryHandler starts from a clean state.
        /// </summary>
        private void UnregisterInventoryHandler()
        {
            if (_registeredNetClient != null && _inventoryHandlerRegistered)
            {
                _registeredNetClient.UnregisterHandler(NetMsgId.Inventory, OnInventoryPacketReceived);
                Debug.Log("[InventoryManager] Unregistered Inventory packet handler from NetClient.");
            }

            if (_registeredNetClient != null && _purchaseResultHandlerRegistered)
            {
                _registeredNetClient.UnregisterHandler(NetMsgId.PurchaseStoreItemResult, OnPurchaseStoreItemResultPayload);
                _purchaseResultHandlerRegistered = false;
            }

            if (_registeredNetClient != null && _sellBatchResultHandlerRegistered)
            {
                _registeredNetClient.UnregisterHandler(NetMsgId.SellStoreItemsBatchResult, OnSellStoreItemsBatchResultPayload);
                _sellBatchResultHandlerRegistered = false;
            }

            // The inventory flag is cleared here even when no client was stored, which leaves all
            // three flags false after this method.
            _inventoryHandlerRegistered = false;
            _registeredNetClient = null;
        }

        private void SubscribeNetConnected()
        {
            if (NetClient.Instance == null)
                return;

            // Removing before adding keeps exactly one subscription even when this runs on several
            // scene loads before a connection is made.
            NetClient.Instance.OnConnected -= OnNetConnectedRefresh;
            NetClient.Instance.OnConnected += OnNetConnectedRefresh;
        }

        private void UnsubscribeNetConnected()
        {
            if (NetClient.Instance != null)
                NetClient.Instance.OnConnected -= OnNetConnectedRefresh;
        }

        /// <summary>
        /// Stays subscribed after it fires, so each reconnect re-registers handlers and requests
        /// services and inventory again until the Login scene or OnDisable unsubscribes.
        /// </summary>
        private void OnNetConnectedRefresh()
        {
            EnsureInventoryHandler();
            TradeSessionUI.Instance.EnsureSubscribed();
            BuildingServices.RequestAllServices();
            RequestInventory();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                // The Login scene means no session. State is wiped and handlers and the connect
                // hook are removed, so nothing from the previous session arrives after logout.
                if (scene.name == "Login")
                {
                    ClearLocalState();
                    UnregisterInventoryHandler();
                    UnsubscribeNetConnected();
                    return;
                }

                EnsureInventoryHandler();
                CheckConnectionAndRequestServices();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[InventoryManager] !!! Error in OnSceneLoaded: {ex} !!!");
            }
        }

        /// <summary>
        /// Already connected means services and inventory are requested now. Otherwise the request
        /// waits for OnConnected through OnNetConnectedRefresh.
        /// </summary>
        private void CheckConnectionAndRequestServices()
        {
            if (NetClient.Instance != null)
            {
                EnsureInventoryHandler();

                if (NetClient.Instance.IsConnected)
                {
                    TradeSessionUI.Instance.EnsureSubscribed();
                    BuildingServices.RequestAllServices();
                    RequestInventory();
                }
                else
                {
                    SubscribeNetConnected();
                }
            }
        }

        private void Start()
        {
            // Covers a client that was created after OnEnable ran; EnsureInventoryHandler returns
            // early when nothing has changed.
            EnsureInventoryHandler();
        }

        // === Packet Handling ===
        
        private void OnInventoryPacketReceived(byte[] data)
        {
            try
            {
                // If deserialization throws here, no field has been touched yet and the previous
                // snapshot stays in place.
                var packet = MessagePackSerializer.Deserialize<InventoryPacket>(data, PacketCodec.Options);

                // Deltas must be computed before _unitsSnapshot is overwritten. For example, a
                // previous {5:3} and a next {5:7, 9:2} toast definition 5 x4 and definition 9 x2,
                // while decreases and credit changes produce no toast.
                Dictionary<int, int> nextUnits = BuildUnitsByDefinition(packet.Items);
                if (_inventoryDiffReady)
                    EmitAcquisitionDeltas(_unitsSnapshot, nextUnits);

                _unitsSnapshot.Clear();
                // The snapshot is copied entry by entry rather than reassigned because the field
                // is readonly.
                foreach (KeyValuePair<int, int> pair in nextUnits)
                    _unitsSnapshot[pair.Key] = pair.Value;
                _inventoryDiffReady = true;

                // The packet's collections replace the current ones rather than merging, so local
                // edits from AddDebugItem or OnStoragePurchased are dropped here. Null collections
                // become empty ones.
                Items = packet.Items ?? new List<ItemInstance>();
                StorageNames = packet.StorageNames ?? new Dictionary<string, string>();
                StorageProviders = packet.StorageProviders ?? new Dictionary<string, string>();
                DefaultStorageId = packet.DefaultStorageId ?? string.Empty;
                int prevActiveSlot = ActiveShipSlotId;
                // A slot id of 0 or less falls back to 1. The action bar is notified only when the
                // effective slot actually changes.
                ActiveShipSlotId = packet.ActiveShipSlotId > 0 ? packet.ActiveShipSlotId : 1;
                if (prevActiveSlot != ActiveShipSlotId)
                    ActionBarUI.NotifyActiveShipSlotChanged(ActiveShipSlotId);
                ActiveShipCargoStorageId = packet.ActiveShipCargoStorageId ?? string.Empty;
                
                // Must run after names, providers, default id, active slot and cargo id are
                // assigned, because it reads all of them when flagging ship cargo and the default
                // container.
                RebuildStorageContainers(packet);

                Debug.Log($"[InventoryManager] Received {Items.Count} items, {StorageNames.Count} storages, default={DefaultStorageId}, shipCargo={ActiveShipCargoStorageId}.");
                
                // The balance is computed from the newly assigned Items, so it is always the sum
                // over this packet's credit stacks.
                UpdateCreditsBalance(ComputeTotalCredits());
                
                OnInventoryUpdated?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[InventoryManager] Failed to deserialize inventory packet: {ex.Message}");
            }
        }

        /// <summary>
        /// A successful purchase changes items and credits on the server, so a full inventory is
        /// requested. A failed or null result is dropped without logging.
        /// </summary>
        private void OnPurchaseStoreItemResultPayload(byte[] payload)
        {
            try
            {
                PurchaseStoreItemResult msg = MessagePackSerializer.Deserialize<PurchaseStoreItemResult>(
                    payload,
                    PacketCodec.Options);
                if (msg != null && msg.Success)
                    RequestCreditsSync("store-purchase");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[InventoryManager] Purchase result deserialize failed: {ex.Message}");
            }
        }

        /// <summary>
        /// A successful sale requests a full inventory, a failed one is only logged with its error
        /// and request id, and a null message does nothing.
        /// </summary>
        private void OnSellStoreItemsBatchResultPayload(byte[] payload)
        {
            try
            {
                SellStoreItemsBatchResult msg = MessagePackSerializer.Deserialize<SellStoreItemsBatchResult>(
                    payload,
                    PacketCodec.Options);
                if (msg != null && msg.Success)
                    RequestCreditsSync("store-sell");
                else if (msg != null && !msg.Success)
                    Debug.LogWarning($"[InventoryManager] Batch sell failed: {msg.Error} (request={msg.RequestId})");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[InventoryManager] Batch sell result deserialize failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Null means the player left the zone; the id then becomes empty, which also makes
        /// provider-bound storages inaccessible in IsStorageAccessible.
        /// </summary>
        public void SetCurrentServiceProvider(ServiceAreaDto area)
        {
            if (area == null)
            {
                CurrentServiceProvider = null;
                CurrentServiceProviderId = "";
                Debug.Log("[InventoryManager] Left Service Provider");
                OnServiceProviderUpdated?.Invoke(null);
                return;
            }
            
            // The DTO's fields are copied into a new ServiceProviderInfo, and listeners receive
            // that object rather than the DTO.
            CurrentServiceProvider = new ServiceProviderInfo
            {
                ServiceProviderId = area.ServiceProviderId,
                DisplayName = area.DisplayName,
                ServiceRadius = area.Radius,
                Services = area.Services
            };
            CurrentServiceProviderId = CurrentServiceProvider.ServiceProviderId;
            OnServiceProviderUpdated?.Invoke(CurrentServiceProvider);
        }

        /// <summary>
        /// Resolution order is cache, then catalog by id, then catalog by definition name. Only
        /// non-null sprites are cached, so a definition with no icon is looked up again on every
        /// call.
        /// </summary>
        public Sprite GetItemIcon(int definitionId)
        {
            if (IconCache.TryGetValue(definitionId, out var cached) && cached != null)
                return cached;

            var sprite = ItemIconCatalog.LoadSprite(definitionId);

            if (sprite == null)
            {
                var item = ItemDatabase.GetItem(definitionId);
                if (item != null && !string.IsNullOrEmpty(item.Name))
                    sprite = ItemIconCatalog.LoadSpriteByNameHint(item.Name);
            }

            if (sprite != null)
                IconCache[definitionId] = sprite;

            return sprite;
        }

        /// <summary>Tries item definition icon first, then treasure / generic name keywords.</summary>
        public Sprite GetItemIconByName(string itemName)
        {
            // A known definition name goes through GetItemIcon and its caching. Unknown names fall
            // back to a keyword lookup that is not cached.
            if (string.IsNullOrEmpty(itemName))
                return null;

            var def = ItemDatabase.GetItemByName(itemName);
            if (def != null)
                return GetItemIcon(def.Id);

            return ItemIconCatalog.LoadSpriteByNameHint(itemName);
        }

        /// <summary>
        /// Passes both a font icon key derived from the definition name, empty when the definition
        /// is unknown, and a sprite to UiIconResolver.Apply.
        /// </summary>
        public void ApplyItemIcon(Image image, int definitionId)
        {
            if (image == null)
                return;

            var def = ItemDatabase.GetItem(definitionId);
            var fa = def != null ? FaIconKeys.Item(def.Name) : string.Empty;
            UiIconResolver.Apply(image, fa, GetItemIcon(definitionId));
        }

        private static Sprite LoadIconSprite(string itemName)
        {
            return ItemIconCatalog.LoadSpriteByNameHint(itemName);
        }

        /// <summary>
        /// Whitespace-only ids count as absent and give null; otherwise the trimmed id is returned.
        /// </summary>
        public string GetDefaultStorageId()
        {
            if (!string.IsNullOrWhiteSpace(DefaultStorageId))
                return DefaultStorageId.Trim();
            return null;
        }

        /// <summary>Credit items in the default inventory container only.</summary>
        public int GetCreditsInDefaultContainer()
        {
            // Storage ids are compared trimmed and case-insensitively. A stack of 40 in " ABC "
            // and one of 10 in "abc" with default "abc" gives 50; with no default id the result is
            // 0.
            string defaultId = GetDefaultStorageId();
            if (string.IsNullOrEmpty(defaultId))
                return 0;

            int total = 0;
            foreach (ItemInstance item in Items)
            {
                if (item.DefinitionId != GalacticCreditDefinitionId)
                    continue;
                string itemStorage = item.StorageId?.Trim();
                if (string.Equals(itemStorage, defaultId, StringComparison.OrdinalIgnoreCase))
                    total += item.Quantity;
            }

            return total;
        }

        public int GetTotalCredits()
        {
            // Computed live from Items, so it can differ from CreditsBalance, which changes only
            // on packets and clears.
            return ComputeTotalCredits();
        }

        public int CountItemUnits(int definitionId)
        {
            // Ids of 0 or below return 0. Null stacks and non-positive quantities are skipped, so
            // stacks across all storages add up.
            if (definitionId <= 0)
                return 0;
            int total = 0;
            foreach (ItemInstance item in Items)
            {
                if (item != null && item.DefinitionId == definitionId && item.Quantity > 0)
                    total += item.Quantity;
            }

            return total;
        }

        /// <summary>
        /// Null input gives an empty map. Null stacks, ids of 0 or below and non-positive
        /// quantities are skipped, and duplicate stacks of one definition are summed.
        /// </summary>
        private static Dictionary<int, int> BuildUnitsByDefinition(IEnumerable<ItemInstance> items)
        {
            Dictionary<int, int> units = new();
            if (items == null)
                return units;
            foreach (ItemInstance item in items)
            {
                if (item == null || item.DefinitionId <= 0 || item.Quantity <= 0)
                    continue;
                if (!units.ContainsKey(item.DefinitionId))
                    units[item.DefinitionId] = 0;
                units[item.DefinitionId] += item.Quantity;
            }

            return units;
        }

        private static void EmitAcquisitionDeltas(Dictionary<int, int> previous, Dictionary<int, int> current)
        {
            // The toast UI is created up front so the notifications below have a receiver.
            ItemAcquisitionToastUI.EnsureExists();
            foreach (KeyValuePair<int, int> pair in current)
            {
                // A definition missing from the previous map counts as 0 units, so a new item
                // toasts its full quantity. Definitions that vanished are never visited because
                // only current entries are iterated.
                previous.TryGetValue(pair.Key, out int oldUnits);
                int delta = pair.Value - oldUnits;
                if (delta <= 0 || pair.Key == GalacticCreditDefinitionId)
                    continue;
                ItemAcquisitionToastUI.NotifyAcquired(pair.Key, delta);
            }
        }

        /// <summary>
        /// Unlike GetCreditsInDefaultContainer, this skips null stacks and non-positive quantities
        /// and does not filter by storage.
        /// </summary>
        private int ComputeTotalCredits()
        {
            int total = 0;
            foreach (ItemInstance item in Items)
            {
                if (item == null)
                    continue;
                if (item.DefinitionId != GalacticCreditDefinitionId)
                    continue;
                if (item.Quantity > 0)
                    total += item.Quantity;
            }

            return total;
        }

        private void UpdateCreditsBalance(int total)
        {
            // The equality check avoids raising OnCreditsChanged on every packet when the balance
            // is unchanged.
            if (total == CreditsBalance)
                return;

            CreditsBalance = total;
            OnCreditsChanged?.Invoke(total);
        }

        public void RequestCreditsSync(string reason = null)
        {
            // Credits are item stacks, so a credit sync is simply a full inventory request. The
            // reason only shapes the log line.
            if (!string.IsNullOrEmpty(reason))
                Debug.Log($"[InventoryManager] Requesting credit sync ({reason}).");
            RequestInventory();
        }

        public void AddDebugItem(ItemInstance item)
        {
            // Local only: CreditsBalance is not recalculated, and the next inventory packet
            // replaces Items and removes this entry.
            Items.Add(item);
            OnInventoryUpdated?.Invoke();
        }
        
        /// <summary>
        /// Rebuilds the list of storage containers based on inventory and known storage names.
        /// Must be called after receiving inventory packet.
        /// </summary>
        private void RebuildStorageContainers(InventoryPacket packet)
        {
            // Containers are rebuilt from scratch, so a storage missing from every source map in
            // this packet disappears.
            StorageContainers.Clear();
            Dictionary<string, float> capacities = packet.StorageCapacities ?? new Dictionary<string, float>();
            Dictionary<string, float> usedVolumes = packet.StorageUsedVolumes ?? new Dictionary<string, float>();

            // Prefer explicit name/provider registries, but always materialize containers from
            // capacity/volume payloads so freighters and other cargo spaces still render.
            HashSet<string> containerIds = new HashSet<string>(StorageNames.Keys);
            foreach (string containerId in capacities.Keys)
                containerIds.Add(containerId);
            foreach (string containerId in usedVolumes.Keys)
                containerIds.Add(containerId);

            // Missing slot entries read as 0, which is stored as a null ShipSlotId below.
            Dictionary<string, int> slotIds = packet.StorageShipSlotIds ?? new Dictionary<string, int>();
            foreach (string id in containerIds)
            {
                StorageProviders.TryGetValue(id, out string provider);
                slotIds.TryGetValue(id, out int shipSlotId);
                // Only a provider value of exactly "SHIP" marks a container as ship-attached for
                // the slot fallback.
                bool isSlotAttachedCargo = provider == "SHIP";
                // A server-given cargo id wins and matches case-insensitively after trimming.
                // Without it, a "SHIP" container counts only if its slot equals ActiveShipSlotId,
                // so with slot 2 active, containers in slots 1 and 2 give IsShipCargo true only
                // for slot 2.
                bool isActiveShipCargo = !string.IsNullOrWhiteSpace(ActiveShipCargoStorageId)
                    ? string.Equals(id, ActiveShipCargoStorageId.Trim(), StringComparison.OrdinalIgnoreCase)
                    : isSlotAttachedCargo && shipSlotId == ActiveShipSlotId;
                // Missing capacity or volume entries become 0. IsDefault uses an exact,
                // case-sensitive match, unlike the trimmed comparisons used elsewhere.
                StorageContainers[id] = new StorageContainerInfo
                {
                    StorageId = id,
                    Capacity = capacities.TryGetValue(id, out float cap) ? cap : 0f,
                    UsedVolume = usedVolumes.TryGetValue(id, out float used) ? used : 0f,
                    IsDefault = id == DefaultStorageId,
                    IsShipCargo = isActiveShipCargo,
                    ShipSlotId = shipSlotId > 0 ? shipSlotId : null,
                };
            }
        }

        public bool IsShipCargo(string storageId)
        {
            // The server cargo id is checked first with trimming and case folding. Otherwise the
            // flag from RebuildStorageContainers decides, which needs an exact dictionary key.
            if (string.IsNullOrEmpty(storageId))
                return false;
            if (!string.IsNullOrWhiteSpace(ActiveShipCargoStorageId)
                && string.Equals(storageId.Trim(), ActiveShipCargoStorageId.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            return StorageContainers.TryGetValue(storageId, out StorageContainerInfo info) && info.IsShipCargo;
        }

        public string GetShipCargoStorageId()
        {
            // The fallback returns the first flagged container in dictionary enumeration order and
            // gives an empty string when there is none.
            if (!string.IsNullOrWhiteSpace(ActiveShipCargoStorageId))
                return ActiveShipCargoStorageId.Trim();
            foreach (KeyValuePair<string, StorageContainerInfo> pair in StorageContainers)
            {
                if (pair.Value.IsShipCargo)
                    return pair.Key;
            }

            return string.Empty;
        }

        public bool IsActiveShipCargoFullForHarvest(float cycleYieldM3)
        {
            // Returns false, meaning not full, when there is no cargo id, no container info or a
            // capacity of 0 or below, so unknown capacity never blocks harvesting.
            string cargoId = GetShipCargoStorageId();
            if (string.IsNullOrEmpty(cargoId)
                || !StorageContainers.TryGetValue(cargoId, out StorageContainerInfo info)
                || info.Capacity <= 0f)
                return false;

            // Free space at or below 0.001 m3 counts as full regardless of yield, which absorbs
            // float rounding.
            float freeM3 = info.Capacity - info.UsedVolume;
            if (freeM3 <= 0.001f)
                return true;

            // Yield is rounded and at least 1. With 2.4 m3 free, a yield of 2.6 rounds to 3 and
            // gives full, while a yield of 0.2 becomes 1 and gives not full.
            int yieldRounded = Mathf.Max(1, Mathf.RoundToInt(cycleYieldM3));
            return freeM3 < yieldRounded;
        }

        public float GetActiveShipCargoFreeVolumeM3()
        {
            string cargoId = GetShipCargoStorageId();
            if (string.IsNullOrEmpty(cargoId)
                || !StorageContainers.TryGetValue(cargoId, out StorageContainerInfo info))
                return 0f;
            // Clamped at 0, so an overfilled hold reports no free space rather than a negative
            // value.
            return Mathf.Max(0f, info.Capacity - info.UsedVolume);
        }

        public bool IsStorageAccessible(string storageId)
        {
            // Ship cargo is always reachable. Any other storage must be mapped to the current
            // provider id, and outside a zone that id is empty, so only storages mapped to an
            // empty provider would match.
            if (string.IsNullOrEmpty(storageId))
                return false;
            if (IsShipCargo(storageId))
                return true;
            return StorageProviders.TryGetValue(storageId, out string provider)
                   && provider == CurrentServiceProviderId;
        }

        public bool HasModuleInLocalStorage(string modulePrefabOrItemName)
        {
            // True only for Local; RemoteOnly counts as not having the module.
            return GetModuleStorageAvailability(modulePrefabOrItemName) == ModuleStorageAvailability.Local;
        }

        public ModuleStorageAvailability GetModuleStorageAvailability(string modulePrefabOrItemName)
        {
            // Returns None until the item database is ready or when the name does not resolve to a
            // module definition.
            if (string.IsNullOrWhiteSpace(modulePrefabOrItemName) || !ItemDatabase.IsInitialized)
                return ModuleStorageAvailability.None;

            var definition = ItemDatabase.GetItemByName(modulePrefabOrItemName);
            if (definition == null || definition.Type != ItemType.Module)
                return ModuleStorageAvailability.None;

            bool hasLocal = false;
            bool hasRemoteOutsideSvc = false;
            foreach (ItemInstance item in Items)
            {
                if (item == null || item.DefinitionId != definition.Id || item.Quantity <= 0)
                    continue;
                // The first stack in an accessible storage settles the result as Local, so the
                // loop stops there.
                if (IsStorageAccessible(item.StorageId))
                {
                    hasLocal = true;
                    break;
                }
                // A stack seen here is in a storage that is not accessible, which is enough for
                // RemoteOnly when no accessible stack turns up later.
                if (!IsShipCargo(item.StorageId))
                    hasRemoteOutsideSvc = true;
            }

            if (hasLocal)
                return ModuleStorageAvailability.Local;
            if (hasRemoteOutsideSvc)
                return ModuleStorageAvailability.RemoteOnly;
            return ModuleStorageAvailability.None;
        }

        /// <summary>Ammo / capacitor charges stored in the active ship cargo hold.</summary>
        public List<int> GetShipCargoAmmoDefinitionIds()
        {
            // No weapon filter is applied, so every ammo definition in the hold qualifies.
            return GetAmmoDefinitionIdsForWeapon(null, shipCargoOnly: true);
        }

        public List<int> GetShipCargoAmmoDefinitionIds(ModuleStats weaponStats)
        {
            return GetAmmoDefinitionIdsForWeapon(weaponStats, shipCargoOnly: true);
        }

        public List<int> GetAccessibleAmmoDefinitionIds(ModuleStats weaponStats)
        {
            return GetAmmoDefinitionIdsForWeapon(weaponStats, shipCargoOnly: false);
        }

        /// <summary>
        /// Collects distinct ammo definition ids with positive quantity from either the ship hold
        /// or every accessible storage. When weapon stats are given, the ammo must also be accepted
        /// by name. The result is sorted ascending.
        /// </summary>
        private List<int> GetAmmoDefinitionIdsForWeapon(ModuleStats weaponStats, bool shipCargoOnly)
        {
            string cargoId = GetShipCargoStorageId();
            // Without a cargo hold, the ship-only mode has nothing to scan and returns an empty
            // list.
            if (shipCargoOnly && string.IsNullOrEmpty(cargoId))
                return new List<int>();

            bool useWeaponFilter = weaponStats != null;
            List<int> ids = new List<int>();
            HashSet<int> seen = new HashSet<int>();
            foreach (ItemInstance item in Items)
            {
                if (item == null || item.Quantity <= 0 || !ItemDatabase.IsAmmoDefinition(item.DefinitionId))
                    continue;
                if (shipCargoOnly)
                {
                    // Cargo matching here is case-insensitive but untrimmed, while
                    // GetShipCargoStorageId returns a trimmed id.
                    if (string.IsNullOrEmpty(cargoId)
                        || !string.Equals(item.StorageId, cargoId, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                else if (!IsStorageAccessible(item.StorageId))
                    continue;

                if (useWeaponFilter)
                {
                    // Before the database is initialized the ammo name is null, and that null is
                    // still passed to the weapon's acceptance check.
                    string ammoName = ItemDatabase.IsInitialized
                        ? ItemDatabase.GetItem(item.DefinitionId)?.Name
                        : null;
                    if (!weaponStats.AcceptsAmmunitionName(ammoName))
                        continue;
                }

                // Several stacks of one ammo type add its id only once, in the first position
                // seen, before the final sort.
                if (seen.Contains(item.DefinitionId))
                    continue;
                seen.Add(item.DefinitionId);
                ids.Add(item.DefinitionId);
            }

            // Sorting gives a stable order independent of stack order in the inventory packet.
            ids.Sort();
            return ids;
        }

        // === Client -> Server Requests ===

        public void SendMoveItemRequest(string itemInstanceId, string targetStorageId, int units = 0)
        {
            // A units value of 0 or less is logged as moving the whole stack. The server's
            // inventory packet is the only source of the resulting state.
            if (NetClient.Instance == null) return;

            var packet = new InventoryMovePacket
            {
                ItemInstanceId = itemInstanceId,
                TargetStorageId = targetStorageId,
                RequestId = Guid.NewGuid(),
                Units = units
            };
            NetClient.Instance.Send(NetMsgId.InventoryMove, packet);
            Debug.Log($"[InventoryManager] Sent Move Request: Item {itemInstanceId} -> {targetStorageId} x{(units > 0 ? units.ToString() : "all")} (RequestId: {packet.RequestId})");

            // The stack is looked up in the local snapshot after sending. Only credit moves
            // schedule a refresh, 0.75 s later, so the balance catches up.
            ItemInstance item = Items.FirstOrDefault(i => i != null && i.InstanceId == itemInstanceId);
            if (item != null && item.DefinitionId == GalacticCreditDefinitionId)
                StartCoroutine(DelayedInventoryRefresh(0.75f));
        }


        // Store the name of a newly purchased storage so we can apply it when it comes back from the server

        public void SendPurchaseStorageRequest(string boxName)
        {
            if (NetClient.Instance == null)
            {
                return;
            }

            // Check if player is at a service provider
            if (string.IsNullOrEmpty(CurrentServiceProviderId))
            {
                Debug.LogError("[InventoryManager] Cannot purchase storage box: not at a service station");
                return;
            }

            Debug.Log($"[InventoryManager] About to create packet with ServiceProviderId: '{CurrentServiceProviderId}'");

            var packet = new PurchaseStoragePacket
            {
                BoxName = boxName,
                ServiceProviderId = CurrentServiceProviderId,
                RequestId = Guid.NewGuid()
            };

            // Blank names are stored as null so OnStoragePurchased falls back to its generated
            // name instead of an empty one.
            _pendingPurchaseName = string.IsNullOrWhiteSpace(boxName) ? null : boxName.Trim();

            Debug.Log($"[InventoryManager] Packet created - ServiceProviderId in packet: '{packet.ServiceProviderId}', BoxName: '{packet.BoxName}', RequestId: {packet.RequestId}");
            
            NetClient.Instance.Send(NetMsgId.PurchaseStorage, packet);
            
            Debug.Log($"[InventoryManager] Sent Purchase Request: '{boxName}' at provider '{CurrentServiceProviderId}' (RequestId: {packet.RequestId})");
            
            // Refresh inventory after a short delay
            StartCoroutine(DelayedInventoryRefresh(1.5f));
        }

        /// <summary>
        /// Only sends the request; StorageNames is not updated locally and no refresh is requested,
        /// so the new name shows once a later inventory packet arrives.
        /// </summary>
        public void SendStorageRenameRequest(string storageId, string newName)
        {
            if (NetClient.Instance == null)
                return;

            var packet = new StorageRenameRequestPacket
            {
                StorageId = storageId,
                NewName = newName
            };

            NetClient.Instance.Send(NetMsgId.StorageRenameRequest, packet);
            Debug.Log($"[InventoryManager] Sent Rename Request: {storageId} -> '{newName}'");
        }

        public void SendStoreCatalogRequest()
        {
            // Does nothing outside a provider zone or without a client, and logs nothing in that
            // case.
            if (NetClient.Instance == null || string.IsNullOrEmpty(CurrentServiceProviderId))
                return;

            var packet = new StoreCatalogRequest
            {
                ServiceProviderId = CurrentServiceProviderId
            };
            NetClient.Instance.Send(NetMsgId.StoreCatalogRequest, packet);
            Debug.Log($"[InventoryManager] Store catalog request for {CurrentServiceProviderId}");
        }

        public Guid? SendPurchaseStoreItem(int definitionId, int units, Guid? requestId = null)
        {
            // Returns null when not at a station. Otherwise it returns the request id, either the
            // caller's or a new one, so the caller can match the later result.
            if (NetClient.Instance == null || string.IsNullOrEmpty(CurrentServiceProviderId))
            {
                Debug.LogError("[InventoryManager] Cannot buy: not at a service station.");
                return null;
            }

            Guid resolvedRequestId = requestId ?? Guid.NewGuid();
            var packet = new PurchaseStoreItemPacket
            {
                ServiceProviderId = CurrentServiceProviderId,
                DefinitionId = definitionId,
                Units = units,
                RequestId = resolvedRequestId
            };
            NetClient.Instance.Send(NetMsgId.PurchaseStoreItem, packet);
            Debug.Log($"[InventoryManager] Purchase request: def={definitionId} x{units} at {CurrentServiceProviderId}");
            return resolvedRequestId;
        }

        public string SendSellStoreItemsBatch(IReadOnlyList<ItemInstance> items, int expectedCredits, string requestId = null)
        {
            if (NetClient.Instance == null || string.IsNullOrEmpty(CurrentServiceProviderId))
            {
                Debug.LogError("[InventoryManager] Cannot sell: not at a service station.");
                return null;
            }

            // Validation is all-or-nothing: one null stack, missing id or storage, or credit stack
            // rejects the whole batch before anything is sent.
            if (items == null || items.Count == 0)
            {
                Debug.LogError("[InventoryManager] Cannot sell: no items.");
                return null;
            }

            List<SellStoreItemLineDto> lines = new(items.Count);
            foreach (ItemInstance inv in items)
            {
                if (inv == null || string.IsNullOrEmpty(inv.InstanceId) || string.IsNullOrEmpty(inv.StorageId))
                {
                    Debug.LogError("[InventoryManager] Cannot sell: invalid item in batch.");
                    return null;
                }
                if (inv.DefinitionId == GalacticCreditDefinitionId)
                {
                    Debug.LogError("[InventoryManager] Cannot sell credits.");
                    return null;
                }

                // A non-positive quantity is sent as 1 unit, so stacks of 5, 0 and 3 become lines
                // of 5, 1 and 3 units.
                int units = inv.Quantity > 0 ? inv.Quantity : 1;
                lines.Add(new SellStoreItemLineDto
                {
                    SourceStorageId = inv.StorageId,
                    StackInstanceId = inv.InstanceId,
                    Units = units,
                });
            }

            // A caller-supplied id is reused as is, which lets the caller keep its own correlation
            // key for the batch result.
            string resolvedRequestId = string.IsNullOrEmpty(requestId) ? Guid.NewGuid().ToString() : requestId;
            var packet = new SellStoreItemsBatchPacket
            {
                ServiceProviderId = CurrentServiceProviderId,
                RequestId = resolvedRequestId,
                Items = lines,
                ExpectedCredits = expectedCredits,
            };

            // Only the send is guarded. A thrown send returns null just like a validation failure,
            // so callers see a single failure signal.
            try
            {
                NetClient.Instance.Send(NetMsgId.SellStoreItemsBatch, packet);
                Debug.Log($"[InventoryManager] Batch sell request: {lines.Count} stack(s), {expectedCredits} Cr at {CurrentServiceProviderId}");
                return resolvedRequestId;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[InventoryManager] Batch sell send failed: {ex.Message}");
                return null;
            }
        }

        public void RequestInventory()
        {
            // Silently skipped when disconnected, so a delayed refresh firing while offline does
            // nothing. The OnConnected hook requests inventory again on reconnect only when it was
            // subscribed.
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
                return;

            var packet = new RequestInventoryPacket { RequestId = Guid.NewGuid() };
            NetClient.Instance.Send(NetMsgId.RequestInventory, packet);
            Debug.Log($"[InventoryManager] Sent RequestInventory (RequestId: {packet.RequestId})");
        }

        

        public void OnStoragePurchased(string storageId, string storageName)
        {
            // Ignored without an id; the pending name stays stored for a later call.
            if (string.IsNullOrEmpty(storageId)) return;

            // If server didn't provide a name, try to use the one we remembered from the purchase request
            if (string.IsNullOrEmpty(storageName) && !string.IsNullOrEmpty(_pendingPurchaseName))
            {
                storageName = _pendingPurchaseName;
                Debug.Log($"[InventoryManager] Using pending purchase name: '{storageName}'");
            }
            
            // Clear pending name once consumed
            _pendingPurchaseName = null;

            // Without any name, a label is generated from the first four characters of the id.
            // These local entries last only until the inventory packet requested below replaces
            // both maps.
            StorageNames[storageId] = string.IsNullOrEmpty(storageName) ? $"Box {storageId.Substring(0, 4)}" : storageName;
            Debug.Log($"[InventoryManager] New storage purchased: {storageId} ('{StorageNames[storageId]}')");
            
            // Assign it to the provider we currently have open, so isAccessible works until the next sync
            if (!string.IsNullOrEmpty(CurrentServiceProviderId))
            {
                StorageProviders[storageId] = CurrentServiceProviderId;
            }

            // The storage purchase cost credits, so a full inventory is requested to refresh the
            // balance and the server's own names and providers.
            RequestCreditsSync("storage-purchase");
            
            // Trigger UI refresh
            OnInventoryUpdated?.Invoke();
        }

        public void SendConsumeItemRequest(int definitionId, int quantity = 1, Vector3? pos = null, Vector3? rot = null, string storageId = null, int moduleSize = 0)
        {
            // The packet is built in every case but only sent when connected, and a disconnected
            // call does nothing else and logs nothing.
            var packet = new ConsumeItemPacket 
            { 
                DefinitionId = definitionId, 
                Quantity = quantity,
                SourceStorageId = storageId,
                RequestId = System.Guid.NewGuid().ToString()
            };

            // Optional fields are set only when supplied, and a module size of 0 or less leaves
            // the packet's default.
            if (pos.HasValue)
                packet.TargetPosition = new Vec3f(pos.Value.x, pos.Value.y, pos.Value.z);

            if (rot.HasValue)
                packet.TargetRotation = new Vec3f(rot.Value.x, rot.Value.y, rot.Value.z);

            if (moduleSize > 0)
                packet.ModuleSize = moduleSize;

            if (NetClient.Instance != null && NetClient.Instance.IsConnected)
            {
                NetClient.Instance.Send(NetMsgId.ConsumeItem, packet);
                Debug.Log($"[InventoryManager] Sent ConsumeItem Request for DefId {definitionId} x{quantity}");
            }
        }

        public void SendUninstallModuleRequest(string prefabName, Vector3 pos, Vector3 rot, string serviceProviderId)
        {
            var packet = new UninstallModulePacket
            {
                PrefabName = prefabName,
                TargetPosition = new Vec3f(pos.x, pos.y, pos.z),
                TargetRotation = new Vec3f(rot.x, rot.y, rot.z),
                ServiceProviderId = serviceProviderId,
                RequestId = System.Guid.NewGuid().ToString()
            };

            // The 2 s refresh is scheduled only when the request was actually sent.
            if (NetClient.Instance != null && NetClient.Instance.IsConnected)
            {
                NetClient.Instance.Send(NetMsgId.UninstallModule, packet);
                Debug.Log($"[InventoryManager] Sent Uninstall Request for {prefabName}");
                
                // Refresh inventory after a short delay (give server time to process)
                StartCoroutine(DelayedInventoryRefresh(2f));
            }
        }

        /// <summary>
        /// Runs on this MonoBehaviour, so it stops if the GameObject is deactivated or destroyed
        /// before the delay ends. RequestInventory still checks the connection when it fires.
        /// </summary>
        private System.Collections.IEnumerator DelayedInventoryRefresh(float delay)
        {
            yield return new UnityEngine.WaitForSeconds(delay);
            Debug.Log($"[InventoryManager] Triggering delayed inventory refresh after {delay}s...");
            RequestInventory();
        }
    }
}

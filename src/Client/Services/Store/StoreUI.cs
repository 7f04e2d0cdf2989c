/*
 * Runs the station store window as one persistent component. Show or RequestCatalog creates the
 * instance on demand. OpenWindow builds the UI once, registers three network handlers and an
 * inventory listener, then asks the current provider for its catalog. Catalog replies fill the
 * static listing list that the Buy tab renders, and buying sends a purchase whose reply only
 * updates the status line. On the Sell tab, stacks are staged through the drop zone's callbacks
 * and sent as one batch tagged with a request id. Only the reply carrying that id clears the
 * staging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Tutorial;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Services.Store
{
    /// <summary>
    /// Station store window: a Buy tab with the provider's listings and a Sell tab where stacks are
    /// staged (dragged onto the sell zone or added from the list) and sold in one batch.
    /// </summary>
    public class StoreUI : MonoBehaviour
    {
        /// <summary>
        /// Single live component. Awake destroys any second copy, and OnDestroy clears this so the
        /// next Instance access rebuilds the object.
        /// </summary>
        private static StoreUI _instance;
        /// <summary>
        /// Static, so it outlives any one component and is readable through CurrentListings. Each
        /// error-free catalog reply replaces its contents, and OpenWindow empties it when the
        /// provider changes.
        /// </summary>
        private static readonly List<StoreListingDto> _listings = new List<StoreListingDto>();
        /// <summary>
        /// Provider id of the catalog now held in _listings. It is empty until the first error-free
        /// reply, and OpenWindow compares it against the current provider.
        /// </summary>
        private static string _listingsProviderId = string.Empty;

        /// <summary>
        /// Lazily creates a GameObject carrying this component and marks it DontDestroyOnLoad so it
        /// survives scene loads. Show and RequestCatalog go through here and may create it, while
        /// Hide checks IsCreated and never does.
        /// </summary>
        public static StoreUI Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("StoreUI");
                    _instance = go.AddComponent<StoreUI>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        public static bool IsCreated => _instance != null;
        /// <summary>
        /// False until CreateUI has produced the window root, and false again once CloseWindow
        /// deactivates it. The purchase handler and OnInventoryUpdated both rely on this check.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._windowRoot != null && _instance._windowRoot.activeSelf;
        public static bool IsOnSellTab => IsOpen && _instance._onSellTab;

        /// <summary>Listings of the provider last answered; empty until a catalog arrives.</summary>
        public static IReadOnlyList<StoreListingDto> CurrentListings => _listings;

        /// <summary>
        /// Prefers the sell tab button's target graphic and falls back to any Graphic on the button
        /// itself. Returns null before the UI exists.
        /// </summary>
        public static Graphic SellTabFlashGraphic => _instance != null && _instance._sellTabBtn != null
            ? (_instance._sellTabBtn.targetGraphic != null ? _instance._sellTabBtn.targetGraphic : _instance._sellTabBtn.GetComponent<Graphic>())
            : null;

        public static RectTransform SellTabButtonRect => _instance != null && _instance._sellTabBtn != null
            ? _instance._sellTabBtn.GetComponent<RectTransform>()
            : null;

        public static void Show()
        {
            Instance.OpenWindow();
        }

        public static void Hide()
        {
            if (IsCreated) _instance.CloseWindow();
        }

        /// <summary>Asks the current provider for its listings (also used by the hangar's store source).</summary>
        public static void RequestCatalog()
        {
            // Handlers are registered before sending so the catalog reply is decoded into
            // _listings even if the window has never been opened.
            Instance.EnsureHandlers();
            InventoryManager.Instance?.SendStoreCatalogRequest();
        }

        private GameObject _canvasRoot;
        private GameObject _windowRoot;
        private GameObject _buyPanel;
        private GameObject _sellPanel;
        private Button _buyTabBtn;
        private Button _sellTabBtn;
        private Win11TabBar _tabBar;
        private Transform _listingContent;
        private Transform _stagedContent;
        private Transform _sellableContent;
        private TextMeshProUGUI _statusText;
        private TextMeshProUGUI _sellTotalText;
        private Button _sellBtn;
        private StoreSellDropZone _sellZone;
        private bool _isInitialized;
        private bool _onSellTab;
        private bool _handlersRegistered;
        /// <summary>
        /// The NetClient the handlers were added to, kept so OnDestroy unregisters from that same
        /// client rather than whatever NetClient.Instance is then.
        /// </summary>
        private NetClient _registeredNetClient;
        private bool _inventorySubscribed;
        /// <summary>
        /// Id returned by the batch sell send. Non-null means a sale is awaiting its reply, which
        /// blocks a second Sell and filters incoming results.
        /// </summary>
        private string _pendingSellRequestId;
        /// <summary>
        /// Holds inventory ItemInstance objects, matched by InstanceId. OnInventoryUpdated swaps
        /// each entry for the current inventory object.
        /// </summary>
        private readonly List<ItemInstance> _staged = new List<ItemInstance>();

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        /// <summary>
        /// Removes the three handlers and the inventory subscription only if they were actually
        /// added, then releases the singleton slot if it is still this component.
        /// </summary>
        private void OnDestroy()
        {
            if (_registeredNetClient != null && _handlersRegistered)
            {
                _registeredNetClient.UnregisterHandler(NetMsgId.StoreCatalogResponse, OnCatalogPayload);
                _registeredNetClient.UnregisterHandler(NetMsgId.PurchaseStoreItemResult, OnPurchaseResultPayload);
                _registeredNetClient.UnregisterHandler(NetMsgId.SellStoreItemsBatchResult, OnSellResultPayload);
            }
            if (_inventorySubscribed && InventoryManager.Instance != null)
                InventoryManager.Instance.OnInventoryUpdated -= OnInventoryUpdated;
            if (_instance == this)
                _instance = null;
        }

        private void EnsureHandlers()
        {
            // Skips when there is no client, or when handlers already sit on the current client.
            // If NetClient.Instance is a different object, the handlers are added to the new one
            // and it becomes the recorded client.
            if (NetClient.Instance == null || (_handlersRegistered && _registeredNetClient == NetClient.Instance))
                return;
            _registeredNetClient = NetClient.Instance;
            _registeredNetClient.RegisterHandler(NetMsgId.StoreCatalogResponse, OnCatalogPayload);
            _registeredNetClient.RegisterHandler(NetMsgId.PurchaseStoreItemResult, OnPurchaseResultPayload);
            _registeredNetClient.RegisterHandler(NetMsgId.SellStoreItemsBatchResult, OnSellResultPayload);
            _handlersRegistered = true;
        }

        public void OpenWindow()
        {
            // UI creation must come before SetTab below, because rendering needs the list
            // containers CreateUI builds. _isInitialized stays false if CreateUI failed, so the
            // next open tries again.
            if (!_isInitialized) CreateUI();
            EnsureHandlers();
            // Subscribed once for the component's lifetime, not per opening. OnInventoryUpdated
            // itself ignores updates while the window is closed.
            if (!_inventorySubscribed && InventoryManager.Instance != null)
            {
                InventoryManager.Instance.OnInventoryUpdated += OnInventoryUpdated;
                _inventorySubscribed = true;
            }
            if (_canvasRoot != null) _canvasRoot.SetActive(true);
            if (_windowRoot != null) _windowRoot.SetActive(true);
            ServiceUIHelper.NotifyWindowOpened(_canvasRoot);

            // Listings belong to one provider; a different station starts from an empty list.
            string provider = InventoryManager.Instance?.CurrentServiceProviderId ?? string.Empty;
            // Example: listings cached from station A, then opened at station B. The list is
            // cleared, so the Buy tab stays empty until B's catalog arrives instead of showing A's
            // goods.
            if (provider != _listingsProviderId)
                _listings.Clear();
            SetTab(false);
            // An empty provider id means no station, yet the catalog request below is still sent
            // and its reply decides the final status.
            SetStatus(string.IsNullOrEmpty(provider) ? "Move to a station to use the store." : "Loading listings…");
            InventoryManager.Instance?.SendStoreCatalogRequest();
        }

        public void CloseWindow()
        {
            // Staging and any pending sale are dropped on close, so a sell reply arriving
            // afterwards fails the request-id check and is ignored. Listings are kept.
            _staged.Clear();
            _pendingSellRequestId = null;
            if (_windowRoot != null) _windowRoot.SetActive(false);
            if (_canvasRoot != null) _canvasRoot.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
        }

        private void SetTab(bool sell)
        {
            _onSellTab = sell;
            if (_buyPanel != null) _buyPanel.SetActive(!sell);
            if (_sellPanel != null) _sellPanel.SetActive(sell);
            if (_tabBar != null) _tabBar.SetActiveTab(sell ? _sellTabBtn : _buyTabBtn);
            // Only the tab being shown is rebuilt; the hidden one is rendered again when it is
            // selected.
            if (sell) RenderSell(); else RenderListings();
        }

        private void OnSellTabClicked()
        {
            SetTab(true);
            // The tutorial hook fires only from a Sell tab click. OpenWindow always lands on Buy
            // through SetTab(false).
            TutorialManager.NotifyStoreSellTabClicked();
        }

        private void SetStatus(string message)
        {
            if (_statusText != null)
                _statusText.text = message ?? string.Empty;
        }

        private void OnInventoryUpdated()
        {
            if (!IsOpen)
                return;
            // Staged stacks follow the inventory; a stack that is gone is dropped from the sale.
            var items = InventoryManager.Instance?.Items;
            // Drops every staged stack whose InstanceId is no longer in the inventory; if Items is
            // null, all staging is dropped. This also keeps the loop below from running with a
            // null list.
            _staged.RemoveAll(s => items == null || !items.Any(i => i != null && i.InstanceId == s.InstanceId));
            // Replaces each staged entry with the current inventory object so labels and
            // ExpectedCredits use fresh quantities. Example: a staged stack of 10 that the
            // inventory now reports as 4 shows x4 and is priced for 4.
            for (int k = 0; k < _staged.Count; k++)
                _staged[k] = items.First(i => i != null && i.InstanceId == _staged[k].InstanceId);
            // Re-rendering the Buy tab here also re-evaluates which Buy buttons are affordable
            // after a credit change.
            if (_onSellTab) RenderSell(); else RenderListings();
        }

        // ---------------------------------------------------------------
        // Network
        // ---------------------------------------------------------------

        private void OnCatalogPayload(byte[] payload)
        {
            try
            {
                // Decode failures land in the catch below and only log, leaving listings and
                // status unchanged.
                var response = MessagePackSerializer.Deserialize<StoreCatalogResponse>(payload, PacketCodec.Options);
                if (response == null)
                    return;
                // An error reply shows its message but keeps the previous listings and provider
                // id.
                if (!string.IsNullOrEmpty(response.Error))
                {
                    SetStatus(response.Error);
                    return;
                }
                _listings.Clear();
                if (response.Listings != null)
                    _listings.AddRange(response.Listings.Where(l => l != null));
                // Recording the provider lets OpenWindow at the same station keep this list rather
                // than clearing it.
                _listingsProviderId = response.ServiceProviderId ?? string.Empty;
                SetStatus(_listings.Count == 0 ? "This store has nothing for sale." : string.Empty);
                // The list is updated even while closed, as in the RequestCatalog path, but rows
                // are rebuilt only when the Buy tab is visible.
                if (IsOpen && !_onSellTab)
                    RenderListings();
            }
            catch (Exception e)
            {
                Debug.LogError($"[StoreUI] Catalog decode error: {e.Message}");
            }
        }

        private void OnPurchaseResultPayload(byte[] payload)
        {
            try
            {
                var result = MessagePackSerializer.Deserialize<PurchaseStoreItemResult>(payload, PacketCodec.Options);
                // Results that arrive while the window is closed are discarded, since they would
                // only change the status line.
                if (result == null || !IsOpen)
                    return;
                var def = ItemDatabase.GetItem(result.DefinitionId);
                // Success names the item, falling back to "#" plus the definition id when the
                // database has no entry. Failure shows the server error, or a generic message if
                // that is empty.
                SetStatus(result.Success
                    ? $"Bought {result.Units} x {(def != null ? def.Name : "#" + result.DefinitionId)}."
                    : string.IsNullOrEmpty(result.Error) ? "Purchase failed." : result.Error);
            }
            catch (Exception e)
            {
                Debug.LogError($"[StoreUI] Purchase result decode error: {e.Message}");
            }
        }

        private void OnSellResultPayload(byte[] payload)
        {
            try
            {
                var result = MessagePackSerializer.Deserialize<SellStoreItemsBatchResult>(payload, PacketCodec.Options);
                // Accepts only the reply to the sale this window sent. A null pending id, for
                // example after CloseWindow, rejects every reply.
                if (result == null || string.IsNullOrEmpty(_pendingSellRequestId) || result.RequestId != _pendingSellRequestId)
                    return;
                // Cleared before checking success, so the re-render below re-enables Sell in both
                // outcomes.
                _pendingSellRequestId = null;
                if (!result.Success)
                {
                    // On failure the staged stacks stay in place so the player can retry the same
                    // batch.
                    SetStatus(string.IsNullOrEmpty(result.Error) ? "Sale failed." : result.Error);
                    RenderSell();
                    return;
                }

                _staged.Clear();
                SetStatus($"Sold {result.StacksSold} stack(s) for {result.CreditsGranted} Cr.");
                RenderSell();
                TutorialManager.NotifyStoreSellCompleted();
            }
            catch (Exception e)
            {
                Debug.LogError($"[StoreUI] Sell result decode error: {e.Message}");
            }
        }

        // ---------------------------------------------------------------
        // Buy tab
        // ---------------------------------------------------------------

        private void RenderListings()
        {
            if (_listingContent == null)
                return;
            // Children are destroyed in reverse order. Unity's Destroy removes them at the end of
            // the frame, so the old rows are still attached while the new ones are added.
            for (int i = _listingContent.childCount - 1; i >= 0; i--)
                Destroy(_listingContent.GetChild(i).gameObject);

            // Credits are read once per render. Example: with 500 credits, a listing priced 750
            // gets a disabled Buy button, while one priced 500 stays enabled.
            int credits = InventoryManager.Instance != null ? InventoryManager.Instance.GetTotalCredits() : 0;
            foreach (var listing in _listings)
            {
                var def = ItemDatabase.GetItem(listing.DefinitionId);
                // Each row's callback captures its own listing, so Buy acts on the row that was
                // clicked.
                var target = listing;
                var btn = CreateRow(_listingContent, listing.DefinitionId,
                    $"{(def != null ? def.Name : "#" + listing.DefinitionId)} x{listing.Units}",
                    $"{listing.PriceCredits} Cr", "Buy", () => OnBuyClicked(target));
                btn.interactable = credits >= listing.PriceCredits;
            }
        }

        private void OnBuyClicked(StoreListingDto listing)
        {
            var igm = InventoryManager.Instance;
            if (igm == null)
                return;
            // Credits are checked again because they may have changed since the row was rendered.
            if (igm.GetTotalCredits() < listing.PriceCredits)
            {
                SetStatus("Not enough credits.");
                return;
            }
            SetStatus("Buying…");
            // Sends the listing's definition id and its whole unit count. The status stays
            // "Buying…" until OnPurchaseResultPayload replaces it.
            igm.SendPurchaseStoreItem(listing.DefinitionId, listing.Units);
        }

        // ---------------------------------------------------------------
        // Sell tab
        // ---------------------------------------------------------------

        private bool CanStage(ItemInstance item)
        {
            // Rejects null, the galactic credit item, and any stack whose InstanceId is already
            // staged, so a stack cannot enter one batch twice.
            return item != null
                && item.DefinitionId != InventoryManager.GalacticCreditDefinitionId
                && _staged.All(s => s.InstanceId != item.InstanceId);
        }

        private void OnItemStaged(ItemInstance item)
        {
            // Handed to the drop zone as its OnItemStaged callback, and it re-checks the same rule
            // the zone receives as CanStageItem.
            if (!CanStage(item))
                return;
            _staged.Add(item);
            SetStatus(string.Empty);
            RenderSell();
        }

        /// <summary>Expected payout: each stack's definition value times its units.</summary>
        private static int ExpectedCredits(IEnumerable<ItemInstance> items)
        {
            // Each stack is rounded on its own with Mathf.RoundToInt, so the total can differ from
            // rounding the sum. A quantity of 0 or less counts as 1: BaseValue 20 with quantity 0
            // adds 20. Unknown definitions add nothing.
            int total = 0;
            foreach (var item in items)
            {
                var def = ItemDatabase.GetItem(item.DefinitionId);
                if (def != null)
                    total += Mathf.RoundToInt(def.BaseValue * Math.Max(1, item.Quantity));
            }
            return total;
        }

        private void RenderSell()
        {
            if (_stagedContent == null)
                return;
            for (int i = _stagedContent.childCount - 1; i >= 0; i--)
                Destroy(_stagedContent.GetChild(i).gameObject);
            for (int i = _sellableContent.childCount - 1; i >= 0; i--)
                Destroy(_sellableContent.GetChild(i).gameObject);

            foreach (var item in _staged)
            {
                var target = item;
                // Remove deletes this exact staged entry and rebuilds both sell lists.
                CreateRow(_stagedContent, item.DefinitionId, ItemLabel(item), string.Empty, "Remove", () => {
                    _staged.Remove(target);
                    RenderSell();
                });
            }

            var igm = InventoryManager.Instance;
            if (igm?.Items != null)
            {
                foreach (var item in igm.Items)
                {
                    // The sellable list shows only non-empty stacks that the drop zone's own
                    // CanAcceptItem allows.
                    if (item == null || item.Quantity <= 0 || !_sellZone.CanAcceptItem(item))
                        continue;
                    var target = item;
                    CreateRow(_sellableContent, item.DefinitionId, ItemLabel(item), string.Empty, "Add",
                        () => _sellZone.OnItemDropped(target));
                }
            }

            // While a sale is pending, Sell stays disabled even with stacks staged, and the total
            // is recomputed from the current staging.
            bool busy = !string.IsNullOrEmpty(_pendingSellRequestId);
            _sellTotalText.text = $"Total: {ExpectedCredits(_staged)} Cr";
            _sellBtn.interactable = _staged.Count > 0 && !busy;
        }

        private static string ItemLabel(ItemInstance item)
        {
            var def = ItemDatabase.GetItem(item.DefinitionId);
            // Falls back to "#" plus the definition id when the database has no definition,
            // matching the Buy row naming.
            return $"{(def != null ? def.Name : "#" + item.DefinitionId)} x{item.Quantity}";
        }

        private void OnSellClicked()
        {
            var igm = InventoryManager.Instance;
            // Ignores clicks when nothing is staged or a previous sale has not been answered.
            if (igm == null || _staged.Count == 0 || !string.IsNullOrEmpty(_pendingSellRequestId))
                return;
            // The staged stacks are sent together with the locally computed payout. A null id
            // means nothing was sent, and then Sell stays enabled.
            _pendingSellRequestId = igm.SendSellStoreItemsBatch(_staged, ExpectedCredits(_staged));
            SetStatus(_pendingSellRequestId != null ? "Selling…" : "Could not sell these items here.");
            RenderSell();
        }

        // ---------------------------------------------------------------
        // UI
        // ---------------------------------------------------------------

        private Button CreateRow(Transform parent, int definitionId, string label, string price, string actionLabel, Action onAction)
        {
            // Row objects are named after the definition id, so several rows can share one name.
            Transform row = ServiceUIHelper.CreateItemRow(parent, "Row_" + definitionId, definitionId, label, 38f);

            // Only Buy rows pass a price; Sell rows pass an empty string and get no price column.
            if (!string.IsNullOrEmpty(price))
            {
                var priceText = ServiceUIHelper.CreateText(row, price, 15, new Color(1f, 0.88f, 0.35f, 1f));
                priceText.alignment = TextAlignmentOptions.Right;
                priceText.gameObject.AddComponent<LayoutElement>().preferredWidth = 90f;
            }

            var btn = ServiceUIHelper.CreateButton(row, "ActionBtn", actionLabel, new Vector2(80f, 30f), onAction);
            var btnLayout = btn.gameObject.AddComponent<LayoutElement>();
            btnLayout.preferredWidth = 80f;
            btnLayout.preferredHeight = 30f;
            // The button is returned so callers can set interactable, as RenderListings does for
            // affordability.
            return btn;
        }

        private static Transform CreateList(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var content = ServiceUIHelper.CreateScrollView(parent, name, Vector2.zero);
            // The anchors and offsets go on the object two levels above the returned content,
            // which this code treats as the scroll view's root.
            var scrollRt = content.transform.parent.parent.GetComponent<RectTransform>();
            scrollRt.anchorMin = anchorMin;
            scrollRt.anchorMax = anchorMax;
            scrollRt.offsetMin = offsetMin;
            scrollRt.offsetMax = offsetMax;
            var vLayout = content.AddComponent<VerticalLayoutGroup>();
            vLayout.spacing = 4f;
            vLayout.padding = new RectOffset(4, 4, 4, 4);
            vLayout.childControlWidth = true;
            // Width is driven by the layout while each row keeps its own height. The
            // ContentSizeFitter then grows the content to fit its rows so the scroll view can
            // scroll.
            vLayout.childControlHeight = false;
            vLayout.childForceExpandWidth = true;
            vLayout.childForceExpandHeight = false;
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return content.transform;
        }

        private static GameObject CreateTabPanel(Transform parent, string name)
        {
            // Stretches to fill the tab content area. Both panels are stacked there, and SetTab
            // decides which one is active.
            var panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            var rt = panel.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return panel;
        }

        private void CreateUI()
        {
            try
            {
                _canvasRoot = ServiceUIHelper.CreateCanvas("StoreCanvas");
                // The canvas is parented to this object, so it persists with it through scene
                // loads.
                _canvasRoot.transform.SetParent(transform);
                _windowRoot = ServiceUIHelper.CreatePanel(_canvasRoot.transform, "StorePanel", new Vector2(760f, 620f), ServiceUIHelper.PanelColor);
                var outline = _windowRoot.AddComponent<Outline>();
                outline.effectColor = ServiceUIHelper.PanelOutline;
                outline.effectDistance = new Vector2(2, -2);
                ServiceUIHelper.CreateWindowChrome(_windowRoot, "Store", ServiceUIHelper.AccentColor, CloseWindow);

                _tabBar = Win11WindowChrome.BuildTabStrip(_windowRoot, out RectTransform tabContent);
                _buyTabBtn = _tabBar.AddTab("Buy", () => SetTab(false));
                _sellTabBtn = _tabBar.AddTab("Sell", OnSellTabClicked);

                _buyPanel = CreateTabPanel(tabContent, "BuyPanel");
                _listingContent = CreateList(_buyPanel.transform, "ListingScroll", Vector2.zero, Vector2.one,
                    new Vector2(12f, 44f), new Vector2(-12f, -8f));

                // Sell panel layout: the staged drop zone fills the right half and the sellable
                // list the left half. Both start 92 units above the bottom to leave room for the
                // total and the Sell button at 50.
                _sellPanel = CreateTabPanel(tabContent, "SellPanel");
                var zone = new GameObject("SellDropZone", typeof(RectTransform), typeof(Image));
                zone.transform.SetParent(_sellPanel.transform, false);
                var zoneRt = zone.GetComponent<RectTransform>();
                zoneRt.anchorMin = new Vector2(0.5f, 0f);
                zoneRt.anchorMax = new Vector2(1f, 1f);
                zoneRt.offsetMin = new Vector2(6f, 92f);
                zoneRt.offsetMax = new Vector2(-12f, -8f);
                zone.GetComponent<Image>().color = new Color(0.12f, 0.18f, 0.14f, 0.85f);
                _sellZone = zone.AddComponent<StoreSellDropZone>();
                // Matches the Image color set above, giving the zone this as its normal color.
                _sellZone.SetNormalColor(new Color(0.12f, 0.18f, 0.14f, 0.85f));
                // The zone decides through these callbacks, so staging rules live in CanStage and
                // staging effects in OnItemStaged.
                _sellZone.CanStageItem = CanStage;
                _sellZone.OnItemStaged = OnItemStaged;
                var hint = ServiceUIHelper.CreateText(zone.transform, "Drop items here to sell", 13, new Color(0.7f, 0.78f, 0.86f, 1f));
                hint.alignment = TextAlignmentOptions.Center;
                // The hint ignores raycasts so pointer events over it reach the drop zone
                // underneath.
                hint.raycastTarget = false;
                var hintRt = hint.rectTransform;
                hintRt.anchorMin = new Vector2(0f, 1f);
                hintRt.anchorMax = new Vector2(1f, 1f);
                hintRt.pivot = new Vector2(0.5f, 1f);
                hintRt.sizeDelta = new Vector2(0f, 22f);
                // The top offset of 24 keeps the staged list below the 22-unit hint at the top of
                // the zone.
                _stagedContent = CreateList(zone.transform, "StagedScroll", Vector2.zero, Vector2.one,
                    new Vector2(4f, 4f), new Vector2(-4f, -24f));
                _sellableContent = CreateList(_sellPanel.transform, "SellableScroll", Vector2.zero, new Vector2(0.5f, 1f),
                    new Vector2(12f, 92f), new Vector2(-6f, -8f));

                _sellTotalText = ServiceUIHelper.CreateText(_sellPanel.transform, string.Empty, 16, new Color(1f, 0.88f, 0.35f, 1f));
                _sellTotalText.alignment = TextAlignmentOptions.Left;
                var totalRt = _sellTotalText.rectTransform;
                totalRt.anchorMin = new Vector2(0f, 0f);
                totalRt.anchorMax = new Vector2(1f, 0f);
                totalRt.pivot = new Vector2(0f, 0f);
                totalRt.offsetMin = new Vector2(16f, 50f);
                totalRt.offsetMax = new Vector2(-140f, 84f);
                _sellBtn = ServiceUIHelper.CreateButton(_sellPanel.transform, "SellBtn", "Sell", new Vector2(110f, 34f), OnSellClicked);
                var sellRt = _sellBtn.GetComponent<RectTransform>();
                sellRt.anchorMin = sellRt.anchorMax = new Vector2(1f, 0f);
                sellRt.pivot = new Vector2(1f, 0f);
                sellRt.anchoredPosition = new Vector2(-12f, 50f);

                // The status line belongs to the window root, not to a tab panel, so it stays
                // visible on both tabs.
                _statusText = ServiceUIHelper.CreateText(_windowRoot.transform, string.Empty, 14, new Color(0.7f, 0.78f, 0.86f, 1f));
                _statusText.alignment = TextAlignmentOptions.Left;
                var statusRt = _statusText.rectTransform;
                statusRt.anchorMin = new Vector2(0f, 0f);
                statusRt.anchorMax = new Vector2(1f, 0f);
                statusRt.pivot = new Vector2(0f, 0f);
                statusRt.offsetMin = new Vector2(16f, 12f);
                statusRt.offsetMax = new Vector2(-16f, 36f);

                ServiceUIHelper.CreateResizeHandle(_windowRoot.transform, WindowResizeHandler.ResizeCorner.BottomRight, "ResizeRight");
                // Set only after every element was built; an exception leaves it false, and the
                // next OpenWindow calls CreateUI again.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[StoreUI] CreateUI Error: {ex}");
            }
        }
    }
}

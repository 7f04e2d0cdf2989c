/*
 * Runs the client side of a player-to-player trade as one persistent component that builds all of
 * its UI in code. EnsureSubscribed hooks the trade client's events. An invite builds a popup whose
 * buttons send the reply back, while each session packet replaces the stored state, opens the
 * window and redraws everything from that state. Lock, Confirm, Add and Remove only send requests;
 * the display changes when the server's next packet arrives. An inactive packet or
 * EndActiveTradeSession clears the state and hides both windows, and inventory changes redraw only
 * the inventory column while the window is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Services.Crafting;
using VelteDor.Client.UI;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.Trading
{
    /// <summary>
    /// Player-to-player trade: the invite popup for the invitee and the session window where both
    /// sides put item stacks on offer, lock and confirm. The server owns the session; every change
    /// arrives as a TradeSessionStatePacket.
    /// </summary>
    public class TradeSessionUI : MonoBehaviour
    {
        /// <summary>
        /// Backing field for the lazy singleton; Awake and OnDestroy keep it pointing at the one
        /// live component.
        /// </summary>
        private static TradeSessionUI _instance;
        public static TradeSessionUI Instance
        {
            get
            {
                // First access builds a host object that survives scene loads. AddComponent runs
                // Awake at once, which already assigns _instance, so the assignment below stores
                // the same reference.
                if (_instance == null)
                {
                    var go = new GameObject("TradeSessionUI");
                    _instance = go.AddComponent<TradeSessionUI>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>True while the server reports an active session; ship movement is held meanwhile.</summary>
        public static bool IsTradeSessionActive => _instance != null && _instance._session != null && _instance._session.Active;

        /// <summary>
        /// Last packet received from the server, or null when there is no session; every render and
        /// button handler reads from it.
        /// </summary>
        private TradeSessionStatePacket _session;
        /// <summary>
        /// These two flags keep each event handler from being added twice and let OnDestroy remove
        /// only what was added.
        /// </summary>
        private bool _subscribed;
        private bool _inventorySubscribed;
        /// <summary>
        /// Built once by CreateUI and then shown or hidden rather than rebuilt.
        /// </summary>
        private GameObject _canvasRoot;
        private GameObject _windowRoot;
        private TextMeshProUGUI _titleText;
        private TextMeshProUGUI _statusText;
        private Transform _selfOfferContent;
        private Transform _partnerOfferContent;
        private Transform _inventoryContent;
        private Button _lockBtn;
        private Button _confirmBtn;
        /// <summary>
        /// The invite popup's canvas, separate from the session window and null whenever no popup
        /// is shown.
        /// </summary>
        private GameObject _inviteCanvas;

        private void Awake()
        {
            // A second copy destroys its own object so the first instance keeps handling events.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        private void OnDestroy()
        {
            if (_subscribed && TradeClient.Instance != null)
            {
                TradeClient.Instance.OnInviteReceived -= OnInviteReceived;
                TradeClient.Instance.OnSessionState -= OnSessionState;
            }
            if (_inventorySubscribed && InventoryManager.Instance != null)
                InventoryManager.Instance.OnInventoryUpdated -= OnInventoryUpdated;
            // The check keeps a destroyed duplicate from clearing the reference held by the live
            // instance.
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Subscribes once to invites and session states; safe to call repeatedly. Each call makes
        /// sure the current network client has the trade handlers (a new one follows a return to login).
        /// </summary>
        public void EnsureSubscribed()
        {
            if (TradeClient.Instance == null)
                return;
            // This runs before the early return so a replaced network client still gets its
            // handlers, even though the event subscriptions below are only made once.
            TradeClient.Instance.EnsureHandlers();
            if (_subscribed)
                return;
            TradeClient.Instance.OnInviteReceived += OnInviteReceived;
            TradeClient.Instance.OnSessionState += OnSessionState;
            _subscribed = true;
        }

        /// <summary>
        /// Drops the session and closes its windows. With notifyServer the server is told the trade
        /// is cancelled; a lost connection passes false.
        /// </summary>
        public static void EndActiveTradeSession(bool notifyServer)
        {
            if (_instance == null)
                return;
            // The session is read before being cleared so the cancel request can still carry its
            // id, and a cancel is only sent for a session still marked active.
            var session = _instance._session;
            if (notifyServer && session != null && session.Active)
                TradeClient.Instance?.CancelTrade(session.SessionId);
            _instance._session = null;
            _instance.HideInvitePopup();
            _instance.CloseWindow();
        }

        private void OnInviteReceived(TradeInviteNotify notify)
        {
            if (notify == null)
                return;
            // Only one popup exists at a time, so a newer invite replaces the older one without
            // replying to it.
            HideInvitePopup();

            _inviteCanvas = ServiceUIHelper.CreateCanvas("TradeInviteCanvas");
            _inviteCanvas.transform.SetParent(transform);
            var panel = ServiceUIHelper.CreatePanel(_inviteCanvas.transform, "InvitePanel", new Vector2(460f, 200f), ServiceUIHelper.PanelColor);
            // The id is copied into a local so all three button callbacks capture this invite's
            // value.
            var inviteId = notify.InviteId;
            // Closing the popup through its window chrome counts as declining.
            ServiceUIHelper.CreateWindowChrome(panel, "Trade Invite", ServiceUIHelper.AccentColor, () => ReplyToInvite(inviteId, false));

            var text = ServiceUIHelper.CreateText(panel.transform, $"{notify.FromPlayerName} wants to trade with you.", 20, Color.white);
            text.alignment = TextAlignmentOptions.Center;
            var textRt = text.rectTransform;
            // The message spans the middle band of the panel, from 22% to 82% of its height, inset
            // 16 on each side and 36 from the top.
            textRt.anchorMin = new Vector2(0f, 0.22f);
            textRt.anchorMax = new Vector2(1f, 0.82f);
            textRt.offsetMin = new Vector2(16f, 0f);
            textRt.offsetMax = new Vector2(-16f, -36f);

            var acceptBtn = ServiceUIHelper.CreateButton(panel.transform, "AcceptBtn", "Accept", new Vector2(140f, 36f),
                () => ReplyToInvite(inviteId, true));
            CraftingUiLayoutExtensions.ApplyTradeInviteButtonLayout(acceptBtn.GetComponent<RectTransform>(), true);
            var declineBtn = ServiceUIHelper.CreateButton(panel.transform, "DeclineBtn", "Decline", new Vector2(140f, 36f),
                () => ReplyToInvite(inviteId, false));
            CraftingUiLayoutExtensions.ApplyTradeInviteButtonLayout(declineBtn.GetComponent<RectTransform>(), false);

            ServiceUIHelper.NotifyWindowOpened(_inviteCanvas);
        }

        private void ReplyToInvite(Guid inviteId, bool accept)
        {
            // The popup is removed before the reply is sent, so the popup closes whether or not a
            // trade client exists.
            HideInvitePopup();
            TradeClient.Instance?.ReplyToInvite(inviteId, accept);
        }

        private void HideInvitePopup()
        {
            if (_inviteCanvas == null)
                return;
            ServiceUIHelper.NotifyWindowClosed(_inviteCanvas);
            Destroy(_inviteCanvas);
            _inviteCanvas = null;
        }

        private void OnSessionState(TradeSessionStatePacket state)
        {
            if (state == null)
                return;
            // Any session news answers the invites this player sent.
            TradingUI.ClearPendingInvitesIfOpen();

            // An inactive packet always clears the state and closes the window. The end reason is
            // shown only when the packet's id matches the session held here; for example, an end
            // notice for an older session closes silently.
            if (!state.Active)
            {
                bool wasOurs = _session != null && _session.SessionId == state.SessionId;
                _session = null;
                CloseWindow();
                if (wasOurs && !string.IsNullOrEmpty(state.EndReason))
                    ConnectionNotice.Show(state.EndReason);
                return;
            }

            // An active session makes any pending invite moot, so the popup is removed before the
            // window opens.
            HideInvitePopup();
            _session = state;
            OpenWindow();
            // Each packet rebuilds all three columns, the buttons and the status text from
            // scratch.
            Refresh();
        }

        private void OnInventoryUpdated()
        {
            // Inventory changes are ignored while the window is hidden; the next Refresh redraws
            // the column anyway.
            if (_windowRoot != null && _windowRoot.activeSelf)
                RenderInventory();
        }

        private void OpenWindow()
        {
            if (_windowRoot == null)
                CreateUI();
            // CreateUI catches its own exceptions, so the panel may still be missing here and the
            // method simply gives up.
            if (_windowRoot == null)
                return;
            // The inventory subscription is made on first open and kept until the component is
            // destroyed.
            if (!_inventorySubscribed && InventoryManager.Instance != null)
            {
                InventoryManager.Instance.OnInventoryUpdated += OnInventoryUpdated;
                _inventorySubscribed = true;
            }
            // The opened notification is sent only on a hidden-to-visible change, keeping it
            // paired with the closed notification in CloseWindow.
            if (!_windowRoot.activeSelf)
            {
                _canvasRoot.SetActive(true);
                _windowRoot.SetActive(true);
                ServiceUIHelper.NotifyWindowOpened(_canvasRoot);
            }
        }

        private void CloseWindow()
        {
            // Returns without notifying when the window was never built or is already hidden, so
            // closes are not reported twice.
            if (_windowRoot == null || !_windowRoot.activeSelf)
                return;
            _windowRoot.SetActive(false);
            _canvasRoot.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
        }

        private void Refresh()
        {
            if (_session == null || _windowRoot == null)
                return;

            _titleText.text = $"Trade with {_session.PartnerPlayerName}";
            RenderOffer(_selfOfferContent, _session.SelfOffer, true);
            RenderOffer(_partnerOfferContent, _session.PartnerOffer, false);
            RenderInventory();

            // The lock button toggles its label with the lock state and is disabled once this side
            // has confirmed. Confirm needs both sides locked and no confirmation yet; for example,
            // locked self and an unlocked partner leave it disabled.
            SetButtonLabel(_lockBtn, _session.SelfLocked ? "Unlock" : "Lock");
            _lockBtn.interactable = !_session.SelfConfirmed;
            _confirmBtn.interactable = _session.SelfLocked && _session.PartnerLocked && !_session.SelfConfirmed;

            // Each side's status uses precedence confirmed, then locked, then choosing.
            string partner = _session.PartnerConfirmed ? "confirmed" : _session.PartnerLocked ? "locked" : "choosing";
            string self = _session.SelfConfirmed ? "confirmed" : _session.SelfLocked ? "locked" : "choosing";
            _statusText.text = $"You: {self}   {_session.PartnerPlayerName}: {partner}";
        }

        private static void SetButtonLabel(Button button, string label)
        {
            var text = button != null ? button.GetComponentInChildren<TextMeshProUGUI>() : null;
            if (text != null)
                text.text = label;
        }

        private void RenderOffer(Transform content, List<TradeOfferItemDto> offer, bool own)
        {
            // Existing rows are destroyed child by child. Destroy takes effect at the end of the
            // frame, so the backward loop still visits every child.
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);
            if (offer == null)
                return;
            foreach (var item in offer)
            {
                if (item == null)
                    continue;
                // The stack id is copied per row so each Remove callback targets its own stack.
                string stackId = item.StackId;
                // Only rows on this side's own offer get a Remove button, and only while unlocked.
                // A null label produces no button, so the partner's rows never get one.
                CreateItemRow(content, item.DefinitionId, item.Quantity,
                    own && !_session.SelfLocked ? "Remove" : null,
                    () => TradeClient.Instance?.UpdateOffer(_session.SessionId, stackId, false));
            }
        }

        /// <summary>Own stacks in reachable storage that are not on offer yet.</summary>
        private void RenderInventory()
        {
            if (_inventoryContent == null)
                return;
            for (int i = _inventoryContent.childCount - 1; i >= 0; i--)
                Destroy(_inventoryContent.GetChild(i).gameObject);
            var igm = InventoryManager.Instance;
            if (_session == null || igm?.Items == null)
                return;

            // A missing offer counts as empty. Inventory stacks are matched against the offered
            // stack ids by their InstanceId.
            var offered = new HashSet<string>((_session.SelfOffer ?? new List<TradeOfferItemDto>()).Select(o => o.StackId));
            foreach (var item in igm.Items)
            {
                // Skips null rows, empty stacks, stacks already on offer, and stacks whose storage
                // is not reachable right now.
                if (item == null || item.Quantity <= 0 || offered.Contains(item.InstanceId) || !igm.IsStorageAccessible(item.StorageId))
                    continue;
                string stackId = item.InstanceId;
                CreateItemRow(_inventoryContent, item.DefinitionId, item.Quantity,
                    _session.SelfLocked ? null : "Add",
                    () => TradeClient.Instance?.UpdateOffer(_session.SessionId, stackId, true));
            }
        }

        private void CreateItemRow(Transform parent, int definitionId, int quantity, string actionLabel, Action onAction)
        {
            // An unknown definition falls back to its number, so id 42 with quantity 3 reads "#42
            // x3".
            ItemDefinition def = ItemDatabase.GetItem(definitionId);
            Transform row = ServiceUIHelper.CreateItemRow(parent, "Item_" + definitionId, definitionId,
                $"{(def != null ? def.Name : "#" + definitionId)} x{quantity}", 34f);

            if (actionLabel == null)
                return;
            var btn = ServiceUIHelper.CreateButton(row, "ActionBtn", actionLabel, new Vector2(70f, 26f), onAction);
            // A LayoutElement pins the button at 70 by 26 so the row's layout does not stretch or
            // shrink it.
            var btnLayout = btn.gameObject.AddComponent<LayoutElement>();
            btnLayout.preferredWidth = 70f;
            btnLayout.preferredHeight = 26f;
        }

        private void OnLockClicked()
        {
            // Requests the opposite of the current lock state; the label flips when the server
            // answers.
            if (_session != null)
                TradeClient.Instance?.SetLocked(_session.SessionId, !_session.SelfLocked);
        }

        private void OnConfirmClicked()
        {
            // Repeats the button's enable rule so a stale click cannot send a confirm before both
            // sides are locked.
            if (_session != null && _session.SelfLocked && _session.PartnerLocked)
                TradeClient.Instance?.ConfirmTrade(_session.SessionId);
        }

        private Transform CreateColumn(string title, float anchorMinX, float anchorMaxX)
        {
            // The header sits in the column's horizontal band, 72 to 96 units below the window top
            // and inset 12 on each side.
            var header = ServiceUIHelper.CreateText(_windowRoot.transform, title, 15, new Color(0.7f, 0.78f, 0.86f, 1f));
            header.alignment = TextAlignmentOptions.Left;
            var headerRt = header.rectTransform;
            headerRt.anchorMin = new Vector2(anchorMinX, 1f);
            headerRt.anchorMax = new Vector2(anchorMaxX, 1f);
            headerRt.pivot = new Vector2(0.5f, 1f);
            headerRt.offsetMin = new Vector2(12f, -96f);
            headerRt.offsetMax = new Vector2(-12f, -72f);

            var content = ServiceUIHelper.CreateScrollView(_windowRoot.transform, "Scroll_" + title, Vector2.zero);
            // The RectTransform two levels above the returned content is the one sized here to
            // fill the column.
            var scrollRt = content.transform.parent.parent.GetComponent<RectTransform>();
            scrollRt.anchorMin = new Vector2(anchorMinX, 0f);
            scrollRt.anchorMax = new Vector2(anchorMaxX, 1f);
            // The list leaves 64 units at the bottom for the status line and buttons, and 100 at
            // the top for the title and header.
            scrollRt.offsetMin = new Vector2(12f, 64f);
            scrollRt.offsetMax = new Vector2(-12f, -100f);
            var vLayout = content.AddComponent<VerticalLayoutGroup>();
            vLayout.spacing = 4f;
            vLayout.padding = new RectOffset(4, 4, 4, 4);
            // Rows take the column width but keep their own height. The size fitter then grows the
            // content to the rows' total height so the list can scroll.
            vLayout.childControlWidth = true;
            vLayout.childControlHeight = false;
            vLayout.childForceExpandWidth = true;
            vLayout.childForceExpandHeight = false;
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return content.transform;
        }

        private void CreateUI()
        {
            try
            {
                _canvasRoot = ServiceUIHelper.CreateCanvas("TradeSessionCanvas");
                _canvasRoot.transform.SetParent(transform);
                _windowRoot = ServiceUIHelper.CreatePanel(_canvasRoot.transform, "TradeSessionPanel", new Vector2(900f, 560f), ServiceUIHelper.PanelColor);
                var outline = _windowRoot.AddComponent<Outline>();
                outline.effectColor = ServiceUIHelper.PanelOutline;
                outline.effectDistance = new Vector2(2, -2);
                // Closing the window by its chrome cancels the trade and notifies the server, the
                // same as the Cancel button.
                ServiceUIHelper.CreateWindowChrome(_windowRoot, "Trade", ServiceUIHelper.AccentColor, () => EndActiveTradeSession(true));

                _titleText = ServiceUIHelper.CreateText(_windowRoot.transform, string.Empty, 18, Color.white);
                _titleText.alignment = TextAlignmentOptions.Left;
                var titleRt = _titleText.rectTransform;
                titleRt.anchorMin = new Vector2(0f, 1f);
                titleRt.anchorMax = new Vector2(1f, 1f);
                titleRt.pivot = new Vector2(0.5f, 1f);
                titleRt.anchoredPosition = new Vector2(0f, -42f);
                titleRt.sizeDelta = new Vector2(-24f, 26f);

                // The three columns split the window into equal thirds: inventory, own offer and
                // partner offer.
                _inventoryContent = CreateColumn("Your items", 0f, 1f / 3f);
                _selfOfferContent = CreateColumn("Your offer", 1f / 3f, 2f / 3f);
                _partnerOfferContent = CreateColumn("Their offer", 2f / 3f, 1f);

                _statusText = ServiceUIHelper.CreateText(_windowRoot.transform, string.Empty, 15, new Color(0.7f, 0.78f, 0.86f, 1f));
                _statusText.alignment = TextAlignmentOptions.Left;
                var statusRt = _statusText.rectTransform;
                statusRt.anchorMin = new Vector2(0f, 0f);
                statusRt.anchorMax = new Vector2(1f, 0f);
                statusRt.pivot = new Vector2(0f, 0f);
                statusRt.offsetMin = new Vector2(16f, 16f);
                // The right inset of 340 clears the button row, which reaches 16 + 108 × 2 + 100 =
                // 332 units from the right edge.
                statusRt.offsetMax = new Vector2(-340f, 48f);

                _lockBtn = ServiceUIHelper.CreateButton(_windowRoot.transform, "LockBtn", "Lock", new Vector2(100f, 34f), OnLockClicked);
                _confirmBtn = ServiceUIHelper.CreateButton(_windowRoot.transform, "ConfirmBtn", "Confirm", new Vector2(100f, 34f), OnConfirmClicked);
                var cancelBtn = ServiceUIHelper.CreateButton(_windowRoot.transform, "CancelBtn", "Cancel", new Vector2(100f, 34f), () => EndActiveTradeSession(true));
                // Buttons are placed right to left from the bottom-right corner, 108 apart (100
                // wide plus an 8 gap): Cancel at -16, Confirm at -124 and Lock at -232.
                float x = -16f;
                foreach (var btn in new[] { cancelBtn, _confirmBtn, _lockBtn })
                {
                    var rt = btn.GetComponent<RectTransform>();
                    rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                    rt.pivot = new Vector2(1f, 0f);
                    rt.anchoredPosition = new Vector2(x, 16f);
                    x -= 108f;
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, and whatever was built before it stays in place.
                Debug.LogError($"[TradeSessionUI] CreateUI Error: {ex}");
            }
        }
    }
}

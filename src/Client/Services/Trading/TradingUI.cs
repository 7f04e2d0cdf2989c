/*
 * Shows a window that lists other players near the current service station and lets the user send
 * them trade invites. A lazily created, persistent singleton builds the UI on first open and
 * subscribes once to TradeClient for nearby-player replies and invite denials. While the window is
 * visible, Update asks for the nearby list every 3 seconds of unscaled time, and each reply
 * replaces the cached list and rebuilds the rows, filtered by the search text. A set of player ids
 * with invites in flight marks their buttons as sent. That set is emptied on a denial, on close,
 * or by ClearPendingInvitesIfOpen. Closing also ends any active trade session and notifies the
 * server.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Localization;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.Trading
{
    /// <summary>
    /// Trading Service UI - Entry point for trading with other players near a service station
    /// </summary>
    public class TradingUI : MonoBehaviour
    {
        private static TradingUI _instance;
        /// <summary>
        /// Reading Instance creates a persistent GameObject when none exists, so any code that must
        /// not create the window should use IsCreated or the field instead.
        /// </summary>
        public static TradingUI Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("TradingUI");
                    _instance = go.AddComponent<TradingUI>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Checks the field directly, so it never creates an instance.
        /// </summary>
        public static bool IsCreated => _instance != null;

        public static void Show()
        {
            Instance.OpenWindow();
        }

        public static void Hide()
        {
            // Closes only an existing window and never creates one just to hide it.
            if (IsCreated) Instance.CloseWindow();
        }

        /// <summary>
        /// The full, unfiltered server reply; the search filter is applied each time the rows are
        /// rebuilt.
        /// </summary>
        private readonly List<TradePlayerDto> _allPlayers = new();
        /// <summary>
        /// Player ids whose invite is in flight. Their buttons show the sent state and are
        /// disabled. The set is only ever cleared as a whole, never one player at a time.
        /// </summary>
        private readonly HashSet<int> _pendingInviteTargets = new();

        private GameObject _windowRoot;
        private GameObject _canvasRoot;
        private Transform _listContent;
        private TMP_InputField _searchInput;
        private TextMeshProUGUI _statusText;

        private bool _isInitialized;
        private bool _subscribed;
        /// <summary>
        /// Compared with Time.unscaledTime, so polling keeps going when timeScale is 0.
        /// </summary>
        private float _nextRefreshTime;

        private void Awake()
        {
            // A second component, for example one added in a scene, destroys its own GameObject
            // and keeps the first instance.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        private void Update()
        {
            // Polling stops while the window is hidden or not yet built.
            if (_windowRoot == null || !_windowRoot.activeSelf)
                return;

            if (Time.unscaledTime >= _nextRefreshTime)
            {
                // The next refresh is scheduled before the request goes out; a check at t = 10.2
                // schedules the next one for t = 13.2.
                _nextRefreshTime = Time.unscaledTime + 3.0f;
                RequestNearbyPlayers();
            }
        }

        public void OpenWindow()
        {
            // CreateUI sets _isInitialized only when it succeeds, so a failed build is tried again
            // on the next open.
            if (!_isInitialized) CreateUI();
            // The _subscribed flag stops repeated opens from stacking duplicate event handlers.
            EnsureSubscribed();
            TradeSessionUI.Instance.EnsureSubscribed();

            if (_windowRoot != null)
                _windowRoot.SetActive(true);

            ServiceUIHelper.NotifyWindowOpened(_canvasRoot);
            RequestNearbyPlayers();
            // Resets the timer after the request just made, so Update doesn't send a second
            // request right away.
            _nextRefreshTime = Time.unscaledTime + 3.0f;
        }

        public void CloseWindow()
        {
            // Pending invites are forgotten and any active trade session is ended with a server
            // notification before the window hides.
            _pendingInviteTargets.Clear();
            TradeSessionUI.EndActiveTradeSession(notifyServer: true);
            if (_windowRoot != null)
                _windowRoot.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
        }

        private void EnsureSubscribed()
        {
            if (_subscribed) return;
            // The client's handlers are ensured before this window subscribes to its events.
            TradeClient.Instance.EnsureHandlers();
            TradeClient.Instance.OnNearbyPlayersReceived += OnNearbyPlayersReceived;
            TradeClient.Instance.OnInviteDenied += OnInviteDenied;
            _subscribed = true;
        }

        private void OnDestroy()
        {
            if (_subscribed && TradeClient.Instance != null)
            {
                TradeClient.Instance.OnNearbyPlayersReceived -= OnNearbyPlayersReceived;
                TradeClient.Instance.OnInviteDenied -= OnInviteDenied;
            }
        }

        private void RequestNearbyPlayers()
        {
            var inventory = InventoryManager.Instance;
            // With no current service station, no request is sent; the list is emptied and the
            // user is told to move to a station.
            if (inventory == null || string.IsNullOrEmpty(inventory.CurrentServiceProviderId))
            {
                SetStatus(Loc.Get("trading.status.move_station"));
                _allPlayers.Clear();
                RefreshPlayerList();
                return;
            }

            // This loading status stays until OnNearbyPlayersReceived replaces it.
            SetStatus(Loc.Get("trading.status.loading"));
            TradeClient.Instance.RequestNearbyPlayers(inventory.CurrentServiceProviderId);
        }

        private void OnNearbyPlayersReceived(List<TradePlayerDto> players, string error)
        {
            // The reply replaces the cache rather than merging into it; a null list with an error
            // leaves it empty.
            _allPlayers.Clear();
            if (players != null)
                _allPlayers.AddRange(players);

            // An error message takes priority over the player count. Otherwise, 3 players replace
            // "{count}" with "3".
            if (!string.IsNullOrEmpty(error))
                SetStatus(error);
            else if (_allPlayers.Count == 0)
                SetStatus(Loc.Get("trading.status.no_players"));
            else
                SetStatus(Loc.Get("trading.status.players_in_range").Replace("{count}", _allPlayers.Count.ToString()));

            RefreshPlayerList();
        }

        private void RefreshPlayerList()
        {
            if (_listContent == null) return;

            // Every existing row is destroyed in reverse index order before the current list is
            // rebuilt.
            for (var i = _listContent.childCount - 1; i >= 0; i--)
                Destroy(_listContent.GetChild(i).gameObject);

            // The query is read again on each rebuild, so typing and server replies both use the
            // latest text.
            var query = _searchInput != null ? _searchInput.text : string.Empty;
            foreach (var player in _allPlayers)
            {
                if (!MatchesSearch(player.PlayerName, query))
                    continue;

                CreatePlayerRow(player);
            }

            if (_listContent is RectTransform rect)
                LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
        }

        /// <summary>
        /// An empty or whitespace query matches everyone, and an empty name never matches a real
        /// query. Matching is a case-insensitive substring test, so "ann" matches "Joanna".
        /// </summary>
        private static bool MatchesSearch(string playerName, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return true;
            if (string.IsNullOrEmpty(playerName))
                return false;
            return playerName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void CreatePlayerRow(TradePlayerDto player)
        {
            // The row's LayoutElement fixes its height at 40, which the list's VerticalLayoutGroup
            // applies because it controls child height.
            var row = new GameObject($"Player_{player.PlayerId}", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(_listContent, false);
            var rowImage = row.GetComponent<Image>();
            rowImage.color = new Color(0.14f, 0.16f, 0.20f, 0.9f);
            rowImage.raycastTarget = false;

            var rowLayout = row.GetComponent<LayoutElement>();
            rowLayout.minHeight = 40f;
            rowLayout.preferredHeight = 40f;

            var layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 4, 4);
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.childControlWidth = true;
            layout.childControlHeight = true;

            var nameLabel = ServiceUIHelper.CreateText(row.transform, player.PlayerName, 18, Color.white);
            nameLabel.alignment = TextAlignmentOptions.Left;
            nameLabel.textWrappingMode = TextWrappingModes.NoWrap;
            nameLabel.overflowMode = TextOverflowModes.Ellipsis;
            nameLabel.raycastTarget = false;
            // The name label takes the leftover row width, with a minimum of 60, while the button
            // keeps a fixed 90.
            var labelLayout = nameLabel.gameObject.AddComponent<LayoutElement>();
            labelLayout.flexibleWidth = 1f;
            labelLayout.minWidth = 60f;
            labelLayout.preferredHeight = 32f;
            labelLayout.minHeight = 32f;

            // Copied into a local so the click lambda captures this row's id.
            var targetId = player.PlayerId;
            // A pending target gets the "sent" label, a disabled button and a gray fill instead of
            // the green one.
            var isPending = _pendingInviteTargets.Contains(targetId);
            var tradeLabel = isPending ? Loc.Get("trading.button.sent") : Loc.Get("trading.button.trade");
            var tradeBtn = ServiceUIHelper.CreateButton(row.transform, "TradeBtn", tradeLabel, new Vector2(90, 30), () => OnTradeClicked(targetId));
            tradeBtn.interactable = !isPending;
            var tradeBtnLayout = tradeBtn.gameObject.AddComponent<LayoutElement>();
            tradeBtnLayout.minWidth = 90f;
            tradeBtnLayout.preferredWidth = 90f;
            tradeBtnLayout.flexibleWidth = 0f;
            tradeBtnLayout.minHeight = 30f;
            tradeBtnLayout.preferredHeight = 30f;
            var tradeBtnLabel = tradeBtn.GetComponentInChildren<TextMeshProUGUI>();
            if (tradeBtnLabel != null)
            {
                tradeBtnLabel.textWrappingMode = TextWrappingModes.NoWrap;
                tradeBtnLabel.overflowMode = TextOverflowModes.Overflow;
                tradeBtnLabel.raycastTarget = false;
            }
            // Moved to the last sibling so the horizontal layout places the button to the right of
            // the name.
            tradeBtn.transform.SetAsLastSibling();

            var tradeImage = tradeBtn.GetComponent<Image>();
            if (tradeImage != null)
            {
                tradeImage.color = isPending
                    ? new Color(0.25f, 0.25f, 0.25f, 1f)
                    : new Color(0.1f, 0.45f, 0.25f, 1f);
                // The row image and labels ignore raycasts, so the button's image is what receives
                // clicks.
                tradeImage.raycastTarget = true;
            }
        }

        private void OnTradeClicked(int targetPlayerId)
        {
            var inventory = InventoryManager.Instance;
            // The station is checked again at click time, since the player may have left it after
            // the list was built.
            if (inventory == null || string.IsNullOrEmpty(inventory.CurrentServiceProviderId))
            {
                SetStatus(Loc.Get("trading.status.not_at_station"));
                return;
            }

            // This guard covers clicks that arrive before the rebuilt row disables the button.
            if (_pendingInviteTargets.Contains(targetPlayerId))
            {
                SetStatus(Loc.Get("trading.status.waiting"));
                return;
            }

            // The target is marked pending and the rows are rebuilt before the invite is sent, so
            // the button shows the sent state at once.
            _pendingInviteTargets.Add(targetPlayerId);
            RefreshPlayerList();
            SetStatus(Loc.Get("trading.status.sent"));

            TradeClient.Instance.SendTradeInvite(inventory.CurrentServiceProviderId, targetPlayerId);
        }

        private void OnInviteDenied(TradeInviteDeniedNotify notify)
        {
            // A denial clears every pending invite, not just the one for the denied player.
            _pendingInviteTargets.Clear();
            RefreshPlayerList();

            // The rows are rebuilt even when the window is hidden, but the status only changes
            // while it is visible.
            if (_windowRoot != null && _windowRoot.activeSelf)
            {
                // A message from the server is preferred. Otherwise the localized text has
                // "{playerName}" replaced with the target's name.
                SetStatus(!string.IsNullOrEmpty(notify.Message)
                    ? notify.Message
                    : Loc.Get("trading.status.denied").Replace("{playerName}", notify.TargetPlayerName));
            }
        }

        private void SetStatus(string message)
        {
            if (_statusText != null)
                _statusText.text = message;
        }

        public static void ClearPendingInvitesIfOpen()
        {
            if (!IsCreated) return;
            // Reads the field directly, so this static call never creates the window.
            var instance = TradingUI._instance; // bypass null creation
            instance._pendingInviteTargets.Clear();
            if (instance._windowRoot != null && instance._windowRoot.activeSelf)
                instance.RefreshPlayerList();
        }

        /// <summary>
        /// Builds the hierarchy once, stacked under the window chrome: the search row spans y -44
        /// to -80, the status spans -84 to -106, and the list starts at -114, leaving an 8-pixel
        /// gap.
        /// </summary>
        private void CreateUI()
        {
            try
            {
                var canvas = ServiceUIHelper.CreateCanvas("TradingCanvas");
                _canvasRoot = canvas;
                // Parented to this persistent object, so the canvas survives scene loads along
                // with it.
                canvas.transform.SetParent(transform);

                _windowRoot = ServiceUIHelper.CreatePanel(canvas.transform, "TradingPanel", new Vector2(1000, 700), ServiceUIHelper.PanelColor);
                var panelOutline = _windowRoot.AddComponent<Outline>();
                panelOutline.effectColor = ServiceUIHelper.PanelOutline;
                panelOutline.effectDistance = new Vector2(2, -2);
                ServiceUIHelper.CreateWindowChrome(_windowRoot, Loc.Get("trading.title"), ServiceUIHelper.AccentColor, new UnityEngine.Events.UnityAction(CloseWindow));

                // Search row
                var searchRow = new GameObject("SearchRow", typeof(RectTransform));
                searchRow.transform.SetParent(_windowRoot.transform, false);
                var searchRect = searchRow.GetComponent<RectTransform>();
                searchRect.anchorMin = new Vector2(0, 1);
                searchRect.anchorMax = new Vector2(1, 1);
                searchRect.pivot = new Vector2(0.5f, 1);
                searchRect.anchoredPosition = new Vector2(0, -44);
                searchRect.sizeDelta = new Vector2(-32, 36);

                var searchLabel = ServiceUIHelper.CreateText(searchRow.transform, Loc.Get("trading.search"), 16, Color.gray);
                searchLabel.alignment = TextAlignmentOptions.Left;
                var searchLabelRect = searchLabel.rectTransform;
                searchLabelRect.anchorMin = new Vector2(0, 0);
                searchLabelRect.anchorMax = new Vector2(0, 1);
                searchLabelRect.sizeDelta = new Vector2(70, 0);
                searchLabelRect.anchoredPosition = new Vector2(35, 0);

                var searchObj = ServiceUIHelper.CreateInputField(searchRow.transform, "SearchInput", Loc.Get("trading.search_placeholder"));
                var searchObjRect = searchObj.GetComponent<RectTransform>();
                searchObjRect.anchorMin = new Vector2(0, 0);
                searchObjRect.anchorMax = new Vector2(1, 1);
                // The label is 70 wide and centered at x = 35, so it covers 0 to 70. The input
                // starts at 80, leaving a 10-pixel gap.
                searchObjRect.offsetMin = new Vector2(80, 0);
                searchObjRect.offsetMax = Vector2.zero;
                _searchInput = searchObj.GetComponent<TMP_InputField>();
                // Every change to the text rebuilds the filtered rows.
                _searchInput.onValueChanged.AddListener((_) => RefreshPlayerList());

                // Status text
                _statusText = ServiceUIHelper.CreateText(_windowRoot.transform, "", 15, new Color(0.7f, 0.78f, 0.86f, 1f));
                _statusText.alignment = TextAlignmentOptions.Left;
                var statusRect = _statusText.rectTransform;
                statusRect.anchorMin = new Vector2(0, 1);
                statusRect.anchorMax = new Vector2(1, 1);
                statusRect.pivot = new Vector2(0.5f, 1);
                statusRect.anchoredPosition = new Vector2(0, -84);
                statusRect.sizeDelta = new Vector2(-32, 22);

                // Player list
                var scrollView = ServiceUIHelper.CreateScrollView(_windowRoot.transform, "PlayerListScroll", new Vector2(0, 0));
                // The returned object is the list content, and its grandparent is the rect that
                // gets stretched inside the panel.
                var scrollRect = scrollView.transform.parent.parent.GetComponent<RectTransform>();
                scrollRect.anchorMin = new Vector2(0, 0);
                scrollRect.anchorMax = new Vector2(1, 1);
                scrollRect.offsetMin = new Vector2(16, 16);
                // Insets the list by 16 on the left, right and bottom, and by 114 from the top,
                // below the status line.
                scrollRect.offsetMax = new Vector2(-16, -114);
                _listContent = scrollView.transform;

                var vLayout = _listContent.gameObject.AddComponent<VerticalLayoutGroup>();
                vLayout.spacing = 6;
                vLayout.padding = new RectOffset(4, 4, 4, 4);
                vLayout.childControlWidth = true;
                // The group applies each row's own LayoutElement height (40).
                vLayout.childControlHeight = true;
                vLayout.childForceExpandWidth = true;
                vLayout.childForceExpandHeight = false;
                vLayout.childAlignment = TextAnchor.UpperLeft;

                var fitter = _listContent.gameObject.AddComponent<ContentSizeFitter>();
                // Sizes the content to the rows' preferred height, so the scroll range follows the
                // number of players.
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                // Resize handle
                ServiceUIHelper.CreateResizeHandle(_windowRoot.transform, WindowResizeHandler.ResizeCorner.BottomRight, "ResizeRight");

                // Set last, so an exception anywhere above leaves the window marked as not built.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and fields assigned before the failure
                // keep their values.
                Debug.LogError($"[TradingUI] CreateUI Error: {ex}");
            }
        }
    }
}

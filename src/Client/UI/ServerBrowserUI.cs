/*
 * Runs the login-screen server window as a single component that builds its canvas the first time
 * it is shown and afterwards only hides and shows it. Each Show selects a tab and rebuilds the
 * list from whatever catalog data is already loaded. It then runs a coroutine that probes for a
 * local server, refreshes the published catalog and rebuilds the list again. Every tab switch,
 * Search keystroke, star toggle and finished refresh tears the rows down and recreates them from
 * CollectRows. That method either lists catalog rows or lays live population and addresses over
 * stored bookmarks. Clicks, submitted text and closing only raise events; SetBusy locks input
 * while a join is under way, and each rebuild applies that lock again to the new rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Auth;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Server browser on the login screen. Tabs: Search (the published servers from
    /// <see cref="GameServerCatalog"/>, filtered by what is typed, plus entry of a join code or
    /// address), Recent and Saved (<see cref="ServerBookmarks"/>). Choosing a row raises
    /// <see cref="ServerChosen"/>, submitting the typed text raises <see cref="CodeSubmitted"/>,
    /// and closing raises <see cref="Cancelled"/>; the caller decides what happens next.
    /// </summary>
    public class ServerBrowserUI : MonoBehaviour
    {
        /// <summary>
        /// The selected tab decides where CollectRows takes its rows from and whether the search
        /// row is shown.
        /// </summary>
        public enum Tab
        {
            Search,
            Recent,
            Saved
        }

        /// <summary>
        /// Passed to CreatePanel as the fixed size of the centred window.
        /// </summary>
        private const float WindowWidth = 640f;
        private const float WindowHeight = 560f;
        /// <summary>
        /// Used as both the minimum and preferred height of each server row and of the empty-list
        /// note, so the note fills the space of one row.
        /// </summary>
        private const float RowHeight = 52f;

        /// <summary>
        /// Set in Awake. OnDestroy clears it only when it still points at this component.
        /// </summary>
        public static ServerBrowserUI Instance { get; private set; }

        public event Action<RememberedServer> ServerChosen;
        public event Action Cancelled;
        public event Action<string> CodeSubmitted;

        /// <summary>
        /// False before Build, because the canvas does not exist yet. The refresh routine checks it
        /// so it does not rebuild rows for a hidden window.
        /// </summary>
        public bool IsOpen => _canvas != null && _canvas.activeSelf;

        private GameObject _canvas;
        private Win11TabBar _tabBar;
        private Button _searchTabButton;
        private Button _recentTabButton;
        private Button _savedTabButton;
        private GameObject _searchRow;
        private TMP_InputField _codeInput;
        private Button _joinButton;
        private RectTransform _listScroll;
        private Transform _listContent;
        private TextMeshProUGUI _statusText;
        private Tab _tab = Tab.Search;
        /// <summary>
        /// Mirrors the last SetBusy call. Choose and SubmitCode ignore input while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Stops Show from starting a second refresh while one is running. On the Search tab it
        /// also switches the empty-list text to the "looking" message.
        /// </summary>
        private bool _refreshing;
        /// <summary>True while a server answers on this machine's game port; its row is planted at the top.</summary>
        private bool _localServerListening;

        /// <summary>Creates the browser for the current scene (once) and returns it.</summary>
        public static ServerBrowserUI EnsureExists()
        {
            // AddComponent runs Awake at once, which sets Instance, so the new component is the
            // one returned.
            if (Instance != null) return Instance;
            var go = new GameObject("ServerBrowserUI");
            return go.AddComponent<ServerBrowserUI>();
        }

        private void Awake()
        {
            // A second copy destroys its whole GameObject, not just the component, and leaves the
            // existing Instance in place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            // Without this check, a destroyed duplicate would clear the reference to the live
            // browser.
            if (Instance == this)
                Instance = null;
        }

        public void Show(Tab tab)
        {
            // Built lazily on the first Show. Hide only deactivates the canvas, so widgets and
            // their listeners persist between openings.
            if (_canvas == null)
                Build();

            _canvas.SetActive(true);
            ServiceUIHelper.NotifyWindowOpened(_canvas);
            // Clears a message left over from the previous opening.
            SetStatus(string.Empty);
            // Rebuilds the list at once from the catalog data already held; the refresh started
            // below fills it in later.
            SelectTab(tab);
            // The public list is fetched again each time the browser opens.
            if (!_refreshing)
                StartCoroutine(RefreshPublishedRoutine());
        }

        public void Hide()
        {
            // Returning early when already hidden or never built means the window stack is told
            // about a close at most once per opening.
            if (_canvas == null || !_canvas.activeSelf) return;
            _canvas.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_canvas);
        }

        public void SetStatus(string message)
        {
            // Before Build there is no text object, so the message is dropped.
            if (_statusText != null)
                _statusText.text = message ?? string.Empty;
        }

        /// <summary>Locks the code entry and the rows while a join is being resolved.</summary>
        public void SetBusy(bool busy)
        {
            // The flag is stored even when no widgets exist yet, so rows built later pick it up
            // through RebuildList.
            _busy = busy;
            if (_codeInput != null) _codeInput.interactable = !busy;
            if (_joinButton != null) _joinButton.interactable = !busy;
            if (_listContent == null) return;
            // Passing true includes inactive objects, and the search reaches the star buttons
            // nested inside rows as well as the rows themselves.
            foreach (Button button in _listContent.GetComponentsInChildren<Button>(true))
                button.interactable = !busy;
        }

        /// <summary>
        /// Runs the two steps in order, each awaited through a nested yield: first the local port
        /// probe, then the catalog refresh. The busy flag is cleared only after both have finished.
        /// </summary>
        private System.Collections.IEnumerator RefreshPublishedRoutine()
        {
            _refreshing = true;
            bool listening = false;
            // The probe reports through a callback, so its answer is captured in a local and
            // copied to the field only after the probe completes.
            yield return LocalServerProbe.IsListening(result => listening = result);
            _localServerListening = listening;
            yield return GameServerCatalog.RefreshPublished(null);
            _refreshing = false;
            // If the window was hidden during the refresh, the skipped rebuild happens at the next
            // Show through SelectTab.
            if (IsOpen)
                RebuildList();
        }

        private void Build()
        {
            // Without an EventSystem, the buttons and the input field would receive no clicks or
            // keys.
            ServiceUIHelper.EnsureEventSystem();
            _canvas = ServiceUIHelper.CreateCanvas("ServerBrowserCanvas");
            // Parenting the canvas here means destroying this GameObject also removes the window.
            _canvas.transform.SetParent(transform, false);

            GameObject panel = ServiceUIHelper.CreatePanel(_canvas.transform, "ServerBrowserPanel",
                new Vector2(WindowWidth, WindowHeight), ServiceUIHelper.PanelColor);
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            ServiceUIHelper.CreateWindowChrome(panel, "SERVERS", ServiceUIHelper.AccentColor, OnClosePressed);

            // content is the area under the tab strip. The search row, the list and the status
            // line are all placed inside it.
            _tabBar = Win11WindowChrome.BuildTabStrip(panel, out RectTransform content);
            _searchTabButton = _tabBar.AddTab("Search", () => SelectTab(Tab.Search));
            _recentTabButton = _tabBar.AddTab("Recent", () => SelectTab(Tab.Recent));
            _savedTabButton = _tabBar.AddTab("Saved", () => SelectTab(Tab.Saved));

            // Search / code row: typing filters the list, Enter or Join submits the text.
            _searchRow = new GameObject("SearchRow", typeof(RectTransform));
            _searchRow.transform.SetParent(content, false);
            RectTransform rowRect = _searchRow.GetComponent<RectTransform>();
            rowRect.anchorMin = new Vector2(0f, 1f);
            rowRect.anchorMax = new Vector2(1f, 1f);
            rowRect.pivot = new Vector2(0.5f, 1f);
            rowRect.anchoredPosition = new Vector2(0f, -4f);
            // The row sits 4 units below the top of content and is 36 high, so its bottom edge is
            // at -40.
            rowRect.sizeDelta = new Vector2(0f, 36f);

            GameObject inputGo = ServiceUIHelper.CreateInputField(_searchRow.transform, "CodeInput", "Search, or enter a join code / address");
            RectTransform inputRect = inputGo.GetComponent<RectTransform>();
            inputRect.anchorMin = Vector2.zero;
            inputRect.anchorMax = Vector2.one;
            inputRect.offsetMin = Vector2.zero;
            // Keeps 110 units free on the right: 100 for the Join button and a 10-unit gap.
            inputRect.offsetMax = new Vector2(-110f, 0f);
            _codeInput = inputGo.GetComponent<TMP_InputField>();
            // Typing rebuilds the list only on the Search tab, because the Recent and Saved tabs
            // ignore the filter.
            _codeInput.onValueChanged.AddListener(_ => { if (_tab == Tab.Search) RebuildList(); });
            _codeInput.onSubmit.AddListener(_ => SubmitCode());

            _joinButton = ServiceUIHelper.CreateButton(_searchRow.transform, "JoinButton", "Join", new Vector2(100f, 36f), SubmitCode);
            RectTransform joinRect = _joinButton.GetComponent<RectTransform>();
            joinRect.anchorMin = new Vector2(1f, 0f);
            joinRect.anchorMax = new Vector2(1f, 1f);
            joinRect.pivot = new Vector2(1f, 0.5f);
            joinRect.anchoredPosition = Vector2.zero;
            joinRect.sizeDelta = new Vector2(100f, 0f);
            // Colours multiply per component, so the accent's RGB drops to 70% and its alpha stays
            // the same.
            _joinButton.GetComponent<Image>().color = ServiceUIHelper.AccentColor * new Color(0.7f, 0.7f, 0.7f, 1f);

            GameObject list = ServiceUIHelper.CreateScrollView(content, "ServerList", Vector2.zero);
            _listContent = list.transform;
            // CreateScrollView returns the content object; its grandparent is the scroll root,
            // which is the object stretched and inset here.
            _listScroll = list.transform.parent.parent.GetComponent<RectTransform>();
            _listScroll.anchorMin = Vector2.zero;
            _listScroll.anchorMax = Vector2.one;
            // Leaves 30 units at the bottom for the 26-high status line.
            _listScroll.offsetMin = new Vector2(0f, 30f);
            VerticalLayoutGroup layout = list.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childControlWidth = true;
            // Height is driven by each row's preferredHeight of RowHeight. The fitter grows
            // content to fit all rows so the view can scroll.
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = list.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _statusText = ServiceUIHelper.CreateText(content, string.Empty, 14, new Color(1f, 0.8f, 0.45f, 1f));
            _statusText.gameObject.name = "Status";
            RectTransform statusRect = _statusText.rectTransform;
            statusRect.anchorMin = new Vector2(0f, 0f);
            statusRect.anchorMax = new Vector2(1f, 0f);
            statusRect.pivot = new Vector2(0.5f, 0f);
            statusRect.anchoredPosition = Vector2.zero;
            statusRect.sizeDelta = new Vector2(0f, 26f);
        }

        private void SelectTab(Tab tab)
        {
            _tab = tab;
            // Any tab other than Recent or Saved maps to the Search button.
            Button button = tab == Tab.Recent ? _recentTabButton : tab == Tab.Saved ? _savedTabButton : _searchTabButton;
            _tabBar.SetActiveTab(button);
            // The code row belongs to Search; the other tabs give the list the whole area.
            _searchRow.SetActive(tab == Tab.Search);
            // The list's top is set to -46, 6 units below the search row's bottom edge at -40; on
            // the other tabs the list reaches the top of content.
            _listScroll.offsetMax = new Vector2(0f, tab == Tab.Search ? -46f : 0f);
            // Reads the tab buttons and the search row, so it must not run before Build.
            RebuildList();
        }

        private void OnClosePressed()
        {
            // Hiding first means Cancelled handlers already see IsOpen as false.
            Hide();
            Cancelled?.Invoke();
        }

        private void SubmitCode()
        {
            if (_busy || _codeInput == null) return;
            // Trimmed, so input like "  ab12 " is sent as "ab12" and whitespace-only input is
            // ignored.
            string typed = _codeInput.text != null ? _codeInput.text.Trim() : string.Empty;
            if (typed.Length == 0) return;
            CodeSubmitted?.Invoke(typed);
        }

        private void Choose(RememberedServer server)
        {
            // The busy guard keeps a second click from starting another join while one is being
            // resolved.
            if (_busy || server == null) return;
            ServerChosen?.Invoke(server);
        }

        private void RebuildList()
        {
            if (_listContent == null) return;
            // Destroy takes effect at the end of the frame, so the old rows still exist during
            // this call while the new ones are added after them.
            for (int i = _listContent.childCount - 1; i >= 0; i--)
                Destroy(_listContent.GetChild(i).gameObject);

            List<RememberedServer> rows = CollectRows();
            if (rows.Count == 0)
            {
                // Each tab has its own empty text. On Search it depends on whether a refresh is
                // still running.
                string empty = _tab == Tab.Search
                    ? (_refreshing ? "Looking for servers…" : "No public servers found. Enter a join code or address above.")
                    : _tab == Tab.Recent ? "No servers played yet." : "No saved servers.";
                TextMeshProUGUI note = ServiceUIHelper.CreateText(_listContent, empty, 14, new Color(0.7f, 0.75f, 0.8f, 1f));
                note.alignment = TextAlignmentOptions.Center;
                LayoutElement noteLayout = note.gameObject.AddComponent<LayoutElement>();
                noteLayout.preferredHeight = RowHeight;
                return;
            }

            foreach (RememberedServer server in rows)
                CreateRow(server);
            // New rows are created interactable, so the current busy state is applied to them
            // again.
            SetBusy(_busy);
        }

        private List<RememberedServer> CollectRows()
        {
            // Live catalog rows, keyed by code, also tell the bookmark rows whether their address
            // still answers and how many are on.
            var live = new List<RememberedServer>();
            // Catalog rows are rebuilt on every call; null and unpublished entries are skipped,
            // and AddressIsLive is true only when the entry has a URL.
            foreach (GameServerEntry entry in GameServerCatalog.Servers)
            {
                if (entry == null || !entry.IsPublished) continue;
                live.Add(new RememberedServer
                {
                    Code = entry.JoinCode,
                    Name = entry.Name,
                    Tags = entry.Tags,
                    Url = entry.Url,
                    Players = entry.Players,
                    MaxPlayers = entry.MaxPlayers,
                    AddressIsLive = !string.IsNullOrEmpty(entry.Url),
                    IsCatalogRow = true
                });
            }

            // Search shows the catalog rows themselves. Recent and Saved use them only as a lookup
            // for their bookmarks.
            if (_tab == Tab.Search)
            {
                // "Localhost" is no catalog row of its own: it is offered only while a server listens here.
                if (_localServerListening)
                {
                    // Inserted at index 0 so it always heads the list. It has no Code, so it gets
                    // no star and the filter can match it only by name.
                    live.Insert(0, new RememberedServer
                    {
                        Name = Localization.Loc.Get("mode_select.local_server"),
                        Url = GameServerCatalog.LocalServerUrl,
                        AddressIsLive = true,
                        IsCatalogRow = true
                    });
                }
                // The join-code box also serves as the filter.
                string filter = _codeInput != null && _codeInput.text != null ? _codeInput.text.Trim() : string.Empty;
                if (filter.Length == 0) return live;
                // A case-insensitive substring match; for example, the filter "eu" matches a
                // server named "Europe 1".
                return live.Where(s => Contains(s.Name, filter) || Contains(s.Code, filter)
                                       || Contains(GameServerCatalog.FormatTags(s.Tags), filter)).ToList();
            }

            // Bookmarks keep their stored order and are not filtered by the search text.
            List<RememberedServer> stored = _tab == Tab.Recent ? ServerBookmarks.GetRecent() : ServerBookmarks.GetSaved();
            foreach (RememberedServer server in stored)
            {
                // Codes are compared ignoring case. A bookmark without a code never matches, so it
                // keeps its stored values.
                RememberedServer match = live.FirstOrDefault(l => !string.IsNullOrEmpty(server.Code)
                    && string.Equals(l.Code, server.Code, StringComparison.OrdinalIgnoreCase));
                if (match == null) continue;
                // Live population replaces the stored numbers. The address is replaced and marked
                // live only when the catalog row has a URL.
                server.Players = match.Players;
                server.MaxPlayers = match.MaxPlayers;
                if (!string.IsNullOrEmpty(match.Url))
                {
                    server.Url = match.Url;
                    server.AddressIsLive = true;
                }
            }
            return stored;
        }

        private static bool Contains(string text, string part)
        {
            // Null or empty text never matches; the filter passed in is already trimmed and
            // non-empty.
            return !string.IsNullOrEmpty(text) && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void CreateRow(RememberedServer server)
        {
            // The title falls back from name to code to URL.
            string title = !string.IsNullOrEmpty(server.Name) ? server.Name : !string.IsNullOrEmpty(server.Code) ? server.Code : server.Url;
            // The button's own label starts empty, and the lambda captures this row's server, so a
            // click hands that exact object to Choose.
            Button row = ServiceUIHelper.CreateButton(_listContent, "Server_" + title, string.Empty, Vector2.zero, () => Choose(server));
            LayoutElement rowLayout = row.gameObject.AddComponent<LayoutElement>();
            rowLayout.preferredHeight = RowHeight;
            rowLayout.minHeight = RowHeight;
            row.GetComponent<Image>().color = new Color(0.12f, 0.15f, 0.2f, 0.95f);
            // Rows for full servers cannot be clicked.
            if (server.IsFull)
                row.interactable = false;

            // The first TextMeshPro found is the button's Label, created before the detail and
            // population texts, and it is reused as the title.
            TextMeshProUGUI name = row.GetComponentInChildren<TextMeshProUGUI>(true);
            name.text = title;
            name.fontStyle = FontStyles.Bold;
            name.alignment = TextAlignmentOptions.TopLeft;
            name.rectTransform.offsetMin = new Vector2(10f, 4f);
            // The right-hand 150 units are kept clear for the population label and the star.
            name.rectTransform.offsetMax = new Vector2(-150f, -6f);

            var details = new List<string>();
            string tags = GameServerCatalog.FormatTags(server.Tags);
            if (!string.IsNullOrEmpty(tags)) details.Add(tags);
            if (!string.IsNullOrEmpty(server.PlayedWhen)) details.Add(server.PlayedWhen);
            if (server.IsFull) details.Add(Localization.Loc.Get("server_browser.server_full"));
            // Parts are joined with a dot separator; an empty list gives blank detail text.
            TextMeshProUGUI detail = ServiceUIHelper.CreateText(row.transform, string.Join("  ·  ", details), 12, new Color(0.7f, 0.75f, 0.8f, 1f));
            detail.alignment = TextAlignmentOptions.BottomLeft;
            detail.rectTransform.offsetMin = new Vector2(10f, 6f);
            detail.rectTransform.offsetMax = new Vector2(-150f, -4f);

            TextMeshProUGUI population = ServiceUIHelper.CreateText(row.transform, server.PopulationLabel, 13, Color.white);
            population.alignment = TextAlignmentOptions.MidlineRight;
            population.rectTransform.offsetMin = new Vector2(0f, 0f);
            // The population label ends 52 units from the right edge, clearing the 36-wide star
            // placed 8 in.
            population.rectTransform.offsetMax = new Vector2(-52f, 0f);

            // Servers reached by code can be starred; the star toggles the Saved list.
            if (string.IsNullOrEmpty(server.Code)) return;
            bool saved = ServerBookmarks.IsSaved(server.Code);
            Button star = ServiceUIHelper.CreateButton(row.transform, "SaveButton", saved ? "★" : "☆", new Vector2(36f, 36f), () =>
            {
                ServerBookmarks.ToggleSaved(server.Code, server.Name, server.Tags);
                // Rebuilding after the toggle redraws every row so the star glyphs match the
                // bookmark state.
                RebuildList();
            });
            RectTransform starRect = star.GetComponent<RectTransform>();
            starRect.anchorMin = new Vector2(1f, 0.5f);
            starRect.anchorMax = new Vector2(1f, 0.5f);
            starRect.pivot = new Vector2(1f, 0.5f);
            starRect.anchoredPosition = new Vector2(-8f, 0f);
        }
    }
}

/*
 * Shows a paged list of published designs in one of three sort orders, or the player's saved
 * designs, as cards with Vote, Save and Copy DNA buttons. ShowView and LoadMore start a list
 * request through FleetFeedApiClient only when none is pending. Their callbacks, OnPageLoaded and
 * OnSavedLoaded, fill the static CachedEntries, tag it with the view it belongs to and call
 * Render, which rebuilds every card from that cache. The static fields outlive the component, so
 * OnEnable can redraw them without a request until ClearSession resets them. The internal static
 * helpers build the buttons, status line, scroll list and cards that the other Fleet Feed tabs
 * also use.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Fleet Feed "Feed" tab: pages of published designs (newest, most modules or most awarded),
    /// or the player's saved designs. Each design can be voted on once, saved to the player's
    /// library, or have its DNA copied for the hangar. The loaded pages and the vote/save state are
    /// kept for the session, so reopening the window does not refetch; NetClient clears them on
    /// disconnect.
    /// </summary>
    public class FleetFeedFeedTab : MonoBehaviour
    {
        /// <summary>
        /// Page length for feed requests. A response with fewer entries than this is taken as the
        /// last page (see OnPageLoaded).
        /// </summary>
        private const int PageSize = 20;
        /// <summary>
        /// Marker view value for the saved list. The sort views are the SortLabels indices 0..2, so
        /// -1 cannot collide with them.
        /// </summary>
        private const int SavedView = -1;
        /// <summary>
        /// Index i labels the sort button whose view value is i. Render clamps the view into this
        /// array to name it.
        /// </summary>
        private static readonly string[] SortLabels = { "Newest", "Most modules", "Most awarded" };

        /// <summary>
        /// Static, so the loaded cards survive the tab being disabled or rebuilt. It holds the feed
        /// pages fetched so far, in order, or else the whole saved list.
        /// </summary>
        private static readonly List<DesignFeedEntry> CachedEntries = new List<DesignFeedEntry>();
        /// <summary>
        /// Post ids the server reports as voted, plus those voted here. Entries are only added
        /// until ClearSession, so a card once marked Voted stays disabled.
        /// </summary>
        private static readonly HashSet<int> VotedPostIds = new HashSet<int>();
        /// <summary>
        /// Post ids known to be in the player's library: each entry of a loaded Saved view, plus
        /// each successful Save.
        /// </summary>
        private static readonly HashSet<int> SavedPostIds = new HashSet<int>();
        /// <summary>The view CachedEntries belong to: a sort mode 0..2, SavedView, or -2 for nothing loaded.</summary>
        private static int _cachedView = -2;
        /// <summary>
        /// True when the last feed page came back full. Render uses it to decide whether Load more
        /// is shown.
        /// </summary>
        private static bool _cachedHasMore;

        private GameObject _listContent;
        private TextMeshProUGUI _status;
        private Button _moreButton;
        /// <summary>
        /// The view this component displays. It can differ from _cachedView while a request for
        /// another view is pending.
        /// </summary>
        private int _view;
        /// <summary>
        /// Set while a list request is out. It blocks ShowView (and with it Refresh) and LoadMore
        /// until the callback runs.
        /// </summary>
        private bool _loading;

        /// <summary>Forgets the loaded feed and the vote/save state (new session or disconnect).</summary>
        public static void ClearSession()
        {
            CachedEntries.Clear();
            VotedPostIds.Clear();
            SavedPostIds.Clear();
            // -2 makes the next OnEnable fetch the first sort view from scratch.
            _cachedView = -2;
            _cachedHasMore = false;
        }

        private void Awake()
        {
            // Sort buttons sit 116 px apart from x = 8, giving 8, 124 and 240. Saved follows at 8
            // + 3·116 = 356, and Refresh 96 px further at 452.
            for (int i = 0; i < SortLabels.Length; i++)
            {
                // Copied per iteration because the lambda must keep this button's sort, not the
                // shared loop counter, which ends at 3.
                int sort = i;
                PlaceButton(transform, "Sort" + i, SortLabels[i], new Vector2(8f + i * 116f, -8f), new Vector2(110f, 28f),
                    () => ShowView(sort, true));
            }
            PlaceButton(transform, "Saved", "Saved", new Vector2(8f + 3 * 116f, -8f), new Vector2(90f, 28f),
                () => ShowView(SavedView, true));
            // Refresh reloads whatever _view is at click time, including the Saved view.
            PlaceButton(transform, "Refresh", "Refresh", new Vector2(8f + 3 * 116f + 96f, -8f), new Vector2(90f, 28f),
                () => ShowView(_view, true));

            _status = CreateStatus(transform);
            _listContent = CreateList(transform, 44f, 30f);
            _moreButton = ServiceUIHelper.CreateButton(transform, "LoadMore", "Load more", new Vector2(140f, 24f), LoadMore);
            var moreRect = _moreButton.GetComponent<RectTransform>();
            // Load more is anchored to the bottom-right corner, 8 px in and 4 px up, in the 160 px
            // that CreateStatus leaves free on the right. It stays hidden until Render finds more
            // pages.
            moreRect.anchorMin = moreRect.anchorMax = new Vector2(1f, 0f);
            moreRect.pivot = new Vector2(1f, 0f);
            moreRect.anchoredPosition = new Vector2(-8f, 4f);
            _moreButton.gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            // Shows what the session already loaded; only an empty cache fetches.
            if (_cachedView == -2)
                ShowView(0, true);
            else
            {
                _view = _cachedView;
                Render();
            }
        }

        /// <summary>
        /// Without reload, a view that is already in the cache is redrawn as is. Otherwise a
        /// request goes out for its first page, or for the whole saved list.
        /// </summary>
        private void ShowView(int view, bool reload)
        {
            if (_loading)
                return;

            // _view is set before the request, so LoadMore refuses to page until the new view's
            // first page arrives, because it needs _cachedView == _view.
            _view = view;
            if (!reload && _cachedView == view)
            {
                Render();
                return;
            }

            _loading = true;
            _status.text = "Loading…";
            if (view == SavedView)
                FleetFeedApiClient.TryFetchSavedDesigns(OnSavedLoaded);
            else
                FleetFeedApiClient.TryFetchFeed(0, PageSize, response => OnPageLoaded(view, 0, response), view);
        }

        private void LoadMore()
        {
            // Paging only extends a feed view whose first page is already in the cache. The saved
            // list is fetched whole.
            if (_loading || _view == SavedView || _cachedView != _view)
                return;

            _loading = true;
            _status.text = "Loading…";
            // The next offset is the number of entries held. After two full pages of 20, it asks
            // for entries from 40.
            int offset = CachedEntries.Count;
            FleetFeedApiClient.TryFetchFeed(offset, PageSize, response => OnPageLoaded(_view, offset, response), _view);
        }

        /// <summary>
        /// On an error only the status changes and the cache keeps its previous contents. Otherwise
        /// the voted ids are merged and the cache is tagged with the view.
        /// </summary>
        private void OnPageLoaded(int view, int offset, GetDesignFeedResponsePacket response)
        {
            _loading = false;
            // this == null is Unity's check for a destroyed component. The reply can arrive after
            // the tab is gone, and _status must not be touched then.
            if (this == null)
                return;
            if (!string.IsNullOrEmpty(response.Error))
            {
                _status.text = response.Error;
                return;
            }

            // A first page replaces the cache; later pages append to it.
            if (offset == 0)
                CachedEntries.Clear();
            CachedEntries.AddRange(response.Entries);
            foreach (int id in response.VotedPostIds)
                VotedPostIds.Add(id);
            _cachedView = view;
            // A full page of 20 counts as "more may follow", while a short page of, say, 7 ends
            // paging. If the last page is exactly 20 long, Load more still shows once; the next
            // request returns an empty page, which hides it.
            _cachedHasMore = response.Entries.Count >= PageSize;
            Render();
        }

        /// <summary>
        /// The saved list arrives whole, so it always replaces the cache and turns paging off. Its
        /// ids also mark those designs as Saved when they appear in feed views.
        /// </summary>
        private void OnSavedLoaded(GetSavedDesignsResponsePacket response)
        {
            _loading = false;
            if (this == null)
                return;
            if (!string.IsNullOrEmpty(response.Error))
            {
                _status.text = response.Error;
                return;
            }

            CachedEntries.Clear();
            CachedEntries.AddRange(response.Entries);
            foreach (DesignFeedEntry entry in response.Entries)
                SavedPostIds.Add(entry.Id);
            _cachedView = SavedView;
            _cachedHasMore = false;
            Render();
        }

        /// <summary>
        /// Rebuilds every card from CachedEntries, so it is the one place where cache, vote and
        /// save state reach the screen. A successful Vote or Save calls it to redraw the whole
        /// list.
        /// </summary>
        private void Render()
        {
            foreach (Transform child in _listContent.transform)
                Destroy(child.gameObject);

            foreach (DesignFeedEntry entry in CachedEntries)
            {
                var card = CreateCard(_listContent.transform, "Design_" + entry.Id,
                    string.IsNullOrWhiteSpace(entry.DesignName) ? "Untitled design" : entry.DesignName,
                    $"by {entry.AuthorName} · {entry.ModuleCount} modules · {entry.WeeklyAwards} awards this week");

                DesignFeedEntry captured = entry;
                var vote = AddCardButton(card, VotedPostIds.Contains(entry.Id) ? "Voted" : "Vote", () => Vote(captured));
                // A finished action keeps a past-tense label and stops taking clicks, so a design
                // can be voted or saved only once per session from this tab.
                vote.interactable = !VotedPostIds.Contains(entry.Id);
                var save = AddCardButton(card, SavedPostIds.Contains(entry.Id) ? "Saved" : "Save", () => Save(captured));
                save.interactable = !SavedPostIds.Contains(entry.Id);
                AddCardButton(card, "Copy DNA", () => CopyDna(captured.DnaString, _status));
            }

            // Forces the layout groups to size the new cards now instead of at the next layout
            // pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_listContent.GetComponent<RectTransform>());
            _moreButton.gameObject.SetActive(_view != SavedView && _cachedHasMore);
            // The clamp keeps the index inside SortLabels for any view value. For view 1 the
            // status then reads, for example, "12 design(s), most modules."
            string viewName = _view == SavedView ? "saved" : SortLabels[Mathf.Clamp(_view, 0, SortLabels.Length - 1)].ToLowerInvariant();
            _status.text = CachedEntries.Count == 0 ? "No designs to show." : $"{CachedEntries.Count} design(s), {viewName}.";
        }

        /// <summary>
        /// Sends one vote. On success it records the id and redraws, so the card shows Voted. A
        /// failure only shows the server's error.
        /// </summary>
        private void Vote(DesignFeedEntry entry)
        {
            _status.text = "Voting…";
            FleetFeedApiClient.TryVoteDesign(entry.Id, 1, response =>
            {
                if (this == null)
                    return;
                if (!response.Success)
                {
                    _status.text = response.Error;
                    return;
                }

                VotedPostIds.Add(entry.Id);
                Render();
                // Set after Render, because Render writes its own count line to _status.
                _status.text = $"Voted. Score is now {response.NewScore}.";
            });
        }

        private void Save(DesignFeedEntry entry)
        {
            _status.text = "Saving…";
            FleetFeedApiClient.TrySaveFeedDesign(entry.Id, response =>
            {
                if (this == null)
                    return;
                if (!response.Success)
                {
                    _status.text = response.Error;
                    return;
                }

                SavedPostIds.Add(entry.Id);
                Render();
                // As in Vote, this is written after Render so it replaces Render's count line.
                _status.text = "Saved to your library.";
            });
        }

        #region Shared layout helpers (also used by the Submit and My Designs tabs)

        /// <summary>Copies a design's DNA to the clipboard, for pasting into the hangar.</summary>
        internal static void CopyDna(string dna, TextMeshProUGUI status)
        {
            // A null or empty DNA string leaves the clipboard untouched.
            if (string.IsNullOrEmpty(dna))
            {
                status.text = "This design has no DNA.";
                return;
            }

            // GUIUtility.systemCopyBuffer is Unity's access to the operating system clipboard.
            GUIUtility.systemCopyBuffer = dna;
            status.text = "DNA copied to the clipboard.";
        }

        /// <summary>Button pinned to the parent's top-left corner; a negative y moves it down.</summary>
        internal static Button PlaceButton(Transform parent, string name, string label, Vector2 pos, Vector2 size, Action onClick)
        {
            var btn = ServiceUIHelper.CreateButton(parent, name, label, size, onClick);
            var rect = btn.GetComponent<RectTransform>();
            // The top-left anchor and pivot make pos an offset from that corner. For example, (8,
            // -8) puts the button's top-left corner 8 px right of and 8 px below the parent's.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            var txt = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            if (txt != null) txt.fontSize = 12;
            return btn;
        }

        /// <summary>One-line status along the bottom-left of the tab.</summary>
        internal static TextMeshProUGUI CreateStatus(Transform parent)
        {
            var status = ServiceUIHelper.CreateText(parent, string.Empty, UiTextSize.Small, new Color(0.75f, 0.85f, 0.95f));
            status.textWrappingMode = TextWrappingModes.NoWrap;
            // No wrapping plus an ellipsis keep long error texts on the single line.
            status.overflowMode = TextOverflowModes.Ellipsis;
            var rect = status.rectTransform;
            // Stretched across the bottom: 10 px from the left, 160 px short of the right (where
            // the Feed tab's Load more button goes), and from 4 to 26 px above the bottom edge.
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.offsetMin = new Vector2(10f, 4f);
            rect.offsetMax = new Vector2(-160f, 26f);
            return status;
        }

        /// <summary>Vertical scroll list filling the tab between <paramref name="top"/> and <paramref name="bottom"/>.</summary>
        internal static GameObject CreateList(Transform parent, float top, float bottom)
        {
            var content = ServiceUIHelper.CreateScrollView(parent, "List", new Vector2(400f, 300f));
            // CreateScrollView returns the content object. Its grandparent is treated as the
            // scroll view root and stretched over the tab, inset 8 px at the sides, bottom px from
            // the bottom and top px from the top; the Feed tab passes 44 and 30.
            var root = content.transform.parent.parent.GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = new Vector2(8f, bottom);
            root.offsetMax = new Vector2(-8f, -top);

            // The content stacks cards 6 px apart. The size fitter grows it to their total height
            // so the view has something to scroll.
            var vlg = content.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 6;
            vlg.padding = new RectOffset(4, 4, 4, 4);
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return content;
        }

        /// <summary>A list row: a title and detail column on the left, buttons added to its right.</summary>
        internal static Transform CreateCard(Transform list, string name, string title, string detail)
        {
            // The card's LayoutElement fixes its height at 52 for the list. Its
            // HorizontalLayoutGroup lines up the text column and the buttons added later, left to
            // right.
            var card = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            card.transform.SetParent(list, false);
            card.GetComponent<Image>().color = new Color(0.12f, 0.14f, 0.18f, 0.95f);
            var layout = card.GetComponent<LayoutElement>();
            layout.minHeight = 52;
            layout.preferredHeight = 52;
            layout.flexibleWidth = 1;
            var h = card.GetComponent<HorizontalLayoutGroup>();
            h.padding = new RectOffset(10, 10, 6, 6);
            h.spacing = 8;
            h.childAlignment = TextAnchor.MiddleLeft;
            h.childControlWidth = true;
            h.childForceExpandWidth = false;
            h.childControlHeight = true;
            h.childForceExpandHeight = false;

            var column = new GameObject("TextCol", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            column.transform.SetParent(card.transform, false);
            // flexibleWidth 1 lets the text column take whatever width the fixed 84 px buttons
            // leave.
            column.GetComponent<LayoutElement>().flexibleWidth = 1;
            var titleText = ServiceUIHelper.CreateText(column.transform, title, 14, Color.white);
            titleText.fontStyle = FontStyles.Bold;
            titleText.textWrappingMode = TextWrappingModes.NoWrap;
            titleText.overflowMode = TextOverflowModes.Ellipsis;
            var detailText = ServiceUIHelper.CreateText(column.transform, detail, 11, new Color(0.72f, 0.8f, 0.9f));
            detailText.textWrappingMode = TextWrappingModes.NoWrap;
            detailText.overflowMode = TextOverflowModes.Ellipsis;
            return card.transform;
        }

        /// <summary>
        /// Adds a fixed 84 × 28 button at the right end of a card. The card's HorizontalLayoutGroup
        /// reads the LayoutElement, and the label doubles as the GameObject name.
        /// </summary>
        internal static Button AddCardButton(Transform card, string label, Action onClick)
        {
            var btn = ServiceUIHelper.CreateButton(card, label, label, new Vector2(84f, 28f), onClick);
            var le = btn.gameObject.AddComponent<LayoutElement>();
            le.minWidth = 84;
            le.preferredWidth = 84;
            le.preferredHeight = 28;
            var txt = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            if (txt != null) txt.fontSize = 12;
            return btn;
        }

        #endregion
    }
}

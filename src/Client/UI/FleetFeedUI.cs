/*
 * Opens and closes a single window with three tabbed pages: a feed list, a submission form and the
 * player's designs. Show builds the window once and keeps it across scene loads. Hide tears it
 * down and clears the static instance, so a later Show rebuilds it from scratch. ShowTab activates
 * one page for the index a tab button passes and highlights that button.
 */
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// One-instance Fleet Feed window (FE2-CL-08/09/10): Win11 chrome with
    /// Feed / Submit / My Designs tabs (the other fleet windows' pattern).
    /// </summary>
    public class FleetFeedUI : MonoBehaviour
    {
        /// <summary>
        /// Non-null exactly while a window exists; IsOpen and the early return in Show depend on
        /// it.
        /// </summary>
        private static FleetFeedUI _instance;

        private const float WindowWidth = 820f;
        private const float WindowHeight = 560f;

        private GameObject _canvasGo;
        private GameObject _feedContent;
        private GameObject _submitContent;
        private GameObject _designsContent;
        private Win11TabBar _tabBar;
        private Button _feedBtn, _submitBtn, _designsBtn;

        public static bool IsOpen => _instance != null;

        /// <summary>
        /// A second call while open does nothing, so the window is never duplicated or reset to its
        /// first tab.
        /// </summary>
        public static void Show()
        {
            if (_instance != null)
            {
                return;
            }
            var go = new GameObject("FleetFeedUI");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FleetFeedUI>();
            _instance.OpenWindow();
        }

        public static void Hide()
        {
            var inst = _instance;
            if (inst == null)
            {
                return;
            }
            inst.CloseWindow();
        }

        private void OpenWindow()
        {
            ServiceUIHelper.EnsureEventSystem();
            _canvasGo = ServiceUIHelper.CreateCanvas("FleetFeedCanvas");
            DontDestroyOnLoad(_canvasGo);
            // The canvas becomes a child of this object, so destroying this object also removes
            // the canvas.
            _canvasGo.transform.SetParent(transform, false);

            var panel = ServiceUIHelper.CreatePanel(_canvasGo.transform, "FleetFeedPanel",
                new Vector2(WindowWidth, WindowHeight), ServiceUIHelper.PanelColor);
            // The chrome's close button calls Hide, running the same teardown as an outside Hide
            // call.
            ServiceUIHelper.CreateWindowChrome(panel, "FLEET FEED", ServiceUIHelper.AccentColor, Hide);

            RectTransform tabContainer;
            _tabBar = Win11WindowChrome.BuildTabStrip(panel, out tabContainer);

            _feedContent = MakeBlankPanel(tabContainer, "FeedContent");
            _feedContent.AddComponent<FleetFeedFeedTab>();
            _submitContent = MakeBlankPanel(tabContainer, "SubmitContent");
            // Find looks up the page just created by name, with that page's own RectTransform as
            // the fallback; either way the submit tab is built inside that page.
            FleetFeedSubmitTab.Create(tabContainer.Find("SubmitContent") as RectTransform
                                      ?? _submitContent.GetComponent<RectTransform>());
            _designsContent = MakeBlankPanel(tabContainer, "DesignsContent");
            _designsContent.AddComponent<FleetFeedMyDesignsTab>();

            // Each button's callback passes the page index that ShowTab maps to a content panel: 0
            // feed, 1 submit, 2 designs.
            _feedBtn = _tabBar.AddTab(Loc.Get("fleet_feed.tab_feed"), () => ShowTab(0));
            _submitBtn = _tabBar.AddTab(Loc.Get("fleet_feed.tab_submit"), () => ShowTab(1));
            _designsBtn = _tabBar.AddTab(Loc.Get("fleet_feed.tab_designs"), () => ShowTab(2));
            // Opens on the feed page.
            ShowTab(0);

            ServiceUIHelper.NotifyWindowOpened(_canvasGo);
        }

        private void CloseWindow()
        {
            if (_canvasGo != null)
            {
                // The close notice is sent while the canvas reference is still valid; Unity's
                // Destroy takes effect at the end of the frame.
                ServiceUIHelper.NotifyWindowClosed(_canvasGo);
                Destroy(_canvasGo);
                _canvasGo = null;
            }
            Destroy(gameObject);
            // Cleared immediately so IsOpen reports false and Show can build a new window in the
            // same frame.
            _instance = null;
        }

        private void ShowTab(int index)
        {
            if (_feedContent != null)
            {
                _feedContent.SetActive(index == 0);
            }
            if (_submitContent != null)
            {
                _submitContent.SetActive(index == 1);
            }
            if (_designsContent != null)
            {
                _designsContent.SetActive(index == 2);
            }
            // Any index other than 0 or 1 selects the designs button.
            var active = index == 0 ? _feedBtn : (index == 1 ? _submitBtn : _designsBtn);
            if (active != null)
            {
                _tabBar.SetActiveTab(active);
            }
        }

        /// <summary>
        /// Stretches a bare RectTransform over the whole parent with zero offsets, giving each tab
        /// page the full content area.
        /// </summary>
        private static GameObject MakeBlankPanel(RectTransform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return go;
        }
    }
}

/*
 * Lists the stations found in the scene by their BuildingServices name, plus the tutorial practice
 * target. Each entry is a row with a link button and the row's distance from the local ship. The
 * window is built lazily on the first Show, and its rows are rebuilt from scene objects on each
 * Show, so the distances are a snapshot taken when the book opens. The button graphics and rects
 * of the "Platform" row and the practice-target row are exposed through static properties; Rebuild
 * resets them, and they stay null when the row is absent. Awake keeps a single instance, and
 * OnDestroy saves the window position.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI.Tutorial;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Location book: the sector's service locations (stations such as "Platform") and the
    /// tutorial's "Practice Target", with their distances. Clicking a location's link sets the
    /// ship's autopilot on it and tells the tutorial. Opened from the game menu or the
    /// <see cref="GameKeybindAction.LocationBook"/> key; the window position is remembered.
    /// Created by PlayerSpawner in the sector scene.
    /// </summary>
    public class LocationBook : MonoBehaviour
    {
        /// <summary>
        /// Used both as the row label and as the name passed to the tutorial notification.
        /// </summary>
        public const string PracticeTargetName = "Practice Target";
        /// <summary>
        /// Compared case-insensitively, and only the first station with this name is exposed.
        /// </summary>
        private const string PlatformName = "Platform";
        private const float WindowWidth = 420f;
        private const float WindowHeight = 440f;
        private const float RowHeight = 40f;
        /// <summary>
        /// The position is stored per axis; Build reads both axes only when the X key exists.
        /// </summary>
        private const string PrefKeyX = "ogna_location_book_x";
        private const string PrefKeyY = "ogna_location_book_y";

        public static LocationBook Instance { get; private set; }

        /// <summary>
        /// Also false before the first Show, while no canvas has been built.
        /// </summary>
        public static bool IsVisible => Instance != null && Instance._canvas != null && Instance._canvas.activeSelf;

        /// <summary>
        /// These four return null when there is no instance, before the first build, or when the
        /// matching row is missing from the latest rebuild.
        /// </summary>
        public static Graphic PlatformLinkFlashGraphic => Instance != null ? Instance._platformGraphic : null;
        public static RectTransform PlatformLinkButtonRect => Instance != null ? Instance._platformRect : null;
        public static Graphic PracticeTargetLinkFlashGraphic => Instance != null ? Instance._practiceGraphic : null;
        public static RectTransform PracticeTargetLinkButtonRect => Instance != null ? Instance._practiceRect : null;

        /// <summary>
        /// World position of the practice target, as last found in the sector (Vector3.zero until
        /// it has been found once).
        /// </summary>
        public static Vector3 PracticeTargetPosition
        {
            // Each read scans the scene's EntityInfo objects and refreshes the cached position
            // whenever the target is found.
            get
            {
                Transform target = FindPracticeTarget();
                if (target != null)
                    _lastPracticeTargetPosition = target.position;
                return _lastPracticeTargetPosition;
            }
        }

        /// <summary>
        /// Static, so the last known position outlives the book instance.
        /// </summary>
        private static Vector3 _lastPracticeTargetPosition;

        private GameObject _canvas;
        private RectTransform _panelRect;
        private Transform _listContent;
        private Graphic _platformGraphic;
        private RectTransform _platformRect;
        private Graphic _practiceGraphic;
        private RectTransform _practiceRect;

        /// <summary>True when the autopilot target <paramref name="target"/> is the practice target (or part of it).</summary>
        public static bool IsPracticeTargetNavigationTarget(Transform target)
        {
            return target != null && TutorialPracticeTarget.IsPracticeTargetTransform(target);
        }

        public static void Show()
        {
            if (Instance == null) return;
            // The canvas is built only on the first Show.
            if (Instance._canvas == null)
                Instance.Build();
            Instance._canvas.SetActive(true);
            // Every Show rebuilds the rows, so stations and distances reflect the scene at that
            // moment.
            Instance.Rebuild();
            ServiceUIHelper.NotifyWindowOpened(Instance._canvas);
        }

        public static void Hide()
        {
            // Hiding an already hidden book does nothing, so the closed notification is not sent
            // twice.
            if (!IsVisible) return;
            Instance._canvas.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(Instance._canvas);
        }

        /// <summary>Stores where the window is, so it opens there next time.</summary>
        public static void SavePanelPosition()
        {
            if (Instance == null || Instance._panelRect == null) return;
            Vector2 position = Instance._panelRect.anchoredPosition;
            PlayerPrefs.SetFloat(PrefKeyX, position.x);
            PlayerPrefs.SetFloat(PrefKeyY, position.y);
            // PlayerPrefs.Save writes the values out now rather than waiting for the application
            // to quit.
            PlayerPrefs.Save();
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Destroy(this) removes only the duplicate component and leaves its GameObject.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance != this) return;
            SavePanelPosition();
            if (_canvas != null)
                ServiceUIHelper.NotifyWindowClosed(_canvas);
            Instance = null;
        }

        private void Update()
        {
            // Places can arrive after the book opened (e.g. the tutorial opens it as the sector loads).
            if (IsVisible && _practiceRect == null && FindPracticeTarget() != null)
                Rebuild();
            if (!GameKeybinds.WasPressedThisFrame(GameKeybindAction.LocationBook)) return;
            // The key toggles the book only when gameplay shortcuts are not blocked and a session
            // is active.
            if (UiInputBlocker.ShouldBlockGameplayShortcuts() || !ShipHudVisibility.IsSessionActive()) return;

            if (IsVisible)
                Hide();
            else
                Show();
        }

        private void Build()
        {
            // UI buttons need an EventSystem to receive clicks.
            ServiceUIHelper.EnsureEventSystem();
            _canvas = ServiceUIHelper.CreateCanvas("LocationBookCanvas");
            _canvas.transform.SetParent(transform, false);

            GameObject panel = ServiceUIHelper.CreatePanel(_canvas.transform, "LocationBookPanel",
                new Vector2(WindowWidth, WindowHeight), ServiceUIHelper.PanelColor);
            _panelRect = panel.GetComponent<RectTransform>();
            // Y is read only when X exists; otherwise the panel keeps its default position.
            if (PlayerPrefs.HasKey(PrefKeyX))
                _panelRect.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(PrefKeyX), PlayerPrefs.GetFloat(PrefKeyY));
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            ServiceUIHelper.CreateWindowChrome(panel, "LOCATION BOOK", ServiceUIHelper.AccentColor, Hide);

            GameObject list = ServiceUIHelper.CreateScrollView(panel.transform, "Locations", Vector2.zero);
            _listContent = list.transform;
            // Goes two levels up from the content object to the scroll view's root, which is
            // stretched to fill the panel with 10-unit margins and left clear of the title bar.
            RectTransform scrollRect = list.transform.parent.parent.GetComponent<RectTransform>();
            scrollRect.anchorMin = Vector2.zero;
            scrollRect.anchorMax = Vector2.one;
            scrollRect.offsetMin = new Vector2(10f, 10f);
            scrollRect.offsetMax = new Vector2(-10f, -(ServiceUIHelper.TitleBarHeight + 10f));
            // The layout group stacks the rows at full width using their preferred heights, and
            // the size fitter grows the content to fit them so the view can scroll.
            VerticalLayoutGroup layout = list.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset(6, 6, 6, 6);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = list.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        private void Rebuild()
        {
            for (int i = _listContent.childCount - 1; i >= 0; i--)
                Destroy(_listContent.GetChild(i).gameObject);
            // Cleared so the static properties do not point at buttons from the previous build.
            _platformGraphic = null;
            _platformRect = null;
            _practiceGraphic = null;
            _practiceRect = null;

            // Stays null when there is no local ship, which leaves every distance column blank.
            Vector3? shipPosition = LocalShipUtility.LocalShipRoot != null ? LocalShipUtility.LocalShipRoot.position : (Vector3?)null;

            // Only stations with a name are listed, sorted by name in the current culture,
            // ignoring case.
            IEnumerable<BuildingServices> stations = FindObjectsByType<BuildingServices>(FindObjectsSortMode.None)
                .Where(s => s != null && !string.IsNullOrEmpty(s.BuildingName))
                .OrderBy(s => s.BuildingName, System.StringComparer.CurrentCultureIgnoreCase);
            foreach (BuildingServices station in stations)
            {
                Button link = CreateRow(station.BuildingName, station.transform, shipPosition);
                // Copied into a local variable for the click lambda below.
                string name = station.BuildingName;
                // This tutorial notification is added alongside the navigation action that
                // CreateRow passes to CreateButton.
                link.onClick.AddListener(() => TutorialManager.NotifyPlatformLinkClicked(name));
                if (_platformGraphic == null && string.Equals(name, PlatformName, System.StringComparison.OrdinalIgnoreCase))
                {
                    _platformGraphic = link.targetGraphic;
                    _platformRect = link.GetComponent<RectTransform>();
                }
            }

            Transform practice = FindPracticeTarget();
            if (practice != null)
            {
                // Keeps the static PracticeTargetPosition cache current.
                _lastPracticeTargetPosition = practice.position;
                Button link = CreateRow(PracticeTargetName, practice, shipPosition);
                link.onClick.AddListener(() => TutorialManager.NotifyPracticeTargetLinkClicked(PracticeTargetName));
                _practiceGraphic = link.targetGraphic;
                _practiceRect = link.GetComponent<RectTransform>();
            }

            if (_listContent.childCount == 0)
            {
                TextMeshProUGUI note = ServiceUIHelper.CreateText(_listContent, "No known locations in this sector.", 14, new Color(0.7f, 0.75f, 0.8f, 1f));
                note.alignment = TextAlignmentOptions.Center;
                // Gives the note the height of one row in the layout.
                note.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
            }
        }

        /// <summary>A location row whose link button sets the autopilot on <paramref name="target"/>.</summary>
        private Button CreateRow(string name, Transform target, Vector3? shipPosition)
        {
            var row = new GameObject("Location_" + name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            row.transform.SetParent(_listContent, false);
            row.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.04f);
            LayoutElement rowLayout = row.GetComponent<LayoutElement>();
            rowLayout.preferredHeight = RowHeight;
            rowLayout.minHeight = RowHeight;

            // The distance is measured once, when the row is built.
            string distance = shipPosition.HasValue ? FormatDistance(Vector3.Distance(shipPosition.Value, target.position)) : string.Empty;
            TextMeshProUGUI distanceText = ServiceUIHelper.CreateText(row.transform, distance, 13, new Color(0.7f, 0.78f, 0.86f, 1f));
            distanceText.alignment = TextAlignmentOptions.MidlineRight;
            // Pulls the text's right edge 10 units in from the row's edge.
            distanceText.rectTransform.offsetMax = new Vector2(-10f, 0f);

            // The link is 240 wide and 32 high (the row height less 8).
            Button link = ServiceUIHelper.CreateButton(row.transform, "Link", name, new Vector2(240f, RowHeight - 8f), () => NavigateTo(target));
            RectTransform linkRect = link.GetComponent<RectTransform>();
            linkRect.anchorMin = new Vector2(0f, 0.5f);
            linkRect.anchorMax = new Vector2(0f, 0.5f);
            linkRect.pivot = new Vector2(0f, 0.5f);
            linkRect.anchoredPosition = new Vector2(6f, 0f);
            // Passing true also searches inactive children for the label.
            TextMeshProUGUI label = link.GetComponentInChildren<TextMeshProUGUI>(true);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.color = new Color(0.55f, 0.85f, 1f, 1f);
            return link;
        }

        private static string FormatDistance(float meters)
        {
            // 1534 m shows "1.5 km"; 999.6 m is below 1000 and so shows "1000 m" after rounding.
            return meters >= 1000f ? $"{meters / 1000f:0.0} km" : $"{meters:0} m";
        }

        private static void NavigateTo(Transform target)
        {
            if (target == null) return;
            Transform ship = LocalShipUtility.LocalShipRoot;
            // The autopilot is looked up on the local ship root and its children.
            ShipAutopilot autopilot = ship != null ? ship.GetComponentInChildren<ShipAutopilot>() : null;
            if (autopilot == null)
            {
                Debug.LogWarning("[LocationBook] No local ship autopilot to navigate with.");
                return;
            }
            // The autopilot gets the row's target transform itself, not a fixed copy of its
            // position.
            autopilot.ApproachTarget(target);
        }

        /// <summary>The practice target entity in the scene, or null.</summary>
        private static Transform FindPracticeTarget()
        {
            // Returns the first matching EntityInfo in the scene; FindObjectsSortMode.None gives
            // no fixed order when several match.
            foreach (EntityInfo info in FindObjectsByType<EntityInfo>(FindObjectsSortMode.None))
            {
                if (info != null && TutorialPracticeTarget.IsPracticeTargetEntity(info))
                    return info.transform;
            }
            return null;
        }
    }
}

/*
 * Builds and shows a developer-only tool window, hosted on one persistent GameObject that is
 * created in every scene whose name lacks "Login". A load-time hook subscribes once to scene loads
 * and calls EnsureExists, and Awake destroys any second copy. The canvas, window, tab strip,
 * status text and five tab objects are built on the first Toggle, not at creation. Unless gameplay
 * shortcuts are blocked, Update ticks two tabs every frame and toggles the window when the keybind
 * is pressed by a developer. Tabs report messages through SetStatus, and selecting any tab first
 * hides every panel.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VelteDor.Client.Auth;

namespace VelteDor.Client.UI;

/// <summary>
/// Windowed Developer tools (F9 or toolbar top bar button). Hosts the drop-table editor (<see cref="GmDropTablesTab"/>),
/// <see cref="GmEntityTemplatesTab"/> (entity templates),
/// <see cref="GmSpawnTriggersTab"/> (location spawn triggers),
/// <see cref="GmProjectileTestTab"/> (projectile render sample lab), and
/// <see cref="GmAsteroidCityTab"/> ("City Rock" asteroid hub layout tool).
/// </summary>
public class DeveloperToolsUI : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it is already set by the time AddComponent returns in EnsureExists.
    /// </summary>
    public static DeveloperToolsUI Instance { get; private set; }
    private GameObject _windowRoot;
    private GameObject _canvasRoot;
    private GameObject _tabContent;
    /// <summary>
    /// Also cleared by the window's close button, so Toggle and the close button must agree on this
    /// flag.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Set only at the end of BuildUI, so the UI is built once, on the first Toggle.
    /// </summary>
    private bool _uiBuilt;

    // status bar
    private TextMeshProUGUI _statusText;

    // tab bar
    private Win11TabBar _tabBar;
    private Button _dropTablesTabButton;
    private Button _entityTemplatesTabButton;
    private Button _spawnTriggersTabButton;
    private Button _projTestTabButton;
    private Button _asteroidCityTabButton;
    private GmDropTablesTab _dropTablesTab;
    private GmEntityTemplatesTab _entityTemplatesTab;
    private GmSpawnTriggersTab _spawnTriggersTab;
    private GmProjectileTestTab _projTestTab;
    private GmAsteroidCityTab _asteroidCityTab;

    /// <summary>
    /// Used both as the panel's starting size and as the resize handle's lower bound, so the window
    /// never shrinks below its initial size.
    /// </summary>
    public const float DeveloperToolsMinWidth = 880f;
    public const float DeveloperToolsMinHeight = 540f;

    /// <summary>
    /// Static guard so the sceneLoaded handler is subscribed at most once, even if BootstrapOnLoad
    /// runs again.
    /// </summary>
    private static bool _sceneHooked;

    /// <summary>
    /// Subscribes to <see cref="SceneManager.sceneLoaded"/> so the singleton is created on every entry into a gameplay scene (cold load, reset, relaunch).
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void BootstrapOnLoad()
    {
        if (!_sceneHooked)
        {
            _sceneHooked = true;
            // The handler ignores the loaded scene and load mode and checks the active scene
            // instead.
            SceneManager.sceneLoaded += (_, _) => TryBootstrap(SceneManager.GetActiveScene());
        }

        // Covers the scene that is already loaded when this hook runs, since the subscription
        // above only sees later loads.
        TryBootstrap(SceneManager.GetActiveScene());
    }

    /// <summary>
    /// Case-insensitive match: "MainLogin" or "loginScreen" are skipped, and so is an invalid
    /// scene.
    /// </summary>
    private static bool IsGameplayScene(Scene scene) => scene.IsValid() && scene.name.IndexOf("Login", StringComparison.OrdinalIgnoreCase) < 0;

    private static void TryBootstrap(Scene scene)
    {
        if (!IsGameplayScene(scene)) return;
        EnsureExists();
    }

    /// <summary>
    /// Creates the hidden developer-tools singleton on first gameplay scene entry (see <see cref="BootstrapOnLoad"/>). Safe to call repeatedly.
    /// </summary>
    public static void EnsureExists()
    {
        // Unity's overloaded null check also treats a destroyed instance as missing, so a new one
        // is created.
        if (Instance != null) return;
        var go = new GameObject("DeveloperToolsUI");
        go.AddComponent<DeveloperToolsUI>();
        DontDestroyOnLoad(go);
    }

    private void Awake()
    {
        // Keeps the first instance; a duplicate destroys its own GameObject and returns before
        // touching Instance.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Update()
    {
        // While blocked, neither the tab ticks nor the shortcut run.
        if (UiInputBlocker.ShouldBlockGameplayShortcuts()) return;
        _spawnTriggersTab?.TickUi();
        _asteroidCityTab?.TickUi();
        // The developer flag is checked only after the key press, so non-developers pressing the
        // key do nothing.
        if (!GameKeybinds.WasPressedThisFrame(GameKeybindAction.DeveloperToolsPanel, false)) return;
        if (!TokenStorage.IsDeveloper) return;

        Toggle();
    }

    public void Toggle()
    {
        // BuildUI leaves the window inactive and _isOpen false, so the flip below opens it on the
        // first call.
        if (!_uiBuilt) BuildUI();
        _isOpen = !_isOpen;
        // Canvas and window are both switched, because the close button hides both.
        if (_canvasRoot != null)
            _canvasRoot.SetActive(_isOpen);
        if (_windowRoot != null)
            _windowRoot.SetActive(_isOpen);

        if (_isOpen)
        {
            UnityEngine.Debug.Log("[DeveloperToolsUI] Opened (F9).");
            ServiceUIHelper.NotifyWindowOpened(_canvasRoot);
        }
        else
        {
            UnityEngine.Debug.Log("[DeveloperToolsUI] Closed.");
            ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
        }
    }

    /// <summary>Open the developer tools window (from the top toolbar; developers only).</summary>
    public static void ShowPanel()
    {
        if (!TokenStorage.IsDeveloper) return;
        EnsureExists();
        if (Instance == null) return;
        // If already open, the open notification is re-sent instead of toggling the window closed.
        if (!Instance._isOpen) Instance.Toggle();
        else
            ServiceUIHelper.NotifyWindowOpened(Instance._canvasRoot);
    }

    // ─── UI BUILD ─────────────────────────────────────────────────────────────

    private void BuildUI()
    {
        ServiceUIHelper.EnsureEventSystem();

        _canvasRoot = ServiceUIHelper.CreateCanvas("DeveloperToolsCanvas");
        // Parented to the persistent object so the canvas survives scene loads with it.
        _canvasRoot.transform.SetParent(transform);

        _windowRoot = ServiceUIHelper.CreatePanel(
            _canvasRoot.transform,
            "DeveloperToolsPanel",
            new Vector2(DeveloperToolsMinWidth, DeveloperToolsMinHeight),
            ServiceUIHelper.PanelColor);

        var visualOutline = _windowRoot.AddComponent<UnityEngine.UI.Outline>();
        visualOutline.effectColor = ServiceUIHelper.PanelOutline;
        visualOutline.effectDistance = new Vector2(2f, -2f);

        // The close callback repeats Toggle's close branch directly, leaving _isOpen false so the
        // next Toggle reopens.
        ServiceUIHelper.CreateWindowChrome(_windowRoot, "DEVELOPER TOOLS", ServiceUIHelper.AccentColor, () =>
        {
            _isOpen = false;
            if (_windowRoot != null) _windowRoot.SetActive(false);
            if (_canvasRoot != null) _canvasRoot.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
        });

        BuildTabBar();

        // BuildTabBar must run first because every tab is parented to _tabContent, and each tab
        // gets SetStatus to write into the shared status line.
        _dropTablesTab = new GmDropTablesTab(_tabContent.transform, SetStatus);
        // Only this tab also receives the canvas root.
        _entityTemplatesTab = new GmEntityTemplatesTab(_tabContent.transform, _canvasRoot.transform, SetStatus);
        _spawnTriggersTab = new GmSpawnTriggersTab(_tabContent.transform, SetStatus);
        _projTestTab = new GmProjectileTestTab(_tabContent.transform, SetStatus);
        _asteroidCityTab = new GmAsteroidCityTab(_tabContent.transform, SetStatus);

        // Status bar is built before the panels (so panels don't anchor over it) — re-pin it above everything afterwards.
        EnsureStatusBarOnTop();

        // Drops is the starting tab; selecting it also hides every other panel.
        SelectDropTablesTab();

        var resize = ServiceUIHelper.CreateResizeHandle(
            _windowRoot.transform,
            WindowResizeHandler.ResizeCorner.BottomRight,
            "Resize");
        var resizeHandler = resize.GetComponent<WindowResizeHandler>();
        // Guarded in case the created handle has no WindowResizeHandler.
        if (resizeHandler != null)
            resizeHandler.MinSize = new Vector2(DeveloperToolsMinWidth, DeveloperToolsMinHeight);

        // Hidden here; the caller, Toggle, then activates it.
        _windowRoot.SetActive(false);
        _uiBuilt = true;
    }

    private void BuildTabBar()
    {
        _tabBar = Win11WindowChrome.BuildTabStrip(_windowRoot, out var tabContent);
        _tabContent = tabContent.gameObject;

        // The status line is stretched across the bottom of the tab content: 4 units in from left
        // and bottom, 32 high, and 8 narrower than its parent so both sides keep a 4-unit margin.
        _statusText = ServiceUIHelper.CreateText(_tabContent.transform, string.Empty, 11, Color.white);
        _statusText.gameObject.name = "TabStatus";
        _statusText.alignment = TextAlignmentOptions.BottomLeft;
        _statusText.textWrappingMode = TextWrappingModes.Normal;
        _statusText.overflowMode = TextOverflowModes.Truncate;
        _statusText.raycastTarget = false;
        var statusRT = _statusText.rectTransform;
        statusRT.anchorMin = new Vector2(0f, 0f);
        statusRT.anchorMax = new Vector2(1f, 0f);
        statusRT.pivot = new Vector2(0f, 0f);
        statusRT.anchoredPosition = new Vector2(4f, 4f);
        statusRT.sizeDelta = new Vector2(-8f, 32f);

        // Tabs appear in the order they are added; each button is kept for SetActiveTab
        // highlighting.
        _dropTablesTabButton = _tabBar.AddTab("Drops", SelectDropTablesTab);
        _entityTemplatesTabButton = _tabBar.AddTab("Entities", SelectEntityTemplatesTab);
        _spawnTriggersTabButton = _tabBar.AddTab("Triggers", SelectSpawnTriggersTab);
        _projTestTabButton = _tabBar.AddTab("Proj Test", SelectProjectileTestTab);
        _asteroidCityTabButton = _tabBar.AddTab("City Rock", SelectAsteroidCityTab);
    }

    private void HideAllTabs()
    {
        if (_dropTablesTab?.Panel != null) _dropTablesTab.Panel.SetActive(false);
        if (_entityTemplatesTab?.Panel != null) _entityTemplatesTab.Panel.SetActive(false);
        if (_spawnTriggersTab?.Panel != null) _spawnTriggersTab.Panel.SetActive(false);
        if (_projTestTab?.Panel != null) _projTestTab.Panel.SetActive(false);
        if (_asteroidCityTab?.Panel != null) _asteroidCityTab.Panel.SetActive(false);

        // Only these two tabs get a hidden callback, and it runs on every selection, even when the
        // same tab is selected again.
        _asteroidCityTab?.OnTabHidden();
        _projTestTab?.OnTabHidden();
    }

    /// <summary>
    /// Each Select method follows the same order: hide all, show its panel, highlight its button,
    /// then call OnTabShown.
    /// </summary>
    private void SelectDropTablesTab()
    {
        HideAllTabs();
        if (_dropTablesTab?.Panel != null) _dropTablesTab.Panel.SetActive(true);
        _tabBar?.SetActiveTab(_dropTablesTabButton);
        _dropTablesTab?.OnTabShown();
    }

    private void SelectEntityTemplatesTab()
    {
        HideAllTabs();
        if (_entityTemplatesTab?.Panel != null) _entityTemplatesTab.Panel.SetActive(true);
        _tabBar?.SetActiveTab(_entityTemplatesTabButton);
        _entityTemplatesTab?.OnTabShown();
    }

    private void SelectSpawnTriggersTab()
    {
        HideAllTabs();
        if (_spawnTriggersTab?.Panel != null) _spawnTriggersTab.Panel.SetActive(true);
        _tabBar?.SetActiveTab(_spawnTriggersTabButton);
        _spawnTriggersTab?.OnTabShown();
    }

    private void SelectProjectileTestTab()
    {
        HideAllTabs();
        if (_projTestTab?.Panel != null) _projTestTab.Panel.SetActive(true);
        _tabBar?.SetActiveTab(_projTestTabButton);
        _projTestTab?.OnTabShown();
    }

    private void SelectAsteroidCityTab()
    {
        HideAllTabs();
        if (_asteroidCityTab?.Panel != null) _asteroidCityTab.Panel.SetActive(true);
        _tabBar?.SetActiveTab(_asteroidCityTabButton);
        _asteroidCityTab?.OnTabShown();
    }

    private void EnsureStatusBarOnTop()
    {
        if (_statusText == null) return;
        // In UGUI the last sibling draws on top, so panels added after the status text would
        // otherwise cover it.
        _statusText.transform.SetAsLastSibling();
    }

    private void SetStatus(string msg)
    {
        // Messages sent before the status text exists are dropped.
        if (_statusText != null) _statusText.text = msg;
    }
}

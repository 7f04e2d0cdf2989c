/*
 * Builds a game master window with Cheats, Structures, Entities, Users, Server and Update tabs and
 * routes each tab's actions to its GM client. A static hook creates a single persistent instance
 * once a non-login scene loads. The window is built lazily the first time Toggle runs, normally on
 * the GameMasterPanel key for a game master, and is toggled after that. Showing a tab may send a
 * refresh request. Replies come back either through per-request callbacks or through the static
 * ResponseReceived events subscribed in Awake, and each reply passes through ReportFailure, which
 * writes denials and errors to the shared status line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI;

/// <summary>
/// Game master panel (V, game masters and above). One tab per GM client: cheats
/// (<see cref="GmCheatsClient"/>), structures (<see cref="GmStructurePrefabCatalog"/>,
/// <see cref="GmStructureSpawnClient"/>, <see cref="GmStructureSpawner"/>), entity spawn
/// (<see cref="GmEntitySpawnClient"/>), users (<see cref="GmUserSearchClient"/>), server settings
/// (<see cref="GmServerSettingsClient"/>) and update status (<see cref="GmUpdateStatusClient"/>).
/// </summary>
public class GameMasterPanelUI : MonoBehaviour
{
    /// <summary>
    /// The live panel. Awake keeps the first one and destroys any later copy.
    /// </summary>
    public static GameMasterPanelUI Instance { get; private set; }

    private const float PanelWidth = 820f;
    private const float PanelHeight = 520f;
    /// <summary>
    /// Space kept below the lists and the spawn button for the shared status line, which is 32 px
    /// high and sits 4 px up.
    /// </summary>
    private const float BottomInset = 40f;

    /// <summary>
    /// The order sets the cheat buttons from top to bottom; only these flags get buttons.
    /// </summary>
    private static readonly GmCheatFlags[] CheatFlags =
        { GmCheatFlags.UnlimitedAmmunition, GmCheatFlags.CreditsExempt, GmCheatFlags.Indestructible, GmCheatFlags.Saitama };

    /// <summary>
    /// Static, so the sceneLoaded handler is added once per run however often BootstrapOnLoad is
    /// called.
    /// </summary>
    private static bool _sceneHooked;

    private GameObject _canvasRoot;
    private GameObject _windowRoot;
    private Transform _tabContent;
    private Win11TabBar _tabBar;
    private TextMeshProUGUI _statusText;
    private bool _isOpen;
    private bool _uiBuilt;
    /// <summary>
    /// Tab panels in the order added. A tab's index here matches its entry in _tabs.
    /// </summary>
    private readonly List<GameObject> _panels = new List<GameObject>();
    /// <summary>Each tab's strip button and what it asks the server for when shown.</summary>
    private readonly List<(Button tab, Action shown)> _tabs = new List<(Button, Action)>();

    /// <summary>
    /// Maps each flag to its button so OnCheats can relabel them all from GmCheatsState.
    /// </summary>
    private readonly Dictionary<GmCheatFlags, Button> _cheatButtons = new Dictionary<GmCheatFlags, Button>();
    private GameObject _prefabList;
    private GameObject _structureList;
    /// <summary>
    /// The catalog name picked in the prefab list. SpawnStructure refuses to run while it is unset.
    /// </summary>
    private string _selectedPrefab;
    private TMP_InputField _templateField;
    private TMP_InputField _lifeField;
    private TMP_InputField _queryField;
    private TMP_InputField _reasonField;
    private TMP_InputField _roleField;
    private GameObject _userList;
    private TMP_InputField _nameField;
    private TMP_InputField _tagsField;
    private TMP_InputField _urlField;
    private TMP_InputField _maxPlayersField;
    private Button _publishedButton;
    private Button _registerButton;
    private Button _gatesButton;
    /// <summary>
    /// Local toggle values sent by Apply. OnServerSettings overwrites them with the server's
    /// values.
    /// </summary>
    private bool _published;
    private bool _register;
    private bool _gatesOpen;
    private TextMeshProUGUI _serverInfo;
    private TextMeshProUGUI _updateInfo;

    /// <summary>
    /// Runs after the first scene loads and checks that scene at once. Later loads go through the
    /// sceneLoaded handler.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void BootstrapOnLoad()
    {
        if (!_sceneHooked)
        {
            _sceneHooked = true;
            // The handler ignores its arguments and checks the active scene instead.
            SceneManager.sceneLoaded += (_, _) => TryBootstrap(SceneManager.GetActiveScene());
        }
        TryBootstrap(SceneManager.GetActiveScene());
    }

    /// <summary>Any valid scene whose name does not contain "Login" (any case) is gameplay.</summary>
    private static void TryBootstrap(Scene scene)
    {
        // The Instance check stops a new object from being made on each later scene load once the
        // panel exists.
        if (!scene.IsValid() || scene.name.IndexOf("Login", StringComparison.OrdinalIgnoreCase) >= 0 || Instance != null) return;
        var go = new GameObject("GameMasterPanelUI");
        go.AddComponent<GameMasterPanelUI>();
        // Kept across scene loads, so the event subscriptions made in Awake stay in place until
        // the object is destroyed.
        DontDestroyOnLoad(go);
    }

    private void Awake()
    {
        // A duplicate is destroyed before it subscribes, and OnDestroy's Instance check then skips
        // the unsubscribe for it.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        // Subscribed here, before any UI exists, so each handler checks _uiBuilt before touching a
        // field.
        GmCheatsClient.ResponseReceived += OnCheats;
        GmServerSettingsClient.ResponseReceived += OnServerSettings;
        GmUpdateStatusClient.ResponseReceived += OnUpdateStatus;
    }

    private void OnDestroy()
    {
        // Only the instance that subscribed removes the handlers and clears Instance.
        if (Instance != this) return;
        Instance = null;
        GmCheatsClient.ResponseReceived -= OnCheats;
        GmServerSettingsClient.ResponseReceived -= OnServerSettings;
        GmUpdateStatusClient.ResponseReceived -= OnUpdateStatus;
    }

    private void Update()
    {
        // Key first, then role: below game master the panel is never built.
        if (UiInputBlocker.ShouldBlockGameplayShortcuts()) return;
        if (!GameKeybinds.WasPressedThisFrame(GameKeybindAction.GameMasterPanel)) return;
        if (!TokenStorage.IsGameMasterOrAbove) return;
        Toggle();
    }

    /// <summary>
    /// Opening always selects tab 0, Cheats, which sends a fresh cheats request. Closing hides both
    /// the canvas and the window.
    /// </summary>
    public void Toggle()
    {
        // Nothing under the canvas exists until Toggle first runs.
        if (!_uiBuilt) BuildUI();
        _isOpen = !_isOpen;
        _canvasRoot.SetActive(_isOpen);
        _windowRoot.SetActive(_isOpen);
        if (_isOpen)
        {
            Debug.Log("[GameMasterPanelUI] Opened (V).");
            ServiceUIHelper.NotifyWindowOpened(_canvasRoot);
            SelectTab(0);
        }
        else
        {
            ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
        }
    }

    // ─── UI BUILD ─────────────────────────────────────────────────────────────

    private void BuildUI()
    {
        ServiceUIHelper.EnsureEventSystem();
        _canvasRoot = ServiceUIHelper.CreateCanvas("GameMasterCanvas");
        _canvasRoot.transform.SetParent(transform);
        _windowRoot = ServiceUIHelper.CreatePanel(_canvasRoot.transform, "GameMasterPanel", new Vector2(PanelWidth, PanelHeight), ServiceUIHelper.PanelColor);
        ServiceUIHelper.CreateWindowChrome(_windowRoot, "GAME MASTER", ServiceUIHelper.AccentColor, () =>
        {
            // The title-bar close hides only the window and clears _isOpen, so the next Toggle
            // opens it again.
            _isOpen = false;
            _windowRoot.SetActive(false);
        });

        // BuildTabStrip returns the tab bar and, through out, the area that holds every tab panel
        // and the status line.
        _tabBar = Win11WindowChrome.BuildTabStrip(_windowRoot, out var tabContent);
        _tabContent = tabContent;
        // Created before the tab panels. SetAsLastSibling at the end moves it after them so it
        // draws on top.
        _statusText = ServiceUIHelper.CreateText(_tabContent, string.Empty, 11, Color.white);
        _statusText.gameObject.name = "GmStatus";
        _statusText.alignment = TextAlignmentOptions.BottomLeft;
        var statusRT = _statusText.rectTransform;
        statusRT.anchorMin = Vector2.zero;
        statusRT.anchorMax = new Vector2(1f, 0f);
        statusRT.pivot = Vector2.zero;
        // Anchored along the bottom edge: 4 px from the left and bottom, full width minus 8 px,
        // and 32 px high.
        statusRT.anchoredPosition = new Vector2(4f, 4f);
        statusRT.sizeDelta = new Vector2(-8f, 32f);

        // Entities and Users pass null because they fetch nothing when shown. The other tabs ask
        // their client for fresh data each time they are selected.
        AddTab("Cheats", BuildCheats, () => GmCheatsClient.TryGet(new GmCheatsGetRequest()));
        AddTab("Structures", BuildStructures, RefreshStructures);
        AddTab("Entities", BuildEntities, null);
        AddTab("Users", BuildUsers, null);
        AddTab("Server", BuildServer, () => GmServerSettingsClient.TryRequest());
        AddTab("Update", BuildUpdate, () => GmUpdateStatusClient.TryRequest());
        _statusText.transform.SetAsLastSibling();

        _windowRoot.SetActive(false);
        _uiBuilt = true;
    }

    /// <summary>
    /// index is read before the panel is added, so it equals the position the panel and its _tabs
    /// entry receive. The tab button's closure selects by that index.
    /// </summary>
    private void AddTab(string label, Action<Transform> build, Action onShown)
    {
        int index = _panels.Count;
        var panel = GmDropTablesTab.CreateTabPanel(_tabContent, label + "Tab");
        _panels.Add(panel);
        build(panel.transform);
        _tabs.Add((_tabBar.AddTab(label, () => SelectTab(index)), onShown));
    }

    /// <summary>
    /// Shows only the chosen panel and clears the status line. It then runs the tab's refresh, if
    /// any, so its reply can write a new status.
    /// </summary>
    private void SelectTab(int index)
    {
        for (int i = 0; i < _panels.Count; i++) _panels[i].SetActive(i == index);
        _tabBar.SetActiveTab(_tabs[index].tab);
        SetStatus(string.Empty);
        _tabs[index].shown?.Invoke();
    }

    private void SetStatus(string msg)
    {
        if (_statusText != null) _statusText.text = msg;
    }

    /// <summary>Shows a denial or error and returns true when there was one.</summary>
    private bool ReportFailure(bool denied, string error)
    {
        if (!denied && string.IsNullOrEmpty(error)) return false;
        // A denial without text reads "Access denied.". An error text is shown whether or not the
        // reply is marked as denied.
        SetStatus(string.IsNullOrEmpty(error) ? "Access denied." : error);
        return true;
    }

    private static string OnOff(bool on) => on ? "ON" : "OFF";

    private static void SetLabel(Button button, string text)
    {
        var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null) label.text = text;
    }

    private static void ClearList(GameObject list)
    {
        // Unity's Destroy takes effect at the end of the current frame.
        foreach (Transform child in list.transform) Destroy(child.gameObject);
    }

    // ─── CHEATS ───────────────────────────────────────────────────────────────

    private void BuildCheats(Transform panel)
    {
        for (int i = 0; i < CheatFlags.Length; i++)
        {
            // Each click sends the current flags with only this one flipped by XOR. With
            // UnlimitedAmmunition and Indestructible on, clicking Indestructible requests
            // UnlimitedAmmunition alone.
            GmCheatFlags flag = CheatFlags[i];
            // Buttons stack 34 px apart from y = -8 (-8, -42, -76, -110). They read OFF until a
            // cheats reply relabels them.
            _cheatButtons[flag] = GmDropTablesTab.PlaceButton(panel, "Cheat_" + flag, flag + ": OFF", new Vector2(8f, -8f - i * 34f), new Vector2(280f, 28f),
                () => GmCheatsClient.TrySet(new GmCheatsSetRequest { EnabledFlags = GmCheatsState.Enabled ^ flag }));
        }
    }

    /// <summary>The client applies granted flags to <see cref="GmCheatsState"/>; the buttons show them.</summary>
    private void OnCheats(GmCheatsResponse response)
    {
        // The _uiBuilt check covers replies that arrive before the panel was first opened, when
        // the buttons do not exist yet.
        if (!_uiBuilt || ReportFailure(response.Denied, response.Error)) return;
        foreach (var pair in _cheatButtons) SetLabel(pair.Value, pair.Key + ": " + OnOff(GmCheatsState.Enabled.HasFlag(pair.Key)));
        SetStatus("Cheats: " + GmCheatsState.Enabled);
    }

    // ─── STRUCTURES ───────────────────────────────────────────────────────────

    private void BuildStructures(Transform panel)
    {
        GmDropTablesTab.PlaceLabel(panel, "Prefabs", new Vector2(8f, -4f), new Vector2(200f, 20f));
        // The prefab list gets BottomInset + 32 = 72 as its last argument, against 40 for the
        // structure list. That leaves room above the inset for the Spawn here button pinned at 40.
        _prefabList = GmDropTablesTab.CreateList(panel, "PrefabList", 8f, 260f, 28f, BottomInset + 32f);
        var spawn = GmDropTablesTab.PlaceButton(panel, "SpawnStructure", "Spawn here", Vector2.zero, new Vector2(120f, 26f), SpawnStructure);
        GmDropTablesTab.PinBottomLeft(spawn, new Vector2(8f, BottomInset));
        GmDropTablesTab.PlaceLabel(panel, "Spawned structures", new Vector2(280f, -4f), new Vector2(200f, 20f));
        GmDropTablesTab.PlaceButton(panel, "RefreshStructures", "Refresh", new Vector2(480f, -2f), new Vector2(80f, 24f), RefreshStructures);
        _structureList = GmDropTablesTab.CreateList(panel, "StructureList", 280f, 0f, 28f, BottomInset);
    }

    /// <summary>
    /// Rebuilds both lists: prefab names from the local catalog, and spawned structures from
    /// PlayerTracker. Without a tracker the structure list is left empty.
    /// </summary>
    private void RefreshStructures()
    {
        ClearList(_prefabList);
        foreach (var entry in GmStructurePrefabCatalog.GetAll())
        {
            // Copied so each list button's closure keeps its own prefab name.
            string name = entry.Name;
            GmDropTablesTab.AddListButton(_prefabList.transform, name, () =>
            {
                _selectedPrefab = name;
                SetStatus("Selected " + name + ".");
            });
        }

        ClearList(_structureList);
        var tracker = PlayerTracker.Instance;
        if (tracker == null) return;
        foreach (var s in tracker.GetSpawnedGmStructures())
        {
            var info = s;
            var row = GmDropTablesTab.CreateRow(_structureList.transform, "Structure_" + info.EntityId);
            var label = ServiceUIHelper.CreateText(row, $"#{info.EntityId} {info.PrefabName} {info.OwnerName}", 12, Color.white);
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            ServiceUIHelper.CreateButton(row, "Teleport", "Go to", new Vector2(70f, 24f), () => GmStructureSpawner.TeleportLocalPlayerNear(info.Position))
                .gameObject.AddComponent<LayoutElement>().preferredWidth = 70f;
            // Rows are read from PlayerTracker, not from the reply, so a successful despawn
            // schedules a full refresh 0.5 s later through Invoke.
            ServiceUIHelper.CreateButton(row, "Despawn", "Despawn", new Vector2(80f, 24f), () => GmStructureSpawnClient.TryDespawn(info.EntityId, r =>
            {
                if (ReportFailure(r.Denied, r.Error)) return;
                SetStatus($"Despawned structure {info.EntityId}.");
                Invoke(nameof(RefreshStructures), 0.5f);
            })).gameObject.AddComponent<LayoutElement>().preferredWidth = 80f;
        }
    }

    private void SpawnStructure()
    {
        // Requires both a selection and a prefab that the catalog can still resolve.
        if (string.IsNullOrEmpty(_selectedPrefab) || !GmStructurePrefabCatalog.TryGetPrefab(_selectedPrefab, out GameObject prefab))
        {
            SetStatus("Select a prefab first.");
            return;
        }

        // Stats come from the prefab's GmSpawnedStructureDefaults when it has one. Otherwise fixed
        // values are used: 1000 structure HP, no shield, PEM and kinetic resistance 0, heat 0.1,
        // despawn time 0, and respawn on destroy after 30 s.
        var d = prefab.GetComponent<GmSpawnedStructureDefaults>();
        var request = d != null
            ? GmStructureSpawner.BuildRequest(_selectedPrefab, GmStructureSpawner.GetGmPosition(), d.DefaultStructureHp, d.DefaultShieldHp, d.DefaultResistancePem,
                d.DefaultResistanceKinetic, d.DefaultResistanceHeat, d.DefaultDespawnTimeSeconds, d.DefaultRespawnOnDestroy, d.DefaultRespawnDelaySeconds)
            : GmStructureSpawner.BuildRequest(_selectedPrefab, GmStructureSpawner.GetGmPosition(), 1000f, 0f, 0f, 0f, 0.1f, 0f, true, 30f);
        SetStatus("Spawning " + _selectedPrefab + "…");
        GmStructureSpawnClient.TrySend(request, r =>
        {
            // A reply that is neither denied nor successful changes nothing, so the status keeps
            // reading Spawning….
            if (ReportFailure(r.Denied, r.Error) || !r.Success) return;
            SetStatus($"Spawned {request.PrefabName} as structure {r.EntityId}.");
            Invoke(nameof(RefreshStructures), 0.5f);
        });
    }

    // ─── ENTITIES ─────────────────────────────────────────────────────────────

    private void BuildEntities(Transform panel)
    {
        _templateField = GmDropTablesTab.PlaceInput(panel, "SpawnTemplateId", "Template id", new Vector2(8f, -8f), new Vector2(240f, 26f));
        _lifeField = GmDropTablesTab.PlaceInput(panel, "SpawnLifeMinutes", "Life (min, 0 = forever)", new Vector2(256f, -8f), new Vector2(170f, 26f));
        GmDropTablesTab.PlaceButton(panel, "SpawnEntity", "Spawn here", new Vector2(434f, -8f), new Vector2(110f, 26f), SpawnEntity);
    }

    private void SpawnEntity()
    {
        // Null text stays null here and is caught by the empty check below.
        string id = _templateField.text?.Trim();
        if (string.IsNullOrEmpty(id))
        {
            SetStatus("Name a template to spawn.");
            return;
        }

        Vector3 at = GmStructureSpawner.GetGmPosition();
        SetStatus("Spawning " + id + "…");
        // Life is parsed with 0 as the fallback and clamped at 0, so "-5" and unreadable text both
        // send 0, which the field's placeholder calls forever.
        GmEntitySpawnClient.TrySend(new GmEntitySpawnRequest
        {
            TemplateId = id,
            Position = new Vec3f(at.x, at.y, at.z),
            LifeCycleMinutes = Mathf.Max(0f, GmDropTablesTab.ParseFloat(_lifeField.text, 0f))
        }, r =>
        {
            if (ReportFailure(r.Denied, r.Error) || !r.Success) return;
            SetStatus($"Spawned {id} as entity {r.EntityId}.");
        });
    }

    // ─── USERS ────────────────────────────────────────────────────────────────

    private void BuildUsers(Transform panel)
    {
        _queryField = GmDropTablesTab.PlaceInput(panel, "UserQuery", "Name or account id", new Vector2(8f, -8f), new Vector2(240f, 26f));
        GmDropTablesTab.PlaceButton(panel, "UserSearch", "Search", new Vector2(256f, -8f), new Vector2(80f, 26f), SearchUsers);
        _reasonField = GmDropTablesTab.PlaceInput(panel, "UserReason", "Reason", new Vector2(344f, -8f), new Vector2(220f, 26f));
        _roleField = GmDropTablesTab.PlaceInput(panel, "UserRole", "Role (0-13)", new Vector2(572f, -8f), new Vector2(100f, 26f));
        _userList = GmDropTablesTab.CreateList(panel, "UserList", 8f, 0f, 42f, BottomInset);
    }

    /// <summary>
    /// Sends the query text untrimmed. A reply replaces the whole list, and a null result set
    /// counts as zero users.
    /// </summary>
    private void SearchUsers()
    {
        SetStatus("Searching…");
        GmUserSearchClient.TrySearch(_queryField.text, r =>
        {
            if (ReportFailure(r.Denied, r.Error)) return;
            ClearList(_userList);
            foreach (var user in r.Results ?? new List<GmUserSearchResultDto>())
            {
                var u = user;
                var row = GmDropTablesTab.CreateRow(_userList.transform, "User_" + u.Username);
                // The label shows the name, the role number cast to UserRole, and " online" or "
                // banned" markers. Any non-zero Status is shown as banned.
                var label = ServiceUIHelper.CreateText(row, $"{u.Username} ({(UserRole)u.Role}){(u.IsOnline ? " online" : string.Empty)}{(u.Status != 0 ? " banned" : string.Empty)}", 12, Color.white);
                label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                AddUserAction(row, "Kick", u, GmUserActionType.Kick);
                AddUserAction(row, "Ban", u, GmUserActionType.Ban);
                AddUserAction(row, "Delete", u, GmUserActionType.DeleteAccount);
                AddUserAction(row, "SetRole", u, GmUserActionType.SetAccountLevel);
            }
            SetStatus($"{r.Results?.Count ?? 0} user(s).");
        });
    }

    /// <summary>
    /// Each action reads the Reason and Role fields when clicked, not when the row was built. All
    /// four actions send a role; an unparsable role falls back to the user's current role number.
    /// </summary>
    private void AddUserAction(Transform row, string name, GmUserSearchResultDto user, GmUserActionType action)
    {
        ServiceUIHelper.CreateButton(row, name, name == "SetRole" ? "Set role" : name, new Vector2(70f, 24f), () =>
        {
            GmUserSearchClient.TryAction(new GmUserActionRequest
            {
                TargetAccountId = user.AccountId,
                Action = action,
                Reason = _reasonField.text ?? string.Empty,
                TargetRole = GmDropTablesTab.ParseInt(_roleField.text, user.Role)
            }, r =>
            {
                if (ReportFailure(r.Denied, r.Error)) return;
                // Shows the server's message when there is one, otherwise "Done.". The user list
                // is not refreshed after an action.
                SetStatus(string.IsNullOrEmpty(r.Message) ? "Done." : r.Message);
            });
        }).gameObject.AddComponent<LayoutElement>().preferredWidth = 70f;
    }

    // ─── SERVER SETTINGS ──────────────────────────────────────────────────────

    private void BuildServer(Transform panel)
    {
        _nameField = GmDropTablesTab.PlaceInput(panel, "ServerName", "Server name", new Vector2(8f, -8f), new Vector2(260f, 26f));
        _tagsField = GmDropTablesTab.PlaceInput(panel, "ServerTags", "Tags", new Vector2(276f, -8f), new Vector2(200f, 26f));
        _maxPlayersField = GmDropTablesTab.PlaceInput(panel, "ServerMaxPlayers", "Max players", new Vector2(484f, -8f), new Vector2(100f, 26f));
        _urlField = GmDropTablesTab.PlaceInput(panel, "ServerPublicUrl", "Public URL", new Vector2(8f, -40f), new Vector2(476f, 26f));
        // Each toggle flips its bool inside the label expression. Nothing changes on the server
        // until Apply.
        _publishedButton = GmDropTablesTab.PlaceButton(panel, "ServerPublished", "Published: OFF", new Vector2(8f, -72f), new Vector2(150f, 26f),
            () => SetLabel(_publishedButton, "Published: " + OnOff(_published = !_published)));
        _registerButton = GmDropTablesTab.PlaceButton(panel, "ServerRegister", "Register: OFF", new Vector2(166f, -72f), new Vector2(150f, 26f),
            () => SetLabel(_registerButton, "Register: " + OnOff(_register = !_register)));
        _gatesButton = GmDropTablesTab.PlaceButton(panel, "ServerGates", "Gates open: OFF", new Vector2(324f, -72f), new Vector2(150f, 26f),
            () => SetLabel(_gatesButton, "Gates open: " + OnOff(_gatesOpen = !_gatesOpen)));
        GmDropTablesTab.PlaceButton(panel, "ServerApply", "Apply", new Vector2(484f, -72f), new Vector2(100f, 26f), () =>
        {
            SetStatus("Applying…");
            // Sends every field as shown; an unparsable max players value is sent as -1. No
            // callback is passed, so the fields are refreshed only when OnServerSettings runs.
            GmServerSettingsClient.TryApply(_nameField.text, _tagsField.text, _published, _register, _urlField.text, _gatesOpen,
                GmDropTablesTab.ParseInt(_maxPlayersField.text, -1));
        });
        _serverInfo = GmDropTablesTab.PlaceLabel(panel, string.Empty, new Vector2(8f, -106f), new Vector2(760f, 120f));
        _serverInfo.textWrappingMode = TextWrappingModes.Normal;
    }

    /// <summary>
    /// Overwrites every field and toggle with the server's values, replacing any edits not yet
    /// applied.
    /// </summary>
    private void OnServerSettings(GmServerSettingsResponse r)
    {
        if (!_uiBuilt || ReportFailure(r.Denied, r.Error)) return;
        _nameField.text = r.Name ?? string.Empty;
        _tagsField.text = r.Tags ?? string.Empty;
        _urlField.text = r.PublicUrl ?? string.Empty;
        // Invariant culture keeps the number free of locale-specific digits or separators.
        _maxPlayersField.text = r.MaxPlayers.ToString(CultureInfo.InvariantCulture);
        SetLabel(_publishedButton, "Published: " + OnOff(_published = r.Published));
        SetLabel(_registerButton, "Register: " + OnOff(_register = r.Register));
        SetLabel(_gatesButton, "Gates open: " + OnOff(_gatesOpen = r.GatesOpen));
        _serverInfo.text = $"Address: {r.Address} (gateway port {r.GatewayPort})\nJoin code: {r.JoinCode}\nRegistered: {(r.Registered ? "yes" : "no")} — {r.ConnectionDetail}\nPlayers: {r.Capacity}";
        SetStatus("Server settings: " + r.Name);
    }

    // ─── UPDATE STATUS ────────────────────────────────────────────────────────

    private void BuildUpdate(Transform panel)
    {
        // Repeats the request that is sent when the tab is shown.
        GmDropTablesTab.PlaceButton(panel, "UpdateRefresh", "Refresh", new Vector2(8f, -8f), new Vector2(80f, 26f), () => GmUpdateStatusClient.TryRequest());
        _updateInfo = GmDropTablesTab.PlaceLabel(panel, string.Empty, new Vector2(8f, -42f), new Vector2(760f, 200f));
        _updateInfo.textWrappingMode = TextWrappingModes.Normal;
    }

    private void OnUpdateStatus(GmUpdateStatusResponse r)
    {
        if (!_uiBuilt || ReportFailure(r.Denied, r.Error)) return;
        // A null SQL list prints as empty, and the update-check error adds a line only when there
        // is one.
        _updateInfo.text = $"Version: {r.Version} ({r.Channel}), built {r.Built}\nLatest: {r.LatestVersion}{(r.UpdateAvailable ? " — update available" : string.Empty)}"
            + $"\nPending SQL: {string.Join(", ", r.PendingSql ?? Array.Empty<string>())}\nApplied SQL: {string.Join(", ", r.AppliedSql ?? Array.Empty<string>())}"
            + (string.IsNullOrEmpty(r.UpdateCheckError) ? string.Empty : "\n" + r.UpdateCheckError);
        SetStatus("Update status: " + r.Version);
    }
}

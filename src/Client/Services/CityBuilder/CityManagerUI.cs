/*
 * Drives a single, lazily created window over the player's own city: founding it with a
 * gravitational anchor, renaming it, and editing its block layout. Edits go into a working copy of
 * the sectors parsed from the city DNA. Each edit renders a preview built from that copy. Saving
 * sends the copy serialized, while closing or reverting drops it and renders the saved city again.
 * A picked-block index walks the flattened list of shown blocks, and placement suggestions for
 * that block label a fixed pool of buttons. City-state replies refresh the text and controls once
 * the window has been opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Services.CityBuilder.Prediction;
using VelteDor.Client.UI;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.CityBuilder
{
    /// <summary>
    /// City manager window: found a city with a gravitational anchor, rename it, and edit its
    /// layout (generate, complete borders, railings, undersides and corners) with a live preview
    /// before saving the DNA to the server.
    /// </summary>
    public class CityManagerUI : MonoBehaviour
    {
        /// <summary>
        /// Passed to CityDnaCodec.Parse, and also the name of the sector added when a working
        /// layout has none.
        /// </summary>
        private const string DefaultSectorName = "Main";
        /// <summary>
        /// ApplySuggestions treats two blocks of the same prefab closer than this as duplicates; it
        /// compares squared distances to avoid a square root.
        /// </summary>
        private const float PositionEpsilon = 0.01f;
        /// <summary>
        /// Both the number of suggestion buttons built in CreateUI and the limit passed to
        /// PlacementSuggester.Suggest.
        /// </summary>
        private const int MaxSuggestions = 6;

        private static CityManagerUI _instance;

        public static bool IsOpen => _instance != null && _instance._windowRoot != null && _instance._windowRoot.activeSelf;

        public static void Show()
        {
            // The window object is created on the first Show and kept across scene loads.
            // AddComponent runs Awake before it returns, so _instance is already set when
            // OpenWindow is called.
            if (_instance == null)
            {
                var go = new GameObject("CityManagerUI");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<CityManagerUI>();
            }
            _instance.OpenWindow();
        }

        public static void Hide()
        {
            if (_instance != null)
                _instance.CloseWindow();
        }

        /// <summary>An attack closes the manager (and its inspect camera) so the pilot can react.</summary>
        public static void NotifyLocalPlayerUnderAttack()
        {
            if (!IsOpen)
                return;
            // Hide goes through CloseWindow, so unsaved layout edits are dropped and the inspect
            // camera ends as well.
            Hide();
            CityBuilderNotice.Show("Under attack — city manager closed.");
        }

        private GameObject _canvasRoot;
        private GameObject _windowRoot;
        private TextMeshProUGUI _infoText;
        private TextMeshProUGUI _statusText;
        private TMP_InputField _nameInput;
        private Button _deployBtn;
        private Button _renameBtn;
        private GameObject _layoutGroup;
        private Button _inspectBtn;
        /// <summary>
        /// Set once the handler is attached in OpenWindow. It stays attached while the window is
        /// hidden and is removed only in OnDestroy.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Stays false when CreateUI throws, so the next OpenWindow tries to build the UI again.
        /// </summary>
        private bool _isInitialized;
        /// <summary>Working layout while editing; null when the saved city is shown.</summary>
        private List<CitySector> _workingSectors;
        /// <summary>
        /// Counts Generate presses without a typed seed, so repeated presses produce different
        /// seeds.
        /// </summary>
        private int _generateSeed;
        private TMP_InputField _seedInput;
        private GameObject _pickerGroup;
        private TextMeshProUGUI _pickedText;
        /// <summary>
        /// Built once in CreateUI. RefreshSuggestions shows one button per current suggestion and
        /// hides the rest.
        /// </summary>
        private readonly List<Button> _suggestButtons = new List<Button>();
        /// <summary>
        /// The list the buttons were last labelled from; OnPlaceClicked indexes into it.
        /// </summary>
        private List<PlacementSuggestion> _suggestions = new List<PlacementSuggestion>();
        /// <summary>Index of the picked block in the layout's blocks (sector order); -1 picks the last one.</summary>
        private int _pickedIndex = -1;

        private void Awake()
        {
            // A second component keeps the first instance and destroys its own object.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        private void OnDestroy()
        {
            if (_subscribed)
                CityBuilderClient.OnCityState -= OnCityState;
            if (_instance == this)
                _instance = null;
        }

        private void OpenWindow()
        {
            if (!_isInitialized) CreateUI();
            if (!_subscribed)
            {
                CityBuilderClient.OnCityState += OnCityState;
                _subscribed = true;
            }
            if (_canvasRoot != null) _canvasRoot.SetActive(true);
            if (_windowRoot != null) _windowRoot.SetActive(true);
            ServiceUIHelper.NotifyWindowOpened(_canvasRoot);
            // Every opening starts from the saved city: the working layout and the pick are reset
            // before Refresh reads them.
            _workingSectors = null;
            _pickedIndex = -1;
            SetStatus(string.Empty);
            Refresh();
            // State is requested only when a network client exists; the reply arrives through
            // OnCityState.
            if (VelteDor.Client.Networking.NetClient.Instance != null)
                CityBuilderClient.RequestCityState();
        }

        private void CloseWindow()
        {
            // Unsaved layout edits are dropped; the saved city is shown again.
            if (_workingSectors != null)
            {
                _workingSectors = null;
                if (CityBuilderClient.HasCity)
                    CityRenderer.Render(CityBuilderClient.CurrentCity);
            }
            // The inspect camera is ended before the early return, so it stops whether or not the
            // window was showing.
            CityInspectionController.End();
            if (_windowRoot == null || !_windowRoot.activeSelf)
                return;
            _windowRoot.SetActive(false);
            if (_canvasRoot != null) _canvasRoot.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
        }

        private void OnCityState(CityStateResponse state)
        {
            // Replies are ignored while the window is hidden, because OpenWindow refreshes
            // whenever it opens.
            if (!IsOpen)
                return;
            // A failed reply shows its error. Any other reply clears the status only when no edit
            // is pending, so an edit's message such as "Placed …" survives a state update.
            if (state != null && !state.Success)
                SetStatus(state.Error);
            else if (_workingSectors == null)
                SetStatus(string.Empty);
            Refresh();
        }

        private void SetStatus(string message)
        {
            if (_statusText != null)
                _statusText.text = message ?? string.Empty;
        }

        private void Refresh()
        {
            // Before CreateUI has built the text, there is nothing to refresh.
            if (_infoText == null)
                return;
            var city = CityBuilderClient.CurrentCity;
            bool hasCity = CityBuilderClient.HasCity;
            // Without an inventory manager the anchor count is 0, which disables the deploy
            // button.
            int anchors = InventoryManager.Instance != null
                ? InventoryManager.Instance.CountItemUnits(CityBuilderClient.GravitationalAnchorItemId)
                : 0;

            // Loading takes precedence over the no-city and city texts.
            if (CityBuilderClient.AwaitingState)
                _infoText.text = "Loading city…";
            else if (!hasCity)
                _infoText.text = anchors > 0
                    ? "You have no city yet. Deploy a gravitational anchor here to found one."
                    : "You have no city yet. A gravitational anchor is needed to found one.";
            else
            {
                // While editing, the text describes the working layout. Otherwise the saved DNA is
                // parsed again on each refresh.
                var sectors = _workingSectors ?? Parse(city.CityDna);
                string sectorNames = sectors.Count == 0 ? "none" : string.Join(", ", sectors.Select(s => s.Name));
                _infoText.text = $"{city.CityName}\nOwner: {city.OwnerName}\nSectors: {sectorNames}  Blocks: {CountBlocks(sectors)}"
                    + (_workingSectors != null ? "  (unsaved layout)" : string.Empty);
            }

            _deployBtn.gameObject.SetActive(!hasCity);
            _deployBtn.interactable = anchors > 0;
            _nameInput.gameObject.SetActive(hasCity);
            _renameBtn.gameObject.SetActive(hasCity);
            // The name field is reset to the city's name on every refresh unless the user is
            // typing in it.
            if (hasCity && !_nameInput.isFocused)
                _nameInput.text = city.CityName;
            _layoutGroup.SetActive(hasCity);
            _pickerGroup.SetActive(hasCity);
            _inspectBtn.gameObject.SetActive(hasCity);
            if (hasCity)
                RefreshSuggestions();
        }

        private static List<CitySector> Parse(string dna)
        {
            return CityDnaCodec.Parse(dna, DefaultSectorName);
        }

        private static int CountBlocks(List<CitySector> sectors)
        {
            // Blocks are props summed over sectors; for example, sectors with 3 and 5 props give
            // 8.
            return sectors.Sum(s => s.Props.Count);
        }

        private void OnDeployClicked()
        {
            SetStatus("Deploying anchor…");
            CityBuilderClient.SendDeployRequest();
        }

        private void OnRenameClicked()
        {
            // The typed name is sanitized first. If nothing is left, no request is sent.
            string name = CityDnaCodec.SanitizeName(_nameInput.text);
            if (string.IsNullOrEmpty(name))
            {
                SetStatus("Enter a city name.");
                return;
            }
            SetStatus("Renaming…");
            CityBuilderClient.SendRenameRequest(name);
        }

        // ---------------------------------------------------------------
        // Layout editing
        // ---------------------------------------------------------------

        private List<CitySector> EnsureWorkingLayout()
        {
            // The first edit copies the saved DNA into the working layout. From then on Refresh,
            // ShowPreview and saving read this copy. With no city, a null DNA is passed to the
            // parser.
            if (_workingSectors == null)
                _workingSectors = Parse(CityBuilderClient.CurrentCity?.CityDna);
            // Ensures at least one sector exists, so the sectors[0] accesses in Generate,
            // ApplySuggestions and OnPlaceClicked have a target.
            if (_workingSectors.Count == 0)
                _workingSectors.Add(new CitySector { Name = DefaultSectorName });
            return _workingSectors;
        }

        private List<CityProp> AllWorkingProps()
        {
            // Blocks are flattened in sector order, the same order the picked index refers to.
            return EnsureWorkingLayout().SelectMany(s => s.Props).ToList();
        }

        /// <summary>The blocks shown: the working layout's, else the saved city's.</summary>
        private List<CityProp> ShownProps()
        {
            // Without edits, each call parses the saved DNA again and returns new prop objects.
            // That is why the pick is kept as an index rather than as a reference.
            return (_workingSectors ?? Parse(CityBuilderClient.CurrentCity?.CityDna)).SelectMany(s => s.Props).ToList();
        }

        private CityProp PickedBlock(List<CityProp> props)
        {
            if (props.Count == 0)
                return null;
            // An out-of-range index, including the default -1, moves to the last block and is
            // written back. For example, with 4 blocks an index of -1 becomes 3.
            if (_pickedIndex < 0 || _pickedIndex >= props.Count)
                _pickedIndex = props.Count - 1;
            return props[_pickedIndex];
        }

        private void OnPickClicked(int step)
        {
            var props = ShownProps();
            if (PickedBlock(props) == null)
                return;
            // Steps wrap around. With 5 blocks, stepping -1 from index 0 gives (0 - 1 + 5) % 5 =
            // 4, and stepping +1 from 4 gives 0. The PickedBlock call above has already put the
            // index in range.
            _pickedIndex = (_pickedIndex + step + props.Count) % props.Count;
            RefreshSuggestions();
        }

        /// <summary>
        /// Lists where blocks fit next to the picked block (PlacementSuggester); an empty layout is
        /// started with the first floor block at the origin.
        /// </summary>
        private void RefreshSuggestions()
        {
            var props = ShownProps();
            var picked = PickedBlock(props);
            if (picked != null)
            {
                _suggestions = PlacementSuggester.Suggest(picked, props, MaxSuggestions);
                _pickedText.text = $"#{_pickedIndex + 1} {picked.PrefabName} ({picked.Position.x:0.#}, {picked.Position.y:0.#}, {picked.Position.z:0.#})";
            }
            else
            {
                // With no blocks, the only suggestion is the first pattern whose role is Floor, if
                // any pattern has that role.
                var floor = CityPatterns.AllMeta().FirstOrDefault(m => m.role == (int)CityBuildRole.Floor);
                _suggestions = new List<PlacementSuggestion>();
                if (floor != null)
                    _suggestions.Add(new PlacementSuggestion { PrefabName = floor.name, Reason = "first block" });
                _pickedText.text = "No blocks yet";
            }
            for (int i = 0; i < _suggestButtons.Count; i++)
            {
                bool shown = i < _suggestions.Count;
                _suggestButtons[i].gameObject.SetActive(shown);
                if (!shown)
                    continue;
                var s = _suggestions[i];
                _suggestButtons[i].GetComponentInChildren<TextMeshProUGUI>().text =
                    $"{s.PrefabName} at ({s.LocalPosition.x:0.#}, {s.LocalPosition.y:0.#}, {s.LocalPosition.z:0.#}) — {s.Reason}";
            }
        }

        /// <summary>Places suggestion <paramref name="index"/> in the picked block's sector; the new block is picked.</summary>
        private void OnPlaceClicked(int index)
        {
            // Indices come from the button closures, 0 to MaxSuggestions - 1. This check drops
            // presses on buttons beyond the current suggestions.
            if (index >= _suggestions.Count)
                return;
            var suggestion = _suggestions[index];
            var sectors = EnsureWorkingLayout();
            // The pick is resolved against the working layout. When that copy is first created it
            // is parsed from the same DNA as the shown blocks, so the index points at the same
            // block.
            var picked = PickedBlock(AllWorkingProps());
            // The new block joins the sector that holds the picked block, found by reference. With
            // no pick, it goes into the first sector.
            var sector = sectors.FirstOrDefault(s => picked != null && s.Props.Contains(picked)) ?? sectors[0];
            var prop = suggestion.ToProp();
            sector.Props.Add(prop);
            // Finding the new prop by reference makes it the pick, so the next suggestions build
            // outward from it.
            _pickedIndex = AllWorkingProps().IndexOf(prop);
            ShowPreview($"Placed {prop.PrefabName} ({suggestion.Reason}).");
        }

        /// <summary>Closes the perimeter of the floor under the picked fence or border wall.</summary>
        private void OnPerimeterClicked()
        {
            var props = AllWorkingProps();
            var picked = PickedBlock(props);
            // Without a picked block the role is Unknown, which fails the check below.
            var role = picked != null ? CityPatterns.RoleOf(picked.PrefabName) : CityBuildRole.Unknown;
            if (role != CityBuildRole.Fence && role != CityBuildRole.BorderWall)
            {
                SetStatus("Pick a fence or border wall on a floor first.");
                return;
            }
            ApplySuggestions("Perimeter", PlacementSuggester.CompletePerimeter(picked, props));
        }

        /// <summary>Replaces the first sector with a freshly generated structure.</summary>
        private void OnGenerateClicked()
        {
            var sectors = EnsureWorkingLayout();
            int seed;
            // A typed integer is used as is. Otherwise the seed is the city id times 7919 plus a
            // press counter: city 3 on its second press gives 3 × 7919 + 1 = 23758. Without a
            // city, the counter alone is used.
            if (!int.TryParse(_seedInput.text, out seed))
                seed = CityBuilderClient.CurrentCity != null ? CityBuilderClient.CurrentCity.CityId * 7919 + _generateSeed++ : _generateSeed++;
            // After generation, the next pick falls back to the last generated block.
            _pickedIndex = -1;
            var props = RandomStructureGenerator.Generate(seed);
            // Only the first sector is replaced; blocks in any other sectors are kept.
            sectors[0].Props.Clear();
            sectors[0].Props.AddRange(props);
            ShowPreview($"Generated layout #{seed}: {props.Count} block(s).");
        }

        private void ApplySuggestions(string what, List<PlacementSuggestion> suggestions)
        {
            var sectors = EnsureWorkingLayout();
            var existing = AllWorkingProps();
            int added = 0;
            foreach (var suggestion in suggestions)
            {
                var prop = suggestion.ToProp();
                // A suggestion is skipped when a block of the same prefab already lies within 0.01
                // of it. Blocks added earlier in this loop count too, so blocks already present
                // are not added twice.
                if (existing.Any(p => p.PrefabName == prop.PrefabName && (p.Position - prop.Position).sqrMagnitude < PositionEpsilon * PositionEpsilon))
                    continue;
                // Completed blocks always go into the first sector, whichever sector their
                // neighbours belong to.
                sectors[0].Props.Add(prop);
                existing.Add(prop);
                added++;
            }
            ShowPreview($"{what}: {added} block(s) added.");
        }

        private void ShowPreview(string message)
        {
            var city = CityBuilderClient.CurrentCity;
            // The preview is a successful reply built locally. It carries the saved city's id,
            // origin and names with the working DNA, and rendering it replaces the old geometry.
            // Without a saved city only the status and text update.
            if (city != null && city.HasCity)
            {
                CityRenderer.Render(new CityStateResponse
                {
                    Success = true,
                    HasCity = true,
                    CityId = city.CityId,
                    OriginX = city.OriginX,
                    OriginY = city.OriginY,
                    OriginZ = city.OriginZ,
                    CityName = city.CityName,
                    OwnerName = city.OwnerName,
                    CityDna = CityDnaCodec.Serialize(_workingSectors)
                });
                // Rendering replaces the root that the camera orbits, so an active inspect camera
                // is re-aimed at the new root while keeping its angles and distance.
                if (CityInspectionController.IsActive)
                    CityInspectionController.Begin(CityRenderer.Root);
            }
            SetStatus(message);
            Refresh();
        }

        private void OnSaveLayoutClicked()
        {
            if (_workingSectors == null)
            {
                SetStatus("No layout changes to save.");
                return;
            }
            CityBuilderClient.SendSaveDnaRequest(CityDnaCodec.Serialize(_workingSectors));
            // The working copy is dropped as soon as the request is sent, before any reply
            // arrives. Refresh then reads the saved city.
            _workingSectors = null;
            _pickedIndex = -1;
            SetStatus("Saving layout…");
        }

        private void OnRevertLayoutClicked()
        {
            _workingSectors = null;
            _pickedIndex = -1;
            if (CityBuilderClient.HasCity)
                CityRenderer.Render(CityBuilderClient.CurrentCity);
            // Revert also replaces the rendered root, so an active inspect camera is re-aimed at
            // it.
            if (CityInspectionController.IsActive)
                CityInspectionController.Begin(CityRenderer.Root);
            SetStatus("Layout changes discarded.");
            Refresh();
        }

        private void OnInspectClicked()
        {
            // The button toggles the inspect camera, and the label is then set from the resulting
            // state.
            if (CityInspectionController.IsActive)
                CityInspectionController.End();
            else
                CityInspectionController.Begin(CityRenderer.Root);
            var label = _inspectBtn.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null)
                label.text = CityInspectionController.IsActive ? "Stop inspecting" : "Inspect city";
        }

        // ---------------------------------------------------------------
        // UI
        // ---------------------------------------------------------------

        private static Button AddButton(Transform parent, string name, string label, Action onClick)
        {
            var btn = ServiceUIHelper.CreateButton(parent, name, label, new Vector2(150f, 32f), onClick);
            // The LayoutElement repeats the 150×32 size for layout groups such as the pick row.
            // Inside the grid, the cell size governs.
            var layout = btn.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = 150f;
            layout.preferredHeight = 32f;
            return btn;
        }

        private void CreateUI()
        {
            // Any exception while building is logged and leaves _isInitialized false.
            try
            {
                _canvasRoot = ServiceUIHelper.CreateCanvas("CityManagerCanvas");
                _canvasRoot.transform.SetParent(transform);
                _windowRoot = ServiceUIHelper.CreatePanel(_canvasRoot.transform, "CityManagerPanel", new Vector2(520f, 720f), ServiceUIHelper.PanelColor);
                var outline = _windowRoot.AddComponent<Outline>();
                outline.effectColor = ServiceUIHelper.PanelOutline;
                outline.effectDistance = new Vector2(2, -2);
                ServiceUIHelper.CreateWindowChrome(_windowRoot, "City Manager", ServiceUIHelper.AccentColor, CloseWindow);

                _infoText = ServiceUIHelper.CreateText(_windowRoot.transform, string.Empty, 16, Color.white);
                _infoText.alignment = TextAlignmentOptions.TopLeft;
                _infoText.textWrappingMode = TextWrappingModes.Normal;
                ServiceUIHelper.PlaceTop(_infoText.rectTransform, 44f, 72f, 16f);

                _deployBtn = ServiceUIHelper.CreateButton(_windowRoot.transform, "DeployBtn", "Deploy anchor", new Vector2(160f, 34f), OnDeployClicked);
                var deployRt = _deployBtn.GetComponent<RectTransform>();
                deployRt.anchorMin = deployRt.anchorMax = new Vector2(0f, 1f);
                deployRt.pivot = new Vector2(0f, 1f);
                deployRt.anchoredPosition = new Vector2(16f, -124f);

                var inputGo = ServiceUIHelper.CreateInputField(_windowRoot.transform, "CityNameInput", "City name");
                _nameInput = inputGo.GetComponent<TMP_InputField>();
                _nameInput.characterLimit = 40;
                var inputRt = inputGo.GetComponent<RectTransform>();
                inputRt.anchorMin = new Vector2(0f, 1f);
                inputRt.anchorMax = new Vector2(1f, 1f);
                inputRt.pivot = new Vector2(0f, 1f);
                inputRt.offsetMin = new Vector2(16f, -158f);
                inputRt.offsetMax = new Vector2(-140f, -124f);
                _renameBtn = ServiceUIHelper.CreateButton(_windowRoot.transform, "RenameBtn", "Rename", new Vector2(110f, 34f), OnRenameClicked);
                var renameRt = _renameBtn.GetComponent<RectTransform>();
                renameRt.anchorMin = renameRt.anchorMax = new Vector2(1f, 1f);
                renameRt.pivot = new Vector2(1f, 1f);
                renameRt.anchoredPosition = new Vector2(-16f, -124f);

                // Nine buttons and the seed field fill a grid of three columns with 150×32 cells,
                // so they form four rows.
                _layoutGroup = new GameObject("LayoutEditor", typeof(RectTransform), typeof(GridLayoutGroup));
                _layoutGroup.transform.SetParent(_windowRoot.transform, false);
                ServiceUIHelper.PlaceTop(_layoutGroup.GetComponent<RectTransform>(), 176f, 160f, 16f);
                var grid = _layoutGroup.GetComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(150f, 32f);
                grid.spacing = new Vector2(8f, 8f);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = 3;
                AddButton(_layoutGroup.transform, "GenerateBtn", "Generate layout", OnGenerateClicked);
                // Each completer receives the flattened working blocks. Its results go through
                // ApplySuggestions, which skips duplicates and adds to the first sector.
                AddButton(_layoutGroup.transform, "BorderWallBtn", "Border walls",
                    () => ApplySuggestions("Border walls", BorderWallCompleter.BuildSkirt(AllWorkingProps())));
                AddButton(_layoutGroup.transform, "RailingBtn", "Railings",
                    () => ApplySuggestions("Railings", RailingCompleter.BuildRailing(AllWorkingProps())));
                AddButton(_layoutGroup.transform, "UndersideBtn", "Underside",
                    () => ApplySuggestions("Underside", UnderblockCompleter.BuildUnderside(AllWorkingProps())));
                AddButton(_layoutGroup.transform, "RoundCornersBtn", "Round corners",
                    () => ApplySuggestions("Round corners", PlacementSuggester.BuildRoundCorners(AllWorkingProps())));
                AddButton(_layoutGroup.transform, "DiagonalCornersBtn", "Diagonal corners",
                    () => ApplySuggestions("Diagonal corners", PlacementSuggester.BuildDiagonalCorners(AllWorkingProps())));
                AddButton(_layoutGroup.transform, "SaveLayoutBtn", "Save layout", OnSaveLayoutClicked);
                AddButton(_layoutGroup.transform, "RevertLayoutBtn", "Revert", OnRevertLayoutClicked);
                AddButton(_layoutGroup.transform, "PerimeterBtn", "Complete perimeter", OnPerimeterClicked);
                _seedInput = ServiceUIHelper.CreateInputField(_layoutGroup.transform, "SeedInput", "Seed").GetComponent<TMP_InputField>();

                // Block picker and the suggestions for the picked block.
                var picker = _pickerGroup = new GameObject("BlockPicker", typeof(RectTransform), typeof(VerticalLayoutGroup));
                // The picker is parented to the window beside the grid rather than inside it, so
                // it does not take a grid cell.
                picker.transform.SetParent(_layoutGroup.transform.parent, false);
                ServiceUIHelper.PlaceTop(picker.GetComponent<RectTransform>(), 344f, 232f, 16f);
                var pickRow = new GameObject("PickRow", typeof(RectTransform), typeof(HorizontalLayoutGroup));
                pickRow.transform.SetParent(picker.transform, false);
                AddButton(pickRow.transform, "PrevBlockBtn", "◀ Block", () => OnPickClicked(-1));
                _pickedText = ServiceUIHelper.CreateText(pickRow.transform, string.Empty, 14, Color.white);
                _pickedText.gameObject.name = "PickedBlock";
                AddButton(pickRow.transform, "NextBlockBtn", "Block ▶", () => OnPickClicked(1));
                for (int i = 0; i < MaxSuggestions; i++)
                {
                    // Each closure needs its own copy of the index. Closures that captured the
                    // for-loop variable i would all share it and see its final value, 6.
                    int index = i;
                    var suggest = ServiceUIHelper.CreateButton(picker.transform, "SuggestBtn" + i, string.Empty, new Vector2(480f, 28f), () => OnPlaceClicked(index));
                    // Buttons start hidden; RefreshSuggestions shows and labels those it has
                    // suggestions for.
                    suggest.gameObject.SetActive(false);
                    _suggestButtons.Add(suggest);
                }

                _inspectBtn = ServiceUIHelper.CreateButton(_windowRoot.transform, "InspectBtn", "Inspect city", new Vector2(160f, 34f), OnInspectClicked);
                var inspectRt = _inspectBtn.GetComponent<RectTransform>();
                inspectRt.anchorMin = inspectRt.anchorMax = new Vector2(0f, 0f);
                inspectRt.pivot = new Vector2(0f, 0f);
                inspectRt.anchoredPosition = new Vector2(16f, 52f);

                _statusText = ServiceUIHelper.CreateText(_windowRoot.transform, string.Empty, 14, new Color(0.7f, 0.78f, 0.86f, 1f));
                _statusText.alignment = TextAlignmentOptions.Left;
                var statusRt = _statusText.rectTransform;
                statusRt.anchorMin = new Vector2(0f, 0f);
                statusRt.anchorMax = new Vector2(1f, 0f);
                statusRt.pivot = new Vector2(0f, 0f);
                statusRt.offsetMin = new Vector2(16f, 14f);
                statusRt.offsetMax = new Vector2(-16f, 40f);

                _isInitialized = true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[CityManagerUI] CreateUI Error: {ex}");
            }
        }
    }
}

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
        private const string DefaultSectorName = "Main";
        private const float PositionEpsilon = 0.01f;

        private static CityManagerUI _instance;

        public static bool IsOpen => _instance != null && _instance._windowRoot != null && _instance._windowRoot.activeSelf;

        public static void Show()
        {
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
        private bool _subscribed;
        private bool _isInitialized;
        /// <summary>Working layout while editing; null when the saved city is shown.</summary>
        private List<CitySector> _workingSectors;
        private int _generateSeed;

        private void Awake()
        {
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
            _workingSectors = null;
            SetStatus(string.Empty);
            Refresh();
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
            CityInspectionController.End();
            if (_windowRoot == null || !_windowRoot.activeSelf)
                return;
            _windowRoot.SetActive(false);
            if (_canvasRoot != null) _canvasRoot.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_canvasRoot);
        }

        private void OnCityState(CityStateResponse state)
        {
            if (!IsOpen)
                return;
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
            if (_infoText == null)
                return;
            var city = CityBuilderClient.CurrentCity;
            bool hasCity = CityBuilderClient.HasCity;
            int anchors = InventoryManager.Instance != null
                ? InventoryManager.Instance.CountItemUnits(CityBuilderClient.GravitationalAnchorItemId)
                : 0;

            if (CityBuilderClient.AwaitingState)
                _infoText.text = "Loading city…";
            else if (!hasCity)
                _infoText.text = anchors > 0
                    ? "You have no city yet. Deploy a gravitational anchor here to found one."
                    : "You have no city yet. A gravitational anchor is needed to found one.";
            else
                _infoText.text = $"{city.CityName}\nOwner: {city.OwnerName}\nBlocks: {CountBlocks(_workingSectors ?? Parse(city.CityDna))}"
                    + (_workingSectors != null ? "  (unsaved layout)" : string.Empty);

            _deployBtn.gameObject.SetActive(!hasCity);
            _deployBtn.interactable = anchors > 0;
            _nameInput.gameObject.SetActive(hasCity);
            _renameBtn.gameObject.SetActive(hasCity);
            if (hasCity && !_nameInput.isFocused)
                _nameInput.text = city.CityName;
            _layoutGroup.SetActive(hasCity);
            _inspectBtn.gameObject.SetActive(hasCity);
        }

        private static List<CitySector> Parse(string dna)
        {
            return CityDnaCodec.Parse(dna, DefaultSectorName);
        }

        private static int CountBlocks(List<CitySector> sectors)
        {
            return sectors.Sum(s => s.Props.Count);
        }

        private void OnDeployClicked()
        {
            SetStatus("Deploying anchor…");
            CityBuilderClient.SendDeployRequest();
        }

        private void OnRenameClicked()
        {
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
            if (_workingSectors == null)
                _workingSectors = Parse(CityBuilderClient.CurrentCity?.CityDna);
            if (_workingSectors.Count == 0)
                _workingSectors.Add(new CitySector { Name = DefaultSectorName });
            return _workingSectors;
        }

        private List<CityProp> AllWorkingProps()
        {
            return EnsureWorkingLayout().SelectMany(s => s.Props).ToList();
        }

        /// <summary>Replaces the first sector with a freshly generated structure.</summary>
        private void OnGenerateClicked()
        {
            var sectors = EnsureWorkingLayout();
            int seed = CityBuilderClient.CurrentCity != null ? CityBuilderClient.CurrentCity.CityId * 7919 + _generateSeed++ : _generateSeed++;
            var props = RandomStructureGenerator.Generate(seed);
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
                if (existing.Any(p => p.PrefabName == prop.PrefabName && (p.Position - prop.Position).sqrMagnitude < PositionEpsilon * PositionEpsilon))
                    continue;
                sectors[0].Props.Add(prop);
                existing.Add(prop);
                added++;
            }
            ShowPreview($"{what}: {added} block(s) added.");
        }

        private void ShowPreview(string message)
        {
            var city = CityBuilderClient.CurrentCity;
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
            _workingSectors = null;
            SetStatus("Saving layout…");
        }

        private void OnRevertLayoutClicked()
        {
            _workingSectors = null;
            if (CityBuilderClient.HasCity)
                CityRenderer.Render(CityBuilderClient.CurrentCity);
            if (CityInspectionController.IsActive)
                CityInspectionController.Begin(CityRenderer.Root);
            SetStatus("Layout changes discarded.");
            Refresh();
        }

        private void OnInspectClicked()
        {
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

        private static void Place(RectTransform rt, float top, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -top);
            rt.sizeDelta = new Vector2(-32f, height);
        }

        private static Button AddButton(Transform parent, string name, string label, Action onClick)
        {
            var btn = ServiceUIHelper.CreateButton(parent, name, label, new Vector2(150f, 32f), onClick);
            var layout = btn.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = 150f;
            layout.preferredHeight = 32f;
            return btn;
        }

        private void CreateUI()
        {
            try
            {
                _canvasRoot = ServiceUIHelper.CreateCanvas("CityManagerCanvas");
                _canvasRoot.transform.SetParent(transform);
                _windowRoot = ServiceUIHelper.CreatePanel(_canvasRoot.transform, "CityManagerPanel", new Vector2(520f, 560f), ServiceUIHelper.PanelColor);
                var outline = _windowRoot.AddComponent<Outline>();
                outline.effectColor = ServiceUIHelper.PanelOutline;
                outline.effectDistance = new Vector2(2, -2);
                ServiceUIHelper.CreateWindowChrome(_windowRoot, "City Manager", ServiceUIHelper.AccentColor, CloseWindow);

                _infoText = ServiceUIHelper.CreateText(_windowRoot.transform, string.Empty, 16, Color.white);
                _infoText.alignment = TextAlignmentOptions.TopLeft;
                _infoText.textWrappingMode = TextWrappingModes.Normal;
                Place(_infoText.rectTransform, 44f, 72f);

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

                _layoutGroup = new GameObject("LayoutEditor", typeof(RectTransform), typeof(GridLayoutGroup));
                _layoutGroup.transform.SetParent(_windowRoot.transform, false);
                Place(_layoutGroup.GetComponent<RectTransform>(), 176f, 200f);
                var grid = _layoutGroup.GetComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(150f, 32f);
                grid.spacing = new Vector2(8f, 8f);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = 3;
                AddButton(_layoutGroup.transform, "GenerateBtn", "Generate layout", OnGenerateClicked);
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

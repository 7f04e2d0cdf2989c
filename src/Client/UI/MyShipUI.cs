/*
 * Shows a window that is built on first use, persists across scene loads and lists the local
 * ship's profile. Show activates the window, subscribes once to the profile service's Changed
 * event, asks the service to refresh and then redraws; later changes redraw only while the window
 * is open. Redraw discards every row and rebuilds the list from the service's current snapshot,
 * using AddLine for headings and plain lines and AddStat for label/value pairs. Hide only
 * deactivates the canvas, and the subscription lasts until the object is destroyed.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// "My Ship" window, opened from the game menu: the local ship's aggregate stats and its
    /// installed modules, read from <see cref="ShipProfileService"/> and redrawn when the profile
    /// changes.
    /// </summary>
    public class MyShipUI : MonoBehaviour
    {
        private const float WindowWidth = 520f;
        private const float WindowHeight = 520f;
        /// <summary>
        /// Height of a plain line; bold headings get 8 more, for 30.
        /// </summary>
        private const float RowHeight = 22f;

        private static MyShipUI _instance;

        public static bool IsOpen => _instance != null && _instance._canvas != null && _instance._canvas.activeSelf;

        private GameObject _canvas;
        private Transform _listContent;
        /// <summary>
        /// Set on the first Show. Once set, it also shows that Changed is subscribed, so Subscribe
        /// subscribes only once.
        /// </summary>
        private ShipProfileService _service;

        public static void Show()
        {
            if (_instance == null)
            {
                var go = new GameObject("MyShipUI");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<MyShipUI>();
                _instance.Build();
            }
            // The canvas is active before Refresh, so a Changed event raised during it passes
            // OnProfileChanged's IsOpen check.
            _instance._canvas.SetActive(true);
            ServiceUIHelper.NotifyWindowOpened(_instance._canvas);

            // Refresh raises Changed, which redraws; the explicit redraw covers a ship not yet spawned.
            _instance.Subscribe();
            _instance._service.Refresh();
            _instance.Redraw();
        }

        public static void Hide()
        {
            // Skips NotifyWindowClosed for a window that is already hidden.
            if (!IsOpen) return;
            _instance._canvas.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_instance._canvas);
        }

        private void OnDestroy()
        {
            // Unsubscribes so that the service stops calling into the destroyed window.
            if (_service != null)
                _service.Changed -= OnProfileChanged;
            if (_instance == this)
                _instance = null;
        }

        private void Subscribe()
        {
            if (_service != null) return;
            _service = ShipProfileService.Ensure();
            _service.Changed += OnProfileChanged;
        }

        private void OnProfileChanged()
        {
            // Changes while the window is hidden are ignored, because Show redraws on the next
            // open.
            if (IsOpen)
                Redraw();
        }

        private void Build()
        {
            ServiceUIHelper.EnsureEventSystem();
            _canvas = ServiceUIHelper.CreateCanvas("MyShipCanvas");
            _canvas.transform.SetParent(transform, false);
            GameObject panel = ServiceUIHelper.CreatePanel(_canvas.transform, "MyShipPanel",
                new Vector2(WindowWidth, WindowHeight), ServiceUIHelper.PanelColor);
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            ServiceUIHelper.CreateWindowChrome(panel, "MY SHIP", ServiceUIHelper.AccentColor, Hide);

            GameObject list = ServiceUIHelper.CreateScrollView(panel.transform, "Profile", Vector2.zero);
            _listContent = list.transform;
            // The returned object holds the lines. Its grandparent is the rect stretched over the
            // panel, with no footer, down to a 10-unit margin.
            RectTransform scrollRect = list.transform.parent.parent.GetComponent<RectTransform>();
            scrollRect.anchorMin = Vector2.zero;
            scrollRect.anchorMax = Vector2.one;
            scrollRect.offsetMin = new Vector2(10f, 10f);
            scrollRect.offsetMax = new Vector2(-10f, -(ServiceUIHelper.TitleBarHeight + 10f));
            VerticalLayoutGroup layout = list.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 2f;
            layout.padding = new RectOffset(10, 10, 8, 8);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = list.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _canvas.SetActive(false);
        }

        private void Redraw()
        {
            // The list is rebuilt from scratch on each redraw, so the rows never build up.
            for (int i = _listContent.childCount - 1; i >= 0; i--)
                Destroy(_listContent.GetChild(i).gameObject);

            ShipProfileSnapshot profile = _service != null ? _service.Current : null;
            // With no service or no snapshot, a single placeholder line is shown.
            if (profile == null)
            {
                AddLine("No ship in flight.", FontStyles.Normal);
                return;
            }

            ShipAggregateStats s = profile.Stats;
            AddLine("Stats", FontStyles.Bold);
            AddStat("Mass", $"{s.Mass:0.#}");
            AddStat("Max speed", $"{s.MaxSpeed:0.#} m/s");
            AddStat("Thrust", $"{s.Thrust:0.#}");
            AddStat("Structure", $"{s.CurrentStructure:0} / {s.Structure:0}");
            AddStat("Shield", $"{s.CurrentShield:0} / {s.Shield:0}");
            // The drain combines active and passive drain: EnergyDrain 3 and PassiveEnergyDrain
            // 1.5 show as −4.5 per s.
            AddStat("Energy", $"{s.CurrentEnergy:0} / {s.EnergyCapacity:0}  (+{s.EnergyGen:0.#} / −{s.EnergyDrain + s.PassiveEnergyDrain:0.#} per s)");
            AddStat("Heat", $"{s.Current_Heat:0} / {s.Thermal_Capacity:0}  ({s.ThermalState})");
            AddStat("Resistances", $"EM {s.ResPem:0.#}  ·  Kinetic {s.ResKinetic:0.#}  ·  Heat {s.ResHeat:0.#}");
            AddStat("Cargo", $"{s.StorageCapacity:0.#} m³");
            AddStat("Harvest speed", $"{s.HarvestSpeed:0.##}");

            List<ShipModuleProfileEntry> modules = profile.Modules;
            // The heading shows the module count, for example "Modules (4)".
            AddLine($"Modules ({modules.Count})", FontStyles.Bold);
            foreach (ShipModuleProfileEntry module in modules)
                AddLine("• " + module.DisplayName + (module.IsActiveSkill ? "  (skill)" : string.Empty), FontStyles.Normal);
        }

        private void AddStat(string label, string value)
        {
            TextMeshProUGUI text = AddLine(label, FontStyles.Normal);
            // Parented to the label line rather than the list, so it adds no row of its own. It is
            // right-aligned across from the label.
            TextMeshProUGUI valueText = ServiceUIHelper.CreateText(text.transform, value, 14, new Color(0.75f, 0.85f, 0.95f, 1f));
            valueText.alignment = TextAlignmentOptions.MidlineRight;
        }

        private TextMeshProUGUI AddLine(string line, FontStyles style)
        {
            TextMeshProUGUI text = ServiceUIHelper.CreateText(_listContent, line, 14, Color.white);
            text.fontStyle = style;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            LayoutElement layout = text.gameObject.AddComponent<LayoutElement>();
            // Bold lines serve as headings and get 30 units of height instead of 22.
            layout.preferredHeight = style == FontStyles.Bold ? RowHeight + 8f : RowHeight;
            return text;
        }
    }
}

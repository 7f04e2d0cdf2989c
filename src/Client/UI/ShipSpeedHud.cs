/*
 * Keeps a single speed card alive across scenes: EnsureExists builds it once through the shared
 * EnergyHudBootstrap helpers and afterwards only re-applies the combat-HUD visibility rule. While
 * its canvas is active, Update polls the local ship ten times per second and writes the current
 * speed plus the cruise cap that GameSettings derives from the ship's top speed. OnDestroy
 * releases the static slot so a later EnsureExists can build a fresh card.
 */
using TMPro;
using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Bottom-row HUD card showing the local ship's current speed and the cruise speed cap set
    /// by the thrust HUD (both in m/s). Lives on its own overlay canvas and survives scene loads.
    /// </summary>
    public class ShipSpeedHud : MonoBehaviour
    {
        private const float PanelWidth = 100f;
        private const int SortOrder = 85;
        /// <summary>Ten text refreshes per second are plenty for a speed readout.</summary>
        private const float RefreshIntervalSeconds = 0.1f;

        public static ShipSpeedHud Instance { get; private set; }

        public RectTransform PanelRect { get; private set; }

        private GameObject _canvasGo;
        private TextMeshProUGUI _speedText;
        private TextMeshProUGUI _capText;
        private float _nextRefresh;

        /// <summary>
        /// Callers can invoke this repeatedly; after the first call it only refreshes whether the
        /// card is shown.
        /// </summary>
        public static void EnsureExists()
        {
            if (Instance != null)
            {
                Instance.ApplyVisibility();
                return;
            }

            var go = new GameObject("ShipSpeedHud");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<ShipSpeedHud>();
            Instance.Build();
            Instance.ApplyVisibility();
        }

        private void Build()
        {
            _canvasGo = EnergyHudBootstrap.CreateHudCanvas("ShipSpeedHudCanvas", transform, SortOrder);
            // Default slot: right of the 100-wide thrust card (24 + 100 + 2).
            PanelRect = EnergyHudBootstrap.CreateCard(_canvasGo.transform, "ShipSpeedPanel",
                new Vector2(PanelWidth, EnergyHudBootstrap.CardHeight), new Vector2(126f, 24f), "speed", out _);
            EnergyHudBootstrap.CreateTitle(PanelRect, "SPEED");
            _speedText = EnergyHudBootstrap.CreateLabel(PanelRect, "0 m/s", UiTextSize.Title, Color.white,
                TextAlignmentOptions.MidlineLeft, 20f, 20f);
            _speedText.fontStyle = FontStyles.Bold;
            _capText = EnergyHudBootstrap.CreateLabel(PanelRect, string.Empty, UiTextSize.Small,
                new Color(0.75f, 0.85f, 0.95f, 1f), TextAlignmentOptions.MidlineLeft, 40f, 14f);
        }

        public void ApplyVisibility()
        {
            ShipHudVisibility.ApplyRenderVisible(_canvasGo, ShipHudVisibility.ShouldShowCombatHud());
        }

        private void Update()
        {
            // Unscaled time keeps the readout updating while Time.timeScale is zero, and a hidden
            // canvas skips the work entirely.
            if (_canvasGo == null || !_canvasGo.activeInHierarchy || Time.unscaledTime < _nextRefresh)
                return;

            // The next deadline is set before the ship lookup, so a missing ship is also retried
            // only every tenth of a second.
            _nextRefresh = Time.unscaledTime + RefreshIntervalSeconds;
            ShipController ship = LocalShipUtility.ResolveLocalShipController();
            if (ship == null)
            {
                _speedText.text = "-- m/s";
                _capText.text = string.Empty;
                return;
            }

            // F0 rounds to whole metres per second, e.g. 12.6 becomes "13 m/s".
            _speedText.text = ship.CurrentSpeed.ToString("F0") + " m/s";
            _capText.text = "cruise " + GameSettings.GetCruiseCapMps(ship.MaxSpeed).ToString("F0");
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the slot, so destroying a second copy cannot
            // orphan the live card.
            if (Instance == this)
                Instance = null;
        }
    }
}

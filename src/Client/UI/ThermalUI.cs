using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Thermal HUD card. The bar follows heat against capacity every frame and takes the colour
    /// of the thermal state; the "heat / capacity BTU" text and the passive/cooling line are
    /// rewritten at most once per second; the live net heat rate comes from CombatLogic.
    /// Heat may exceed capacity (up to 150%), so the bar simply stays full.
    /// </summary>
    public class ThermalUI : MonoBehaviour
    {
        private static readonly Color NominalColor = new Color(0.3f, 0.85f, 0.75f, 1f);
        private static readonly Color WarningColor = new Color(1f, 0.85f, 0.2f, 1f);
        private static readonly Color CriticalColor = new Color(1f, 0.55f, 0.15f, 1f);
        private static readonly Color OverheatColor = new Color(0.95f, 0.25f, 0.2f, 1f);
        private static readonly Color CoolingRateColor = new Color(0.45f, 0.9f, 0.55f, 1f);
        private static readonly Color HeatingRateColor = new Color(1f, 0.5f, 0.35f, 1f);
        private const float RefreshIntervalSeconds = 1f;

        private Image _fill;
        private TextMeshProUGUI _value;
        private TextMeshProUGUI _detail;
        private TextMeshProUGUI _rate;
        private float _nextTextRefresh;

        private void Awake()
        {
            EnergyHudBootstrap.CreateTitle(transform, "HEAT");
            _value = EnergyHudBootstrap.CreateLabel(transform, string.Empty, UiTextSize.Small, Color.white,
                TextAlignmentOptions.MidlineRight, 4f, 14f);
            _fill = EnergyHudBootstrap.CreateBar(transform, "ThermalBar", NominalColor, 24f, 12f);
            _detail = EnergyHudBootstrap.CreateLabel(transform, string.Empty, UiTextSize.Small, new Color(0.75f, 0.85f, 0.95f, 1f),
                TextAlignmentOptions.MidlineLeft, 40f, 14f);
            _rate = EnergyHudBootstrap.CreateLabel(transform, string.Empty, UiTextSize.Small, CoolingRateColor,
                TextAlignmentOptions.MidlineRight, 40f, 14f);
        }

        public void UpdateThermal(float heat, float capacity, ThermalState state)
        {
            HudBarFill.Set(_fill, capacity > 0f ? heat / capacity : 0f);
            if (_fill != null)
                _fill.color = StateColor(state);
        }

        public void RefreshHudOncePerSecond(float heat, float capacity, float passive, float cooling, ThermalState state)
        {
            if (Time.unscaledTime < _nextTextRefresh)
                return;

            _nextTextRefresh = Time.unscaledTime + RefreshIntervalSeconds;
            if (_value != null)
            {
                _value.text = Mathf.Max(0f, heat).ToString("F0") + " / " + Mathf.Max(0f, capacity).ToString("F0") + " BTU";
                _value.color = state == ThermalState.Nominal ? Color.white : StateColor(state);
            }
            // Passive generation against cooling capacity; the state is named once it leaves Nominal.
            if (_detail != null)
                _detail.text = state == ThermalState.Nominal
                    ? "+" + passive.ToString("F1") + " / -" + cooling.ToString("F1")
                    : state.ToString().ToUpperInvariant();
        }

        /// <summary>New server stats arrived: the next once-per-second refresh runs at once.</summary>
        public void InvalidateRefreshSchedule()
        {
            _nextTextRefresh = 0f;
        }

        /// <summary>Positive is heating, negative cooling, e.g. "-3.2 BTU/s".</summary>
        public void RefreshLiveNetRate(float netHeatBtuPerSec)
        {
            if (_rate == null)
                return;

            _rate.text = netHeatBtuPerSec.ToString("+0.0;-0.0;0.0") + " BTU/s";
            _rate.color = netHeatBtuPerSec > 0f ? HeatingRateColor : CoolingRateColor;
        }

        private static Color StateColor(ThermalState state)
        {
            switch (state)
            {
                case ThermalState.Warning: return WarningColor;
                case ThermalState.Critical: return CriticalColor;
                case ThermalState.Overheat:
                case ThermalState.Supercritical: return OverheatColor;
                default: return NominalColor;
            }
        }
    }
}

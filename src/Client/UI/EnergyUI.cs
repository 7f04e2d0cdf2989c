using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Energy HUD card. The bar follows the server energy every frame; the "current / capacity MJ"
    /// text is rewritten at most once per second so it does not flicker; the bottom line shows
    /// the live net rate (generation minus load) refreshed by CombatLogic. Flashes during a
    /// supercritical thermal emergency.
    /// </summary>
    public class EnergyUI : MonoBehaviour
    {
        private static readonly Color FillColor = new Color(0.3f, 0.7f, 1f, 1f);
        private static readonly Color EmptyColor = new Color(0.95f, 0.25f, 0.2f, 1f);
        private static readonly Color PositiveRateColor = new Color(0.45f, 0.9f, 0.55f, 1f);
        private static readonly Color NegativeRateColor = new Color(1f, 0.5f, 0.35f, 1f);
        private const float RefreshIntervalSeconds = 1f;

        private Image _fill;
        private TextMeshProUGUI _value;
        private TextMeshProUGUI _rate;
        private Graphic _background;
        private Color _backgroundColor;
        private bool _supercritical;
        private float _nextTextRefresh;

        private void Awake()
        {
            EnergyHudBootstrap.CreateTitle(transform, "ENERGY");
            _value = EnergyHudBootstrap.CreateLabel(transform, string.Empty, UiTextSize.Small, Color.white,
                TextAlignmentOptions.MidlineRight, 4f, 14f);
            _fill = EnergyHudBootstrap.CreateBar(transform, "EnergyBar", FillColor, 24f, 12f);
            _rate = EnergyHudBootstrap.CreateLabel(transform, string.Empty, UiTextSize.Small, PositiveRateColor,
                TextAlignmentOptions.MidlineLeft, 40f, 14f);
            _background = GetComponent<Graphic>();
            if (_background != null)
                _backgroundColor = _background.color;
        }

        public void UpdateEnergy(float current, float capacity)
        {
            float fraction = capacity > 0f ? current / capacity : 0f;
            HudBarFill.Set(_fill, fraction);
            if (_fill != null)
                _fill.color = current <= 0f ? EmptyColor : FillColor;
        }

        public void RefreshHudOncePerSecond(float current, float capacity)
        {
            if (Time.unscaledTime < _nextTextRefresh)
                return;

            _nextTextRefresh = Time.unscaledTime + RefreshIntervalSeconds;
            if (_value != null)
                _value.text = Mathf.Max(0f, current).ToString("F0") + " / " + Mathf.Max(0f, capacity).ToString("F0") + " MJ";
        }

        /// <summary>New server stats arrived: the next once-per-second refresh runs at once.</summary>
        public void InvalidateRefreshSchedule()
        {
            _nextTextRefresh = 0f;
        }

        /// <summary>Net = generation − load, e.g. 12 generated and 4.5 used shows "+7.5 MJ/s".</summary>
        public void RefreshLiveNetRate(float load, float generation)
        {
            if (_rate == null)
                return;

            float net = generation - load;
            _rate.text = net.ToString("+0.0;-0.0;0.0") + " MJ/s";
            _rate.color = net >= 0f ? PositiveRateColor : NegativeRateColor;
        }

        public void SetSupercriticalAlert(bool active)
        {
            if (_supercritical == active)
                return;

            _supercritical = active;
            if (!active && _background != null)
                _background.color = _backgroundColor;
        }

        private void Update()
        {
            if (_supercritical && _background != null)
                _background.color = VitalsHudAlertFlash.SupercriticalPanelColor(Time.unscaledTime);
        }
    }
}

using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Structure (hull) HUD card: a bar and "current / max" value, updated every frame by
    /// CombatLogic. The card flashes red/yellow during a supercritical thermal emergency.
    /// </summary>
    public class StructureUI : MonoBehaviour
    {
        private static readonly Color HealthyColor = new Color(0.3f, 0.85f, 0.45f, 1f);
        private static readonly Color CriticalColor = new Color(0.95f, 0.25f, 0.2f, 1f);
        /// <summary>Inclusive, like HealthAndShieldUI: 30% hull already shows the critical colour.</summary>
        private const float CriticalThreshold = 0.3f;

        private Image _fill;
        private TextMeshProUGUI _value;
        private Graphic _background;
        private Color _backgroundColor;
        private bool _supercritical;
        private int _lastCurrent = int.MinValue;
        private int _lastMax = int.MinValue;

        private void Awake()
        {
            EnergyHudBootstrap.CreateTitle(transform, "STRUCTURE");
            _value = EnergyHudBootstrap.CreateLabel(transform, string.Empty, UiTextSize.Small, Color.white,
                TextAlignmentOptions.MidlineRight, 4f, 14f);
            _fill = EnergyHudBootstrap.CreateBar(transform, "StructureBar", HealthyColor, 24f, 12f);
            _background = GetComponent<Graphic>();
            if (_background != null)
                _backgroundColor = _background.color;
        }

        public void UpdateStructure(float current, float max)
        {
            float fraction = max > 0f ? current / max : 0f;
            HudBarFill.Set(_fill, fraction);
            if (_fill != null)
                _fill.color = fraction <= CriticalThreshold ? CriticalColor : HealthyColor;

            // The text is rebuilt only when the rounded numbers change, not every frame.
            int shownCurrent = Mathf.CeilToInt(Mathf.Max(0f, current));
            int shownMax = Mathf.RoundToInt(Mathf.Max(0f, max));
            if (_value != null && (shownCurrent != _lastCurrent || shownMax != _lastMax))
            {
                _lastCurrent = shownCurrent;
                _lastMax = shownMax;
                _value.text = shownCurrent + " / " + shownMax;
            }
        }

        public void SetSupercriticalAlert(bool active)
        {
            if (_supercritical == active)
                return;

            _supercritical = active;
            // Leaving the emergency restores the frame colour captured at build time.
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

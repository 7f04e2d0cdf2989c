/*
 * Builds panel background colors from the accent color and the window transparency setting. Every
 * getter recomputes on each read, so a change to AccentColor or GameSettings.WindowBgTransparency
 * shows up the next time a panel color is fetched, with nothing cached.
 */
using UnityEngine;

namespace VelteDor.Client.UI
{
    public static class UITheme
    {
        private static readonly Color _baseAccent = new Color(0.0784f, 0.7608f, 0.6667f, 1f);

        /// <summary>Base accent color. Defaults to teal.</summary>
        public static Color AccentColor { get; set; } = _baseAccent;

        /// <summary>
        /// Keeps the accent's hue but scales saturation by 0.55 and value by 0.35. For example, s =
        /// 1 and v = 0.8 become s = 0.55 and v = 0.28, a darker, duller panel of the same hue.
        /// </summary>
        private static Color PanelHueFromAccent()
        {
            Color.RGBToHSV(AccentColor, out float h, out float s, out float v);
            return Color.HSVToRGB(h, s * 0.55f, v * 0.35f);
        }

        public static Color DynamicPanelColor
        {
            get
            {
                // A transparency of 0.25 gives alpha 0.75.
                float alpha = 1f - GameSettings.WindowBgTransparency;
                Color hue = PanelHueFromAccent();
                return new Color(hue.r, hue.g, hue.b, alpha);
            }
        }

        public static Color DynamicInactivePanelColor
        {
            get
            {
                // Inactive panels get 60% of the active alpha, so a transparency of 0.25 gives
                // 0.75 × 0.6 = 0.45.
                float alpha = (1f - GameSettings.WindowBgTransparency) * 0.6f;
                Color hue = PanelHueFromAccent();
                return new Color(hue.r, hue.g, hue.b, alpha);
            }
        }

        /// <summary>
        /// PanelColor and InnerPanelColor both return the active color; InnerPanelDimColor returns
        /// the inactive one.
        /// </summary>
        public static Color PanelColor => DynamicPanelColor;
        public static Color InnerPanelColor => DynamicPanelColor;
        public static Color InnerPanelDimColor => DynamicInactivePanelColor;
    }
}

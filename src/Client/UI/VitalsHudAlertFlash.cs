using UnityEngine;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Shared emergency flash for the HUD vitals strip and PlayerInfoWindow (health/stamina supercritical).
    /// </summary>
    public static class VitalsHudAlertFlash
    {
        private static readonly Color FlashRed = new Color(0.92f, 0.08f, 0.05f, 0.98f);
        private static readonly Color FlashYellow = new Color(1f, 0.88f, 0.1f, 0.98f);

        /// <summary>Flash frequency during supercritical health/stamina.</summary>
        public const float SupercriticalFlashHz = 8f;

        /// <summary>Alternating red / yellow while in supercritical emergency (~8 Hz).</summary>
        public static Color SupercriticalPanelColor(float unscaledTime)
        {
            // The colour changes every 1/8 s, so one full red-yellow cycle lasts 0.25 s. Example:
            // t = 0.30 gives 2.4, truncated to 2, which is even, so red.
            bool firstHalf = ((int)(unscaledTime * SupercriticalFlashHz) % 2) == 0;
            return firstHalf ? FlashRed : FlashYellow;
        }
    }
}

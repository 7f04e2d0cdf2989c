using System;

namespace VelteDor.Shared.Tutorial
{
    /// <summary>
    /// Tuning shared by the tutorial steps.
    /// </summary>
    public static class TutorialConstants
    {
        /// <summary>Cruise speed the tutorial sets for a new pilot.</summary>
        public const float TutorialCruiseSpeedMps = 50f;

        /// <summary>The cruise percent (0–100) of a ship's max speed that gives the tutorial cruise speed.</summary>
        public static float CruisePercentForMps(float maxSpeedMps)
        {
            if (maxSpeedMps <= 0f)
                return 0f;
            return Math.Clamp(TutorialCruiseSpeedMps / maxSpeedMps * 100f, 0f, 100f);
        }
    }
}

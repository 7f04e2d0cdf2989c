using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Throttles non-critical client Update work. UI text/allocations do not need to run
    /// at the display refresh rate (alignment readout, HUD substring/lists).
    /// </summary>
    public static class ClientUpdateBudget
    {
        /// <summary>~10 Hz for alignment pips and weapon-bay labels.</summary>
        public const float AlignmentUiInterval = 0.1f;

        /// <summary>~15 Hz for aim HUD status text and target label truncation.</summary>
        public const float AimHudInterval = 0.066f;

        /// <summary>~20 Hz for auto-fire gate re-checks between decisive input edges.</summary>
        public const float CombatGateInterval = 0.05f;

        /// <summary>
        /// Uses unscaled time so throttling still runs while timeScale is paused or slowed. A
        /// lastTime of 0 makes the first call tick once interval seconds have passed since startup.
        /// Each caller owns its own lastTime field.
        /// </summary>
        public static bool ShouldTick(ref float lastTime, float interval)
        {
            float now = Time.unscaledTime;
            // Returns false while less than interval has passed; lastTime moves only on a tick, so
            // the gap is measured from the last run and not from the last call.
            if (now - lastTime < interval) return false;
            lastTime = now;
            return true;
        }
    }
}

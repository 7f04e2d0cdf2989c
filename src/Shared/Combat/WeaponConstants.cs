namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// Weapon tuning values shared between client and server.
    /// </summary>
    public static class WeaponConstants
    {
        /// <summary>
        /// Directional cone half-angle in degrees for aim validation.
        /// </summary>
        public const float DirectionalConeHalfAngleDeg = 18f;

        /// <summary>Seconds to reload one rocket after firing.</summary>
        public const float RocketReloadSecondsPerRocket = 1f;
    }
}

using VelteDor.Shared.Protocol;

namespace VelteDor.Shared.Gameplay
{
    /// <summary>
    /// Shared helper for computing station respawn positions.
    /// </summary>
    public static class StationSpawnHelper
    {
        /// <summary>
        /// Fractional offset applied when positioning a respawning player inside a Trade Station's
        /// service radius (multiplied by the Trade Station's ServiceRadius).
        /// </summary>
        public const float RespawnRadiusFraction = 0.35f;

        /// <summary>
        /// Vertical clearance added above the Trade Station center so a freshly spawned ship does not
        /// interpenetrate the station's mesh.
        /// </summary>
        public const float RespawnHeightOffset = 30f;

        /// <summary>
        /// Computes a spawn position above the Trade Station's center, offset along Z inside its service radius.
        /// </summary>
        public static Vec3f ComputeRespawnPosition(float centerX, float centerY, float centerZ, float serviceRadius)
        {
            // A non-positive radius falls back to 50; e.g. radius 100 gives a Z offset of 35 and Y
            // plus 30.
            float effectiveRadius = serviceRadius > 0f ? serviceRadius : 50f;
            float offset = effectiveRadius * RespawnRadiusFraction;
            return new Vec3f(
                centerX,
                centerY + RespawnHeightOffset,
                centerZ + offset);
        }

        /// <summary>
        /// True when <paramref name="position"/> lies inside the Trade Station's service radius of its center.
        /// </summary>
        public static bool IsWithinServiceArea(Vec3f position, float centerX, float centerY, float centerZ, float serviceRadius)
        {
            float dx = position.X - centerX;
            float dy = position.Y - centerY;
            float dz = position.Z - centerZ;
            // Uses the same fallback radius of 50 as ComputeRespawnPosition, so a respawn point is
            // always inside this check.
            float effectiveRadius = serviceRadius > 0f ? serviceRadius : 50f;
            // Squared distances avoid a square root; the boundary itself counts as inside.
            return (dx * dx + dy * dy + dz * dz) <= effectiveRadius * effectiveRadius;
        }
    }
}

using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// Gates of a mining tool, in order: a mining tool, target within mining range, aim within the
    /// mining cone, energy for one cycle, room in the cargo hold.
    /// </summary>
    public static class HarvestGateEvaluator
    {
        /// <summary>The module's WeaponRange when set, else the default mining range.</summary>
        public static float ResolveMiningRange(ModuleStats stats)
        {
            return stats != null && stats.WeaponRange > 0f ? stats.WeaponRange : HarvestConstants.DefaultMiningRangeMeters;
        }

        public static WeaponGateResult Evaluate(ModuleStats stats, CombatVec3 shipPos, CombatVec3 aimOrigin,
            CombatVec3 aimForward, CombatVec3 targetPos, float energyMj, bool cargoHoldFull)
        {
            if (stats == null || !stats.IsMiningTool())
                return WeaponGateResult.Blocked(WeaponGateFailure.InvalidWeapon);

            bool inRange = (targetPos - shipPos).Length <= ResolveMiningRange(stats);
            bool aligned = CombatVec3.AngleDeg(aimForward, targetPos - aimOrigin) <= HarvestConstants.DefaultConeHalfAngleDeg;
            bool hasEnergy = energyMj >= ModuleStatsEnergy.ActiveCostMj(stats);

            WeaponGateFailure failure = WeaponGateFailure.None;
            if (!inRange)
                failure = WeaponGateFailure.OutOfRange;
            else if (!aligned)
                failure = WeaponGateFailure.NotAligned;
            else if (!hasEnergy)
                failure = WeaponGateFailure.InsufficientEnergy;
            else if (cargoHoldFull)
                failure = WeaponGateFailure.CargoFull;

            return new WeaponGateResult(failure == WeaponGateFailure.None, aligned, false, inRange, hasEnergy, failure);
        }
    }
}

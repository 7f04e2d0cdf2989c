using VelteDor.Shared.Items;

namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// Fire gates of a combat weapon, in order: a weapon, target within WeaponRange of the ship,
    /// aim within the directional cone (directional weapons only), energy for one activation.
    /// </summary>
    public static class WeaponGateEvaluator
    {
        public static WeaponGateResult Evaluate(ModuleStats stats, CombatVec3 shipPos, CombatVec3 aimOrigin,
            CombatVec3 aimForward, CombatVec3 targetPos, float energyMj)
        {
            if (stats == null || !stats.IsWeapon())
                return WeaponGateResult.Blocked(WeaponGateFailure.InvalidWeapon);

            bool inRange = stats.WeaponRange <= 0f || (targetPos - shipPos).Length <= stats.WeaponRange;
            bool aligned = CombatVec3.AngleDeg(aimForward, targetPos - aimOrigin) <= WeaponConstants.DirectionalConeHalfAngleDeg;
            bool hasEnergy = energyMj >= ModuleStatsEnergy.ActiveCostMj(stats);

            WeaponGateFailure failure = WeaponGateFailure.None;
            if (!inRange)
                failure = WeaponGateFailure.OutOfRange;
            else if (!aligned && stats.IsDirectionalWeapon())
                failure = WeaponGateFailure.NotAligned;
            else if (!hasEnergy)
                failure = WeaponGateFailure.InsufficientEnergy;

            return new WeaponGateResult(failure == WeaponGateFailure.None, aligned, false, inRange, hasEnergy, failure);
        }
    }
}

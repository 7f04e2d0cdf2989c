/*
 * Result the weapon and harvest gate evaluators return; they set CanFire exactly when Failure is
 * None.
 */
namespace VelteDor.Shared.Combat
{
    /// <summary>
    /// Outcome of the weapon or harvest gates: whether the module may fire now and, if not, why.
    /// </summary>
    public struct WeaponGateResult
    {
        public bool CanFire;
        public bool Aligned;
        public bool InSafeZone;
        public bool InRange;
        public bool HasEnergy;
        public WeaponGateFailure Failure;

        public WeaponGateResult(bool canFire, bool aligned, bool inSafeZone, bool inRange, bool hasEnergy, WeaponGateFailure failure)
        {
            CanFire = canFire;
            Aligned = aligned;
            InSafeZone = inSafeZone;
            InRange = inRange;
            HasEnergy = hasEnergy;
            Failure = failure;
        }

        public static WeaponGateResult Blocked(WeaponGateFailure failure)
        {
            // Only the flag matching the given failure reads false and the rest read true, since
            // those gates were not evaluated; e.g. Blocked(InvalidWeapon) leaves Aligned, InRange
            // and HasEnergy true. InSafeZone is always false here.
            return new WeaponGateResult(false, failure != WeaponGateFailure.NotAligned, false,
                failure != WeaponGateFailure.OutOfRange, failure != WeaponGateFailure.InsufficientEnergy, failure);
        }
    }
}

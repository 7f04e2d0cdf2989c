/*
 * Reasons a weapon may not fire; None, the default value, means no failure.
 */
namespace VelteDor.Shared.Combat
{
    public enum WeaponGateFailure
    {
        None,
        NoTarget,
        OutOfRange,
        NotAligned,
        InSafeZone,
        InsufficientEnergy,
        InvalidWeapon,
        NoAmmo,
        CargoFull
    }
}

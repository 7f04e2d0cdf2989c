/*
 * Heat levels stored as a byte, rising from Nominal (0) to Supercritical (4).
 */
namespace VelteDor.Shared.Gameplay
{
    public enum ThermalState : byte
    {
        Nominal = 0,
        Warning = 1,
        Critical = 2,
        Overheat = 3,
        Supercritical = 4
    }
}

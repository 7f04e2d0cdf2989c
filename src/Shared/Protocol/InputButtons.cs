/*
 * Pressed-button bits in a ushort; holding Boost and FirePrimary gives 3.
 */
namespace VelteDor.Shared.Protocol
{
    [System.Flags]
    public enum InputButtons : ushort
    {
        None = 0,
        Boost = 1,
        FirePrimary = 2,
        FireSecondary = 4,
        Ability1 = 8,
        ScanPulse = 16,
        Brake = 32
    }
}

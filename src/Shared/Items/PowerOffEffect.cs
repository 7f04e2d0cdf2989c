/*
 * Combinable bit flags, e.g. NoThrust | NoShield is 6.
 */
namespace VelteDor.Shared.Items
{
    [System.Flags]
    public enum PowerOffEffect
    {
        None = 0,
        BlockActivation = 1,
        NoThrust = 2,
        NoShield = 4,
        NoStats = 8
    }
}

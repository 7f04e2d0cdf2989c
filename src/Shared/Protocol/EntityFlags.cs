/*
 * Entity state bits in a ushort; IsBoosting | IsDead is 6.
 */
namespace VelteDor.Shared.Protocol
{
    [System.Flags]
    public enum EntityFlags : ushort
    {
        None = 0,
        IsLocalPlayer = 1,
        IsBoosting = 2,
        IsDead = 4
    }
}

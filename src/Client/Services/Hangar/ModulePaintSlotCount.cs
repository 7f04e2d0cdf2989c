/*
 * Paint slot counts where each value equals its count; two is absent.
 */
namespace VelteDor.Client.Services.Hangar
{
    public enum ModulePaintSlotCount
    {
        None = 0,
        One = 1,
        Three = 3,
    }
}

/*
 * Whether a module draws energy constantly or only while active.
 */
namespace VelteDor.Shared.Items
{
    public enum ModuleEnergyDrainKind
    {
        Constant = 0,
        Active = 1
    }
}

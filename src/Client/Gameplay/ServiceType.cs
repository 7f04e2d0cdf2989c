/*
 * Service kinds, numbered explicitly so values stay fixed if reordered.
 */
namespace VelteDor.Client.Gameplay
{
    public enum ServiceType
    {
        Generic = 0,
        Hangar = 1,
        Storage = 2,
        Trading = 3,
        Crafting = 4,
        Store = 5,
        Repair = 6,
        CityBuilder = 7
    }
}

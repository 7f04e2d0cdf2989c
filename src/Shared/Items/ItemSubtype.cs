/*
 * Item subtypes with explicit numbers; value 1 is skipped, so Engine is 2.
 */
namespace VelteDor.Shared.Items
{
    public enum ItemSubtype
    {
        None = 0,
        Engine = 2,
        Miner = 3,
        Cockpit = 4,
        Structural = 5,
        StorageModule = 6,
        Ammunition = 7,
        DirectionalWeapon = 8,
        RocketLauncher = 9,
        Ballistic = 10
    }
}

/*
 * Ways an item can be supplied: in stock, crafted, store, or unavailable.
 */
namespace VelteDor.Client.Services.Hangar
{
    public enum ManufactureSource
    {
        InStock = 0,
        Craft = 1,
        Store = 2,
        Unavailable = 3,
    }
}

/*
 * Ship size classes, numbered upward from S (0) to XXL (4).
 */
namespace VelteDor.Shared.Gameplay
{
    public enum ShipScaleClass
    {
        S,
        M,
        L,
        XL,
        XXL
    }
}

/*
 * Phases of ship manufacture tracking; None (0) is the default.
 */
namespace VelteDor.Client.Services.Crafting
{
    public enum ShipManufactureTrackPhase
    {
        None = 0,
        Preparing = 1,
        Countdown = 2,
        Building = 3,
        Failed = 4
    }
}

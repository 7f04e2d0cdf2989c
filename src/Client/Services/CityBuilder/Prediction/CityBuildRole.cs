/*
 * Roles a city build piece can have; Unknown is 0, so an unset value defaults to it.
 */
namespace VelteDor.Client.Services.CityBuilder.Prediction
{
    public enum CityBuildRole
    {
        Unknown = 0,
        Floor = 1,
        Platform = 2,
        Underblock = 3,
        BorderWall = 4,
        InteriorWall = 5,
        Fence = 6,
        Door = 7,
        Ramp = 8,
        Building = 9,
        Elevation = 10,
        Detail = 11,
        Roof = 12
    }
}

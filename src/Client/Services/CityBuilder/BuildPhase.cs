/*
 * Phases are numbered from 1, so a default value of 0 names none.
 */
namespace VelteDor.Client.Services.CityBuilder
{
    public enum BuildPhase
    {
        Shape = 1,
        Contents = 2,
        Validate = 3,
        Decorate = 4
    }
}

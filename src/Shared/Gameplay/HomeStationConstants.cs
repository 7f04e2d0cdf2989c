namespace VelteDor.Shared.Gameplay
{
    /// <summary>
    /// Service provider id of the home station.
    /// </summary>
    public static class HomeStationConstants
    {
        /// <summary>
        /// Home station id that must match the server's record exactly.
        /// </summary>
        public const string DefaultServiceProviderId = "SP0000001";
    }
}

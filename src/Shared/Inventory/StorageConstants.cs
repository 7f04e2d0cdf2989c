namespace VelteDor.Shared.Inventory
{
    /// <summary>
    /// Shared constants for player-owned storage sizing.
    /// New stations sell 500 m³ storage; legacy 40 m³ boxes remain supported.
    /// </summary>
    public static class StorageConstants
    {
        /// <summary>Current purchased station storage capacity (m³).</summary>
        public const int StationPurchasedBoxCapacityM3 = 500;

        /// <summary>Legacy station boxes created before the 500 m³ upgrade.</summary>
        public const int LegacyStationBoxCapacityM3 = 40;
    }
}

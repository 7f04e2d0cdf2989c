namespace VelteDor.Shared.Inventory
{
    /// <summary>
    /// Client-known provider id for the player's active ship's module/cargo storage.
    /// </summary>
    public static class ShipCargoConstants
    {
        /// <summary>
        /// Fixed string used in place of a real storage id for the active ship.
        /// </summary>
        public const string ProviderId = "SHIP";
    }
}

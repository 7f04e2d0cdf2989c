namespace VelteDor.Shared.Gameplay
{
    /// <summary>
    /// Gameplay options applied when a player ship is destroyed.
    /// </summary>
    public static class DestructionGameplayOptions
    {
        /// <summary>
        /// Declared const, so changing it needs a rebuild of both client and server.
        /// </summary>
        public const bool KeepShipDnaOnDeath = false;
    }
}

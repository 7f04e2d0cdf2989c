namespace VelteDor.Shared.Gameplay
{
    /// <summary>One tick of mining.</summary>
    public struct HarvestTickResult
    {
        /// <summary>
        /// All volumes are in cubic meters.
        /// </summary>
        public float HarvestedM3;
        public float RemainingM3;
        public float CapacityM3;
        /// <summary>
        /// When this is true, RespawnUtcMs holds the time the field will be ready again.
        /// </summary>
        public bool Depleted;

        /// <summary>UTC Unix ms when a depleted field will be ready again; 0 if not depleted or unknown.</summary>
        public long RespawnUtcMs;

        /// <summary>Which material was harvested this tick (0 if not applicable).</summary>
        public int MaterialDefinitionId;
        /// <summary>
        /// May be null when MaterialDefinitionId is 0.
        /// </summary>
        public string MaterialName;
    }
}

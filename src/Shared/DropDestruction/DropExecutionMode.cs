namespace VelteDor.Shared.DropDestruction
{
    /// <summary>
    /// A byte is enough for the wire format; keep the values within 0 to 255.
    /// </summary>
    public enum DropExecutionMode : byte
    {
        /// <summary>Server-authoritative loot with eligibility and box container.</summary>
        Loot = 0,

        /// <summary>All-client visible spawn; nearby clients apply higher-timestamp writes.</summary>
        Scavenge = 1
    }

    /// <summary>
    /// A byte-sized value sent as part of loot box state.
    /// </summary>
    public enum LootBoxAccessState : byte
    {
        Public = 0,
        Restricted = 1
    }

    public static class LootBoxConstants
    {
        /// <summary>Prefab name and Resources path of the loot box.</summary>
        public const string PrefabName = "LootBox";
        /// <summary>
        /// Path relative to a Resources folder, without a file extension, as Resources.Load
        /// expects.
        /// </summary>
        public const string ResourcesPath = "Prefabs/LootBox";

        /// <summary>Max interaction range for loot box queries and opens.</summary>
        public const float MaxInteractionDistance = 75f;

        /// <summary>
        /// How far from the destruction point the loot box is placed.
        /// </summary>
        public const float SpawnOffsetDistanceMeters = 20f;

        /// <summary>Clients hide the open prompt when farther than this from the loot box.</summary>
        public const float ClientOpenDistanceMeters = SpawnOffsetDistanceMeters;

        /// <summary>How long the loot box lasts before it despawns (30 min).</summary>
        public const long ExpirationDurationMs = 1_000L * 60 * 30;

        /// <summary>
        /// How long the original destroyer holds exclusive access to open the box (60s).
        /// </summary>
        public const long OwnershipLockDurationMs = 1_000L * 60;
    }
}

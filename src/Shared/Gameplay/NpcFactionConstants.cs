namespace VelteDor.Shared.Gameplay
{
    /// <summary>
    /// Organizations for hostile NPC ships.
    /// </summary>
    public static class NpcFactionConstants
    {
        /// <summary>Single org for all hostile NPC ships (also <see cref="DefaultNpcFaction"/>).</summary>
        public const string LarsPiracyOrg = "Lars Piracy Org";

        /// <summary>
        /// Alias, so that changing the default faction needs no rename at its call sites.
        /// </summary>
        public const string DefaultNpcFaction = LarsPiracyOrg;
    }
}

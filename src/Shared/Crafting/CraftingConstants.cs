using VelteDor.Shared.Items;

namespace VelteDor.Shared.Crafting
{
    /// <summary>
    /// Crafting rules shared by client and server.
    /// </summary>
    public static class CraftingConstants
    {
        /// <summary>Beta rules: every crafted unit also costs one credit.</summary>
        public const bool BetaCraftMode = true;

        /// <summary>The definition's CraftingTime (seconds) in milliseconds; 0 for none.</summary>
        public static long GetCraftDurationMs(ItemDefinition definition)
        {
            if (definition == null || definition.CraftingTime <= 0f)
                return 0;
            return (long)(definition.CraftingTime * 1000.0);
        }

        /// <summary>A module with a research value can be researched to unlock its recipe.</summary>
        public static bool IsResearchableModule(ItemDefinition definition)
        {
            return definition != null && definition.Type == ItemType.Module && definition.ResearchValue > 0f;
        }
    }
}

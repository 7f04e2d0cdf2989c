/*
 * Defines the fixed icon keys that FaIconRegistry and the catalog map to SVG resources, plus a
 * builder for per-item keys.
 */
namespace VelteDor.Client.UI.Icons
{
    /// <summary>Stable logical keys for game UI icons. Override mappings in CI/Resources catalog.</summary>
    public static class FaIconKeys
    {
        public const string SampleUser = "sample.user";

        public const string UiInventory = "ui.inventory";
        public const string UiRadar = "ui.radar";
        public const string UiRadarShip = "ui.radar.ship";
        public const string UiRadarStructure = "ui.radar.structure";
        public const string UiRadarAsteroid = "ui.radar.asteroid";
        public const string UiRadarLootBox = "ui.radar.lootbox";
        public const string UiRadarPracticeTarget = "ui.radar.practicetarget";
        public const string UiMenu = "ui.menu";
        public const string UiEnergy = "ui.energy";
        public const string UiStore = "ui.store";
        public const string UiHangar = "ui.hangar";
        public const string UiTrading = "ui.trading";
        public const string UiStorage = "ui.storage";
        public const string UiCrafting = "ui.crafting";
        public const string UiSocial = "ui.social";
        public const string UiRepair = "ui.repair";
        public const string HudThrust = "hud.thrust";
        public const string HudCruise = "hud.cruise";

        /// <summary>Icon key for a lootable resource or item name (item.* in catalog).</summary>
        public static string Item(string itemName)
        {
            if (string.IsNullOrWhiteSpace(itemName))
            {
                return string.Empty;
            }
            // Trims, lower-cases, and turns spaces and hyphens into underscores, so " Iron
            // Ore-Chunk" becomes "item.iron_ore_chunk". Item keys have no built-in mapping in
            // FaIconRegistry, so they resolve only through catalog entries. A blank name gives an
            // empty key, which the lookups in these files reject.
            string normalized = itemName.Trim().ToLowerInvariant().Replace(" ", "_").Replace("-", "_");
            return "item." + normalized;
        }
    }
}

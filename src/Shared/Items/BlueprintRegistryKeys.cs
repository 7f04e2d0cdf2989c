using System.Collections.Generic;

namespace VelteDor.Shared.Items
{
    /// <summary>
    /// Keys of a blueprint item's CustomData: its registry id (for BlueprintDnaRequest) and its ship DNA.
    /// </summary>
    public static class BlueprintRegistryKeys
    {
        public const string BlueprintId = "BlueprintRegistryId";
        public const string BlueprintDna = "BlueprintDna";

        /// <summary>True for definitions the catalog types as blueprints.</summary>
        public static bool IsBlueprintDefinitionId(int definitionId)
        {
            ItemDefinition def = ItemDatabase.GetItem(definitionId);
            return def != null && def.Type == ItemType.Blueprint;
        }

        public static bool TryGetBlueprintId(Dictionary<string, string> customData, out int blueprintId)
        {
            blueprintId = 0;
            return customData != null
                && customData.TryGetValue(BlueprintId, out string raw)
                && int.TryParse(raw, out blueprintId);
        }

        public static bool TryGetBlueprintDna(Dictionary<string, string> customData, out string dna)
        {
            dna = null;
            if (customData == null || !customData.TryGetValue(BlueprintDna, out dna))
                return false;
            return !string.IsNullOrEmpty(dna);
        }
    }
}

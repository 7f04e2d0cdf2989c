using System.Text.Json.Serialization;

namespace VelteDor.Shared.Crafting
{
    /// <summary>
    /// One material of a recipe: Quantity units of an item definition.
    /// </summary>
    public class CraftRecipeMaterial
    {
        public int DefinitionId { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// A material as written in the recipes file: by definition id, or by item name.
    /// </summary>
    public class CraftRecipeMaterialDto
    {
        [JsonPropertyName("definitionId")]
        public int DefinitionId { get; set; }

        [JsonPropertyName("itemName")]
        public string ItemName { get; set; } = string.Empty;

        [JsonPropertyName("quantity")]
        public int Quantity { get; set; }
    }
}

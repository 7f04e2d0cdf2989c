using System.Text.Json.Serialization;

namespace VelteDor.Shared.Gameplay
{
    /// <summary>
    /// Store row for one item definition and its credit price.
    /// </summary>
    public class StoreCatalogEntry
    {
        public int DefinitionId { get; set; }
        public int PriceCredits { get; set; }
        
        /// <summary>
        /// Gets or sets the quantity of items granted when purchased (default is 1).
        /// </summary>
        public int Units { get; set; } = 1;
    }
}

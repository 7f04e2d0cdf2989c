/*
 * Holds a plan for building a ship. Each ManufactureLine is one needed item with its source,
 * price, craft time and quantity, and the plan sorts lines into in-stock, craft, purchase and
 * unavailable lists with totals and flags. CanStart combines the plan's flags with a ship-name
 * check.
 */
using System.Collections.Generic;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Client.Services.Hangar
{
    public sealed class ManufactureLine
    {
        public int DefinitionId;
        public ManufactureSource Source;
        public int StorePriceCredits;
        public long CraftDurationMs;
        public string PrefabName = string.Empty;
        public string DisplayName = string.Empty;
        public int Quantity = 1;
        public bool HasCraftMaterials = true;
    }

    public sealed class ShipManufacturePlan
    {
        public readonly List<ManufactureLine> InStock = new List<ManufactureLine>();
        public readonly List<ManufactureLine> ToCraft = new List<ManufactureLine>();
        public readonly List<ManufactureLine> ToPurchase = new List<ManufactureLine>();
        public readonly List<ManufactureLine> Unavailable = new List<ManufactureLine>();
        public bool AllCraftMaterialsAvailable = true;
        public bool CanAffordPurchases = true;
        public bool HasBlockingGaps;
        public int TotalCostCredits;
        public long TotalCraftDurationMs;

        /// <summary>
        /// Every gate must pass: no blocking gaps, all craft materials present, purchases
        /// affordable, and ShipNameRules accepting the name. The normalized name and error message
        /// are discarded.
        /// </summary>
        public bool CanStart(string shipName)
        {
            string normalized;
            string validationError;
            return !HasBlockingGaps
                && AllCraftMaterialsAvailable
                && CanAffordPurchases
                && ShipNameRules.TryNormalize(shipName, out normalized, out validationError);
        }
    }
}

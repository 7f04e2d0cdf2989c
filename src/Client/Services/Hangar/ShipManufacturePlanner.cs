/*
 * Turns a ship's encoded module list into a plan that says, for each module, how many units come
 * from accessible inventory, how many get crafted, how many get bought from the store, and how
 * many cannot be obtained. Build decodes the DNA and counts needs per prefab name, ignoring case.
 * It then sends each need through inventory, then craft, then store, using lookup tables it builds
 * once at the start. Craft material checks share one reservation dictionary, so a later craft
 * cannot count materials an earlier craft has already claimed. Craft time and credit cost are
 * summed on the plan, and affordability is checked against the player's credits at the end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.Hangar
{
    /// <summary>
    /// Plans inventory → craft → store fulfillment for ship modules listed in the store.
    /// </summary>
    public static class ShipManufacturePlanner
    {
        public static ShipManufacturePlan Build(
            string dna,
            IReadOnlyList<StoreListingDto> storeListings,
            CraftingStatePacket craftingState)
        {
            var plan = new ShipManufacturePlan();
            // Blank DNA or an item database that is not initialized returns an empty plan flagged
            // as blocking, with no lines in it.
            if (string.IsNullOrWhiteSpace(dna) || !ItemDatabase.IsInitialized)
            {
                plan.HasBlockingGaps = true;
                return plan;
            }

            var modules = ShipVisualDNA.DecodeModules(dna);
            if (modules == null || modules.Count == 0)
            {
                plan.HasBlockingGaps = true;
                return plan;
            }

            var inv = InventoryManager.Instance;
            var localByPrefab = BuildLocalModuleCounts(inv);
            var storeByDef = BuildStoreLookup(storeListings);
            var unlocked = BuildUnlockedSet(craftingState);
            var reservedMaterials = new Dictionary<int, int>();
            // With no inventory manager, credits count as 0, so any nonzero total cost makes
            // CanAffordPurchases false.
            int playerCredits = inv != null ? inv.GetTotalCredits() : 0;

            // Group modules by prefab name (preserve slot usage count)
            var moduleNeeds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var module in modules)
            {
                if (string.IsNullOrWhiteSpace(module.PrefabName))
                    continue;
                // Names that differ only in case merge into one need, e.g. modules "Hull", "hull",
                // "Wing" give Hull:2 and Wing:1.
                if (!moduleNeeds.ContainsKey(module.PrefabName))
                    moduleNeeds[module.PrefabName] = 0;
                moduleNeeds[module.PrefabName]++;
            }

            foreach (var need in moduleNeeds)
            {
                string prefabName = need.Key;
                int quantity = need.Value;
                ItemDefinition def = ItemDatabase.GetItemByName(prefabName);
                if (def == null)
                {
                    // A name the database does not know puts the whole quantity under Unavailable,
                    // with definition id 0 and no duration.
                    AddLine(plan.Unavailable, prefabName, prefabName, 0, quantity,
                        ManufactureSource.Unavailable, 0, true);
                    plan.HasBlockingGaps = true;
                    continue;
                }

                long durationEach = CraftingConstants.GetCraftDurationMs(def);
                // Craft duration is added for every unit of the need, including units later taken
                // from inventory or the store; e.g. 3 units at 2000 ms add 6000 ms even if 2 are
                // in stock.
                plan.TotalCraftDurationMs += durationEach * quantity;

                int fromInventory = 0;
                if (localByPrefab.TryGetValue(prefabName, out int haveLocal))
                {
                    // Local counts are keyed by definition name with the same case-insensitive
                    // comparer, so a prefab name matches them directly; e.g. need 3 with 2 held
                    // gives fromInventory 2 and remaining 1.
                    fromInventory = Math.Min(quantity, haveLocal);
                    localByPrefab[prefabName] = haveLocal - fromInventory;
                }

                if (fromInventory > 0)
                    AddLine(plan.InStock, prefabName, def.Name, def.Id, fromInventory,
                        ManufactureSource.InStock, durationEach, true);

                int remaining = quantity - fromInventory;
                if (remaining <= 0)
                    continue;

                // Crafting wins over buying whenever the module is unlocked and has a recipe, even
                // if materials run short. A short craft is marked HasCraftMaterials false and
                // clears AllCraftMaterialsAvailable, but it does not count as a blocking gap.
                bool canCraft = unlocked.Contains(def.Id) &&
                                CraftRecipeUtility.HasRecipe(def.Id);

                if (canCraft)
                {
                    bool hasMaterials = HasMaterialsForCraft(def.Id, remaining, inv, reservedMaterials);
                    AddLine(plan.ToCraft, prefabName, def.Name, def.Id, remaining,
                        ManufactureSource.Craft, durationEach, hasMaterials);
                    if (!hasMaterials)
                        plan.AllCraftMaterialsAvailable = false;
                    plan.TotalCostCredits += GetCraftCreditCost(remaining);
                    continue;
                }

                if (storeByDef.TryGetValue(def.Id, out var listing))
                {
                    // The line stores the total, not the unit price, e.g. 150 credits × 2 units =
                    // 300.
                    int purchaseTotal = listing.PriceCredits * remaining;
                    AddLine(plan.ToPurchase, prefabName, def.Name, def.Id, remaining,
                        ManufactureSource.Store, durationEach, true, purchaseTotal);
                    plan.TotalCostCredits += purchaseTotal;
                    continue;
                }

                // Neither craftable nor listed in the store, so the remaining units block the
                // plan.
                AddLine(plan.Unavailable, prefabName, def.Name, def.Id, remaining,
                    ManufactureSource.Unavailable, durationEach, true);
                plan.HasBlockingGaps = true;
            }

            // Craft credit cost and store purchases are summed together and compared with the
            // player's credits in one check.
            plan.CanAffordPurchases = playerCredits >= plan.TotalCostCredits;
            return plan;
        }

        private static void AddLine(List<ManufactureLine> list,
            string prefabName,
            string displayName,
            int definitionId,
            int quantity,
            ManufactureSource source,
            long durationEach = 0L,
            bool hasCraftMaterials = true,
            int storePriceTotal = 0)
        {
            list.Add(new ManufactureLine
            {
                PrefabName = prefabName,
                DisplayName = displayName,
                DefinitionId = definitionId,
                Quantity = quantity,
                Source = source,
                HasCraftMaterials = hasCraftMaterials,
                StorePriceCredits = storePriceTotal,
                CraftDurationMs = durationEach
            });
        }

        /// <summary>
        /// Sums quantities of Module-type items held in accessible storage, keyed by item name.
        /// Items with zero quantity, items in inaccessible storage and items with unknown
        /// definitions are skipped.
        /// </summary>
        private static Dictionary<string, int> BuildLocalModuleCounts(InventoryManager inv)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (inv == null)
                return counts;

            foreach (var item in inv.Items)
            {
                if (item == null || item.Quantity <= 0)
                    continue;
                if (!inv.IsStorageAccessible(item.StorageId))
                    continue;

                var def = ItemDatabase.GetItem(item.DefinitionId);
                if (def == null || def.Type != ItemType.Module)
                    continue;

                if (!counts.ContainsKey(def.Name))
                    counts[def.Name] = 0;
                counts[def.Name] += item.Quantity;
            }

            return counts;
        }

        /// <summary>
        /// Listings with a null entry or an id of 0 or less are dropped; if two listings share an
        /// id, the later one replaces the earlier.
        /// </summary>
        private static Dictionary<int, StoreListingDto> BuildStoreLookup(IReadOnlyList<StoreListingDto> listings)
        {
            var dict = new Dictionary<int, StoreListingDto>();
            if (listings == null)
                return dict;
            for (int i = 0; i < listings.Count; i++)
            {
                var listing = listings[i];
                if (listing == null || listing.DefinitionId <= 0)
                    continue;
                dict[listing.DefinitionId] = listing;
            }
            return dict;
        }

        /// <summary>
        /// A null packet or id list gives an empty set, so no module counts as craftable and every
        /// remaining need falls through to the store.
        /// </summary>
        private static HashSet<int> BuildUnlockedSet(CraftingStatePacket state)
        {
            var set = new HashSet<int>();
            if (state?.UnlockedModuleDefinitionIds == null)
                return set;
            foreach (int id in state.UnlockedModuleDefinitionIds)
            {
                if (id > 0)
                    set.Add(id);
            }
            return set;
        }

        /// <summary>
        /// Units that an earlier craft of the plan counts on are not available again; a craft that
        /// has its materials adds them to <paramref name="reserved"/>.
        /// </summary>
        private static bool HasMaterialsForCraft(int moduleDefinitionId, int craftCount,
            InventoryManager inv, Dictionary<int, int> reserved)
        {
            if (craftCount <= 0)
                return true;
            if (inv == null)
                return false;

            // The per-unit recipe is scaled by craftCount here. The first loop checks every
            // material before the second loop reserves any, so a failed check leaves reserved
            // unchanged. E.g. 4 plates per unit, craftCount 2, 10 accessible and 3 already
            // reserved gives have 7 and need 8, so the result is false.
            IReadOnlyList<CraftRecipeMaterial> scaled =
                CraftRecipeUtility.GetScaledMaterials(moduleDefinitionId, 1);
            // A recipe with no materials is treated as lacking materials, not as free.
            if (scaled == null || scaled.Count == 0)
                return false;

            for (int i = 0; i < scaled.Count; i++)
            {
                var material = scaled[i];
                int need = material.Quantity * craftCount;
                reserved.TryGetValue(material.DefinitionId, out int used);
                int have = CountAccessibleUnits(inv, material.DefinitionId) - used;
                if (have < need)
                    return false;
            }

            for (int i = 0; i < scaled.Count; i++)
            {
                reserved.TryGetValue(scaled[i].DefinitionId, out int used);
                reserved[scaled[i].DefinitionId] = used + scaled[i].Quantity * craftCount;
            }

            return true;
        }

        /// <summary>
        /// Rescans the whole inventory on each call and counts only positive stacks in accessible
        /// storage, the same filter the module counts use.
        /// </summary>
        private static int CountAccessibleUnits(InventoryManager inv, int definitionId)
        {
            int total = 0;
            foreach (var item in inv.Items)
            {
                if (item == null || item.DefinitionId != definitionId || item.Quantity <= 0)
                    continue;
                if (!inv.IsStorageAccessible(item.StorageId))
                    continue;
                total += item.Quantity;
            }

            return total;
        }

        private static int GetCraftCreditCost(int craftCount)
        {
            // Crafting costs credits only in beta craft mode, one credit per unit crafted;
            // otherwise, or when the count is 0 or less, it costs nothing.
            if (!CraftingConstants.BetaCraftMode || craftCount <= 0)
                return 0;
            return craftCount;
        }
    }

}

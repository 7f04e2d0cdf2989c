using System.Collections.Generic;
using VelteDor.Client.Gameplay;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// One ship's profile at a moment: its installed modules (from DNA, matched to item
    /// definitions by prefab name), the aggregate stats and the capability flags derived from them.
    /// </summary>
    public sealed class ShipProfileSnapshot
    {
        public string Dna { get; private set; } = string.Empty;
        public List<ShipModuleProfileEntry> Modules { get; private set; } = new List<ShipModuleProfileEntry>();
        public ShipAggregateStats Stats { get; private set; } = new ShipAggregateStats();
        public ShipCapabilities Capabilities { get; private set; } = new ShipCapabilities();

        /// <summary>A design that is not flown: stats are the module sums of a fresh ship.</summary>
        public static ShipProfileSnapshot BuildForBlueprintPreview(string dna)
        {
            var snapshot = new ShipProfileSnapshot { Dna = dna ?? string.Empty };
            snapshot.Modules = BuildModuleEntries(snapshot.Dna);
            snapshot.Stats = ShipAggregateStats.FromModulePreview(snapshot.Modules);
            snapshot.Capabilities = ShipCapabilities.FromModules(snapshot.Modules, snapshot.Stats);
            return snapshot;
        }

        /// <summary>
        /// The flown ship: stats are the server-reported ones held by its CombatLogic (all zero
        /// until the server has sent them).
        /// </summary>
        public static ShipProfileSnapshot BuildForLiveShip(string dna, CombatLogic combat)
        {
            var snapshot = new ShipProfileSnapshot { Dna = dna ?? string.Empty };
            snapshot.Modules = BuildModuleEntries(snapshot.Dna);
            snapshot.Stats = ShipAggregateStats.FromModulesAndCombat(snapshot.Modules, combat);
            snapshot.Capabilities = ShipCapabilities.FromModules(snapshot.Modules, snapshot.Stats);
            return snapshot;
        }

        /// <summary>
        /// One entry per decoded module, in DNA order. Modules with no known definition keep
        /// their prefab name and null stats.
        /// </summary>
        private static List<ShipModuleProfileEntry> BuildModuleEntries(string dna)
        {
            var entries = new List<ShipModuleProfileEntry>();
            if (string.IsNullOrWhiteSpace(dna))
                return entries;

            List<ShipModuleData> modules = ShipVisualDNA.DecodeModules(dna);
            if (modules == null)
                return entries;

            foreach (ShipModuleData module in modules)
            {
                ItemDefinition item = ItemDatabase.IsInitialized ? ItemDatabase.GetItemByName(module.PrefabName) : null;
                ModuleStats stats = item?.ModuleStats;
                entries.Add(new ShipModuleProfileEntry
                {
                    Item = item,
                    Stats = stats,
                    IsActiveSkill = stats != null && stats.IsActiveSkill,
                    PrefabName = module.PrefabName ?? string.Empty
                });
            }

            return entries;
        }
    }
}

/*
 * Finds which modules of a ship, decoded from its visual DNA string, are active skills, and looks
 * up the first mining tool or weapon among them. CollectEntriesFromDna decodes the string, looks
 * up each module in the item database and remembers the result for the last string it saw, so
 * repeated calls with an unchanged string reuse one list. The other collectors and the Try helpers
 * all build on that list. InvalidateCache forces a rebuild for the same string.
 */
using System.Collections.Generic;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.Gameplay
{
    public static class ShipActiveSkills
    {
        /// <summary>
        /// Key for the single-entry cache. Empty input returns before the comparison, so the empty
        /// value never produces a cache hit.
        /// </summary>
        private static string _cachedDna = string.Empty;
        private static List<ActiveSkillEntry> _cachedEntries = new List<ActiveSkillEntry>();

        public static void InvalidateCache()
        {
            _cachedDna = string.Empty;
            // Clears in place, so any list that CollectEntriesFromDna handed out earlier becomes
            // empty too.
            _cachedEntries.Clear();
        }

        public static List<ActiveSkillEntry> CollectEntriesFromDna(string dna)
        {
            // Null or empty DNA, or an item database that is not initialized yet, yields a fresh
            // empty list and leaves the cache untouched.
            if (string.IsNullOrEmpty(dna) || !ItemDatabase.IsInitialized)
                return new List<ActiveSkillEntry>();

            // A hit returns the cached list itself, not a copy, so a caller that changes it
            // changes the cache.
            if (dna == _cachedDna)
                return _cachedEntries;

            var result = new List<ActiveSkillEntry>();
            var decoded = ShipVisualDNA.Decode(dna);
            var modules = decoded.Item2;
            if (modules != null)
            {
                for (int i = 0; i < modules.Count; i++)
                {
                    var def = ItemDatabase.GetItemByName(modules[i].PrefabName);
                    // An entry's index is the module's position in the decoded list, counting
                    // every module: with three modules where only the second and third are active
                    // skills, the entries carry 1 and 2.
                    if (def?.ModuleStats != null && def.ModuleStats.IsActiveSkill)
                        result.Add(new ActiveSkillEntry(i, def));
                }
            }

            _cachedDna = dna;
            _cachedEntries = result;
            return result;
        }

        public static List<ItemDefinition> CollectFromDna(string dna)
        {
            var entries = CollectEntriesFromDna(dna);
            var result = new List<ItemDefinition>(entries.Count);
            foreach (var entry in entries)
            {
                if (entry.Definition != null)
                    result.Add(entry.Definition);
            }
            return result;
        }

        public static bool IsMiningEntry(ActiveSkillEntry entry)
        {
            var stats = entry.Definition?.ModuleStats;
            return stats != null && stats.IsMiningTool();
        }

        public static bool IsBlasterEntry(ActiveSkillEntry entry)
        {
            var stats = entry.Definition?.ModuleStats;
            return stats != null && stats.IsWeapon();
        }

        public static bool TryFindFirstMiner(IReadOnlyList<ActiveSkillEntry> entries, out ActiveSkillEntry entry)
        {
            entry = default;
            if (entries == null)
                return false;
            for (int i = 0; i < entries.Count; i++)
            {
                if (IsMiningEntry(entries[i]))
                {
                    entry = entries[i];
                    return true;
                }
            }
            return false;
        }

        public static bool TryFindFirstBlaster(IReadOnlyList<ActiveSkillEntry> entries, out ActiveSkillEntry entry)
        {
            entry = default;
            if (entries == null)
                return false;
            for (int i = 0; i < entries.Count; i++)
            {
                if (IsBlasterEntry(entries[i]))
                {
                    entry = entries[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>First Mining_Tool in the boxes, or false if none.</summary>
        public static bool TryFindFirstMinerFromDna(string dna, out ActiveSkillEntry entry) =>
            TryFindFirstMiner(CollectEntriesFromDna(dna), out entry);

        /// <summary>First Weapon (blaster / laser / battery) in the boxes, or false if none.</summary>
        public static bool TryFindFirstBlasterFromDna(string dna, out ActiveSkillEntry entry) =>
            TryFindFirstBlaster(CollectEntriesFromDna(dna), out entry);
    }
}

/*
 * Static item catalog held in three collections that Initialize clears and rebuilds together: an
 * id map, a name map that ignores case, and a list sorted by id. Lookups return null rather than
 * throwing when nothing matches. ItemsInitialized fires at the end of each Initialize, so
 * subscribers can refresh anything they took from the previous catalog.
 */
using System;
using System.Collections.Generic;

namespace VelteDor.Shared.Items
{
    /// <summary>
    /// The item catalog the server sent at connect, looked up by id or by name (ignoring case).
    /// </summary>
    public static class ItemDatabase
    {
        private static readonly Dictionary<int, ItemDefinition> ById = new Dictionary<int, ItemDefinition>();
        private static readonly Dictionary<string, ItemDefinition> ByName =
            new Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<ItemDefinition> All = new List<ItemDefinition>();

        public static bool IsInitialized { get; private set; }

        /// <summary>Raised after every Initialize.</summary>
        public static event Action ItemsInitialized;

        /// <summary>Replaces the catalog; on a repeated name the lower id wins.</summary>
        public static void Initialize(List<ItemDefinition> definitions)
        {
            ById.Clear();
            ByName.Clear();
            All.Clear();
            if (definitions != null)
            {
                foreach (ItemDefinition def in definitions)
                {
                    // Null entries are skipped, and for a repeated id only the first occurrence is
                    // kept.
                    if (def == null || ById.ContainsKey(def.Id))
                        continue;
                    ById[def.Id] = def;
                    All.Add(def);
                }
                All.Sort((a, b) => a.Id.CompareTo(b.Id));
                // Names are indexed after sorting so that, among names equal ignoring case, the
                // lowest id is kept; e.g. id 7 "Ore" and id 3 "ore" both resolve to id 3.
                foreach (ItemDefinition def in All)
                {
                    if (!string.IsNullOrEmpty(def.Name) && !ByName.ContainsKey(def.Name))
                        ByName[def.Name] = def;
                }
            }
            // The flag becomes true even for a null or empty list, which leaves an empty catalog.
            IsInitialized = true;
            ItemsInitialized?.Invoke();
        }

        public static ItemDefinition GetItem(int id)
        {
            return ById.TryGetValue(id, out ItemDefinition def) ? def : null;
        }

        public static ItemDefinition GetItemByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            // The query is trimmed but stored names are not, so only the caller's spaces are
            // ignored.
            return ByName.TryGetValue(name.Trim(), out ItemDefinition def) ? def : null;
        }

        /// <summary>All definitions in id order.</summary>
        public static IEnumerable<ItemDefinition> GetAll() => All;

        public static bool IsAmmoDefinition(int definitionId)
        {
            ItemDefinition def = GetItem(definitionId);
            // An item counts as ammunition by its main type or by any of its subtypes.
            return def != null && (def.Type == ItemType.Ammunition || def.HasSubtype(ItemSubtype.Ammunition));
        }
    }
}

/*
 * Enforces per-ship caps on module subtypes, looking up each module's item definition by prefab
 * name. CanAddModule checks one module before it joins an existing list, while
 * TryValidateShipModules checks a whole list. Both let through modules with no definition, no
 * subtypes or a subtype that has no cap.
 */
using System.Collections.Generic;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay;

public static class ShipModuleSubtypeRules
{
    /// <summary>
    /// Subtypes absent from this table have no limit; only Cockpit is capped, at one.
    /// </summary>
    private static readonly Dictionary<ItemSubtype, int> MaxPerShip = new()
    {
        { ItemSubtype.Cockpit, 1 },
    };

    public static bool CanAddModule(
        IReadOnlyList<ShipModuleData> modules,
        string prefabName,
        out string error)
    {
        error = string.Empty;
        // A null list or a blank prefab name is not treated as an error, and the method reports
        // success.
        if (modules == null || string.IsNullOrWhiteSpace(prefabName))
            return true;

        var definition = ItemDatabase.GetItemByName(prefabName);
        if (definition == null || definition.Subtypes.Length == 0)
            return true;

        foreach (var subtype in definition.Subtypes)
        {
            if (!MaxPerShip.TryGetValue(subtype, out var maxCount))
                continue;
            // Uses >= because the new module is not yet in the list. With one cockpit present,
            // adding another gives 1 >= 1 and fails.
            if (CountSubtype(modules, subtype) >= maxCount)
            {
                error = BuildLimitError(subtype);
                return false;
            }
        }

        return true;
    }

    public static bool TryValidateShipModules(
        IReadOnlyList<ShipModuleData>? modules,
        out string error)
    {
        error = string.Empty;
        if (modules == null || modules.Count == 0)
            return true;

        var counts = new Dictionary<ItemSubtype, int>();
        for (var i = 0; i < modules.Count; i++)
        {
            var module = modules[i];
            if (module == null || string.IsNullOrWhiteSpace(module.PrefabName))
                continue;

            var definition = ItemDatabase.GetItemByName(module.PrefabName);
            if (definition == null || definition.Subtypes.Length == 0)
                continue;

            foreach (var subtype in definition.Subtypes)
            {
                if (!MaxPerShip.TryGetValue(subtype, out var maxCount))
                    continue;

                counts.TryGetValue(subtype, out var current);
                current++;
                counts[subtype] = current;

                // The count includes the current module, so the test is >. A second cockpit makes
                // current 2 > 1 and stops the scan at that module.
                if (current > maxCount)
                {
                    error = BuildLimitError(subtype);
                    return false;
                }
            }
        }

        return true;
    }

    private static int CountSubtype(IReadOnlyList<ShipModuleData> modules, ItemSubtype subtype)
    {
        var count = 0;
        for (var i = 0; i < modules.Count; i++)
        {
            var module = modules[i];
            // Skips null entries and blank names, as the whole-list check does, so both methods
            // count the same modules.
            if (module == null || string.IsNullOrWhiteSpace(module.PrefabName))
                continue;

            var definition = ItemDatabase.GetItemByName(module.PrefabName);
            if (definition != null && definition.HasSubtype(subtype))
                count++;
        }

        return count;
    }

    private static string BuildLimitError(ItemSubtype subtype)
    {
        if (subtype == ItemSubtype.Cockpit)
            return "Only one cockpit module is allowed per ship.";

        return $"Too many {subtype} modules on this ship.";
    }
}

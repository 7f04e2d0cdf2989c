/*
 * Decides whether a new module list is a pure repaint of an old one and counts how many modules
 * changed color. Each old module is paired with the first unused new module that has the same
 * prefab and position. A size mismatch, a null old entry, an unmatched module or a rotation change
 * makes the comparison fail instead of returning a count.
 */
using System;
using System.Collections.Generic;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Repaint pricing is measured as changed painted modules, not raw color writes.
/// Writing the same color to a module that is already that color is free.
/// </summary>
public static class ShipPaintPricing
{
    public const int CreditsPerPaintedModule = 1;
    public const int GalacticCreditDefinitionId = 1;

    private const float PositionEpsilon = 0.01f;
    private const float RotationEpsilon = 0.01f;

    public static bool TryCountPaintedModules(
        IReadOnlyList<ShipModuleData>? oldModules,
        IReadOnlyList<ShipModuleData>? newModules,
        out int paintedModuleCount)
    {
        paintedModuleCount = 0;
        if (oldModules == null || newModules == null || oldModules.Count != newModules.Count)
            return false;

        // Marks new modules already paired, so two identical old modules at the same spot claim
        // two different new ones.
        var used = new bool[newModules.Count];
        for (var i = 0; i < oldModules.Count; i++)
        {
            var before = oldModules[i];
            if (before == null)
                return false;

            var matchIndex = FindMatchingModuleIndex(newModules, before, used);
            if (matchIndex < 0)
                return false;

            used[matchIndex] = true;
            var after = newModules[matchIndex];
            // A rotated module means the layout changed, so the whole comparison is rejected
            // rather than counted.
            if (!SameRotation(before, after))
                return false;

            // Switching a slot between Unset (-1) and an explicit color counts as a change, like
            // any other RGB difference. A module with all three colors changed still counts once.
            if (ColorsDiffer(before, after))
                paintedModuleCount++;
        }

        return true;
    }

    private static int FindMatchingModuleIndex(
        IReadOnlyList<ShipModuleData> modules,
        ShipModuleData key,
        bool[] used)
    {
        for (var i = 0; i < modules.Count; i++)
        {
            if (used[i])
                continue;

            var current = modules[i];
            if (current == null)
                continue;

            if (!string.Equals(current.PrefabName, key.PrefabName, StringComparison.Ordinal))
                continue;

            // The tolerance includes 0.01 on each axis: PosX 1.000 against 1.005 matches, but
            // against 1.02 it does not.
            if (Math.Abs(current.PosX - key.PosX) > PositionEpsilon ||
                Math.Abs(current.PosY - key.PosY) > PositionEpsilon ||
                Math.Abs(current.PosZ - key.PosZ) > PositionEpsilon)
                continue;

            return i;
        }

        return -1;
    }

    private static bool SameRotation(ShipModuleData a, ShipModuleData b)
    {
        return Math.Abs(a.RotX - b.RotX) <= RotationEpsilon &&
               Math.Abs(a.RotY - b.RotY) <= RotationEpsilon &&
               Math.Abs(a.RotZ - b.RotZ) <= RotationEpsilon;
    }

    private static bool ColorsDiffer(ShipModuleData a, ShipModuleData b)
    {
        return a.ColorPrimary != b.ColorPrimary ||
               a.ColorSecondary != b.ColorSecondary ||
               a.ColorAccent != b.ColorAccent;
    }
}

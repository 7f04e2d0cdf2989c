/*
 * Converts between zero-based DNA module indices and one-based "M" labels. ToLabel formats one
 * index, JoinMarkers and ParseMarkers turn a list into a comma-separated string and back, and
 * FormatClusterLabel packs labels into a bracketed tab name.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Shared markers shown on modules and in Industry URMs (client + server).
/// </summary>
public static class ModuleMarkerUtility
{
    public static string ToLabel(int dnaModuleIndex) =>
        $"M{dnaModuleIndex + 1}";

    /// <summary>
    /// Indices 0 and 16 give "M1,M17"; null or empty input gives an empty string.
    /// </summary>
    public static string JoinMarkers(IReadOnlyList<byte>? dnaModuleIndices)
    {
        if (dnaModuleIndices == null || dnaModuleIndices.Count == 0)
            return string.Empty;

        var parts = new string[dnaModuleIndices.Count];
        for (var i = 0; i < dnaModuleIndices.Count; i++)
            parts[i] = ToLabel(dnaModuleIndices[i]);
        return string.Join(",", parts);
    }

    public static bool TryParseLabel(string? label, out int dnaModuleIndex)
    {
        dnaModuleIndex = -1;
        if (string.IsNullOrWhiteSpace(label))
            return false;

        label = label.Trim();
        // Prefixed labels are one-based, so "M3" yields index 2 and "M0" is rejected. A lone "M"
        // falls through to the plain-number path and fails there.
        if (label.Length >= 2 && (label[0] == 'M' || label[0] == 'm'))
        {
            if (!int.TryParse(label[1..], out var oneBased) || oneBased < 1)
                return false;
            dnaModuleIndex = oneBased - 1;
            return true;
        }

        // A bare number is taken as a zero-based index as it stands, so "3" yields 3, not 2.
        if (!int.TryParse(label, out var legacyIndex) || legacyIndex < 0)
            return false;
        dnaModuleIndex = legacyIndex;
        return true;
    }

    public static List<byte> ParseMarkers(string? markersCsv)
    {
        var indices = new List<byte>();
        if (string.IsNullOrWhiteSpace(markersCsv))
            return indices;

        foreach (var part in markersCsv.Split(',', System.StringSplitOptions.None))
        {
            // Parts that don't parse and indices above 255 are dropped silently rather than
            // failing the whole string, since results are stored as bytes.
            if (TryParseLabel(part.Trim(), out var dnaModuleIndex) && dnaModuleIndex >= 0 &&
                dnaModuleIndex <= 255)
                indices.Add((byte)dnaModuleIndex);
        }

        return indices;
    }

    /// <summary>
    /// Industry cluster tabs: markers are M-prefix labels (e.g. [M2M17]).
    /// </summary>
    public static string FormatClusterLabel(IEnumerable<int> dnaModuleIndices)
    {
        if (dnaModuleIndices == null)
            return string.Empty;

        // An empty sequence still yields "[]".
        var parts = dnaModuleIndices.Select(ToLabel);
        return $"[{string.Concat(parts)}]";
    }
}

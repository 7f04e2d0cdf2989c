/*
 * Converts a ship loadout to and from a single-line "DNA" string of '|'-separated segments and
 * checks that it is well formed. Each string starts with a "~s:" scale segment and may have a
 * "~n:" escaped name segment. After those come module segments of seven to eleven comma fields:
 * name, position, rotation, then optional size and up to three hex colours. DecodeModules,
 * GetShipName and GetShipScale each parse independently. Encode writes the canonical form, and
 * TryValidateDnaString decodes, checks and re-encodes through it. The module-index helpers decode
 * the string and compare installed module names against indices that callers hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VelteDor.Shared.Gameplay
{
    /// <summary>
    /// Every method is static and keeps no state; each call re-parses the string it is given.
    /// </summary>
    public static class ShipVisualDNA
    {
        // ~n:ESCAPEDNAME player ship name appended after the ~s: meta
        public const string ShipNameMetaPrefix = "~n:";
        // ~s:LETTER scale class before optional ~n: and module list
        public const string ShipScaleMetaPrefix = "~s:";
        /// <summary>
        /// Strings longer than this are rejected by TryValidateDnaString before any parsing.
        /// </summary>
        public const int MaxDnaLength = 16384;
        /// <summary>
        /// The highest decoded module count that TryValidateDnaString accepts.
        /// </summary>
        public const int MaxModuleCount = 256;

        // Default starting loadout (Shuttle One hull) for players with no saved configuration.
        public const string DefaultPlayerStartingDna = "~s:S|Shuttle One,0,0,0,0,0,0|Phoenix Wing,-1.5,-0.4,-1.23,1,-15,0|Phoenix Wing,1.5,-0.4,-1.21,1,15,-180|Basic Engine,0,0,-1,0,0,0|Basic Blaster,0,-0.5583064,1.567213,0,0,180|Basic Miner,0,0.6039768,-0.261411,0,0,0|Basic Heat Control Unit,0,0,0,0,0,0|Basic Energy Reactor,0,0,0,0,0,0";

        // Hull module name used when checking that a loadout has a hull.
        public const string DefaultHullModuleName = "Shuttle One";

        [Obsolete("Use DefaultHullModuleName")]
        public const string DefaultHullStatsKey = "Shuttle One";

        /// <summary>
        /// Substitutes the default loadout for a null, empty or whitespace-only string; any other
        /// string is returned unchanged and is not validated.
        /// </summary>
        public static string ResolveStartingDna(string? dna)
        {
            return string.IsNullOrWhiteSpace(dna)
                ? DefaultPlayerStartingDna
                : dna;
        }

        public static List<ShipModuleData> DecodeModules(string dna)
        {
            List<ShipModuleData> mods = new List<ShipModuleData>();
            if (string.IsNullOrEmpty(dna))
            {
                return mods;
            }

            // Splits with name escaping honoured, so a '|' escaped inside a ship name does not
            // start a new segment.
            string[] segments = SplitSegments(dna);
            bool skipFirstHullSegment = false;

            for (int i = 0; i < segments.Length; i++)
            {
                string part = segments[i];
                // Meta segments and empty segments (for example from "||") produce no module.
                if (string.IsNullOrEmpty(part) || part.StartsWith(ShipNameMetaPrefix, StringComparison.Ordinal) || part.StartsWith(ShipScaleMetaPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // Segments with fewer than seven comma fields produce no module. A segment with
                // seven or more fields that fails TryParseModule is dropped without an error, so
                // decoding never throws on bad input.
                string[] data = part.Split(',');
                if (data.Length >= 7)
                {
                    if (TryParseModule(data, out ShipModuleData parsedModule))
                    {
                        mods.Add(parsedModule);
                    }
                }
                else if (!skipFirstHullSegment && !part.Contains(","))
                {
                    skipFirstHullSegment = true;
                }
            }

            return mods;
        }

        /// <summary>Legacy (name, mods) tuple; DNA no longer carries a separate display string.</summary>
        public static (string name, List<ShipModuleData> mods) Decode(string dna) => (string.Empty, DecodeModules(dna));

        /// <summary>
        /// The overloads default to no name and the default scale, and the output always starts
        /// with a "~s:" segment.
        /// </summary>
        public static string Encode(List<ShipModuleData> modules) => Encode(modules, null, ShipScaleUtility.DefaultScale);

        public static string Encode(List<ShipModuleData> modules, string? shipName) => Encode(modules, shipName, ShipScaleUtility.DefaultScale);

        /// <summary>
        /// Example: a scale whose code is "S" and one module "Basic Engine" at 0,0,-1 with zero
        /// rotation, size 0 or 1 and no colours encode as "~s:S|Basic Engine,0,0,-1,0,0,0".
        /// </summary>
        public static string Encode(List<ShipModuleData> modules, string? shipName, ShipScaleClass shipScale)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(ShipScaleMetaPrefix);
            sb.Append(ShipScaleUtility.ToCode(shipScale));
            // The name is written only when normalization succeeds and yields text. An invalid
            // name is therefore omitted from the output rather than causing a failure.
            if (!string.IsNullOrEmpty(shipName) && ShipNameRules.TryNormalize(shipName, out string normalized) && !string.IsNullOrEmpty(normalized))
            {
                sb.Append('|');
                sb.Append(ShipNameMetaPrefix);
                sb.Append(EscapeShipName(normalized));
            }

            if (modules != null)
            {
                for (int i = 0; i < modules.Count; i++)
                {
                    ShipModuleData m = modules[i];
                    sb.Append('|');
                    AppendModuleSegment(sb, m);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Floats are written with the invariant culture so that the decimal separator is always
        /// '.', which TryParseModule reads with the same culture.
        /// </summary>
        private static void AppendModuleSegment(StringBuilder sb, ShipModuleData m)
        {
            sb.Append(m.PrefabName);
            sb.Append(',');
            sb.Append(m.PosX.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(m.PosY.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(m.PosZ.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(m.RotX.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(m.RotY.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(m.RotZ.ToString(CultureInfo.InvariantCulture));

            // A size of zero or less is written as 1. Trailing fields are left out when they carry
            // nothing: size 1 with no colours gives the seven-field form.
            int size = m.Size <= 0 ? 1 : m.Size;
            bool hasColor =
                ModuleColorCodec.IsSet(m.ColorPrimary) ||
                ModuleColorCodec.IsSet(m.ColorSecondary) ||
                ModuleColorCodec.IsSet(m.ColorAccent);
            if (size == 1 && !hasColor)
            {
                return;
            }

            // Once any colour is set the size is written, even when it is 1, because colours
            // occupy fixed field positions after it.
            sb.Append(',');
            sb.Append(size);

                // Colours are written in order and output stops at the first unset one. For
                // example, primary set, secondary unset and accent set gives
                // "...,size,primaryHex".
                if (!ModuleColorCodec.IsSet(m.ColorPrimary))
                {
                    return;
                }

                sb.Append(',');
                sb.Append(ModuleColorCodec.ToHex(m.ColorPrimary));

                if (!ModuleColorCodec.IsSet(m.ColorSecondary))
                {
                    return;
                }

                sb.Append(',');
                sb.Append(ModuleColorCodec.ToHex(m.ColorSecondary));

                if (!ModuleColorCodec.IsSet(m.ColorAccent))
                {
                    return;
                }

                sb.Append(',');
                sb.Append(ModuleColorCodec.ToHex(m.ColorAccent));
        }

        /// <summary>
        /// Rebuilds the string from its decodable modules, its name and its scale. Segments that do
        /// not parse and unknown meta segments are absent from the result.
        /// </summary>
        public static string StripModules(string dna)
        {
            List<ShipModuleData> mods = DecodeModules(dna);
            return Encode(mods, GetShipName(dna), GetShipScale(dna));
        }

        /// <summary>
        /// Produces only the scale and name segments; an invalid name leaves just the scale
        /// segment.
        /// </summary>
        public static string BuildNewNamedShipDna(string shipName)
        {
            return Encode(new List<ShipModuleData>(), shipName, ShipScaleClass.S);
        }

        public static string GetShipName(string dna)
        {
            if (string.IsNullOrEmpty(dna))
            {
                return string.Empty;
            }

            // Only the first "~n:" segment is read; later ones are ignored.
            string[] segments = SplitSegments(dna);
            for (int i = 0; i < segments.Length; i++)
            {
                string part = segments[i];
                if (!part.StartsWith(ShipNameMetaPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                string escaped = part.Substring(ShipNameMetaPrefix.Length);
                // A dangling escape, such as a name ending in a single backslash, makes the whole
                // name empty.
                if (!TryUnescapeShipName(escaped, out string decoded))
                {
                    return string.Empty;
                }

                // A decoded name that does not pass ShipNameRules is reported as empty rather than
                // returned raw.
                return ShipNameRules.TryNormalize(decoded, out string valid) ? valid : string.Empty;
            }

            return string.Empty;
        }

        /// <summary>Returns ship scale class from ~s: prefix; defaults to S when absent or invalid.</summary>
        public static ShipScaleClass GetShipScale(string dna)
        {
            if (string.IsNullOrEmpty(dna))
            {
                return ShipScaleUtility.DefaultScale;
            }

            // A "~s:" segment with an unparsable code gives the default scale here, while
            // TryResolveShipScale rejects the same string.
            string[] segments = dna.Split('|');
            for (int i = 0; i < segments.Length; i++)
            {
                string part = segments[i];
                if (!part.StartsWith(ShipScaleMetaPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                string code = part.Substring(ShipScaleMetaPrefix.Length);
                return ShipScaleUtility.TryParse(code, out ShipScaleClass parsed)
                    ? parsed
                    : ShipScaleUtility.DefaultScale;
            }

            return ShipScaleUtility.DefaultScale;
        }

        /// <summary>
        /// Falls back to the first module name that is not blank, so the default starting DNA
        /// displays as "Shuttle One" when it has no name segment.
        /// </summary>
        public static string GetDisplayName(string dna)
        {
            string name = GetShipName(dna);
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            List<ShipModuleData> mods = DecodeModules(dna);
            for (int i = 0; i < mods.Count; i++)
            {
                string px = mods[i].PrefabName;
                if (!string.IsNullOrWhiteSpace(px))
                {
                    return px!;
                }
            }

            return "Unnamed Ship";
        }

        /// <summary>
        /// Matches only the exact, case-sensitive default hull name; other hull names do not count.
        /// </summary>
        public static bool HasHullModule(IReadOnlyList<ShipModuleData>? modules)
        {
            if (modules == null)
            {
                return false;
            }

            for (int i = 0; i < modules.Count; i++)
            {
                if (string.Equals(modules[i].PrefabName, DefaultHullModuleName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Treats empty loadouts and the legacy "Shuttle One" shorthand as the default starting loadout;
        /// otherwise returns the normalized form when the loadout is valid.
        /// </summary>
        public static string NormalizeStoredDna(string? dna)
        {
            // The trim applies only to this comparison; a string that fails validation is returned
            // exactly as given.
            if (string.IsNullOrWhiteSpace(dna) || string.Equals(dna.Trim(), DefaultHullStatsKey, StringComparison.Ordinal))
            {
                return DefaultPlayerStartingDna;
            }

            // A valid string comes back in canonical Encode form, which also drops undecodable
            // segments.
            if (TryValidateDnaString(dna, out string validated, out _))
            {
                return validated;
            }

            return dna;
        }

        public static ShipModuleData CreateDefaultHullModule()
        {
            return new ShipModuleData
            {
                PrefabName = DefaultHullModuleName,
                PosX = 0,
                PosY = 0,
                PosZ = 0,
                RotX = 0,
                RotY = 0,
                RotZ = 0,
            };
        }

        /// <summary>
        /// The checks run in order: size and control characters, name, scale, module count,
        /// per-module fields, then subtype rules. The first failure sets the error and returns
        /// false. On success the string is rebuilt through Encode, so equivalent inputs give the
        /// same output.
        /// </summary>
        public static bool TryValidateDnaString(string? dna, out string normalizedDna, out string error)
        {
            normalizedDna = string.Empty;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(dna))
            {
                error = "Invalid ship configuration.";
                return false;
            }

            // Rejecting CR, LF and NUL keeps the value single-line.
            if (dna!.Length > MaxDnaLength || dna.IndexOf('\0') >= 0 || dna.IndexOf('\r') >= 0 || dna.IndexOf('\n') >= 0)
            {
                error = "Invalid ship configuration.";
                return false;
            }

            // Modules are decoded before any checks, so segments that fail to parse are silently
            // dropped rather than reported.
            List<ShipModuleData> parsed = DecodeModules(dna);
            // An absent name is passed to ShipNameRules as an empty string, so whether a nameless
            // string validates depends on that rule.
            if (!ShipNameRules.TryNormalize(GetShipName(dna), out string normalizedName, out error))
            {
                return false;
            }

            if (!TryResolveShipScale(dna, out ShipScaleClass shipScale, out error))
            {
                return false;
            }

            if (parsed.Count > MaxModuleCount)
            {
                error = "Too many ship modules.";
                return false;
            }

            for (int i = 0; i < parsed.Count; i++)
            {
                ShipModuleData m = parsed[i];
                if (m == null || string.IsNullOrWhiteSpace(m.PrefabName) || m.PrefabName.Length > 128)
                {
                    error = "Invalid ship module.";
                    return false;
                }

                // A '|' or ',' in a module name would break the segment format when the string is
                // re-encoded.
                if (m.PrefabName.IndexOf('|') >= 0 || m.PrefabName.IndexOf(',') >= 0)
                {
                    error = "Invalid ship module.";
                    return false;
                }

                if (!ModuleVisualSizeUtility.TryNormalize(m.Size, out _))
                {
                    error = "Invalid module size.";
                    return false;
                }

                if (!ModuleColorCodec.TryValidateColorChain(m.ColorPrimary, m.ColorSecondary, m.ColorAccent, out error))
                {
                    return false;
                }
            }

            if (!ShipModuleSubtypeRules.TryValidateShipModules(parsed, out error))
            {
                return false;
            }

            normalizedDna = Encode(parsed, normalizedName, shipScale);
            return true;
        }

        /// <summary>
        /// Unlike GetShipScale, this rejects a "~s:" segment whose code does not parse. Only the
        /// first "~s:" segment is considered.
        /// </summary>
        private static bool TryResolveShipScale(string dna, out ShipScaleClass shipScale, out string error)
        {
            shipScale = ShipScaleUtility.DefaultScale;
            error = string.Empty;
            if (string.IsNullOrEmpty(dna))
            {
                return true;
            }

            string[] segments = dna.Split('|');
            for (int i = 0; i < segments.Length; i++)
            {
                string part = segments[i];
                if (!part.StartsWith(ShipScaleMetaPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!ShipScaleUtility.TryParse(part.Substring(ShipScaleMetaPrefix.Length), out shipScale))
                {
                    error = "Invalid ship scale.";
                    return false;
                }

                return true;
            }

            // Legacy DNA without ~s: meta keeps the default scale.
            return true;
        }

        private static bool TryParseModule(string[] data, out ShipModuleData mod)
        {
            mod = new ShipModuleData();
            try
            {
                // Indexing past the array or float.Parse on a malformed field throws, and the
                // catch turns that into false. Fields beyond the eleventh are ignored.
                mod.PrefabName = data[0];
                mod.PosX = float.Parse(data[1], CultureInfo.InvariantCulture);
                mod.PosY = float.Parse(data[2], CultureInfo.InvariantCulture);
                mod.PosZ = float.Parse(data[3], CultureInfo.InvariantCulture);
                mod.RotX = float.Parse(data[4], CultureInfo.InvariantCulture);
                mod.RotY = float.Parse(data[5], CultureInfo.InvariantCulture);
                mod.RotZ = float.Parse(data[6], CultureInfo.InvariantCulture);

                if (data.Length > 7)
                {
                    // A size must both parse as an integer and pass ModuleVisualSizeUtility
                    // normalization; the normalized value is what gets stored.
                    if (!int.TryParse(data[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out int sz)
                        || !ModuleVisualSizeUtility.TryNormalize(sz, out sz))
                    {
                        mod = new ShipModuleData();
                        return false;
                    }

                    mod.Size = sz;
                }

                if (data.Length > 8)
                {
                    // Each colour field present must be valid hex. One bad colour fails the whole
                    // module, and mod is reset so no partly filled data escapes.
                    if (!ModuleColorCodec.TryParseHex(data[8], out int c0))
                    {
                        mod = new ShipModuleData();
                        return false;
                    }

                    mod.ColorPrimary = c0;
                }

                if (data.Length > 9)
                {
                    if (!ModuleColorCodec.TryParseHex(data[9], out int c1))
                    {
                        mod = new ShipModuleData();
                        return false;
                    }

                    mod.ColorSecondary = c1;
                }

                if (data.Length > 10)
                {
                    if (!ModuleColorCodec.TryParseHex(data[10], out int c2))
                    {
                        mod = new ShipModuleData();
                        return false;
                    }

                    mod.ColorAccent = c2;
                }

                return true;
            }
            catch
            {
                mod = new ShipModuleData();
                return false;
            }
        }

        /// <summary>
        /// Prefixes '\' and '|' with a backslash, so "A|B\C" becomes "A\|B\\C". The backslash
        /// before '|' is what lets SplitSegments keep the name in a single segment.
        /// </summary>
        private static string EscapeShipName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '\\' || c == '|')
                {
                    sb.Append('\\');
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reverses EscapeShipName by keeping whichever character follows each backslash, so
        /// "A\|B\\C" decodes to "A|B\C".
        /// </summary>
        private static bool TryUnescapeShipName(string escaped, out string name)
        {
            name = string.Empty;
            if (string.IsNullOrEmpty(escaped))
            {
                return true;
            }

            StringBuilder sb = new StringBuilder(escaped.Length);
            for (int i = 0; i < escaped.Length; i++)
            {
                char c = escaped[i];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }

                // A backslash as the final character has nothing to escape, so the name is treated
                // as malformed.
                if (i + 1 >= escaped.Length)
                {
                    return false;
                }

                char next = escaped[++i];
                sb.Append(next);
            }

            name = sb.ToString();
            return true;
        }

        /// <summary>
        /// Splits on '|', except that inside a "~n:" segment a backslash keeps the next character
        /// in the segment.
        /// </summary>
        private static string[] SplitSegments(string dna)
        {
            List<string> segments = new List<string>();
            int start = 0;
            // Escape handling applies only inside segments that begin with "~n:". Backslashes in
            // other segments are ordinary characters.
            bool inName = dna.StartsWith(ShipNameMetaPrefix, StringComparison.Ordinal);
            for (int i = 0; i < dna.Length; i++)
            {
                char c = dna[i];
                // Skips the escaped character so that an escaped '|' does not split. Example:
                // "~s:S|~n:A\|B|X,0,0,0,0,0,0" splits into "~s:S", "~n:A\|B" and "X,0,0,0,0,0,0".
                if (inName && c == '\\' && i + 1 < dna.Length)
                {
                    i++;
                    continue;
                }

                if (c == '|')
                {
                    segments.Add(dna.Substring(start, i - start));
                    start = i + 1;
                    // Whether the next segment is a name is decided from its first three
                    // characters, right after the separator.
                    inName = string.CompareOrdinal(dna, start, ShipNameMetaPrefix, 0, ShipNameMetaPrefix.Length) == 0;
                }
            }

            // The text after the last '|' is always added, so a trailing '|' yields a final empty
            // segment.
            segments.Add(dna.Substring(start));
            return segments.ToArray();
        }

        /// <summary>Validates that each index still points at the expected installed module.</summary>
        public static bool TryValidateModuleIndices(string dna, string moduleName, IReadOnlyList<int> indices)
        {
            // Every index must be inside the decoded list and name the given module, compared
            // exactly after trimming. For example, with modules [A, B, A], the indices [0, 2] pass
            // for "A" and [0, 1] fail.
            if (indices == null || indices.Count == 0 || string.IsNullOrWhiteSpace(moduleName))
            {
                return false;
            }

            List<ShipModuleData> mods = DecodeModules(dna);
            if (mods.Count == 0)
            {
                return false;
            }

            string name = moduleName.Trim();
            foreach (int idx in indices)
            {
                if (idx < 0 || idx >= mods.Count)
                {
                    return false;
                }

                if (!string.Equals(mods[idx].PrefabName, name, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Count of installed modules whose name matches the trimmed module name.</summary>
        public static int CountInstalledModules(string dna, string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                return 0;
            }

            string name = moduleName.Trim();
            // The count covers decodable modules only; segments that fail to parse are not
            // counted.
            List<ShipModuleData> mods = DecodeModules(dna);
            int n = 0;
            foreach (ShipModuleData m in mods)
            {
                if (string.Equals(m.PrefabName, name, StringComparison.Ordinal))
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// Picks module indices (order) for a unit stack of <paramref name="moduleName"/>.
        /// If <paramref name="preferred"/> has valid indices, uses those; otherwise uses the first installed instance only.
        /// </summary>
        public static List<byte> ResolveModuleSlotIndices(
            string dna,
            string moduleName,
            IReadOnlyList<byte>? preferred = null)
        {
            List<byte> empty = new List<byte>();
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                return empty;
            }

            List<ShipModuleData> mods = DecodeModules(dna);
            if (mods.Count == 0)
            {
                return empty;
            }

            string name = moduleName.Trim();
            List<byte> orderedMatches = new List<byte>();
            for (int i = 0; i < mods.Count; i++)
            {
                if (string.Equals(mods[i].PrefabName, name, StringComparison.Ordinal))
                {
                    // Indices are cast to byte, so the value wraps for modules at position 256 or
                    // later.
                    orderedMatches.Add((byte)i);
                }
            }

            if (orderedMatches.Count == 0)
            {
                return empty;
            }

            // Preferred indices are kept in caller order and filtered to matching slots, and
            // duplicates are kept. Example: matches at [2, 5, 7] with preferred [5, 9] give [5];
            // preferred [9] alone falls back to [2].
            if (preferred != null && preferred.Count > 0)
            {
                List<byte> pick = new List<byte>();
                for (int i = 0; i < preferred.Count; i++)
                {
                    byte idx = preferred[i];
                    if (orderedMatches.Contains(idx))
                    {
                        pick.Add(idx);
                    }
                }

                if (pick.Count > 0)
                {
                    return pick;
                }
            }

            // Without usable preferences only the first matching slot is returned, never all of
            // them.
            return new List<byte> { orderedMatches[0] };
        }

        public static bool ModuleSlotIndicesValid(string dna, string moduleName, IReadOnlyList<byte>? indices)
        {
            if (indices == null || indices.Count == 0 || string.IsNullOrWhiteSpace(moduleName))
            {
                return false;
            }

            // Widens the byte indices to int so the same check in TryValidateModuleIndices can be
            // reused.
            List<int> asInt = new List<int>(indices.Count);
            for (int i = 0; i < indices.Count; i++)
            {
                asInt.Add(indices[i]);
            }

            return TryValidateModuleIndices(dna, moduleName, asInt);
        }
    }
}

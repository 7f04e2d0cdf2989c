/*
 * Converts a city layout between sector and prop objects and a single pipe-delimited DNA string.
 * Parse splits on '|', starts a new sector at each header record and adds each valid seven-field
 * prop record to the current sector. Serialize writes the reverse: each sector's header, then its
 * props, with numbers in invariant culture so the string reads back the same under any locale.
 * CityProp and CitySector are plain containers that the two methods fill and read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace VelteDor.Client.Services.CityBuilder
{
    public class CityProp
    {
        public string PrefabName = string.Empty;
        public Vector3 Position;
        public Vector3 EulerRotation;
    }

    public class CitySector
    {
        public string Name = string.Empty;
        /// <summary>
        /// The list is readonly, so callers add to it but cannot replace it.
        /// </summary>
        public readonly List<CityProp> Props = new List<CityProp>();
    }

    // Multi-sector DNA codec. Format (backward compatible with the legacy
    // single-sector "prefab,x,y,z,rx,ry,rz|..." strings):
    //   "S:Civic Hub|Props/Buildings/Rock_Small_A,1,0,2,0,0,0|S:Hangar|..."
    // Records before the first "S:" header belong to the default sector.
    public static class CityDnaCodec
    {
        public const string SectorHeaderPrefix = "S:";

        /// <summary>
        /// A null or empty string yields an empty list. Sectors keep their order in the string, and
        /// repeated header names give separate sectors.
        /// </summary>
        public static List<CitySector> Parse(string dna, string defaultSectorName)
        {
            var sectors = new List<CitySector>();
            if (string.IsNullOrEmpty(dna)) return sectors;

            CitySector current = null;
            foreach (var record in dna.Split('|'))
            {
                // Skips empty records from inputs such as "a||b" or a trailing '|'.
                if (string.IsNullOrWhiteSpace(record)) continue;

                if (record.StartsWith(SectorHeaderPrefix, StringComparison.Ordinal))
                {
                    current = new CitySector
                    {
                        Name = record.Substring(SectorHeaderPrefix.Length).Trim()
                    };
                    // A bare "S:" or "S:   " header takes the default name.
                    if (current.Name.Length == 0) current.Name = defaultSectorName;
                    sectors.Add(current);
                    continue;
                }

                var data = record.Split(',');
                // Records with fewer than seven fields are dropped silently, and fields after the
                // seventh are ignored. For example, "Rock,1,0,2,0,0,0" has exactly seven.
                if (data.Length < 7) continue;

                Vector3 pos, rot;
                if (!TryParseFloats(data, out pos, out rot)) continue;

                // The default sector is only created when a prop comes before any header. A string
                // that opens with a header therefore produces no default sector.
                if (current == null)
                {
                    current = new CitySector { Name = defaultSectorName };
                    sectors.Add(current);
                }

                current.Props.Add(new CityProp
                {
                    PrefabName = data[0].Trim(),
                    Position = pos,
                    EulerRotation = rot
                });
            }

            return sectors;
        }

        /// <summary>
        /// Writes a header for every non-null sector, even one with no props, so empty sectors
        /// survive a round trip. An empty list gives "".
        /// </summary>
        public static string Serialize(IReadOnlyList<CitySector> sectors)
        {
            var sb = new StringBuilder();
            foreach (var sector in sectors)
            {
                if (sector == null) continue;

                // Puts a '|' before every record except the very first.
                if (sb.Length > 0) sb.Append('|');
                sb.Append(SectorHeaderPrefix).Append(SanitizeName(sector.Name));

                foreach (var prop in sector.Props)
                {
                    // Props with null or blank prefab names are left out.
                    if (prop == null || string.IsNullOrWhiteSpace(prop.PrefabName)) continue;

                    sb.Append('|')
                      .Append(prop.PrefabName.Trim()).Append(',')
                      .Append(F(prop.Position.x)).Append(',')
                      .Append(F(prop.Position.y)).Append(',')
                      .Append(F(prop.Position.z)).Append(',')
                      .Append(F(prop.EulerRotation.x)).Append(',')
                      .Append(F(prop.EulerRotation.y)).Append(',')
                      .Append(F(prop.EulerRotation.z));
                }
            }
            return sb.ToString();
        }

        // Sector names must not contain the DNA delimiters.
        public static string SanitizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            // For example, "A|B, C " becomes "AB C". A name made only of delimiters becomes empty
            // and reads back as the default name.
            return name.Replace("|", string.Empty).Replace(",", string.Empty).Trim();
        }

        private static string F(float value)
        {
            // "0.###" keeps at most three decimals and drops trailing zeros: 2.5f gives "2.5",
            // 1.23456f gives "1.235" and 0 gives "0". Precision beyond three places is therefore
            // lost on a round trip.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads fields 1 to 6, relying on the caller's check for at least seven fields. A single
        /// bad field rejects the whole record and leaves both vectors at zero. NumberStyles.Float
        /// accepts surrounding spaces, a sign and exponents, so " 1e2" parses as 100.
        /// </summary>
        private static bool TryParseFloats(string[] data, out Vector3 pos, out Vector3 rot)
        {
            pos = Vector3.zero;
            rot = Vector3.zero;
            float px, py, pz, rx, ry, rz;
            if (!float.TryParse(data[1], NumberStyles.Float, CultureInfo.InvariantCulture, out px) ||
                !float.TryParse(data[2], NumberStyles.Float, CultureInfo.InvariantCulture, out py) ||
                !float.TryParse(data[3], NumberStyles.Float, CultureInfo.InvariantCulture, out pz) ||
                !float.TryParse(data[4], NumberStyles.Float, CultureInfo.InvariantCulture, out rx) ||
                !float.TryParse(data[5], NumberStyles.Float, CultureInfo.InvariantCulture, out ry) ||
                !float.TryParse(data[6], NumberStyles.Float, CultureInfo.InvariantCulture, out rz))
                return false;
            pos = new Vector3(px, py, pz);
            rot = new Vector3(rx, ry, rz);
            return true;
        }
    }
}

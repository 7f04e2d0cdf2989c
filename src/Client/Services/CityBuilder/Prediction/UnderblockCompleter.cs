/*
 * Suggests underblock pieces beneath floors and platforms. Floors are bucketed into 10 m cells,
 * and under each cell's kept floor it proposes four 5 m blocks at ±2.5 m on X and Z, 2.75 m below
 * the floor position. Each block's yaw comes from a hash of its rounded X and Z, so repeated runs
 * give the same angles. Existing underblocks and blocks already emitted share one key set, so no
 * spot is suggested twice.
 */
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.CityBuilder.Prediction
{
    /// <summary>
    /// Fills the underside of floors: for each 10 m floor cell, <b>four</b> 5 m underblocks are
    /// placed in a 2×2 square below the floor, each with a deterministic per-position yaw.
    /// </summary>
    public static class UnderblockCompleter
    {
        /// <summary>
        /// The cell size used only to group floors. Block positions come from the floor's own
        /// position.
        /// </summary>
        public const float TileSize = 10f;
        /// <summary>
        /// Half this spacing, 2.5 m, offsets each of the four blocks from the floor centre.
        /// </summary>
        public const float SubStep = 5f;
        /// <summary>Vertical drop from the floor position to the underblock centre.</summary>
        public const float DropBelowFloor = 2.75f;

        /// <summary>
        /// Every suggestion uses this single prefab.
        /// </summary>
        public const string Under = "FloatCity_Underblock00";

        /// <summary>Uses the last floor found per 10 m cell; four suggestions per cell.</summary>
        public static List<PlacementSuggestion> BuildUnderside(IReadOnlyList<CityProp> allProps)
        {
            // Returns an empty list for a null or empty map, or when no floor or platform exists.
            var result = new List<PlacementSuggestion>();
            if (allProps == null || allProps.Count == 0) return result;

            // Each later floor in the same cell overwrites the earlier one, so the value is the
            // last such prop in list order.
            var highestTopY = new Dictionary<Cell, Vector3>();
            foreach (var prop in allProps)
            {
                if (prop == null) continue;
                var role = CityPatterns.RoleOf(prop.PrefabName);
                if (role != CityBuildRole.Floor && role != CityBuildRole.Platform) continue;
                var cell = new Cell(Mathf.RoundToInt(prop.Position.x / TileSize),
                                    Mathf.RoundToInt(prop.Position.z / TileSize));
                highestTopY[cell] = prop.Position;
            }
            if (highestTopY.Count == 0) return result;

            // Existing underblocks are keyed by 1 m-rounded position, so suggestions landing on
            // them are skipped.
            var occupied = new HashSet<string>();
            foreach (var prop in allProps)
            {
                if (prop == null) continue;
                if (CityPatterns.RoleOf(prop.PrefabName) == CityBuildRole.Underblock)
                    occupied.Add(Key(prop.Position));
            }

            foreach (var kv in highestTopY)
            {
                var top = kv.Value;
                // Example: a floor at y = 3 puts blocks at y = 0.25.
                float y = top.y - DropBelowFloor;
                // dx and dz each take only -1 and +1, giving the four quadrants.
                for (int dx = -1; dx <= 1; dx += 2)
                    for (int dz = -1; dz <= 1; dz += 2)
                    {
                        // A floor at (20,3,30) gives blocks at (17.5,0.25,27.5), (17.5,0.25,32.5),
                        // (22.5,0.25,27.5) and (22.5,0.25,32.5).
                        var pos = new Vector3(
                            top.x + dx * SubStep * 0.5f,
                            y,
                            top.z + dz * SubStep * 0.5f);
                        // Skips spots already taken by an existing underblock or by one suggested
                        // from another cell.
                        if (!occupied.Add(Key(pos))) continue;
                        result.Add(new PlacementSuggestion
                        {
                            PrefabName = Under,
                            LocalPosition = pos,
                            LocalEuler = new Vector3(0f, RandomYaw(pos), 0f),
                            Score = 1f,
                            Reason = "underblock",
                        });
                    }
            }

            return result;
        }

        /// <summary>Deterministic per-position yaw in 0.1° steps (0–359.9), stable across saves/replays.</summary>
        private static float RandomYaw(Vector3 p)
        {
            // Stable across sessions/platforms: integer grid cell → hashed 0–359.9°.
            int cx = Mathf.RoundToInt(p.x), cz = Mathf.RoundToInt(p.z);
            // Multiplies the rounded coordinates, XORs them, and multiplies again as uint.
            // Unchecked lets overflow wrap. Height is ignored, so blocks stacked at the same X and
            // Z get the same yaw.
            uint h = unchecked((uint)(cx * 73856093 ^ cz * 19349663) * 2654435761u);
            // Remainder 1234 becomes 123.4 degrees, so results range from 0 to 359.9.
            return (h % 3600u) / 10f;
        }

        /// <summary>
        /// Rounds to 1 m with no yaw, so any two blocks whose centres round to the same point count
        /// as one.
        /// </summary>
        private static string Key(Vector3 p) => $"{Mathf.RoundToInt(p.x)}_{Mathf.RoundToInt(p.y)}_{Mathf.RoundToInt(p.z)}";

        /// <summary>
        /// Compared field by field by default struct equality when used as a dictionary key.
        /// </summary>
        private struct Cell
        {
            public int X, Z;
            public Cell(int x, int z) { X = x; Z = z; }
        }
    }
}

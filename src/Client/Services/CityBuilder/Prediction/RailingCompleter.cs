/*
 * Suggests straight fence pieces along the outer edges of floor and platform coverage on a 10 m
 * grid. Floors are bucketed into cells, and those cells plus any extra cells the caller passes
 * count as solid. Each floor cell gets two pieces on every side that faces a non-solid cell.
 * Existing fences and pieces already emitted share one key set, so a spot reached twice, or
 * already fenced, is suggested once at most.
 */
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.CityBuilder.Prediction
{
    /// <summary>
    /// Straight handrails drawn on every exposed side of a 10 m floor cell. Each side gets two
    /// straight fence segments at 5 m spacing. A side is exposed when the neighbouring 10 m cell
    /// holds no floor or platform.
    /// </summary>
    public static class RailingCompleter
    {
        /// <summary>
        /// The cell size used to bucket floor positions and to place rails at the cell's edges.
        /// </summary>
        public const float TileSize = 10f;
        /// <summary>
        /// The spacing between the two pieces on one side.
        /// </summary>
        public const float Seg = 5f;

        /// <summary>Straight handrail, one per 5 m segment.</summary>
        public const string StraightFence = "FloatCity_Fence00a";

        /// <param name="extraSolidCells">Optional extra 10 m cells treated as solid — no railing
        /// is placed on the sides facing them.</param>
        public static List<PlacementSuggestion> BuildRailing(IReadOnlyList<CityProp> allProps,
            IEnumerable<(int x, int z)> extraSolidCells = null)
        {
            // Returns an empty list for a null or empty map, or when no floor or platform exists.
            var result = new List<PlacementSuggestion>();
            if (allProps == null || allProps.Count == 0) return result;

            // Lowest top per 10 m cell.
            var deck = new Dictionary<Cell, float>();
            foreach (var prop in allProps)
            {
                if (prop == null) continue;
                var role = CityPatterns.RoleOf(prop.PrefabName);
                if (role != CityBuildRole.Floor && role != CityBuildRole.Platform) continue;
                // The cell index is the position divided by 10, rounded. Mathf.RoundToInt sends
                // exact halves to the even integer, so x = 25 falls in cell 2 and x = 35 in cell
                // 4.
                var cell = new Cell(Mathf.RoundToInt(prop.Position.x / TileSize), Mathf.RoundToInt(prop.Position.z / TileSize));
                // Keeps the lowest floor height per cell. All rails for that cell sit at this
                // height.
                if (!deck.TryGetValue(cell, out float top) || prop.Position.y < top)
                    deck[cell] = prop.Position.y;
            }
            if (deck.Count == 0) return result;

            // Extra cells suppress rails on sides facing them even though they hold no floor of
            // their own.
            var solid = new HashSet<Cell>(deck.Keys);
            if (extraSolidCells != null) foreach (var c in extraSolidCells) solid.Add(new Cell(c.x, c.z));

            // Existing fences are keyed by rounded position and quarter-turn yaw, so matching
            // suggestions are dropped in Add.
            var occupied = new HashSet<string>();
            foreach (var prop in allProps)
            {
                if (prop == null) continue;
                if (CityPatterns.RoleOf(prop.PrefabName) == CityBuildRole.Fence)
                    occupied.Add(Key(prop.Position, prop.EulerRotation.y));
            }

            foreach (var kv in deck)
            {
                var c = kv.Key;
                float y = kv.Value;
                // The cell's world origin is its index times 10. Rail positions are offset by ±5 m
                // from it.
                float ox = c.X * TileSize;
                float oz = c.Z * TileSize;

                // Example north side: cell (2,3) gives pieces at (20,y,35) and (25,y,35), yaw 0.
                if (!solid.Contains(new Cell(c.X, c.Z + 1)))
                { Add(result, occupied, new Vector3(ox, y, oz + 5f), 0f); Add(result, occupied, new Vector3(ox + 5f, y, oz + 5f), 0f); }
                if (!solid.Contains(new Cell(c.X, c.Z - 1)))
                { Add(result, occupied, new Vector3(ox, y, oz - 5f), 0f); Add(result, occupied, new Vector3(ox + 5f, y, oz - 5f), 0f); }
                // East side: cell (2,3) gives pieces at (25,y,25) and (25,y,30), yaw 90.
                if (!solid.Contains(new Cell(c.X + 1, c.Z)))
                { Add(result, occupied, new Vector3(ox + 5f, y, oz - 5f), 90f); Add(result, occupied, new Vector3(ox + 5f, y, oz), 90f); }
                if (!solid.Contains(new Cell(c.X - 1, c.Z)))
                { Add(result, occupied, new Vector3(ox - 5f, y, oz - 5f), 90f); Add(result, occupied, new Vector3(ox - 5f, y, oz), 90f); }
            }

            return result;
        }

        /// <summary>
        /// Add appends only when the key is new. It doubles as the record of emitted pieces for
        /// later calls.
        /// </summary>
        private static void Add(List<PlacementSuggestion> list, HashSet<string> occupied, Vector3 pos, float yaw)
        {
            string key = Key(pos, yaw);
            // A false result from Add means a fence already exists at this spot or was suggested
            // earlier.
            if (!occupied.Add(key)) return;
            list.Add(new PlacementSuggestion
            {
                PrefabName = StraightFence,
                LocalPosition = pos,
                LocalEuler = new Vector3(0f, yaw, 0f),
                Score = 1f,
                Reason = "railing",
            });
        }

        /// <summary>
        /// Rounds to 1 m and folds yaw into quarter turns from 0 to 3. Yaw 270 gives 3, and 360
        /// gives 0.
        /// </summary>
        private static string Key(Vector3 p, float yaw) => $"{Mathf.RoundToInt(p.x)}_{Mathf.RoundToInt(p.y)}_{Mathf.RoundToInt(p.z)}_{(Mathf.RoundToInt(yaw / 90f) & 3)}";

        /// <summary>
        /// Used as a dictionary and set key, compared field by field by default struct equality.
        /// </summary>
        private struct Cell
        {
            public int X, Z;
            public Cell(int x, int z) { X = x; Z = z; }
        }
    }
}

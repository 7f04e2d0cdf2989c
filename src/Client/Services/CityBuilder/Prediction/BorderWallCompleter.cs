using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.Services.CityBuilder.Prediction
{
    /// <summary>
    /// Builds the border-wall skirt of a block-city island. Driven by the PLACED FLOOR alone, never
    /// the wall pieces, so it works even when an island only has tiles with no walls yet. It fills
    /// only EXPOSED edges (no solid neighbour on that side).
    ///
    /// Coordinates: floor at (x,z) sits at world (x*TileSize, y, z*TileSize), and each skirt wall
    /// sits at that floor's position, turned to face the exposed edge.
    /// </summary>
    public static class BorderWallCompleter
    {
        /// <summary>Planar square-grid spacing for floor tiles.</summary>
        public const float TileSize = 10f;

        /// <summary>The island's standard plain border wall.</summary>
        public const string Wall = "FloatCity_Block009";

        private struct Cell
        {
            public int X, Z;

            public Cell(int x, int z)
            {
                X = x;
                Z = z;
            }
        }

        /// <summary>
        /// Wall positions for a skirt around every contiguous group of floor tiles. <paramref
        /// name="extraSolidCells"/> counts as floor for coverage only, never a source of walls — used
        /// to treat a bridge slab as part of the floor it lands on.
        /// </summary>
        public static List<PlacementSuggestion> BuildSkirt(
            IReadOnlyList<CityProp> allProps, IEnumerable<(int x, int z)> extraSolidCells = null)
        {
            // Always returns a list, never null; it is empty when there are no props or no floor.
            var out_ = new List<PlacementSuggestion>();
            if (allProps == null || allProps.Count == 0)
                return out_;

            // ONE column cell per (x,z) — the LOWEST floor at that cell. A second floor layer stacked
            // at the same footprint must not contribute its own skirt: those walls would float along
            // an upper ledge and read as a broken half-wall in front of the real island.
            var skirtColumns = new Dictionary<Cell, Vector3>();
            foreach (var p in allProps)
            {
                if (p == null) continue;
                var role = CityPatterns.RoleOf(p.PrefabName);
                if (role != CityBuildRole.Floor && role != CityBuildRole.Platform) continue;

                // Grid index from world position, e.g. (20, 3, -10) gives cell (2, -1). A halfway
                // value rounds to even, so x = 25 gives 2 and x = 35 gives 4.
                var cell = new Cell(Mathf.RoundToInt(p.Position.x / TileSize),
                                    Mathf.RoundToInt(p.Position.z / TileSize));
                // The lower y wins. On a tie the first prop seen is kept.
                if (!skirtColumns.TryGetValue(cell, out var held) || p.Position.y < held.y)
                    skirtColumns[cell] = p.Position;
            }
            if (skirtColumns.Count == 0)
                return out_;

            // The adjacency check counts every floor cell plus any extra solid cells.
            var solid = new HashSet<Cell>(skirtColumns.Keys);
            if (extraSolidCells != null)
                foreach (var c in extraSolidCells)
                    solid.Add(new Cell(c.x, c.z));

            // Every existing border wall, keyed by its rounded position and quarter-turn yaw — so a
            // skirt wall is only added where no wall already stands at that same angle.
            var occupied = new HashSet<string>();
            foreach (var p in allProps)
            {
                if (p != null && CityPatterns.RoleOf(p.PrefabName) == CityBuildRole.BorderWall)
                    occupied.Add(Key(p.Position, p.EulerRotation.y));
            }

            foreach (var kvp in skirtColumns)
            {
                var cell = kvp.Key;
                var pos = kvp.Value;
                // A wall goes on every edge whose neighbouring cell is not solid.

                if (!solid.Contains(new Cell(cell.X, cell.Z - 1))) Add(out_, occupied, pos, 0f);   // -Z edge
                if (!solid.Contains(new Cell(cell.X - 1, cell.Z))) Add(out_, occupied, pos, 90f);  // -X edge
                if (!solid.Contains(new Cell(cell.X, cell.Z + 1))) Add(out_, occupied, pos, 180f); // +Z edge
                if (!solid.Contains(new Cell(cell.X + 1, cell.Z))) Add(out_, occupied, pos, 270f); // +X edge
            }
            return out_;
        }

        private static void Add(List<PlacementSuggestion> list, HashSet<string> occupied, Vector3 pos, float yaw)
        {
            // The set holds both existing walls and walls added in this call, so no position and
            // angle is suggested twice.
            if (!occupied.Add(Key(pos, yaw))) return;
            list.Add(new PlacementSuggestion
            {
                PrefabName = Wall,
                LocalPosition = pos,
                LocalEuler = new Vector3(0f, yaw, 0f),
                Score = 1f,
                Reason = "border wall",
            });
        }

        /// <summary>
        /// Rounded to whole metres plus a quarter-turn index, e.g. (20, 3.4, -10) at 270 gives
        /// "20_3_-10_3". -90 also gives 3 and 360 gives 0, so equal angles match.
        /// </summary>
        private static string Key(Vector3 p, float yaw) =>
            Mathf.RoundToInt(p.x) + "_" + Mathf.RoundToInt(p.y) + "_" + Mathf.RoundToInt(p.z)
            + "_" + (Mathf.RoundToInt(yaw / 90f) & 3);
    }
}

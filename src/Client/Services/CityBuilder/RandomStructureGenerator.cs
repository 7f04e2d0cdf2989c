using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VelteDor.Client.Services.CityBuilder.Prediction;

namespace VelteDor.Client.Services.CityBuilder
{
    /// <summary>
    /// Deterministic generator for random city structures.
    /// Placement order: shape (floors) → contents (structures) → decorate (fences / skirts).
    /// </summary>
    public static class RandomStructureGenerator
    {
        /// <summary>
        /// Prefab names written into CityProp.PrefabName; later steps also find props by comparing
        /// against these same strings, so a changed value alters both what is placed and what gets
        /// recognised afterwards.
        /// </summary>
        private const string FloorFull = "FloatCity_Block021";
        private const string RoundCapHalf = "FloatCity_Block004";
        private const string RoomCornerConvex = "FloatCity_Block031";
        private const string RoomCornerConcave = "FloatCity_Block032";
        private const string RoomDoor = "FloatCity_Block035";
        private const string RoomWindow = "FloatCity_Block036";
        private const string RoomWall = "FloatCity_Block030";
        private const string SkirtNormal = "FloatCity_Block010";
        private const string SkirtDecorated = "FloatCity_Block009";
        private const string StraightFence = "FloatCity_Fence00a";
        private const string RoundCornerFloor = "FloatCity_Block003";
        private const string HalfCircleSkirt = "FloatCity_Block013";
        private const string QuarterCircleFence = "FloatCity_Fence00b";
        private const string QuarterCircleSkirt = "FloatCity_Block012";

        private const string SquareQuarter = "FloatCity_Block002";
        /// <summary>
        /// Alias of SquareQuarter, so any lookup by SquareQuarter also matches props created under
        /// this name.
        /// </summary>
        private const string IndoorFloor = SquareQuarter;

        private const string DownRamp = "FloatCity_Block044";
        private const string InteriorWall = "FloatCity_Block038";
        private const string HalfSkirt = "FloatCity_Block011";
        private const string TriangleFull = "FloatCity_Block006";
        private const string TriangleHalf = "FloatCity_Block007";
        private const string TriangleQuarter = "FloatCity_Block008";
        private const string TriangleFullSkirt = "FloatCity_Block015";
        private const string TriangleHalfSkirt = "FloatCity_Block016";
        private const string TriangleQuarterSkirt = "FloatCity_Block017";
        private const string DiagonalFenceFull = "FloatCity_Fence00c";
        private const string DiagonalFenceHalf = "FloatCity_Fence00e";
        private const string DiagonalFenceQuarter = "FloatCity_Fence00g";

        /// <summary>
        /// Minimum number of 5-unit quarter tiles for a sunken internal room; used both for the
        /// feasibility estimate in Generate and as the base growth target in AddSkirtAndFence (16
        /// plus 0 to 8).
        /// </summary>
        private const int MinInternalRoomTiles = 16;

        /// <summary>
        /// Order is east, west, north (+z), south (-z); several routines index this with
        /// rng.NextInt(4), so reordering it changes the layout produced for a given seed.
        /// </summary>
        private static readonly (int, int)[] Dirs4 = { (1, 0), (-1, 0), (0, 1), (0, -1) };
        /// <summary>
        /// Adds the four diagonals; used to keep a one-cell margin around carved rooms.
        /// </summary>
        private static readonly (int, int)[] Dirs8 = { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) };

        // Weighted-probability variant pick.
        private static string PickVariant(Rng rng, params (string prefab, float weight)[] variants)
        {
            // Scales a roll in [0,1] by the total weight and walks the cumulative sums. With
            // weights 0.8 and 0.2, a roll of 0.85 passes 0.8 and stops at 1.0, returning the
            // second prefab.
            float roll = rng.Next() * variants.Sum(v => v.weight);
            float acc = 0f;
            foreach (var v in variants)
            {
                acc += v.weight;
                if (roll < acc) return v.prefab;
            }
            // Reached when the roll equals the total, which happens because Rng.Next can return
            // exactly 1.0 and the comparison is strict.
            return variants[variants.Length - 1].prefab;
        }

        /// <summary>
        /// A targetCells of zero or less picks a random size; upTo selects how far the phase filter
        /// at the end reaches. The order of rng calls below fixes the layout for a seed, so
        /// inserting or moving any draw changes every later result.
        /// </summary>
        public static List<CityProp> Generate(int seed, int targetCells = 0, BuildPhase upTo = BuildPhase.Decorate)
        {
            var rng = new Rng(seed);
            // Rolls 1 to 9 style codes in the range 0 to 4. Code 4 asks for a dead-end cap; 0 asks
            // for a round corner and 1, 2, 3 for full, half and quarter triangles, as decoded in
            // the placement loop below.
            int curveSkirtCount = 1 + rng.NextInt(9);
            const int decorBorderSkirtCount = 3;
            // With the constant at 3 this yields halfCurve 1 or 2 and fullCurve 2 or 1. fullCurve
            // is the number of room clusters to carve; halfCurve is the number of sunken internal
            // rooms passed to AddSkirtAndFence. Example: NextInt returns 1, giving halfCurve 2 and
            // fullCurve 1.
            int halfCurve = decorBorderSkirtCount >= 2 ? 1 + rng.NextInt(decorBorderSkirtCount - 1) : rng.NextInt(2);
            int fullCurve = decorBorderSkirtCount - halfCurve;
            var stairStyles = new List<int>();
            for (int i = 0; i < curveSkirtCount; i++) stairStyles.Add(rng.NextInt(5));
            // Splits the rolled styles: for [0, 4, 2] quarterStyles is [0, 2] and fullStyles is 1.
            var quarterStyles = stairStyles.Where(k => k != 4).ToList();
            int fullStyles = stairStyles.Count(k => k == 4);

            // The random size 30 to 45 consumes a draw only when no size is given, so passing
            // targetCells shifts all later rolls.
            if (targetCells <= 0) targetCells = 30 + rng.NextInt(16);
            // The footprint is a set of grid cells; FillNarrowPockets then closes one-cell notches
            // before rooms are carved.
            var valid = RandomWalk(rng, targetCells);
            FillNarrowPockets(valid);
            HashSet<(int, int)> roomCells = null, plazaCells = null;
            // Each attempt re-carves rooms and plaza from the current footprint with fresh draws;
            // the footprint itself only grows. The result of the last carve is kept even if the
            // checks never pass.
            for (int attempt = 0; ;)
            {
                var (rooms, plaza, roomsCarved) = CarveRoomsAndPlaza(valid, fullCurve, rng);
                roomCells = rooms;
                plazaCells = plaza;
                // Straight anchors count outer L-elbows of the plaza, dead-end caps count cells
                // with one plaza neighbour; both must cover the styles rolled above.
                int straightAnchors = CountCornerCandidates(plazaCells);
                int deadEndCaps = CountDeadEndCandidates(plazaCells);
                bool okCorners = straightAnchors >= quarterStyles.Count && deadEndCaps >= fullStyles;
                // A greedy estimate of how many internal rooms of MinInternalRoomTiles quarters
                // fit in the plaza interior, compared against halfCurve.
                int allRooms = CountPackableInternalRooms(ComputeInternalRoomTiles(plazaCells), MinInternalRoomTiles);
                bool okRooms = roomsCarved >= fullCurve && allRooms >= halfCurve;
                if (okCorners && okRooms) break;
                // The counter is tested before incrementing, so carving runs for attempt values 0
                // through 120, at most 121 times.
                if (attempt++ >= 120) break;
                // Short on corners calls for an L-shaped tab, which creates new elbow cells;
                // otherwise the walk is extended by up to three cells.
                if (!okCorners && straightAnchors < quarterStyles.Count) TryAddCornerTab(valid, rng);
                else ExtendWalk(valid, rng, 3);
                FillNarrowPockets(valid);
            }

            // phaseOf records which step created each prop; AddBefore tags every prop absent from
            // a snapshot taken just before a step.
            var props = new List<CityProp>();
            var phaseOf = new Dictionary<CityProp, BuildPhase>();
            // Taken while props is still empty, so every plaza floor added next is tagged Shape.
            var shapeBefore = new HashSet<CityProp>(props);
            // Plaza floors sit at height 0 on the 10-unit grid.
            foreach (var (x, z) in plazaCells)
                props.Add(new CityProp { PrefabName = FloorFull, Position = new Vector3(x * 10f, 0, z * 10f), EulerRotation = Vector3.zero });
            AddBefore(shapeBefore, BuildPhase.Shape);
            var contentsBefore = new HashSet<CityProp>(props);
            // Room cells get a FloorFull at -2 and another at +2 and none at height 0, which keeps
            // them out of the height-0 anchor set used for corner smoothing.
            foreach (var (x, z) in roomCells)
            {
                props.Add(new CityProp { PrefabName = FloorFull, Position = new Vector3(x * 10f, -2f, z * 10f), EulerRotation = Vector3.zero });
                props.Add(new CityProp { PrefabName = FloorFull, Position = new Vector3(x * 10f, 2f, z * 10f), EulerRotation = Vector3.zero });
            }
            AddBefore(contentsBefore, BuildPhase.Contents);
            var wallsBefore = new HashSet<CityProp>(props);
            // Wall-ring pieces are tagged Contents together with the room floors.
            AddRoomWallRing(props, roomCells, rng);
            AddBefore(wallsBefore, BuildPhase.Contents);

            // Room cells plus the grid cell nearest each wall-ring piece; the ring sits one cell
            // outside the rooms, so this set marks the rooms and the band around them as occupied
            // for later placement tests.
            var roomWallCells = new HashSet<(int x, int z)>(roomCells);
            roomWallCells.UnionWith(from p in props
                where p.PrefabName == RoomWall || p.PrefabName == RoomCornerConvex
                    || p.PrefabName == RoomCornerConcave || p.PrefabName == RoomDoor || p.PrefabName == RoomWindow
                select (Mathf.RoundToInt(p.Position.x / 10f), Mathf.RoundToInt(p.Position.z / 10f)));

            // Every prop at height 0 so far: plaza floors and the wall ring. These are the
            // neighbours PlacementSuggester sees.
            var softAnchors = props.Where(p => p.Position.y == 0).ToList();
            var candidates = new List<CityProp>();
            foreach (var c in softAnchors)
            {
                // A prop becomes a candidate if the suggester offers either a round or a diagonal
                // smoothing for it; the kind is chosen later per style.
                bool roundReady = PlacementSuggester.SmoothCornerRound(c, softAnchors).Count > 0;
                bool diagonalReady = PlacementSuggester.SmoothCornerDiagonal(c, softAnchors).Count > 0;
                if (roundReady || diagonalReady) candidates.Add(c);
            }
            var shuffled = new List<CityProp>(candidates);
            // Fisher-Yates shuffle driven by the seeded Rng, so candidate order is random yet
            // reproducible.
            for (int i = shuffled.Count - 1; i > 0; i--) { int j = rng.NextInt(i + 1); (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]); }

            var plazaFloorCells = new HashSet<(int x, int z)>(plazaCells);

            // i scans candidates while cur advances only after a style is placed, so a rejected
            // candidate passes the same style on to the next candidate.
            int quarterStylesToPlace = Mathf.Min(quarterStyles.Count, shuffled.Count);
            var extra = new List<CityProp>();
            for (int i = 0, cur = 0; i < shuffled.Count && cur < quarterStylesToPlace; i++)
            {
                int kind = quarterStyles[cur];
                bool isRound = kind == 0;
                var suggs = isRound
                    ? PlacementSuggester.SmoothCornerRound(shuffled[i], softAnchors)
                    : PlacementSuggester.SmoothCornerDiagonal(shuffled[i], softAnchors);
                // Empty suggestions skip the candidate without consuming the style.
                if (!suggs.Any()) continue;
                // For a four-piece round suggestion, the first piece's yaw picks one other piece
                // (0 picks index 1, 90 picks 2, 270 picks 3, any other yaw none), which is moved
                // onto the first piece's position.
                if (isRound && suggs.Count == 4)
                {
                    float yaw = suggs[0].LocalEuler.y;
                    int ai = Mathf.Approximately(yaw, 90f) ? 2 : Mathf.Approximately(yaw, 270f) ? 3 : Mathf.Approximately(yaw, 0f) ? 1 : -1;
                    if (ai >= 0) { var a = suggs[ai]; a.LocalPosition = suggs[0].LocalPosition; suggs[ai] = a; }
                }
                // For a diagonal kind, the first suggestion is replaced by a triangle prefab
                // placed at the candidate position plus an anchor rotated by the candidate's
                // rotation and the suggestion yaw. Example: kind 1 with both rotations zero puts a
                // TriangleFull at candidate + (10, 0, 10).
                if (!isRound)
                {
                    float yaw = suggs[0].LocalEuler.y;
                    var rot = Quaternion.Euler(shuffled[i].EulerRotation) * Quaternion.Euler(0f, yaw, 0f);
                    string variant = kind switch { 2 => TriangleHalf, 1 => TriangleFull, _ => TriangleQuarter };
                    Vector3 anchor = kind switch { 2 => new Vector3(10f, 0, 5f), 1 => new Vector3(10f, 0, 10f), _ => new Vector3(5f, 0, 5f) };
                    var p = suggs[0];
                    p.PrefabName = variant;
                    p.LocalPosition = shuffled[i].Position + rot * anchor;
                    suggs[0] = p;
                }
                // Rejects the whole suggestion set if any piece, rounded to the grid, lands on a
                // plaza floor cell or a room or wall-ring cell.
                if (suggs.Any(s => plazaFloorCells.Contains((Mathf.RoundToInt(s.LocalPosition.x / 10f), Mathf.RoundToInt(s.LocalPosition.z / 10f))) || roomWallCells.Contains(((Mathf.RoundToInt(s.LocalPosition.x / 10f), Mathf.RoundToInt(s.LocalPosition.z / 10f)))))) continue;
                foreach (var s in suggs) extra.Add(s.ToProp());
                cur++;
            }
            // Accepted smoothing pieces are collected first and appended together, then tagged
            // Shape.
            var extraBefore = new HashSet<CityProp>(props);
            props.AddRange(extra);
            AddBefore(extraBefore, BuildPhase.Shape);

            var capsBefore = new HashSet<CityProp>(props);
            // Triangles make their notch cell count as occupied, so the dead-end search below does
            // not place caps against them.
            var triangleCells = new HashSet<(int x, int z)>(props
                .Where(p => p.PrefabName == TriangleFull || p.PrefabName == TriangleHalf || p.PrefabName == TriangleQuarter)
                .Select(TriangleNotchCell));
            // Candidates treat plaza, room/wall and triangle-notch cells alike as neighbours; the
            // list is shuffled with the seeded Rng before taking the first fullStyles entries.
            var deadEndCells = FindDeadEndCandidates(plazaCells, roomWallCells, triangleCells);
            for (int i = deadEndCells.Count - 1; i > 0; i--)
            {
                int j = rng.NextInt(i + 1);
                (deadEndCells[i], deadEndCells[j]) = (deadEndCells[j], deadEndCells[i]);
            }
            // Places at most fullStyles caps; with fewer candidates the surplus styles are
            // dropped.
            for (int i = 0; i < Mathf.Min(fullStyles, deadEndCells.Count); i++)
                AddDeadEndCapAt(deadEndCells[i], plazaCells, roomWallCells, triangleCells, props);
            AddBefore(capsBefore, BuildPhase.Shape);

            var walkwaysBefore = new HashSet<CityProp>(props);
            // Walkway floors are tagged Validate; AddDoorwayWalkways also adds their cells to
            // plazaCells, which AddSkirtAndFence then treats as plaza.
            AddDoorwayWalkways(props, plazaCells, roomCells);
            AddBefore(walkwaysBefore, BuildPhase.Validate);

            var decorateBefore = new HashSet<CityProp>(props);
            var contents = new List<CityProp>();
            // Everything added during this call is first tagged Decorate; the interior pieces it
            // reports through contents are then retagged Contents on the next line.
            AddSkirtAndFence(props, plazaCells, roomCells, roomWallCells, halfCurve, rng, contents);
            AddBefore(decorateBefore, BuildPhase.Decorate);
            // Ramps, their plates and fences, sunken floors and interior walls end up in the
            // Contents phase despite being created during decoration.
            foreach (var p in contents) phaseOf[p] = BuildPhase.Contents;

            // Requests at or beyond Decorate get the full list unfiltered.
            if (upTo >= BuildPhase.Decorate) return props;

            var kept = new HashSet<CityProp>(props);
            // Props without a tag count as Decorate, so they drop out of any earlier phase. Phases
            // are compared by enum order: with upTo = Shape, only plaza floors, smoothing pieces
            // and caps remain.
            var result = props.Where(p => (phaseOf.TryGetValue(p, out var phase) ? phase : BuildPhase.Decorate) <= upTo).ToList();
            // Below Contents, Shape-tagged props that a later step removed from props are added
            // back, such as the plaza floor TryPlaceRamp removes to make room for a ramp, so a
            // Shape preview shows the plaza intact.
            if (upTo < BuildPhase.Contents)
            {
                foreach (var entry in phaseOf)
                    if (entry.Value == BuildPhase.Shape && !kept.Contains(entry.Key)) result.Add(entry.Key);
            }
            return result;

            // Local helper closing over props and phaseOf; it also retags props that an earlier
            // step already tagged if they are missing from the given snapshot.
            void AddBefore(HashSet<CityProp> before, BuildPhase phase)
            {
                foreach (var p in props)
                    if (!before.Contains(p)) phaseOf[p] = phase;
            }
        }

        /// <summary>
        /// Grows a 4-connected cluster from a random cell of cells toward 3 to 6 cells. Requires
        /// cells to be non-empty. Growth can stall against the set's edges, so after 200 tries the
        /// cluster may be smaller than the target, even a single cell.
        /// </summary>
        private static HashSet<(int x, int z)> PickRoomCluster(HashSet<(int x, int z)> cells, Rng rng)
        {
            var list = cells.ToList();
            var start = list[rng.NextInt(list.Count)];
            var cluster = new HashSet<(int x, int z)> { start };
            var frontier = new List<(int x, int z)> { start };
            int target = 3 + rng.NextInt(4);
            int guard = 0;
            // The guard counts attempts, not successes, so a cramped area ends the loop early with
            // a short cluster.
            while (cluster.Count < target && guard++ < 200)
            {
                var from = frontier[rng.NextInt(frontier.Count)];
                var (dx, dz) = Dirs4[rng.NextInt(4)];
                var next = (from.x + dx, from.z + dz);
                if (cells.Contains(next) && cluster.Add(next)) frontier.Add(next);
            }
            return cluster;
        }

        /// <summary>
        /// Carves up to roomCount clusters, blocking each cluster and its eight-neighbour ring so
        /// rooms never touch, even diagonally. The plaza is what remains after removing rooms and a
        /// one-cell border around them, minus cells with no plaza neighbour along an axis. carved
        /// counts clusters of two or more cells.
        /// </summary>
        private static (HashSet<(int x, int z)> rooms, HashSet<(int x, int z)> plaza, int carved) CarveRoomsAndPlaza(HashSet<(int x, int z)> cells, int roomCount, Rng rng)
        {
            var rooms = new HashSet<(int x, int z)>();
            var blocked = new HashSet<(int x, int z)>();
            int carved = 0;
            for (int r = 0; r < roomCount; r++)
            {
                var available = new HashSet<(int x, int z)>(cells);
                available.ExceptWith(blocked);
                if (available.Count == 0) break;
                var cluster = PickRoomCluster(available, rng);
                // Single-cell clusters are discarded without being blocked, so those cells stay
                // available for later rooms.
                if (cluster.Count < 2) continue;
                carved++;
                rooms.UnionWith(cluster);
                foreach (var c in cluster)
                {
                    blocked.Add(c);
                    foreach (var (dx, dz) in Dirs8)
                    {
                        var n = (c.x + dx, c.z + dz);
                        if (cells.Contains(n)) blocked.Add(n);
                    }
                }
            }
            // If every attempt failed, one cluster is taken from the whole footprint regardless of
            // size and counted as carved, so a requested room is never silently absent.
            if (roomCount > 0 && rooms.Count == 0)
            {
                rooms = PickRoomCluster(cells, rng);
                carved = 1;
            }

            // The border ring removed here is where AddRoomWallRing places wall pieces, so the
            // plaza never overlaps the ring.
            var plazaCells = new HashSet<(int x, int z)>(cells);
            plazaCells.ExceptWith(rooms);
            var border = new HashSet<(int x, int z)>();
            foreach (var c in rooms)
            {
                foreach (var (dx, dz) in Dirs8)
                {
                    var n = (c.x + dx, c.z + dz);
                    if (plazaCells.Contains(n)) border.Add(n);
                }
            }
            plazaCells.ExceptWith(border);

            // Removes plaza cells with no 4-neighbour in the plaza and repeats until a pass
            // changes nothing.
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var c in plazaCells.ToList())
                {
                    if (!Dirs4.Any(d => plazaCells.Contains((c.x + d.Item1, c.z + d.Item2))))
                    {
                        plazaCells.Remove(c);
                        changed = true;
                    }
                }
            }
            return (rooms, plazaCells, carved);
        }

        /// <summary>
        /// Walks from the origin until targetN distinct cells are visited or 400 steps pass. The
        /// walk moves onto visited cells too, so the result can be smaller than targetN; it is
        /// 4-connected and contains (0, 0).
        /// </summary>
        private static HashSet<(int x, int z)> RandomWalk(Rng rng, int targetN)
        {
            var cells = new HashSet<(int x, int z)> { (0, 0) };
            var order = new List<(int x, int z)> { (0, 0) };
            var cur = (x: 0, z: 0);
            int guard = 0;
            while (order.Count < targetN && guard++ < 400)
            {
                var (dx, dz) = Dirs4[rng.NextInt(4)];
                var next = (x: cur.x + dx, z: cur.z + dz);
                if (!cells.Contains(next))
                {
                    cells.Add(next);
                    order.Add(next);
                }
                // The position advances whether or not the cell was new, so the walk can retrace
                // itself.
                cur = next;
            }
            return cells;
        }

        /// <summary>
        /// Continues a short walk from a random existing cell, adding up to steps new cells within
        /// 40 moves; every step moves to a neighbour, so the footprint stays connected.
        /// </summary>
        private static void ExtendWalk(HashSet<(int x, int z)> cells, Rng rng, int steps)
        {
            var list = cells.ToList();
            var cur = list[rng.NextInt(list.Count)];
            int added = 0;
            int guard = 0;
            while (added < steps && guard++ < 40)
            {
                var (dx, dz) = Dirs4[rng.NextInt(4)];
                var next = (cur.x + dx, cur.z + dz);
                if (!cells.Contains(next))
                {
                    cells.Add(next);
                    added++;
                }
                cur = next;
            }
        }

        /// <summary>
        /// Tries up to 30 times to add an L-shaped pair: a tab beside an existing cell c in
        /// direction d, and a hook beside the tab to one side. Returns whether a pair was added.
        /// </summary>
        private static bool TryAddCornerTab(HashSet<(int x, int z)> cells, Rng rng)
        {
            var list = cells.ToList();
            for (int attempt = 0; attempt < 30; attempt++)
            {
                var c = list[rng.NextInt(list.Count)];
                var d = Dirs4[rng.NextInt(4)];
                var tab = (x: c.x + d.Item1, z: c.z + d.Item2);
                if (cells.Contains(tab)) continue;
                // The hook side is perpendicular to d, chosen at random.
                var side = (d.Item1 != 0 ? new[] { (0, 1), (0, -1) } : new[] { (1, 0), (-1, 0) })[rng.NextInt(2)];
                var hook = (tab.x + side.Item1, tab.z + side.Item2);
                if (cells.Contains(hook)) continue;
                // The cells beyond the tab and opposite the hook must be empty too. Example: c =
                // (0, 0), d = (1, 0), side = (0, 1) gives tab (1, 0), hook (1, 1), beyond (2, 0),
                // opposite (1, -1) and diagonal (0, 1), all of which except c must be free.
                var beyond = (tab.x + d.Item1, tab.z + d.Item2);
                var opposite = (tab.x - side.Item1, tab.z - side.Item2);
                if (cells.Contains(beyond) || cells.Contains(opposite)) continue;
                // With the cell diagonal from c on the hook side also empty, the new pair forms a
                // fresh outer elbow that CountCornerCandidates can count.
                var diagonal = (c.x + side.Item1, c.z + side.Item2);
                if (cells.Contains(diagonal)) continue;
                cells.Add(tab);
                cells.Add(hook);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts outer elbow cells: exactly one neighbour along x, exactly one along z, and the
        /// diagonal between them empty. Example: among (0, 0), (1, 0), (0, 1), cell (0, 0) counts
        /// because (1, 1) is missing.
        /// </summary>
        private static int CountCornerCandidates(HashSet<(int x, int z)> cells)
        {
            int count = 0;
            foreach (var c in cells)
            {
                bool e = cells.Contains((c.x + 1, c.z));
                bool w = cells.Contains((c.x - 1, c.z));
                bool n = cells.Contains((c.x, c.z + 1));
                bool s = cells.Contains((c.x, c.z - 1));
                // sx and sz point toward the single neighbour on each axis and stay 0 when a cell
                // has both or neither, which excludes straight runs and T-junctions.
                int sx = e && !w ? 1 : w && !e ? -1 : 0;
                int sz = n && !s ? 1 : s && !n ? -1 : 0;
                if (sx != 0 && sz != 0 && !cells.Contains((c.x + sx, c.z + sz))) count++;
            }
            return count;
        }

        /// <summary>
        /// Counts cells with exactly one 4-neighbour, the spots where a dead-end cap can sit.
        /// </summary>
        private static int CountDeadEndCandidates(HashSet<(int x, int z)> cells)
        {
            int count = 0;
            foreach (var c in cells)
            {
                bool e = cells.Contains((c.x + 1, c.z));
                bool w = cells.Contains((c.x - 1, c.z));
                bool n = cells.Contains((c.x, c.z + 1));
                bool s = cells.Contains((c.x, c.z - 1));
                if ((e ? 1 : 0) + (w ? 1 : 0) + (n ? 1 : 0) + (s ? 1 : 0) == 1) count++;
            }
            return count;
        }

        /// <summary>
        /// Repeatedly adds every empty cell that has three or four occupied 4-neighbours, closing
        /// one-cell notches; filling one notch can create another, hence the loop.
        /// </summary>
        private static void FillNarrowPockets(HashSet<(int x, int z)> cells)
        {
            bool changed = true;
            while (changed)
            {
                changed = false;
                var outside = new HashSet<(int x, int z)>();
                foreach (var c in cells)
                {
                    foreach (var (dx, dz) in Dirs4)
                    {
                        var n = (c.x + dx, c.z + dz);
                        if (!cells.Contains(n)) outside.Add(n);
                    }
                }
                // Neighbour counts read the live set, so cells added earlier in the same pass
                // already count.
                foreach (var o in outside)
                {
                    int neighbours = 0;
                    foreach (var (dx, dz) in Dirs4)
                        if (cells.Contains((o.x + dx, o.z + dz))) neighbours++;
                    if (neighbours >= 3)
                    {
                        cells.Add(o);
                        changed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Puts the cap 5 units from the cell centre on the side away from its single neighbour.
        /// Example: cell (2, 3) with only a south neighbour gives position (20, 0, 35) and yaw 180.
        /// </summary>
        private static (Vector3 position, float yaw) DeadEndCapPose((int x, int z) c, bool e, bool w, bool n, bool s)
        {
            Vector3 offset;
            float yaw;
            // The final branch covers an east-only neighbour (offset -5 in x, yaw 90) and any
            // other combination.
            if (!n && s) { offset = new Vector3(0f, 0f, 5f); yaw = 180f; }
            else if (!s && n) { offset = new Vector3(0f, 0f, -5f); yaw = 0f; }
            else if (!e && w) { offset = new Vector3(5f, 0f, 0f); yaw = 270f; }
            else { offset = new Vector3(-5f, 0f, 0f); yaw = 90f; }
            return (new Vector3(c.x * 10f, 0f, c.z * 10f) + offset, yaw);
        }

        /// <summary>
        /// Dead ends here count room/wall cells and triangle notches as neighbours, unlike
        /// CountDeadEndCandidates, which sees plaza cells alone.
        /// </summary>
        private static List<(int x, int z)> FindDeadEndCandidates(HashSet<(int x, int z)> cells, HashSet<(int x, int z)> roomWallCells, HashSet<(int x, int z)> triangleCells)
        {
            bool Has(int x, int z) => cells.Contains((x, z)) || roomWallCells.Contains((x, z)) || triangleCells.Contains((x, z));
            var result = new List<(int x, int z)>();
            foreach (var c in cells)
            {
                bool e = Has(c.x + 1, c.z);
                bool w = Has(c.x - 1, c.z);
                bool n = Has(c.x, c.z + 1);
                bool s = Has(c.x, c.z - 1);
                if ((e ? 1 : 0) + (w ? 1 : 0) + (n ? 1 : 0) + (s ? 1 : 0) != 1) continue;
                Vector3 pos = DeadEndCapPose(c, e, w, n, s).position;
                // A candidate is kept only if no room or wall cell centre lies within 6 units
                // (squared distance 36) of where its cap would sit.
                if (!roomWallCells.Any(rc => (new Vector3(rc.x * 10f, 0f, rc.z * 10f) - pos).sqrMagnitude < 36f))
                    result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// Recomputes the same neighbour flags as FindDeadEndCandidates so the cap matches the pose
        /// that was checked.
        /// </summary>
        private static void AddDeadEndCapAt((int x, int z) c, HashSet<(int x, int z)> cells, HashSet<(int x, int z)> roomWallCells, HashSet<(int x, int z)> triangleCells, List<CityProp> props)
        {
            bool Has(int x, int z) => cells.Contains((x, z)) || roomWallCells.Contains((x, z)) || triangleCells.Contains((x, z));
            bool e = Has(c.x + 1, c.z), w = Has(c.x - 1, c.z), n = Has(c.x, c.z + 1), s = Has(c.x, c.z - 1);
            var (position, yaw) = DeadEndCapPose(c, e, w, n, s);
            props.Add(new CityProp
            {
                PrefabName = RoundCapHalf,
                Position = position,
                EulerRotation = new Vector3(0f, yaw, 0f),
            });
        }

        /// <summary>
        /// Places corner pieces first, then wall slots on every exposed room face, then picks doors
        /// from the longest straight runs and windows at random among the remaining slots.
        /// Positions are world units; walls sit one cell outside the room cell.
        /// </summary>
        private static void AddRoomWallRing(List<CityProp> props, HashSet<(int x, int z)> cells, Rng rng)
        {
            // cornerAt lets the first corner written at a position win and keeps wall slots off
            // corner spots.
            var cornerAt = new Dictionary<(float x, float z), (int dx, int dz, float yaw)>();
            var corners = new List<(float x, float z, int dx, int dz, float yaw)>();
            foreach (var (cx, cz) in cells)
            {
                foreach (var (dx, dz) in new[] { (1, 1), (1, -1), (-1, 1), (-1, -1) })
                {
                    bool roomX = IsRoom(cx + dx, cz);
                    bool roomZ = IsRoom(cx, cz + dz);
                    bool roomD = IsRoom(cx + dx, cz + dz);
                    string prefab = null;
                    // Convex when both orthogonal neighbours toward the diagonal are empty;
                    // concave when both are room but the diagonal cell is not; otherwise no
                    // corner.
                    if (!roomX && !roomZ) prefab = RoomCornerConvex;
                    else if (roomX && roomZ && !roomD) prefab = RoomCornerConcave;
                    if (prefab == null) continue;
                    // A full cell away along both axes, in the diagonal ring cell. Example: room
                    // cell (0, 0) with diagonal (1, 1) puts the corner at (10, 10).
                    float ex = cx * 10f + dx * 10f, ez = cz * 10f + dz * 10f;
                    if (cornerAt.ContainsKey((ex, ez))) continue;
                    // Diagonal to yaw: (+,+) 270, (+,-) 0, (-,+) 180, (-,-) 90.
                    float yaw = dx > 0 ? (dz > 0 ? 270f : 0f) : (dz > 0 ? 180f : 90f);
                    cornerAt[(ex, ez)] = (dx, dz, yaw);
                    corners.Add((ex, ez, dx, dz, yaw));
                    props.Add(new CityProp { PrefabName = prefab, Position = new Vector3(ex, 0f, ez), EulerRotation = new Vector3(0f, yaw, 0f) });
                }
            }

            var slots = new List<(float x, float z, float yaw)>();
            var slotKeys = new HashSet<string>();
            foreach (var (gx, gz) in cells)
            {
                // Each face lists whether the neighbour is room, the offset to the ring cell, the
                // yaw of a wall there and whether the face runs along x (isZFacing).
                var faces = new (bool occupied, Vector2 offset, float yaw, bool isZFacing)[]
                {
                    (IsRoom(gx + 1, gz), new Vector2(10f, 0f), 0f, false),
                    (IsRoom(gx - 1, gz), new Vector2(-10f, 0f), 180f, false),
                    (IsRoom(gx, gz + 1), new Vector2(0f, 10f), 270f, true),
                    (IsRoom(gx, gz - 1), new Vector2(0f, -10f), 90f, true),
                };
                foreach (var face in faces)
                {
                    if (face.occupied) continue;
                    float wx = gx * 10f + face.offset.x;
                    float wz = gz * 10f + face.offset.y;
                    // Faces whose ring position already holds a corner get no wall.
                    if (cornerAt.ContainsKey((wx, wz))) continue;

                    // Collects the diagonal corners on either end of this face that really are
                    // convex or concave, so the near-corner test below does not reject slots next
                    // to this face's own corners.
                    var realCorners = new List<(float x, float z)>();
                    foreach (int side in new[] { 1, -1 })
                    {
                        int dx = face.isZFacing ? side : (face.offset.x > 0f ? 1 : -1);
                        int dz = face.isZFacing ? (face.offset.y > 0f ? 1 : -1) : side;
                        CornerAllows(gx, gz, dx, dz, face.isZFacing, out bool isRealCorner);
                        if (isRealCorner) realCorners.Add((gx * 10f + dx * 10f, gz * 10f + dz * 10f));
                    }

                    // Each end either shifts a half slot 5 units toward that end, when
                    // CornerAllows, or leaves it at the face centre. For a lone room cell (0, 0),
                    // the east face at (10, 0) allows only side -1, giving slots (10, -5) and (10,
                    // 0), and fullCentre is false.
                    bool fullCentre = true;
                    foreach (int side in new[] { 1, -1 })
                    {
                        int dx = face.isZFacing ? side : (face.offset.x > 0f ? 1 : -1);
                        int dz = face.isZFacing ? (face.offset.y > 0f ? 1 : -1) : side;
                        bool allowed = CornerAllows(gx, gz, dx, dz, face.isZFacing, out _);
                        if (!allowed) fullCentre = false;
                        float shift = allowed ? side * 5f : 0f;
                        float hx = face.isZFacing ? wx + shift : wx;
                        float hz = face.isZFacing ? wz : wz + shift;
                        if (cornerAt.ContainsKey((hx, hz))) continue;

                        bool nearCorner = false;
                        foreach (var corner in corners)
                        {
                            // Skips a half slot within 5.5 units of a corner with the same yaw
                            // that is not one of this face's real corners.
                            if (!realCorners.Exists(a => a.x == corner.x && a.z == corner.z)
                                && Mathf.Approximately(corner.yaw, face.yaw)
                                && Mathf.Sqrt((corner.x - hx) * (corner.x - hx) + (corner.z - hz) * (corner.z - hz)) < 5.5f)
                            {
                                nearCorner = true;
                                break;
                            }
                        }
                        if (nearCorner) continue;

                        // Slot keys round to half units, so slots computed from two neighbouring
                        // room cells at the same spot and yaw are kept once.
                        if (slotKeys.Add(SlotKey(hx, hz, face.yaw))) slots.Add((hx, hz, face.yaw));
                    }

                    // When both ends allow a shift, a third slot at the face centre is added
                    // unless already present or taken by a corner.
                    if (fullCentre)
                    {
                        string key = SlotKey(wx, wz, face.yaw);
                        if (!slotKeys.Contains(key) && !cornerAt.ContainsKey((wx, wz)))
                        {
                            slotKeys.Add(key);
                            slots.Add((wx, wz, face.yaw));
                        }
                    }
                }
            }

            // Groups slots by yaw and by the line they sit on (z for yaw 90 or 270, x otherwise),
            // rounded to half units.
            var groups = new Dictionary<string, List<int>>();
            for (int i = 0; i < slots.Count; i++)
            {
                float line = IsZFacingYaw(slots[i].yaw) ? slots[i].z : slots[i].x;
                string key = slots[i].yaw.ToString() + "_" + Mathf.RoundToInt(line * 2f).ToString();
                if (!groups.ContainsKey(key)) groups[key] = new List<int>();
                groups[key].Add(i);
            }

            // Within a group, slots sorted along the line join one run while gaps stay at most
            // 10.5 units; a larger gap starts a new run.
            var runs = new List<List<int>>();
            foreach (var group in groups.Values)
            {
                group.Sort((a, b) => RunCoord(a).CompareTo(RunCoord(b)));
                var run = new List<int> { group[0] };
                for (int k = 1; k < group.Count; k++)
                {
                    if (RunCoord(group[k]) - RunCoord(run[run.Count - 1]) <= 10.5f)
                    {
                        run.Add(group[k]);
                    }
                    else
                    {
                        runs.Add(run);
                        run = new List<int> { group[k] };
                    }
                }
                runs.Add(run);
            }

            // At least one door and at most one per run. Example: 18 slots and 3 runs give
            // round(2.25) = 2 plus a 0 or 1 draw, so 2 or 3 doors.
            int doorCount = Mathf.Max(1, Mathf.Min(runs.Count, Mathf.RoundToInt(slots.Count / 8f) + rng.NextInt(2)));
            var longestRuns = runs.OrderByDescending(s => s.Count).ToList();
            var doorSlots = new HashSet<int>();
            // Each door takes the middle slot of one of the longest runs; LINQ ordering is stable,
            // so equal-length runs keep their group order.
            for (int i = 0; i < doorCount && i < longestRuns.Count; i++)
                doorSlots.Add(longestRuns[i][longestRuns[i].Count / 2]);

            // Jitter of -2 to 2 applies only with two or more doors.
            int jitter = doorSlots.Count > 1 ? rng.NextInt(5) - 2 : 0;
            // Windows number twice the doors plus jitter, clamped to the non-door slots and at
            // least zero. Example: 3 doors with jitter -1 give 5 windows.
            int windowCount = Mathf.Max(0, Mathf.Min(slots.Count - doorSlots.Count, doorSlots.Count * 2 + jitter));
            var windowCandidates = Enumerable.Range(0, slots.Count).Where(i => !doorSlots.Contains(i)).ToList();
            for (int i = windowCandidates.Count - 1; i > 0; i--)
            {
                int j = rng.NextInt(i + 1);
                (windowCandidates[i], windowCandidates[j]) = (windowCandidates[j], windowCandidates[i]);
            }
            var windowSlots = new HashSet<int>(windowCandidates.Take(windowCount));

            // Slots become door, window or plain wall pieces at height 0, in slot order.
            for (int i = 0; i < slots.Count; i++)
            {
                string prefab = doorSlots.Contains(i) ? RoomDoor : windowSlots.Contains(i) ? RoomWindow : RoomWall;
                props.Add(new CityProp { PrefabName = prefab, Position = new Vector3(slots[i].x, 0f, slots[i].z), EulerRotation = new Vector3(0f, slots[i].yaw, 0f) });
            }

            bool IsRoom(int x, int z) => cells.Contains((x, z));

            // For a real corner, Z-facing faces allow the shift when dx·dz is positive and
            // X-facing faces when it is negative. Otherwise the shift is allowed when only the
            // face-parallel neighbour is room, and refused when both neighbours and the diagonal
            // are room.
            bool CornerAllows(int gx, int gz, int dx, int dz, bool isZFacing, out bool isRealCorner)
            {
                bool a = IsRoom(gx + dx, gz);
                bool b = IsRoom(gx, gz + dz);
                bool c = IsRoom(gx + dx, gz + dz);
                if (!a && !b || a && b && !c)
                {
                    isRealCorner = true;
                    return isZFacing ? dx * dz > 0 : dx * dz < 0;
                }
                isRealCorner = false;
                if (b && !a) return !isZFacing;
                if (a && !b) return isZFacing;
                return false;
            }

            // Yaw 90 and 270 mark faces lying along x, whose line coordinate is z.
            static bool IsZFacingYaw(float yaw) => Mathf.Approximately(yaw, 90f) || Mathf.Approximately(yaw, 270f);

            float RunCoord(int i) => IsZFacingYaw(slots[i].yaw) ? slots[i].x : slots[i].z;

            // Doubling before rounding keeps 5-unit offsets distinct in the key.
            static string SlotKey(float x, float z, float yaw) =>
                Mathf.RoundToInt(x * 2f).ToString() + "_" + Mathf.RoundToInt(z * 2f).ToString() + "_" + yaw.ToString();
        }

        /// <summary>
        /// Finds the grid cell a triangle covers by undoing the anchor offset used when triangles
        /// were placed in Generate and stepping out by (10, 0, 10) in the prop's rotation. Example:
        /// a TriangleQuarter at (15, 0, 25) with yaw 0 gives notch (20, 30), cell (2, 3).
        /// </summary>
        private static (int x, int z) TriangleNotchCell(CityProp p)
        {
            Vector3 anchor = p.PrefabName == TriangleFull ? new Vector3(10f, 0f, 10f)
                : p.PrefabName == TriangleHalf ? new Vector3(10f, 0f, 5f)
                : new Vector3(5f, 0f, 5f);
            var rot = Quaternion.Euler(p.EulerRotation);
            Vector3 notch = p.Position + rot * (new Vector3(10f, 0f, 10f) - anchor);
            return (Mathf.RoundToInt(notch.x / 10f), Mathf.RoundToInt(notch.z / 10f));
        }

        /// <summary>
        /// For each door, lays up to three floor cells two cells out from the room, centred on the
        /// room cell nearest the door and spread across the door's run; existing floor is left
        /// alone. Adds the cells to plazaCells as well as props.
        /// </summary>
        private static void AddDoorwayWalkways(List<CityProp> props, HashSet<(int x, int z)> plazaCells, HashSet<(int x, int z)> roomCells)
        {
            bool HasFloor(int x, int z) => plazaCells.Contains((x, z)) || roomCells.Contains((x, z));
            foreach (var door in props.Where(p => p.PrefabName == RoomDoor).ToList())
            {
                float yaw = door.EulerRotation.y;
                // Door yaw to outward direction: 0 is +x, 180 is -x, 270 is +z, 90 is -z, matching
                // the face yaws in AddRoomWallRing.
                int fx = Mathf.Approximately(yaw, 0f) ? 1 : Mathf.Approximately(yaw, 180f) ? -1 : 0;
                int fz = Mathf.Approximately(yaw, 270f) ? 1 : Mathf.Approximately(yaw, 90f) ? -1 : 0;
                bool isZFacing = fx == 0;
                // The door sits one cell beyond the room, so subtracting the facing gives the room
                // row or column behind it. Example: door at (20, 0, 0) with yaw 0 gives fixedCell
                // 1, the room cells with x = 1.
                int fixedCell = isZFacing ? Mathf.RoundToInt(door.Position.z / 10f) - fz : Mathf.RoundToInt(door.Position.x / 10f) - fx;
                var row = roomCells.Where(rc => (isZFacing ? rc.z : rc.x) == fixedCell).ToList();
                if (row.Count == 0) continue;
                float runCoord = isZFacing ? door.Position.x : door.Position.z;
                // Picks the room cell in that row closest to the door along the run; ties go to
                // the first in enumeration order.
                var nearest = row.OrderBy(rc => Mathf.Abs((isZFacing ? rc.x : rc.z) * 10f - runCoord)).First();
                int sx = fx != 0 ? 0 : 1;
                int sz = fx == 0 ? 0 : 1;
                // Two cells out from the room cell: past the ring cell holding the door to the
                // cell beyond. Continuing the example, room cell (1, 0) gives front (3, 0).
                var front = (x: nearest.x + fx * 2, z: nearest.z + fz * 2);
                // Offsets 0, -1, +1 across the run, so the example adds (3, 0), (3, -1) and (3, 1)
                // where no floor exists.
                foreach (int d in new[] { 0, -1, 1 })
                {
                    var cell = (x: front.x + sx * d, z: front.z + sz * d);
                    if (HasFloor(cell.x, cell.z)) continue;
                    plazaCells.Add(cell);
                    props.Add(new CityProp { PrefabName = FloorFull, Position = new Vector3(cell.x * 10f, 0f, cell.z * 10f), EulerRotation = Vector3.zero });
                }
            }
        }

        /// <summary>
        /// Each plaza cell contributes up to four quarter tiles, each kept only when plaza
        /// continues on both of its outer sides, so quarters on the plaza's rim are excluded.
        /// Example: cell (2, 3) with plaza only to the west and south yields just (15, 25).
        /// </summary>
        private static HashSet<(int x, int z)> ComputeInternalRoomTiles(HashSet<(int x, int z)> plaza)
        {
            var tiles = new HashSet<(int x, int z)>();
            foreach (var c in plaza)
            {
                int x = c.x * 10;
                int z = c.z * 10;
                bool openW = !plaza.Contains((c.x - 1, c.z));
                bool openE = !plaza.Contains((c.x + 1, c.z));
                bool openS = !plaza.Contains((c.x, c.z - 1));
                bool openN = !plaza.Contains((c.x, c.z + 1));
                if (!openW && !openS) tiles.Add((x - 5, z - 5));
                if (!openE && !openS) tiles.Add((x, z - 5));
                if (!openW && !openN) tiles.Add((x - 5, z));
                if (!openE && !openN) tiles.Add((x, z));
            }
            return tiles;
        }

        /// <summary>
        /// Greedy estimate of how many rooms of minSize quarter tiles fit. It takes a 5-unit
        /// flood-fill component from an arbitrary tile, drops components that are too small, and
        /// otherwise counts one room and removes minSize of its tiles plus their eight-neighbour
        /// halo.
        /// </summary>
        private static int CountPackableInternalRooms(HashSet<(int x, int z)> valid, int minSize)
        {
            var remaining = new HashSet<(int x, int z)>(valid);
            int count = 0;
            while (remaining.Count >= minSize)
            {
                // Each pass removes at least the start tile, so the loop ends.
                var start = remaining.First();
                var component = new HashSet<(int x, int z)>();
                var stack = new Stack<(int x, int z)>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    var c = stack.Pop();
                    if (!remaining.Contains(c) || !component.Add(c)) continue;
                    foreach (var (dx, dz) in Dirs4)
                        stack.Push((c.x + dx * 5, c.z + dz * 5));
                }
                if (component.Count < minSize)
                {
                    remaining.ExceptWith(component);
                    continue;
                }
                // The packed tiles are the first minSize in enumeration order, not a grown shape,
                // so this is only an estimate of real room placement.
                var packed = new HashSet<(int x, int z)>();
                foreach (var c in component)
                {
                    if (packed.Count >= minSize) break;
                    packed.Add(c);
                }
                count++;
                // The halo keeps counted rooms at least one tile apart, mirroring the spacing used
                // when internal rooms are grown.
                foreach (var c in packed)
                {
                    for (int ox = -1; ox <= 1; ox++)
                        for (int oz = -1; oz <= 1; oz++)
                            remaining.Remove((c.x + ox * 5, c.z + oz * 5));
                }
            }
            return count;
        }

        /// <summary>
        /// Grows a 4-connected region of 5-unit tiles inside valid from seed toward target, giving
        /// up after 500 attempts, so the result may fall short of target.
        /// </summary>
        private static HashSet<(int x, int z)> GrowInternalRoom(HashSet<(int x, int z)> valid, HashSet<(int x, int z)> seed, int target, Rng rng)
        {
            var room = new HashSet<(int x, int z)>(seed);
            var frontier = new List<(int x, int z)>(seed);
            int guard = 0;
            while (room.Count < target && guard++ < 500)
            {
                var from = frontier[rng.NextInt(frontier.Count)];
                var (dx, dz) = Dirs4[rng.NextInt(4)];
                var next = (from.x + dx * 5, from.z + dz * 5);
                if (valid.Contains(next) && room.Add(next)) frontier.Add(next);
            }
            return room;
        }

        /// <summary>
        /// True when the cell is open on at least one x side and at least one z side; ramps are not
        /// placed on such cells.
        /// </summary>
        private static bool IsCornerCell(HashSet<(int x, int z)> plaza, int gx, int gz)
        {
            bool openW = !plaza.Contains((gx - 1, gz));
            bool openE = !plaza.Contains((gx + 1, gz));
            bool openS = !plaza.Contains((gx, gz - 1));
            bool openN = !plaza.Contains((gx, gz + 1));
            return (openW || openE) && (openS || openN);
        }

        /// <summary>
        /// Looks for a plaza cell where a ramp can lead into room, preferring the layout that
        /// leaves the most room tiles reachable from its landing and, on ties, the one farthest
        /// from anchor. Removes that cell's height-0 FloorFull, then adds the ramp, quarter plates
        /// for the half the ramp leaves uncovered, and five fences.
        /// </summary>
        private static bool TryPlaceRamp(HashSet<(int x, int z)> room, HashSet<(int x, int z)> plaza, Vector3 anchor, HashSet<(int x, int z)> usedCells, List<CityProp> props, List<CityProp> floorSink, List<CityProp> contentsSink, out (int x, int z) placedCell)
        {
            placedCell = default;
            var options = new List<((int x, int z) cell, float yaw, Vector3 pivot, (int x, int z) exitA, (int x, int z) exitB, float distance, int reach)>();
            foreach (var c in plaza)
            {
                // Cells in a 3x3 block around an already used ramp cell are skipped, so ramps
                // never sit side by side.
                if (IsCornerCell(plaza, c.x, c.z)) continue;
                if (usedCells.Any(u => Mathf.Abs(u.x - c.x) <= 1 && Mathf.Abs(u.z - c.z) <= 1)) continue;
                int l = c.x * 10;
                int m = c.z * 10;
                // Eight layouts, two per yaw, each naming a pivot and the two quarter tiles the
                // ramp occupies; both must belong to room.
                var layouts = new (float yaw, (int x, int z) pivot, (int x, int z) exitA, (int x, int z) exitB)[]
                {
                    (0f, (l, m - 5), (l - 5, m - 5), (l, m - 5)),
                    (180f, (l, m), (l - 5, m - 5), (l, m - 5)),
                    (180f, (l, m + 5), (l - 5, m), (l, m)),
                    (0f, (l, m), (l - 5, m), (l, m)),
                    (90f, (l - 5, m), (l - 5, m - 5), (l - 5, m)),
                    (270f, (l, m), (l - 5, m - 5), (l - 5, m)),
                    (270f, (l + 5, m), (l, m - 5), (l, m)),
                    (90f, (l, m), (l, m - 5), (l, m)),
                };
                foreach (var layout in layouts)
                {
                    if (!room.Contains(layout.exitA) || !room.Contains(layout.exitB)) continue;
                    var rot = Quaternion.Euler(0f, layout.yaw, 0f);
                    var pivot = new Vector3(layout.pivot.x, 0f, layout.pivot.z);
                    // The landing lies past the ramp's low end. Example: cell (2, 3) with the
                    // first layout has pivot (20, 25) and landing (12.5, 27.5), whose tile key is
                    // (10, 25), inside the west neighbour cell.
                    Vector3 landing = pivot + rot * new Vector3(-7.5f, 0f, 2.5f);
                    // Subtracting 2.5 turns the landing point into the low-corner key of its
                    // quarter tile.
                    var landingTile = (x: Mathf.RoundToInt(landing.x - 2.5f), z: Mathf.RoundToInt(landing.z - 2.5f));
                    if (!room.Contains(landingTile)) continue;
                    options.Add((c, layout.yaw, pivot, layout.exitA, layout.exitB, (new Vector3(l, 0f, m) - anchor).sqrMagnitude, ReachableTiles(landingTile, layout.exitA, layout.exitB)));
                }
            }
            if (options.Count == 0) return false;

            // reach counts room tiles connected to the landing once the ramp's own tiles are
            // excluded.
            var best = options.OrderByDescending(k => k.reach).ThenByDescending(k => k.distance).First();
            placedCell = best.cell;
            int px = best.cell.x * 10;
            int pz = best.cell.z * 10;
            // The plaza floor is found by position at height 0 and removed; Generate restores it
            // in Shape previews.
            var floor = props.FirstOrDefault(p => p.PrefabName == FloorFull && Mathf.Approximately(p.Position.y, 0f)
                && Mathf.RoundToInt(p.Position.x) == px && Mathf.RoundToInt(p.Position.z) == pz);
            if (floor != null) props.Remove(floor);

            var rampRot = Quaternion.Euler(0f, best.yaw, 0f);
            Vector3 rampPivot = best.pivot;
            // The ramp sits at -4, the height of the sunken floors.
            var ramp = new CityProp { PrefabName = DownRamp, Position = new Vector3(rampPivot.x, -4f, rampPivot.z), EulerRotation = new Vector3(0f, best.yaw, 0f) };
            props.Add(ramp);
            contentsSink?.Add(ramp);

            // The two quarters not covered by the ramp get SquareQuarter plates, which go to
            // floorSink rather than props.
            foreach (var quarter in new (int x, int z)[] { (px - 5, pz - 5), (px, pz - 5), (px - 5, pz), (px, pz) })
            {
                if (quarter == best.exitA || quarter == best.exitB) continue;
                var plate = new CityProp { PrefabName = SquareQuarter, Position = new Vector3(quarter.x, 0f, quarter.z), EulerRotation = Vector3.zero };
                floorSink.Add(plate);
                contentsSink?.Add(plate);
            }

            // Four fences at the pivot and rotated offsets share the ramp yaw; a fifth at -5 in x
            // is turned a further 90 degrees.
            foreach (var (offset, extraYaw) in new[]
            {
                (new Vector3(0f, 0f, 0f), 0f),
                (new Vector3(5f, 0f, 0f), 0f),
                (new Vector3(0f, 0f, 5f), 0f),
                (new Vector3(5f, 0f, 5f), 0f),
                (new Vector3(-5f, 0f, 0f), 90f),
            })
            {
                var fence = new CityProp { PrefabName = StraightFence, Position = rampPivot + rampRot * offset, EulerRotation = new Vector3(0f, (extraYaw + best.yaw) % 360f, 0f) };
                props.Add(fence);
                contentsSink?.Add(fence);
            }
            return true;

            // Flood fill in 5-unit steps over room tiles, treating the two exit tiles as walls.
            int ReachableTiles((int x, int z) start, (int x, int z) skipA, (int x, int z) skipB)
            {
                if (!room.Contains(start)) return 0;
                var seen = new HashSet<(int x, int z)>();
                var stack = new Stack<(int x, int z)>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    var c = stack.Pop();
                    if (c == skipA || c == skipB) continue;
                    if (!room.Contains(c) || !seen.Add(c)) continue;
                    foreach (var (dx, dz) in Dirs4)
                        stack.Push((c.x + dx * 5, c.z + dz * 5));
                }
                return seen.Count;
            }
        }

        /// <summary>
        /// Decorates the layout in order: cap and corner-floor trim, triangle trim, fences along
        /// open edges, skirts (with window features chosen in place of some), internal sunken rooms
        /// grown from those windows, their floors, ramps and interior walls, then inner walls
        /// behind the room ring. Pieces inside the structure are reported through contentsSink.
        /// </summary>
        private static void AddSkirtAndFence(List<CityProp> props, HashSet<(int x, int z)> plazaCells, HashSet<(int x, int z)> roomCells, HashSet<(int x, int z)> roomWallCells, int internalRoomCount, Rng rng, List<CityProp> contentsSink)
        {
            // Direction table used throughout: name, grid step and the yaw of a skirt facing that
            // way.
            var dirTable = new (string name, int dx, int dz, float yaw)[]
            {
                ("N", 0, 1, 180f), ("S", 0, -1, 0f), ("E", 1, 0, 270f), ("W", -1, 0, 90f),
            };
            // Every wall-ring piece and its nearest grid cell, used for occupancy tests below.
            var walls = props.Where(p => IsRoomWallPrefab(p.PrefabName)).ToList();
            var wallCells = new HashSet<(int x, int z)>(walls.Select(p => (Mathf.RoundToInt(p.Position.x / 10f), Mathf.RoundToInt(p.Position.z / 10f))));
            // Quarter-tile props map to the grid cell containing them: adding 2.5 then dividing by
            // 10 turns a low-corner key such as (15, 25) into cell (2, 3).
            var quarterTileCells = new HashSet<(int x, int z)>(props
                .Where(p => p.PrefabName == RoundCornerFloor || p.PrefabName == SquareQuarter)
                .Select(p => (Mathf.RoundToInt((p.Position.x + 2.5f) / 10f), Mathf.RoundToInt((p.Position.z + 2.5f) / 10f))));
            var triangleCells = new HashSet<(int x, int z)>(props
                .Where(p => p.PrefabName == TriangleFull || p.PrefabName == TriangleHalf || p.PrefabName == TriangleQuarter)
                .Select(TriangleNotchCell));
            var plaza = new HashSet<(int x, int z)>(plazaCells);
            // Corner positions are kept in world units so fence and skirt placement can avoid them
            // exactly.
            var cornerPositions = new HashSet<(int x, int z)>(props
                .Where(p => p.PrefabName == RoomCornerConvex || p.PrefabName == RoomCornerConcave)
                .Select(p => (Mathf.RoundToInt(p.Position.x), Mathf.RoundToInt(p.Position.z))));

            // capFaces marks cell sides covered by a round cap so the fence and skirt loops skip
            // them.
            var capFaces = new HashSet<(int x, int z, string dir)>();
            var decor = new List<CityProp>();

            // Round end caps.
            foreach (var cap in props.Where(p => p.PrefabName == RoundCapHalf).ToList())
            {
                // Cap yaw maps back to the cap's cell centre and the side it covers. Example: yaw
                // 0 places the cap 5 units south of centre, so adding 5 in z recovers the centre
                // and the covered side is "S".
                float yaw = cap.EulerRotation.y;
                float fx, fz;
                string dir;
                if (Mathf.Approximately(yaw, 0f)) { fx = cap.Position.x; fz = cap.Position.z + 5f; dir = "S"; }
                else if (Mathf.Approximately(yaw, 180f)) { fx = cap.Position.x; fz = cap.Position.z - 5f; dir = "N"; }
                else if (Mathf.Approximately(yaw, 270f)) { fx = cap.Position.x - 5f; fz = cap.Position.z; dir = "E"; }
                else { fx = cap.Position.x + 5f; fz = cap.Position.z; dir = "W"; }
                capFaces.Add((Mathf.RoundToInt(fx / 10f), Mathf.RoundToInt(fz / 10f), dir));
                // Each cap gets a matching half-circle skirt and two quarter-circle fences, the
                // second turned 270 degrees.
                decor.Add(new CityProp { PrefabName = HalfCircleSkirt, Position = cap.Position, EulerRotation = cap.EulerRotation });
                decor.Add(new CityProp { PrefabName = QuarterCircleFence, Position = cap.Position, EulerRotation = cap.EulerRotation });
                decor.Add(new CityProp { PrefabName = QuarterCircleFence, Position = cap.Position, EulerRotation = new Vector3(0f, (yaw + 270f) % 360f, 0f) });
            }

            // Round corner floors.
            foreach (var p in props.Where(q => q.PrefabName == RoundCornerFloor).ToList())
            {
                // Round corner floors get a quarter-circle skirt and fence at their own pose, then
                // straight trim on open north and east sides.
                decor.Add(new CityProp { PrefabName = QuarterCircleSkirt, Position = p.Position, EulerRotation = p.EulerRotation });
                decor.Add(new CityProp { PrefabName = QuarterCircleFence, Position = p.Position, EulerRotation = p.EulerRotation });
                // The same +2.5 rounding as quarterTileCells gives the cell holding this corner
                // floor.
                int gx = Mathf.RoundToInt((p.Position.x + 2.5f) / 10f);
                int gz = Mathf.RoundToInt((p.Position.z + 2.5f) / 10f);
                float edgeX = p.Position.x + 5f;
                float edgeZ = p.Position.z + 5f;
                bool openN = !HasAnything(gx, gz + 1);
                bool openE = !HasAnything(gx + 1, gz);
                // Neighbouring SquareQuarter plates to the west or south move the half skirt so it
                // spans the plate as well.
                bool westPlate = props.Any(sq => sq.PrefabName == SquareQuarter && (sq.Position - (p.Position + new Vector3(-5f, 0f, 0f))).sqrMagnitude < 1f);
                bool southPlate = props.Any(sq => sq.PrefabName == SquareQuarter && (sq.Position - (p.Position + new Vector3(0f, 0f, -5f))).sqrMagnitude < 1f);
                float skirtX = westPlate ? p.Position.x : edgeX;
                float skirtZ = southPlate ? p.Position.z - 5f : p.Position.z;
                // Where north is open and east is not, a second fence closes the north-east
                // corner; the east branch mirrors this.
                if (openN)
                {
                    decor.Add(new CityProp { PrefabName = HalfSkirt, Position = new Vector3(skirtX, 0f, edgeZ), EulerRotation = new Vector3(0f, 180f, 0f) });
                    decor.Add(new CityProp { PrefabName = StraightFence, Position = new Vector3(p.Position.x, 0f, edgeZ), EulerRotation = new Vector3(0f, 0f, 0f) });
                    if (!openE)
                        decor.Add(new CityProp { PrefabName = StraightFence, Position = new Vector3(edgeX, 0f, edgeZ), EulerRotation = new Vector3(0f, 0f, 0f) });
                }
                if (openE)
                {
                    decor.Add(new CityProp { PrefabName = HalfSkirt, Position = new Vector3(edgeX, 0f, skirtZ), EulerRotation = new Vector3(0f, 270f, 0f) });
                    decor.Add(new CityProp { PrefabName = StraightFence, Position = new Vector3(edgeX, 0f, skirtZ), EulerRotation = new Vector3(0f, 90f, 0f) });
                    if (!openN)
                        decor.Add(new CityProp { PrefabName = StraightFence, Position = new Vector3(edgeX, 0f, edgeZ), EulerRotation = new Vector3(0f, 90f, 0f) });
                }

                // Plates at three neighbouring quarter offsets get a half skirt and fence on each
                // listed side that faces empty space and was not trimmed above.
                foreach (var (offset, dirs) in new[]
                {
                    (new Vector3(-5f, 0f, -5f), new[] { "S", "W" }),
                    (new Vector3(-5f, 0f, 0f), new[] { "N", "W" }),
                    (new Vector3(0f, 0f, -5f), new[] { "S", "E" }),
                })
                {
                    Vector3 sqPos = p.Position + offset;
                    // Plates are matched by position within 1 unit.
                    if (!props.Any(sq => sq.PrefabName == SquareQuarter && (sq.Position - sqPos).sqrMagnitude < 1f)) continue;
                    foreach (string d in dirs)
                    {
                        var dirEntry = dirTable.First(t => t.name == d);
                        // Open-side tests use the cell of the round floor, not the plate, since
                        // both lie in the same grid cell.
                        if (HasAnything(gx + dirEntry.dx, gz + dirEntry.dz)) continue;
                        if (openN && d == "N") continue;
                        if (openE && d == "E") continue;
                        bool isZFacing = d == "E" || d == "W";
                        Vector3 skirtPos = sqPos + (isZFacing ? new Vector3(0f, 0f, 5f) : new Vector3(5f, 0f, 0f));
                        float fenceYaw = isZFacing ? 90f : 0f;
                        Vector3 fencePos = sqPos;
                        // For the south side under two specific rotations, skirt and fence swap
                        // positions: the skirt goes to the plate position and the fence 5 units
                        // east of it.
                        if (Mathf.Approximately(offset.x, -5f) && Mathf.Approximately(offset.z, -5f) && d == "S" && Mathf.Approximately(p.EulerRotation.y, 270f)
                            || Mathf.Approximately(offset.x, 0f) && Mathf.Approximately(offset.z, -5f) && d == "S" && Mathf.Approximately(p.EulerRotation.y, 0f))
                        {
                            skirtPos = sqPos;
                            fencePos = sqPos + new Vector3(5f, 0f, 0f);
                        }
                        decor.Add(new CityProp { PrefabName = HalfSkirt, Position = skirtPos, EulerRotation = new Vector3(0f, dirEntry.yaw, 0f) });
                        decor.Add(new CityProp { PrefabName = StraightFence, Position = fencePos, EulerRotation = new Vector3(0f, fenceYaw, 0f) });
                    }
                }
            }

            // Triangle tiles.
            foreach (var (floorPrefab, skirtPrefab, fencePrefab, fenceOffset) in new[]
            {
                (TriangleFull, TriangleFullSkirt, DiagonalFenceFull, new Vector3(-5f, 0f, 5f)),
                (TriangleHalf, TriangleHalfSkirt, DiagonalFenceHalf, new Vector3(-5f, 0f, 5f)),
                (TriangleQuarter, TriangleQuarterSkirt, DiagonalFenceQuarter, new Vector3(0f, 0f, 5f)),
            })
            {
                // Every triangle gets its matching skirt at its own pose and a diagonal fence at a
                // rotated offset, turned 180 degrees.
                foreach (var tri in props.Where(p => p.PrefabName == floorPrefab).ToList())
                {
                    decor.Add(new CityProp { PrefabName = skirtPrefab, Position = tri.Position, EulerRotation = tri.EulerRotation });
                    var rot = Quaternion.Euler(tri.EulerRotation);
                    decor.Add(new CityProp { PrefabName = fencePrefab, Position = tri.Position + rot * fenceOffset, EulerRotation = new Vector3(0f, (tri.EulerRotation.y + 180f) % 360f, 0f) });
                }
            }
            // Quarter triangles also get straight half skirts and fences on their two square
            // edges.
            foreach (var tri in props.Where(p => p.PrefabName == TriangleQuarter).ToList())
            {
                var rot = Quaternion.Euler(tri.EulerRotation);
                float y = tri.EulerRotation.y;
                decor.Add(new CityProp { PrefabName = HalfSkirt, Position = tri.Position + rot * new Vector3(0f, 0f, 5f), EulerRotation = new Vector3(0f, (y + 270f) % 360f, 0f) });
                decor.Add(new CityProp { PrefabName = StraightFence, Position = tri.Position + rot * new Vector3(5f, 0f, 0f), EulerRotation = new Vector3(0f, (y + 180f) % 360f, 0f) });
                decor.Add(new CityProp { PrefabName = StraightFence, Position = tri.Position + rot * new Vector3(0f, 0f, 10f), EulerRotation = new Vector3(0f, (y + 270f) % 360f, 0f) });
                decor.Add(new CityProp { PrefabName = HalfSkirt, Position = tri.Position + rot * new Vector3(10f, 0f, 0f), EulerRotation = new Vector3(0f, (y + 180f) % 360f, 0f) });
            }
            // Half triangles get one extra straight half skirt and fence on their remaining edge.
            foreach (var tri in props.Where(p => p.PrefabName == TriangleHalf).ToList())
            {
                var rot = Quaternion.Euler(tri.EulerRotation);
                Vector3 edge = tri.Position + rot * new Vector3(-5f, 0f, 5f);
                decor.Add(new CityProp { PrefabName = HalfSkirt, Position = edge, EulerRotation = new Vector3(0f, (tri.EulerRotation.y + 270f) % 360f, 0f) });
                decor.Add(new CityProp { PrefabName = StraightFence, Position = edge, EulerRotation = new Vector3(0f, (tri.EulerRotation.y + 90f) % 360f, 0f) });
            }

            // Fences along every open plaza edge and wall face.
            var fenceKeys = new HashSet<string>();
            // Every plaza side not covered by a cap is offered to AddFence, which places fence
            // halves only where the neighbour is empty.
            foreach (var cell in plaza)
            {
                foreach (var dir in dirTable)
                {
                    if (!capFaces.Contains((cell.x, cell.z, dir.name)))
                        AddFence(cell.x * 10f, cell.z * 10f, dir.name);
                }
            }
            // Wall-ring pieces get fences on their outward faces; bulkOnly makes them ignore
            // quarter tiles and triangles when testing for a neighbour.
            foreach (var wall in walls)
            {
                var facings = wall.PrefabName == RoomCornerConvex || wall.PrefabName == RoomCornerConcave
                    ? CornerFacing(wall.EulerRotation.y)
                    : WallFacing(wall.EulerRotation.y);
                foreach (string facing in facings)
                    AddFence(wall.Position.x, wall.Position.z, facing, true);
            }

            // Skirts.
            var skirtKeys = new HashSet<string>();
            // internalFloorAdditions collects sunken floors, ramp plates and interior walls; they
            // join props at the end.
            var internalFloorAdditions = new List<CityProp>();
            // Each window feature remembers its two props, the plaza cell, yaw, the skirt keys it
            // reserved and the interior tiles under its two halves.
            var windowFeatures = new List<(CityProp wall, CityProp skirt, (int x, int z) cell, float yaw, string keyA, string keyB, Vector3 wallTile, Vector3 skirtTile)>();
            // Keys include height so sunken floors at -4 are not merged with other tiles.
            var internalFloorKeys = new HashSet<(int x, int y, int z)>();

            // Convex corners get a skirt on each outward side whose next cell holds no bulk
            // structure.
            foreach (var corner in props.Where(p => p.PrefabName == RoomCornerConvex).ToList())
            {
                int cx = Mathf.RoundToInt(corner.Position.x / 10f);
                int cz = Mathf.RoundToInt(corner.Position.z / 10f);
                foreach (string d in CornerFacing(corner.EulerRotation.y))
                {
                    var dir = dirTable.First(t => t.name == d);
                    if (!HasStructure(cx + dir.dx, cz + dir.dz))
                        AddSkirt(corner.Position.x, corner.Position.z, dir.yaw);
                }
            }
            // Each room side facing a non-room cell gets a skirt at the ring cell beyond it,
            // unless a corner sits there or the cell two steps out holds a structure.
            foreach (var cell in roomCells)
            {
                int bx = cell.x * 10;
                int bz = cell.z * 10;
                foreach (var dir in dirTable)
                {
                    if (IsRoomCell(cell.x + dir.dx, cell.z + dir.dz)) continue;
                    float sx = bx + dir.dx * 10;
                    float sz = bz + dir.dz * 10;
                    var pos = (Mathf.RoundToInt(sx), Mathf.RoundToInt(sz));
                    if (!cornerPositions.Contains(pos) && !HasStructure(cell.x + dir.dx * 2, cell.z + dir.dz * 2))
                        AddSkirt(sx, sz, dir.yaw);
                }
            }
            // Each plaza side open to empty space and not capped becomes a window feature if
            // TryAddWindow succeeds, otherwise a skirt.
            foreach (var cell in plaza)
            {
                int bx = cell.x * 10;
                int bz = cell.z * 10;
                foreach (var dir in dirTable)
                {
                    if (!capFaces.Contains((cell.x, cell.z, dir.name))
                        && !HasAnything(cell.x + dir.dx, cell.z + dir.dz)
                        && !TryAddWindow(cell, dir.dx, dir.dz, dir.yaw))
                        AddSkirt(bx, bz, dir.yaw);
                }
            }

            // Internal rooms grown from window features.
            var internalTiles = ComputeInternalRoomTiles(plaza);
            // Quarter tiles are computed from the final plaza, after walkways were added.
            var internalRooms = new List<HashSet<(int x, int z)>>();
            // Window features are visited in a seeded random order so rooms do not favour the
            // first features found.
            var order = new List<int>(Enumerable.Range(0, windowFeatures.Count));
            for (int i = order.Count - 1; i > 0; i--)
            {
                int j = rng.NextInt(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            foreach (int index in order)
            {
                // Stops once internalRoomCount rooms exist; extra features are reverted below.
                if (internalRooms.Count >= internalRoomCount) break;
                var feature = windowFeatures[index];
                var seedTiles = new HashSet<(int x, int z)>();
                // A room can only start from the quarter tiles directly inside a window feature.
                foreach (var tilePos in new[] { feature.wallTile, feature.skirtTile })
                {
                    var tile = (Mathf.RoundToInt(tilePos.x), Mathf.RoundToInt(tilePos.z));
                    if (internalTiles.Contains(tile)) seedTiles.Add(tile);
                }
                if (seedTiles.Count == 0) continue;
                // The growth target is 16 to 24 tiles; rooms falling short of 16 are discarded and
                // their tiles stay available.
                var grown = GrowInternalRoom(internalTiles, seedTiles, MinInternalRoomTiles + rng.NextInt(9), rng);
                if (grown.Count < MinInternalRoomTiles) continue;
                internalRooms.Add(grown);
                internalTiles.ExceptWith(grown);
                // Removing each grown tile's halo keeps rooms at least one quarter tile apart.
                foreach (var t in grown)
                {
                    for (int ox = -1; ox <= 1; ox++)
                        for (int oz = -1; oz <= 1; oz++)
                            internalTiles.Remove((t.x + ox * 5, t.z + oz * 5));
                }
            }

            // Window features whose wall tile is outside every room are removed; when the skirt
            // half uses the same prefab as the wall, its tile must be in a room as well. A removed
            // feature frees its two keys and gets an ordinary skirt instead.
            foreach (var feature in windowFeatures)
            {
                var wallTile = (Mathf.RoundToInt(feature.wallTile.x), Mathf.RoundToInt(feature.wallTile.z));
                var skirtTile = (Mathf.RoundToInt(feature.skirtTile.x), Mathf.RoundToInt(feature.skirtTile.z));
                bool wallInRoom = internalRooms.Any(r => r.Contains(wallTile));
                // Features with a HalfSkirt second half only need their wall tile inside a room.
                bool skirtOk = feature.skirt.PrefabName != "FloatCity_Block041" || internalRooms.Any(r => r.Contains(skirtTile));
                if (wallInRoom && skirtOk) continue;
                props.Remove(feature.wall);
                props.Remove(feature.skirt);
                skirtKeys.Remove(feature.keyA);
                skirtKeys.Remove(feature.keyB);
                // Freeing the keys first lets AddSkirt place a replacement on the same edge.
                AddSkirt(feature.cell.x * 10f, feature.cell.z * 10f, feature.yaw);
            }

            // Sunken floors and ramps.
            var rampCells = new HashSet<(int x, int z)>();
            // Each room gets sunken floor plates at -4, then a ramp placed as far as possible from
            // the average of its window tiles.
            foreach (var room in internalRooms)
            {
                foreach (var t in room)
                    AddInternalFloor(new Vector3(t.x, -4f, t.z));
                // The centre averages only window tiles inside this room; a room without any gets
                // no ramp.
                Vector3 centre = Vector3.zero;
                int count = 0;
                foreach (var feature in windowFeatures)
                {
                    foreach (var tilePos in new[] { feature.wallTile, feature.skirtTile })
                    {
                        var tile = (x: Mathf.RoundToInt(tilePos.x), z: Mathf.RoundToInt(tilePos.z));
                        if (!room.Contains(tile)) continue;
                        centre += new Vector3(tile.x, 0f, tile.z);
                        count++;
                    }
                }
                if (count == 0) continue;
                centre /= count;
                // rampCells carries used ramp cells forward so the next room's ramp keeps its
                // distance.
                if (TryPlaceRamp(room, plaza, centre, rampCells, props, internalFloorAdditions, contentsSink, out var placed))
                    rampCells.Add(placed);
            }

            // Interior walls of the sunken rooms, left open where windows and ramps lead in.
            var openings = new HashSet<((int x, int z) tile, (int dx, int dz) step)>();
            // Only window features still in props open a gap in the sunken room walls, on the tile
            // under the wall half, facing the feature's direction.
            foreach (var feature in windowFeatures)
            {
                if (!props.Contains(feature.wall)) continue;
                var dir = dirTable.First(d => Mathf.Approximately(d.yaw, feature.yaw));
                var step = (dir.dx * 5, dir.dz * 5);
                openings.Add(((Mathf.RoundToInt(feature.wallTile.x), Mathf.RoundToInt(feature.wallTile.z)), step));
                // A second half using the wall prefab opens its tile as well.
                if (feature.skirt.PrefabName == "FloatCity_Block041")
                    openings.Add(((Mathf.RoundToInt(feature.skirtTile.x), Mathf.RoundToInt(feature.skirtTile.z)), step));
            }
            // Each ramp opens the two side edges of its top tiles, derived by rotating fixed
            // offsets with the ramp.
            var rampOpenings = new HashSet<((int x, int z) tile, (int dx, int dz) step)>();
            foreach (var ramp in props.Where(pr => pr.PrefabName == DownRamp).ToList())
            {
                var rot = Quaternion.Euler(ramp.EulerRotation);
                foreach (var (offset, side) in new[]
                {
                    (new Vector3(2.5f, 0f, 2.5f), new Vector3(1f, 0f, 0f)),
                    (new Vector3(-2.5f, 0f, 2.5f), new Vector3(-1f, 0f, 0f)),
                })
                {
                    Vector3 pos = ramp.Position + rot * offset;
                    Vector3 dir = rot * side;
                    // Subtracting 2.5 converts the offset point into its quarter tile's low-corner
                    // key.
                    var tile = (Mathf.RoundToInt(pos.x - 2.5f), Mathf.RoundToInt(pos.z - 2.5f));
                    rampOpenings.Add((tile, (Mathf.RoundToInt(dir.x) * 5, Mathf.RoundToInt(dir.z) * 5)));
                }
            }
            // For each step to a neighbouring tile: the wall's offset inside the tile and its yaw.
            var edges = new ((int dx, int dz) step, int ox, int oz, float yaw)[]
            {
                ((0, -5), 0, 0, 0f), ((5, 0), 5, 0, 270f), ((0, 5), 5, 5, 180f), ((-5, 0), 0, 5, 90f),
            };
            // An interior wall at -4 goes on every room tile edge that does not lead to another
            // room tile and is not an opening.
            foreach (var room in internalRooms)
            {
                foreach (var tile in room)
                {
                    foreach (var edge in edges)
                    {
                        if (room.Contains((tile.x + edge.step.dx, tile.z + edge.step.dz))) continue;
                        if (openings.Contains((tile, edge.step)) || rampOpenings.Contains((tile, edge.step))) continue;
                        var wall = new CityProp { PrefabName = InteriorWall, Position = new Vector3(tile.x + edge.ox, -4f, tile.z + edge.oz), EulerRotation = new Vector3(0f, edge.yaw, 0f) };
                        internalFloorAdditions.Add(wall);
                        contentsSink?.Add(wall);
                    }
                }
            }

            // Interior walls behind the room ring, left open behind doors and windows.
            var doorGaps = new HashSet<(int x, int z, int yaw)>();
            // Doors and windows on the ring mark the inner slot behind them as a gap. Example: a
            // window at (0, 0, 0) with yaw 180 marks (5, 0, 90), a west-side slot of room cell (1,
            // 0).
            foreach (var pr in props.Where(pr => pr.PrefabName == RoomDoor || pr.PrefabName == RoomWindow).ToList())
            {
                int x = Mathf.RoundToInt(pr.Position.x);
                int z = Mathf.RoundToInt(pr.Position.z);
                // Rounded yaw modulo 360 selects the case; yaws outside these four add no gap.
                switch (Mathf.RoundToInt(pr.EulerRotation.y) % 360)
                {
                    case 180: doorGaps.Add((x + 5, z, 90)); break;
                    case 0: doorGaps.Add((x - 5, z, 270)); break;
                    case 270: doorGaps.Add((x, z - 5, 180)); break;
                    case 90: doorGaps.Add((x, z + 5, 0)); break;
                }
            }
            // placedInner drops duplicate slots so each inner wall is placed once.
            var placedInner = new HashSet<(int x, int z, int yaw)>();
            foreach (var cell in roomCells)
            {
                // The low corner of the room cell, 5 units below its centre on both axes.
                int bx = cell.x * 10 - 5;
                int bz = cell.z * 10 - 5;
                // Each side lists its two 5-unit slots, positioned and turned to match the gap
                // keys above.
                var sides = new (int dx, int dz, (int x, int z, int yaw) a, (int x, int z, int yaw) b)[]
                {
                    (0, -1, (bx, bz, 0), (bx + 5, bz, 0)),
                    (1, 0, (bx + 10, bz, 270), (bx + 10, bz + 5, 270)),
                    (0, 1, (bx + 10, bz + 10, 180), (bx + 5, bz + 10, 180)),
                    (-1, 0, (bx, bz + 10, 90), (bx, bz + 5, 90)),
                };
                foreach (var side in sides)
                {
                    if (roomCells.Contains((cell.x + side.dx, cell.z + side.dz))) continue;
                    foreach (var slot in new[] { side.a, side.b })
                    {
                        // Inner walls sit at -2, the height of the lower room floor, on sides
                        // without a neighbouring room cell.
                        if (doorGaps.Contains(slot) || !placedInner.Add(slot)) continue;
                        var wall = new CityProp { PrefabName = InteriorWall, Position = new Vector3(slot.x, -2f, slot.z), EulerRotation = new Vector3(0f, slot.yaw, 0f) };
                        internalFloorAdditions.Add(wall);
                        contentsSink?.Add(wall);
                    }
                }
            }

            // Fences and skirts were added to props as they were made; trim and interior pieces
            // are appended last, and the interior pieces are also reported to contentsSink.
            props.AddRange(decor);
            props.AddRange(internalFloorAdditions);
            contentsSink?.AddRange(internalFloorAdditions);

            static bool IsRoomWallPrefab(string name) =>
                name == RoomWall || name == RoomCornerConvex || name == RoomCornerConcave || name == RoomDoor || name == RoomWindow;

            // Outward side of a straight wall by yaw: 0 east, 180 west, 90 south, anything else
            // north.
            static string[] WallFacing(float yaw)
            {
                if (Mathf.Approximately(yaw, 0f)) return new[] { "E" };
                if (Mathf.Approximately(yaw, 180f)) return new[] { "W" };
                if (Mathf.Approximately(yaw, 90f)) return new[] { "S" };
                return new[] { "N" };
            }

            // Outward sides of a corner by yaw; the final case serves 180 and any other yaw.
            static string[] CornerFacing(float yaw)
            {
                if (Mathf.Approximately(yaw, 270f)) return new[] { "N", "E" };
                if (Mathf.Approximately(yaw, 0f)) return new[] { "S", "E" };
                if (Mathf.Approximately(yaw, 90f)) return new[] { "S", "W" };
                return new[] { "N", "W" };
            }

            // Counts every kind of occupied cell, including quarter tiles and triangle notches.
            bool HasAnything(int x, int z) =>
                roomCells.Contains((x, z)) || plaza.Contains((x, z)) || wallCells.Contains((x, z))
                || quarterTileCells.Contains((x, z)) || triangleCells.Contains((x, z));

            // Only bulk occupancy: rooms, plaza and wall-ring cells.
            bool HasStructure(int x, int z) =>
                roomCells.Contains((x, z)) || plaza.Contains((x, z)) || wallCells.Contains((x, z));

            bool IsRoomCell(int x, int z) => roomCells.Contains((x, z));

            // Places two 5-unit fence segments along one side of a prop, skipping a segment whose
            // outward neighbour is occupied or which lands on a corner. Example: plaza cell (2, 3)
            // and "N" place segments at (20, 35) and (25, 35), both tested against cell (2, 4).
            void AddFence(float cx, float cz, string dir, bool bulkOnly = false)
            {
                var entry = dirTable.First(t => t.name == dir);
                int dx = entry.dx;
                int dz = entry.dz;
                bool isZFacing = dir == "E" || dir == "W";
                // Grid coordinate of the outward neighbour row or column.
                int outward = isZFacing ? Mathf.RoundToInt(cx / 10f) + dx : Mathf.RoundToInt(cz / 10f) + dz;
                float along = (isZFacing ? cz : cx) / 10f;
                // True when the prop sits between grid lines along the side, as half-shifted wall
                // slots do.
                bool propIsShifted = !Mathf.Approximately(along, Mathf.Round(along));
                // The row or column on the inward side, used to align shifted props with room
                // cells.
                int backCol = isZFacing ? Mathf.RoundToInt(cx / 10f) - dx : Mathf.RoundToInt(cz / 10f) - dz;

                Vector3 first, second;
                float yaw;
                // North and south segments run along x at yaw 0; east and west run along z at yaw
                // 90.
                if (dir == "N")
                {
                    first = new Vector3(cx, 0f, cz + 5f);
                    second = new Vector3(cx + 5f, 0f, cz + 5f);
                    yaw = 0f;
                }
                else if (dir == "S")
                {
                    first = new Vector3(cx, 0f, cz - 5f);
                    second = new Vector3(cx + 5f, 0f, cz - 5f);
                    yaw = 0f;
                }
                else if (dir == "E")
                {
                    first = new Vector3(cx + 5f, 0f, cz - 5f);
                    second = new Vector3(cx + 5f, 0f, cz);
                    yaw = 90f;
                }
                else
                {
                    first = new Vector3(cx - 5f, 0f, cz - 5f);
                    second = new Vector3(cx - 5f, 0f, cz);
                    yaw = 90f;
                }

                foreach (var pos in new[] { first, second })
                {
                    int run = PlaneCoord(isZFacing ? pos.z : pos.x);
                    int nx = isZFacing ? outward : run;
                    int nz = isZFacing ? run : outward;
                    // Ring walls test only bulk structure so fences still run past quarter tiles
                    // and triangles.
                    if (bulkOnly ? HasStructure(nx, nz) : HasAnything(nx, nz)) continue;
                    var cell = (x: Mathf.RoundToInt(pos.x), z: Mathf.RoundToInt(pos.z));
                    if (cornerPositions.Contains(cell)) continue;
                    string key = cell.x.ToString() + "_" + cell.z.ToString() + "_" + Mathf.RoundToInt(yaw).ToString();
                    if (fenceKeys.Add(key))
                        props.Add(new CityProp { PrefabName = StraightFence, Position = pos, EulerRotation = new Vector3(0f, yaw, 0f) });
                }

                // Finds the grid position along the side to test. Unshifted props use their own
                // cell; shifted props use the nearest room cell in the inward row within 5 units,
                // else the segment's own rounded coordinate.
                int PlaneCoord(float runCoord)
                {
                    if (!propIsShifted) return Mathf.RoundToInt((isZFacing ? cz : cx) / 10f);
                    var stretch = roomCells.Where(rc => (isZFacing ? rc.x : rc.z) == backCol).ToList();
                    if (stretch.Count == 0) return Mathf.RoundToInt(runCoord / 10f);
                    var nearest = stretch.OrderBy(rc => Mathf.Abs((isZFacing ? rc.z : rc.x) * 10f - runCoord)).First();
                    if (Mathf.Abs((isZFacing ? nearest.z : nearest.x) * 10f - runCoord) > 5f) return Mathf.RoundToInt(runCoord / 10f);
                    return isZFacing ? nearest.z : nearest.x;
                }
            }

            // Chooses a normal skirt 80% of the time or a decorated one 20%. Normal skirts move 5
            // units toward the facing side; decorated skirts stay on the given point. Example:
            // cell (2, 3) facing north (yaw 180) gives (20, 35) or (20, 30).
            void AddSkirt(float x, float z, float yaw)
            {
                // The draw happens before the duplicate check, so a rejected duplicate still
                // consumes randomness.
                string prefab = PickVariant(rng, (SkirtNormal, 0.8f), (SkirtDecorated, 0.2f));
                float sx = x;
                float sz = z;
                if (prefab == SkirtNormal)
                {
                    var dir = dirTable.First(d => Mathf.Approximately(d.yaw, yaw));
                    sx = x + dir.dx * 5f;
                    sz = z + dir.dz * 5f;
                }
                string key = Mathf.RoundToInt(sx).ToString() + "_" + Mathf.RoundToInt(sz).ToString() + "_" + Mathf.RoundToInt(yaw).ToString();
                // Keys use the final position and yaw, so the same edge gets at most one skirt of
                // each placement.
                if (!skirtKeys.Add(key)) return;
                props.Add(new CityProp { PrefabName = prefab, Position = new Vector3(sx, 0f, sz), EulerRotation = new Vector3(0f, yaw, 0f) });
            }

            // Rotates a fixed offset by the piece yaw to reach a quarter-tile centre inside the
            // plaza, then subtracts 2.5 for its low-corner key. The -4 height is carried along but
            // only x and z are used.
            static Vector3 WindowInteriorTile(Vector3 piecePos, float pieceYaw) =>
                piecePos + Quaternion.Euler(0f, pieceYaw, 0f) * new Vector3(2.5f, -4f, 7.5f) - new Vector3(2.5f, 0f, 2.5f);

            // Each quarter tile position gets one sunken plate.
            void AddInternalFloor(Vector3 pos)
            {
                if (!internalFloorKeys.Add((Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.y), Mathf.RoundToInt(pos.z)))) return;
                internalFloorAdditions.Add(new CityProp { PrefabName = SquareQuarter, Position = pos, EulerRotation = Vector3.zero });
            }

            int CountOpenSides(int gx, int gz)
            {
                int open = 0;
                foreach (var dir in dirTable)
                    if (!HasAnything(gx + dir.dx, gz + dir.dz)) open++;
                return open;
            }

            // Yaw 180 or 90 gives +1 and any other yaw -1; it picks which way the second half slot
            // is shifted along the edge.
            static float SideSign(float y) =>
                Mathf.Approximately(y, 180f) || Mathf.Approximately(y, 90f) ? 1f : -1f;

            // Replaces a plaza edge skirt with a two-part window feature: a wall half and a skirt
            // half, 5 units apart along the edge.
            bool TryAddWindow((int x, int z) c, int dx, int dz, float yaw)
            {
                // The cell must have exactly one open side, an occupied cell behind it, and no
                // room or wall-ring cell in its 3x3 block.
                if (CountOpenSides(c.x, c.z) != 1) return false;
                if (!HasAnything(c.x - dx, c.z - dz)) return false;
                for (int ox = -1; ox <= 1; ox++)
                    for (int oz = -1; oz <= 1; oz++)
                        if (roomWallCells.Contains((c.x + ox, c.z + oz))) return false;

                // a is the edge midpoint; b is shifted 5 units along the edge. Example: cell (2,
                // 3) facing north gives a = (20, 35) and b = (25, 35).
                float sign = SideSign(yaw);
                float ax = c.x * 10f + dx * 5f;
                float az = c.z * 10f + dz * 5f;
                // The shift applies only along the edge: along x for north or south edges, along z
                // for east or west.
                float bx = ax + (dz != 0 ? sign * 5f : 0f);
                float bz = az + (dx != 0 ? sign * 5f : 0f);
                int alongX = dz == 0 ? 0 : 1;
                int alongZ = dx == 0 ? 0 : 1;
                int step = sign > 0f ? 1 : -1;
                // Checks the neighbour ahead along the edge and the one behind; either must be
                // occupied with its own outward side open, so the feature sits on a continuing
                // open edge.
                bool ahead = HasOpenBeyond(c.x + alongX * step, c.z + alongZ * step);
                bool behind = HasOpenBeyond(c.x - alongX * step, c.z - alongZ * step);
                // With neither side continuing, the edge keeps a plain skirt.
                if (!ahead && !behind) return false;

                Vector3 wallPos, skirtPos;
                string skirtPrefab;
                // When only one side continues, the wall half goes toward it and the skirt half
                // away.
                if (!behind)
                {
                    wallPos = new Vector3(bx, 0f, bz);
                    skirtPos = new Vector3(ax, 0f, az);
                    skirtPrefab = HalfSkirt;
                }
                else if (!ahead)
                {
                    wallPos = new Vector3(ax, 0f, az);
                    skirtPos = new Vector3(bx, 0f, bz);
                    skirtPrefab = HalfSkirt;
                }
                else
                {
                    wallPos = new Vector3(ax, 0f, az);
                    skirtPos = new Vector3(bx, 0f, bz);
                    // With both sides continuing, the second half becomes another wall piece half
                    // the time; such features need both interior tiles inside a room to survive.
                    skirtPrefab = rng.Next() < 0.5f ? "FloatCity_Block041" : HalfSkirt;
                }

                // Keys match AddSkirt's format, so a feature and an ordinary skirt cannot claim
                // the same half edge.
                string keyA = Mathf.RoundToInt(ax).ToString() + "_" + Mathf.RoundToInt(az).ToString() + "_" + Mathf.RoundToInt(yaw).ToString();
                string keyB = Mathf.RoundToInt(bx).ToString() + "_" + Mathf.RoundToInt(bz).ToString() + "_" + Mathf.RoundToInt(yaw).ToString();
                // If either half is taken the edge falls back to a plain skirt.
                if (skirtKeys.Contains(keyA) || skirtKeys.Contains(keyB)) return false;
                skirtKeys.Add(keyA);
                skirtKeys.Add(keyB);

                var wall = new CityProp { PrefabName = "FloatCity_Block041", Position = wallPos, EulerRotation = new Vector3(0f, yaw, 0f) };
                var skirt = new CityProp { PrefabName = skirtPrefab, Position = skirtPos, EulerRotation = new Vector3(0f, yaw, 0f) };
                props.Add(wall);
                props.Add(skirt);
                // The feature records both interior tiles so internal rooms can grow from them and
                // openings can be cut later.
                windowFeatures.Add((wall, skirt, c, yaw, keyA, keyB, WindowInteriorTile(wallPos, yaw), WindowInteriorTile(skirtPos, yaw)));
                return true;

                // Occupied next door along the edge, with that cell's outward neighbour empty.
                bool HasOpenBeyond(int nx, int nz) => HasAnything(nx, nz) && !HasAnything(nx + dx, nz + dz);
            }
        }

        /// <summary>
        /// Small xorshift generator so that layouts depend only on the seed, not on a shared random
        /// source.
        /// </summary>
        private class Rng
        {
            private uint _s;

            public Rng(int seed)
            {
                // A zero state would stay zero forever, so seed 0 becomes 1; negative seeds keep
                // their bit pattern as unsigned.
                _s = (uint)(seed == 0 ? 1 : seed);
            }

            /// <summary>
            /// Shift triple 13, 17, 5 advances the 32-bit state.
            /// </summary>
            public float Next()
            {
                _s ^= _s << 13;
                _s ^= _s >> 17;
                _s ^= _s << 5;
                // Keeps the low 31 bits and divides by 2^31 - 1, giving a value in [0, 1] that
                // includes 1.0.
                return (_s & 0x7FFFFFFFu) / 2147483647f;
            }

            public int NextInt(int maxExclusive)
            {
                // The clamp covers Next returning 1.0: NextInt(5) would compute 5 and is held at
                // 4. Expects a positive bound.
                return Mathf.Min(maxExclusive - 1, Mathf.FloorToInt(Next() * maxExclusive));
            }
        }
    }
}

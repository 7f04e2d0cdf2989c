/*
 * Produces scored placement suggestions for a city builder from a picked prop and the list of
 * props already placed. Suggest turns neighbour-pair data from CityPatterns into world-space
 * candidates, with a role-level fallback when that data is empty. CompletePerimeter lays fence or
 * wall rows plus corner pieces around the floor under an edge block. The smooth-corner methods,
 * and the BuildCorners sweep over a whole map, add corner tiles to floors that have neighbours on
 * two adjacent sides. The class holds no state of its own; everything else comes from CityPatterns
 * lookups and the existing list. Positions are computed in world space even though they are stored
 * in LocalPosition.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.CityBuilder.Prediction
{
    /// <summary>
    /// Predicts the most-likely next block(s) when an anchor block is placed or selected,
    /// using neighbour pair data, role follow-ups and occupancy checks. Stateless.
    /// </summary>
    public static class PlacementSuggester
    {
        /// <summary>
        /// Fraction of a prefab's larger footprint side used as the occupancy radius in IsOccupied.
        /// A 10 m footprint gives a 4 m radius.
        /// </summary>
        private const float OccupancyFactor = 0.4f;

        /// <summary>
        /// Role-level fallback: which build roles commonly follow a given role. Covers
        /// family-level patterns (e.g. any Floor is followed by floor/fence/wall/building/
        /// elevation) without needing exact pair data.
        /// </summary>
        public static IReadOnlyList<CityBuildRole> FollowUps(CityBuildRole anchor) => anchor switch
        {
            CityBuildRole.Floor or CityBuildRole.Platform => new[]
            {
                CityBuildRole.Floor, CityBuildRole.Fence, CityBuildRole.BorderWall,
                CityBuildRole.Underblock, CityBuildRole.InteriorWall, CityBuildRole.Building,
                CityBuildRole.Elevation, CityBuildRole.Ramp, CityBuildRole.Detail,
            },
            CityBuildRole.BorderWall   => new[] { CityBuildRole.BorderWall, CityBuildRole.Fence, CityBuildRole.Door, CityBuildRole.Floor },
            CityBuildRole.InteriorWall => new[] { CityBuildRole.InteriorWall, CityBuildRole.Door, CityBuildRole.Detail },
            CityBuildRole.Fence        => new[] { CityBuildRole.Fence },
            CityBuildRole.Underblock   => new[] { CityBuildRole.Underblock, CityBuildRole.Elevation },
            CityBuildRole.Elevation    => new[] { CityBuildRole.Elevation, CityBuildRole.Floor, CityBuildRole.Platform },
            CityBuildRole.Ramp         => new[] { CityBuildRole.Floor, CityBuildRole.Fence },
            CityBuildRole.Door         => new[] { CityBuildRole.BorderWall, CityBuildRole.InteriorWall },
            _                          => new[] { CityBuildRole.Floor, CityBuildRole.Detail },
        };

        /// <summary>
        /// Returns at most max suggestions, highest score first. Pair-data candidates score between
        /// 0.5 and 1; fallback candidates are used only when no pair-data candidate survives. A max
        /// of 0 yields an empty list.
        /// </summary>
        public static List<PlacementSuggestion> Suggest(CityProp anchor, IReadOnlyList<CityProp> existing, int max = 6)
        {
            var result = new List<PlacementSuggestion>();
            // A null anchor, or one without a prefab name, gives an empty list rather than an
            // exception.
            if (anchor == null || string.IsNullOrEmpty(anchor.PrefabName)) return result;

            // Pair offsets are stored in the anchor's local frame, so this rotation carries them
            // into world space below.
            var anchorRot = Quaternion.Euler(anchor.EulerRotation);
            var anchorRole = CityPatterns.RoleOf(anchor.PrefabName);

            // 1) Exact-pair data from the converter.
            var neighbors = CityPatterns.NeighborsOf(anchor.PrefabName);
            // With no pairs for this exact prefab, pairs recorded for its whole role are used
            // instead.
            if (neighbors.Count == 0) neighbors = CityPatterns.NeighborsOfRole(anchorRole);

            // Starting at 1 keeps the division in the score non-zero and keeps counts below 1 from
            // scoring as the maximum.
            float maxCount = 1f;
            foreach (var n in neighbors) if (n.count > maxCount) maxCount = n.count;

            var dedupe = new Dictionary<string, PlacementSuggestion>();
            foreach (var n in neighbors)
            {
                if (n == null || string.IsNullOrEmpty(n.neighbor)) continue;

                // Example: an anchor at (10,0,0) with yaw 90 and relPos (5,0,0) gives
                // anchorRot*(5,0,0) = (0,0,-5), so worldPos = (10,0,-5).
                Vector3 worldPos = anchor.Position + anchorRot * n.relPos;
                Quaternion worldRot = anchorRot * Quaternion.Euler(n.relEuler);

                // Candidates near any existing prop, of whatever prefab, are dropped before
                // scoring.
                if (IsOccupied(worldPos, n.neighbor, existing)) continue;

                // The score scales the pair count into 0.5 to 1. A count of 3 with maxCount 6
                // gives 0.5 + 0.5*0.5 = 0.75.
                var s = new PlacementSuggestion
                {
                    PrefabName = n.neighbor,
                    LocalPosition = worldPos,
                    LocalEuler = worldRot.eulerAngles,
                    Score = 0.5f + 0.5f * (n.count / maxCount),
                    Reason = "often here",
                };
                // Only the best-scoring placement per prefab name survives, so one prefab never
                // appears twice from pair data.
                if (!dedupe.TryGetValue(n.neighbor, out var cur) || s.Score > cur.Score) dedupe[n.neighbor] = s;
            }
            result.AddRange(dedupe.Values);

            // 2) Role-level fallback when no exact pair data exists.
            if (result.Count == 0)
            {
                // The anchor's larger footprint side is the distance to step for the next piece. A
                // 10x5 footprint steps 10 m.
                var offset = CityPatterns.Footprint(anchor.PrefabName);
                float extent = Mathf.Max(offset.x, offset.z);
                foreach (var role in FollowUps(anchorRole))
                {
                    // Roles with no block in the metadata are skipped. Otherwise the first
                    // matching block in metadata order stands for the role.
                    var pick = FirstBlockOfRole(role);
                    if (pick == null) continue;

                    // Propose continuing in the anchor's local +X direction.
                    Vector3 nextPos = anchor.Position + (anchorRot * new Vector3(extent, 0f, 0f));
                    // All follow-ups share the same spot, so once one is placed there, later ones
                    // with a large enough radius are filtered out against the existing list only,
                    // not against each other.
                    if (IsOccupied(nextPos, pick, existing)) continue;

                    // A fixed 0.3 sits below every pair-data score and reuses the anchor's
                    // rotation unchanged.
                    result.Add(new PlacementSuggestion
                    {
                        PrefabName = pick,
                        LocalPosition = nextPos,
                        LocalEuler = anchor.EulerRotation,
                        Score = 0.3f,
                        Reason = "fits here",
                    });
                    if (result.Count >= max) break;
                }
            }

            // Sorted descending by score. List.Sort is not stable, so equal scores keep no
            // particular order.
            result.Sort((a, b) => b.Score.CompareTo(a.Score));
            // Trims to max after sorting, so the lowest-scoring candidates are the ones cut.
            if (result.Count > max) result.RemoveRange(max, result.Count - max);
            return result;
        }

        /// <summary>
        /// Edge suggestions (fence / border wall) that close the perimeter of the floor under or
        /// next to the picked edge block, plus a corner piece for each free floor corner.
        /// </summary>
        public static List<PlacementSuggestion> CompletePerimeter(CityProp edge, IReadOnlyList<CityProp> existing)
        {
            // Output holds edge rows scored 0.85 followed by corner pieces scored 0.9. Nothing is
            // returned for a non-edge block or one with no host floor.
            var result = new List<PlacementSuggestion>();
            if (edge == null) return result;

            var role = CityPatterns.RoleOf(edge.PrefabName);
            // Only fence and border-wall blocks can seed a perimeter. Every suggestion reuses that
            // block's prefab, except corners when a corner variant exists.
            if (role != CityBuildRole.Fence && role != CityBuildRole.BorderWall) return result;

            // Nearest floor whose footprint contains this edge block.
            var floor = FindHostFloor(edge, existing);
            // Without a floor under or beside the edge there is no outline to follow.
            if (floor == null) return result;

            var floorFp = CityPatterns.Footprint(floor.PrefabName);
            var edgeFp = CityPatterns.Footprint(edge.PrefabName);
            // The segment length is the edge piece's longer side, at least 0.5 m. This keeps the
            // segment count in AddEdgeRow finite. A 5x1 fence steps 5 m.
            float segmentStep = Mathf.Max(0.5f, Mathf.Max(edgeFp.x, edgeFp.z));
            // Half the floor size on each axis, at least 0.5 m, locates the four sides around the
            // floor centre.
            float halfX = Mathf.Max(0.5f, floorFp.x * 0.5f);
            float halfZ = Mathf.Max(0.5f, floorFp.z * 0.5f);
            // All suggested pieces sit at the picked edge block's height, not the floor's.
            float topY = edge.Position.y;
            var floorRot = Quaternion.Euler(floor.EulerRotation);

            // Falls back to the edge prefab itself when no "corner" variant exists for the role.
            string cornerPick = CityPatterns.FindByHint("corner", role) ?? edge.PrefabName;

            // The ±Z sides run along local X across halfX with an offset of halfZ; the ±X sides
            // swap the two. Yaws 0, 180, 90 and 270 turn each row to face its side. For a 10x10
            // floor with a 5 m step, each side gets two pieces at ±2.5 m.
            AddEdgeRow(result, floor, floorRot, edge.PrefabName, segmentStep, halfZ, topY, new Vector3(1,0,0), halfX, 0f, existing); // +Z edge
            AddEdgeRow(result, floor, floorRot, edge.PrefabName, segmentStep, halfZ, topY, new Vector3(1,0,0), halfX, 180f, existing, flipZ: true); // -Z
            AddEdgeRow(result, floor, floorRot, edge.PrefabName, segmentStep, halfX, topY, new Vector3(0,0,1), halfZ, 90f, existing); // +X
            AddEdgeRow(result, floor, floorRot, edge.PrefabName, segmentStep, halfX, topY, new Vector3(0,0,1), halfZ, 270f, existing, flipZ: true); // -X

            // Corners: four spots at (±halfX, ±halfZ).
            float cornerY = topY - floor.Position.y;
            // Corner order is +X+Z, +X-Z, -X-Z, -X+Z. The loop's i*90 yaw depends on that order.
            // The y value is edge height relative to the floor, so floorRot tilts it with the
            // floor.
            var corners = new Vector3[] { new Vector3(halfX, cornerY, halfZ), new Vector3(halfX, cornerY, -halfZ), new Vector3(-halfX, cornerY, -halfZ), new Vector3(-halfX, cornerY, halfZ) };
            for (int i = 0; i < corners.Length; i++)
            {
                var cpos = floor.Position + floorRot * corners[i];
                if (IsOccupied(cpos, cornerPick, existing)) continue;
                // Each corner turns a further 90 degrees from the previous one. It scores just
                // above edge pieces.
                result.Add(new PlacementSuggestion
                {
                    PrefabName = cornerPick,
                    LocalPosition = cpos,
                    LocalEuler = (floorRot * Quaternion.Euler(0f, i * 90f, 0f)).eulerAngles,
                    Score = 0.9f,
                    Reason = "perimeter",
                });
            }

            return result;
        }

        /// <summary>
        /// Adds one row of segment pieces along axis, spanning from -extent to +extent, pushed out
        /// by perp along the perpendicular axis. Pieces already covered by existing props are
        /// skipped.
        /// </summary>
        private static void AddEdgeRow(
            List<PlacementSuggestion> result,
            CityProp floor, Quaternion floorRot,
            string prefab,
            float run, float perp, float topY,
            Vector3 axis, float extent, float yaw,
            IReadOnlyList<CityProp> existing,
            bool flipZ = false)
        {
            // perp axis is determined by the run axis; flipZ selects the opposite side.
            Vector3 perpAxis = axis.x != 0f ? new Vector3(0, 0, flipZ ? -1f : 1f) : new Vector3(flipZ ? -1f : 1f, 0, 0);
            // The piece count is the span divided by the step, rounded, and at least 1. An extent
            // of 5 with a run of 3 gives round(3.33) = 3.
            int segs = Mathf.Max(1, Mathf.RoundToInt((2f * extent) / run));
            for (int i = 0; i < segs; i++)
            {
                // Centres piece i in its slot. With extent 5 and run 5 this gives t = -2.5 and
                // 2.5.
                float t = -extent + run * (i + 0.5f);
                var local = axis * t + perpAxis * perp;
                // Height is taken relative to the floor, so the floor's rotation applies to the
                // whole offset.
                local.y = topY - floor.Position.y;
                var worldPos = floor.Position + floorRot * local;
                // Stops the row from stacking on pieces the player already placed.
                if (IsOccupied(worldPos, prefab, existing)) continue;
                result.Add(new PlacementSuggestion
                {
                    PrefabName = prefab,
                    LocalPosition = worldPos,
                    LocalEuler = (floorRot * Quaternion.Euler(0f, yaw, 0f)).eulerAngles,
                    Score = 0.85f,
                    Reason = "perimeter",
                });
            }
        }

        /// <summary>
        /// Suggests a diagonal (triangle) floor tile at the diagonal of a floor tile that has
        /// floor neighbours on two adjacent sides.
        /// </summary>
        public static List<PlacementSuggestion> SmoothCornerDiagonal(CityProp floor, IReadOnlyList<CityProp> existing)
        {
            // Returns no more than one suggestion, and only for a floor tile that qualifies as a
            // corner.
            var result = new List<PlacementSuggestion>();
            // Proceeds only when there is exactly one neighbour on each local axis. dx and dz then
            // point toward those neighbours.
            if (!TryGetCornerAxes(floor, existing, out float dx, out float dz)) return result;

            // Nothing can be suggested when no floor block matches the "triangle-full" hint.
            var pick = CityPatterns.FindByHint("triangle-full", CityBuildRole.Floor);
            if (pick == null) return result;

            var floorRot = Quaternion.Euler(floor.EulerRotation);
            // The diagonal cell is a fixed 10 m step on both local axes, toward both neighbours.
            // dx=1, dz=-1 gives local (10,0,-10).
            var worldPos = floor.Position + floorRot * new Vector3(dx * 10f, 0f, dz * 10f);
            // Skips when the same prefab already sits within 1 m of the spot.
            if (AlreadyHasPrefabAt(existing, pick, worldPos)) return result;
            // Spin so the triangle follows the diagonal direction.
            float yaw = dx > 0f ? (dz > 0f ? 0f : 90f) : (dz > 0f ? 270f : 180f);
            // 0.95 ranks corner fills above perimeter pieces.
            result.Add(new PlacementSuggestion
            {
                PrefabName = pick,
                LocalPosition = worldPos,
                LocalEuler = (floorRot * Quaternion.Euler(0f, yaw, 0f)).eulerAngles,
                Score = 0.95f,
                Reason = "smooth corner (diagonal)",
            });
            return result;
        }

        /// <summary>
        /// Suggests a quarter-round corner at the diagonal of a floor tile that has floor
        /// neighbours on two adjacent sides, plus three quarter-square fill tiles. Only valid
        /// for tiles at least 9 m wide on both axes.
        /// </summary>
        public static List<PlacementSuggestion> SmoothCornerRound(CityProp floor, IReadOnlyList<CityProp> existing)
        {
            // Returns one round piece plus three quarter-square fills, or nothing at all.
            var result = new List<PlacementSuggestion>();
            if (!TryGetCornerAxes(floor, existing, out float dx, out float dz)) return result;

            var floorFp = CityPatterns.Footprint(floor.PrefabName);
            // The 5 m fill offsets below assume a floor at least 9 m wide on both axes.
            if (floorFp.x < 9f || floorFp.z < 9f) return result;

            var square = CityPatterns.FindByHint("square-quarter", CityBuildRole.Floor);
            var round = CityPatterns.FindByHint("round-corner-quarter", CityBuildRole.Floor);
            // Both hinted blocks must exist, or nothing is suggested.
            if (square == null || round == null) return result;

            var floorRot = Quaternion.Euler(floor.EulerRotation);
            // The same diagonal cell as in SmoothCornerDiagonal, a fixed 10 m on each local axis.
            var worldPos = floor.Position + floorRot * new Vector3(dx * 10f, 0f, dz * 10f);
            // Only the round piece is checked here. The three fills are added whenever the round
            // piece is.
            if (AlreadyHasPrefabAt(existing, round, worldPos)) return result;

            // Rotate the round-corner piece according to the diagonal direction.
            float yaw = dx > 0f ? (dz > 0f ? 180f : 270f) : (dz > 0f ? 90f : 0f);

            // The round piece uses the direction-dependent yaw computed above.
            result.Add(new PlacementSuggestion
            {
                PrefabName = round,
                LocalPosition = worldPos,
                LocalEuler = (floorRot * Quaternion.Euler(0f, yaw, 0f)).eulerAngles,
                Score = 0.95f,
                Reason = "smooth corner (round quarter)",
            });

            // Three quarter-squares at fixed local offsets from the round piece.
            foreach (var offset in new Vector3[] { new Vector3(-5f * dx, 0f, -5f * dz), new Vector3(-5f * dx, 0f, 0f), new Vector3(0f, 0f, -5f * dz) })
            {
                // Fills step 5 m back toward the floor. With dx=dz=1 they land at local offsets
                // (-5,0,-5), (-5,0,0) and (0,0,-5) from the round piece. They keep the floor's own
                // rotation.
                result.Add(new PlacementSuggestion
                {
                    PrefabName = square,
                    LocalPosition = worldPos + floorRot * offset,
                    LocalEuler = floor.EulerRotation,
                    Score = 0.95f,
                    Reason = "smooth corner (quarter fill)",
                });
            }

            return result;
        }

        /// <summary>
        /// True when the floor (role Floor) has a floor neighbour on exactly one side along each
        /// of its local X and Z axes. Returns those directions (dx, dz) in the floor's local frame.
        /// </summary>
        private static bool TryGetCornerAxes(CityProp floor, IReadOnlyList<CityProp> existing, out float dx, out float dz)
        {
            // Both outputs are zeroed first so every false return leaves them at 0.
            dx = dz = 0f;
            // Only Floor-role tiles qualify. Platforms do not.
            if (floor == null || CityPatterns.RoleOf(floor.PrefabName) != CityBuildRole.Floor) return false;
            var fp = CityPatterns.Footprint(floor.PrefabName);
            // These values are the full footprint, not half, so each probe lands one whole tile
            // away. A 10 m tile probes at ±10 m.
            float halfX = Mathf.Max(0.5f, fp.x);
            float halfZ = Mathf.Max(0.5f, fp.z);

            var floorRot = Quaternion.Euler(floor.EulerRotation);
            // Offsets are rotated into world orientation here. HasFloorNeighbor then only adds
            // them to the tile's position.
            bool hasPx = HasFloorNeighbor(floor, floorRot * new Vector3(halfX, 0f, 0f), existing);
            bool hasNx = HasFloorNeighbor(floor, floorRot * new Vector3(-halfX, 0f, 0f), existing);
            bool hasPz = HasFloorNeighbor(floor, floorRot * new Vector3(0f, 0f, halfZ), existing);
            bool hasNz = HasFloorNeighbor(floor, floorRot * new Vector3(0f, 0f, -halfZ), existing);

            // Gives +1 when only the positive side has a floor, -1 when only the negative side
            // does, and 0 when both or neither do.
            dx = hasPx && !hasNx ? 1f : (hasNx && !hasPx ? -1f : 0f);
            dz = hasPz && !hasNz ? 1f : (hasNz && !hasPz ? -1f : 0f);
            // A neighbour on +X and on -Z gives dx=1, dz=-1, which is a corner. Floors on both X
            // sides give dx=0, which is not.
            return dx != 0f && dz != 0f;
        }

        /// <summary>
        /// True when a prop with the same prefab name, compared ignoring case, lies within 1 m,
        /// using the squared distance below 1.
        /// </summary>
        private static bool AlreadyHasPrefabAt(IReadOnlyList<CityProp> existing, string prefab, Vector3 pos)
        {
            // A null list counts as empty.
            if (existing == null) return false;
            foreach (var p in existing)
            {
                if (p == null) continue;
                if (!string.Equals(p.PrefabName, prefab, StringComparison.OrdinalIgnoreCase)) continue;
                if ((p.Position - pos).sqrMagnitude < 1f) return true;
            }
            return false;
        }

        /// <summary>
        /// Scans the whole map for floor tiles that qualify as corners and returns the
        /// round-corner suggestions for each, without duplicates. Use this when the user hasn't
        /// picked anything in particular — it's a "make my city look smoother" sweep.
        /// </summary>
        public static List<PlacementSuggestion> BuildRoundCorners(IReadOnlyList<CityProp> allProps)
            => BuildCorners(allProps, SmoothCornerRound);

        /// <summary>
        /// The same whole-map sweep as BuildRoundCorners, but with triangle tiles from
        /// SmoothCornerDiagonal.
        /// </summary>
        public static List<PlacementSuggestion> BuildDiagonalCorners(IReadOnlyList<CityProp> allProps)
            => BuildCorners(allProps, SmoothCornerDiagonal);

        /// <summary>
        /// Runs perTile on each Floor-role prop against the full list. Neighbouring corner tiles
        /// can propose the same piece, so results are kept only the first time their key appears.
        /// </summary>
        private static List<PlacementSuggestion> BuildCorners(
            IReadOnlyList<CityProp> allProps,
            Func<CityProp, IReadOnlyList<CityProp>, List<PlacementSuggestion>> perTile)
        {
            var result = new List<PlacementSuggestion>();
            // Returns an empty list for a null or empty map.
            if (allProps == null || allProps.Count == 0) return result;
            var seen = new HashSet<string>();
            foreach (var prop in allProps)
            {
                if (prop == null) continue;
                if (CityPatterns.RoleOf(prop.PrefabName) != CityBuildRole.Floor) continue;
                foreach (var s in perTile(prop, allProps))
                {
                    // The key rounds position to a 0.5 m grid and yaw to a quarter turn from 0 to
                    // 3, where &3 folds 360 into 0. Position (12.3,0,-4.74) with yaw 270 gives
                    // "25_0_-9_3".
                    var key = $"{Mathf.RoundToInt(s.LocalPosition.x * 2f)}_{Mathf.RoundToInt(s.LocalPosition.y * 2f)}_{Mathf.RoundToInt(s.LocalPosition.z * 2f)}_{(Mathf.RoundToInt(s.LocalEuler.y / 90f) & 3)}";
                    if (seen.Add(key)) result.Add(s);
                }
            }
            return result;
        }

        /// <summary>
        /// True when another Floor-role prop, not origin itself and not a Platform, lies within 1 m
        /// of origin plus offset.
        /// </summary>
        private static bool HasFloorNeighbor(CityProp origin, Vector3 offset, IReadOnlyList<CityProp> existing)
        {
            // The offset must already be in world orientation, as TryGetCornerAxes provides.
            var worldPos = origin.Position + offset;
            if (existing == null) return false;
            foreach (var p in existing)
            {
                if (p == null || ReferenceEquals(p, origin)) continue;
                if (CityPatterns.RoleOf(p.PrefabName) != CityBuildRole.Floor) continue;
                if ((p.Position - worldPos).sqrMagnitude < 1f) return true;
            }
            return false;
        }

        // ── helpers

        private static CityProp FindHostFloor(CityProp edge, IReadOnlyList<CityProp> existing)
        {
            // Returns null when there is no list or no candidate.
            if (existing == null) return null;
            CityProp best = null;
            float bestSqr = float.MaxValue;
            foreach (var p in existing)
            {
                if (p == null || ReferenceEquals(p, edge)) continue;
                var role = CityPatterns.RoleOf(p.PrefabName);
                // Both floors and platforms can host an edge.
                if (role != CityBuildRole.Floor && role != CityBuildRole.Platform) continue;
                var fp = CityPatterns.Footprint(p.PrefabName);
                var d = edge.Position - p.Position;
                // The containment test uses world X and Z with the unrotated footprint. It allows
                // 0.65 of the footprint, so on a 10x10 floor an edge up to 6.5 m off centre still
                // counts.
                if (Mathf.Abs(d.x) > fp.x * 0.65f || Mathf.Abs(d.z) > fp.z * 0.65f) continue;
                // Rejects floors 4 m or more above or below the edge.
                if (Mathf.Abs(d.y) >= 4f) continue;
                float sqr = d.sqrMagnitude;
                // Keeps the nearest candidate by straight-line distance.
                if (sqr < bestSqr) { bestSqr = sqr; best = p; }
            }
            return best;
        }

        /// <summary>
        /// True when any prop, of any prefab or role, lies within a radius derived from the
        /// candidate prefab's footprint.
        /// </summary>
        private static bool IsOccupied(Vector3 pos, string prefabName, IReadOnlyList<CityProp> existing)
        {
            if (existing == null) return false;
            var fp = CityPatterns.Footprint(prefabName);
            // A 5x1 footprint gives 5*0.4 = 2 m. The radius never drops below 0.25 m.
            float r = Mathf.Max(0.25f, Mathf.Max(fp.x, fp.z) * OccupancyFactor);
            float sqrR = r * r;
            foreach (var p in existing)
            {
                if (p == null) continue;
                // Squared distances are compared, so no square root is needed.
                if ((p.Position - pos).sqrMagnitude < sqrR) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first metadata entry whose role number equals the enum's value, or null when
        /// none does.
        /// </summary>
        private static string FirstBlockOfRole(CityBuildRole role)
        {
            foreach (var meta in CityPatterns.AllMeta())
            {
                // Metadata stores the role as an int, hence the cast.
                if (meta != null && meta.role == (int)role) return meta.name;
            }
            return null;
        }
    }
}

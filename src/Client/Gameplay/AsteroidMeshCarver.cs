using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Carves each asteroid's triangle mesh so it is level wherever the city stands over it.
    ///
    ///  - The city's block footprints are read once into a <see cref="CityShape"/> and turned into a
    ///    signed-distance <see cref="FootprintMask"/> shared by every asteroid.
    ///  - Triangles near the footprint are first subdivided (4-way, shared edge midpoints) until none
    ///    spans more than <see cref="CarveOptions.TargetEdge"/>, so the levelled region has enough
    ///    vertices to land on.
    ///  - Vertices inside the footprint (plus <see cref="CarveOptions.SkirtMargin"/>) are moved
    ///    vertically to the shared shelf height; over <see cref="CarveOptions.BlendWidth"/> beyond that
    ///    the move eases back out to nothing. The blend ring is then smoothed.
    ///  - The original meshes are kept on an <see cref="AsteroidCarveRecord"/> so <see cref="Restore"/>
    ///    can undo the carve.
    /// </summary>
    public static class AsteroidMeshCarver
    {
        /// <summary>The skirt pieces. Blocks whose names start with one of these count as skirt, and
        /// their footprints are inflated by the skirt outset.</summary>
        public static readonly string[] SkirtPrefabNames =
        {
            "FloatCity_Block009", "FloatCity_Block010", "FloatCity_Block011", "FloatCity_Block012",
            "FloatCity_Block013", "FloatCity_Block015", "FloatCity_Block016", "FloatCity_Block017",
            "FloatCity_Block041",
        };

        public const float CityTileSize = 10f;

        /// <summary>Refinement stops adding vertices once a mesh reaches this many.</summary>
        private const int MaxRefinedVertices = 250000;

        public class CityShape
        {
            /// <summary>Footprint hulls in floor-plane space, XZ.</summary>
            public readonly List<Vector2[]> Footprints = new List<Vector2[]>();
            public readonly List<bool> FootprintIsSkirt = new List<bool>();
            public Vector2 Min = new Vector2(float.MaxValue, float.MaxValue);
            public Vector2 Max = new Vector2(float.MinValue, float.MinValue);
            public float LowestY = float.MaxValue;
            /// <summary>Lowest surface of the skirt pieces alone.</summary>
            public float SkirtLowestY = float.MaxValue;
            public float HighestY = float.MinValue;
            public int BlockCount;
            public int SkirtBlockCount;
            public int BlocksWithoutGeometry;

            /// <summary>Which skirt prefabs were found among the blocks, and how many of each.</summary>
            public readonly Dictionary<string, int> SkirtVariants = new Dictionary<string, int>();

            public bool IsEmpty => Footprints.Count == 0;

            /// <summary>Distance from the centre of the shape to a corner of its bounding box.</summary>
            public float FootprintRadius => IsEmpty ? 0f : (Max - Min).magnitude * 0.5f;

            public string DescribeSkirt()
            {
                // With no skirt variants found, the string is the literal word none.
                if (SkirtVariants.Count == 0) return "none";
                var text = new System.Text.StringBuilder();
                foreach (var pair in SkirtVariants)
                {
                    if (text.Length > 0) text.Append(", ");
                    // The FloatCity_ prefix is removed for display; a name like FloatCity_Block009
                    // seen three times reads Block009 x3.
                    text.Append(pair.Key.Replace("FloatCity_", string.Empty)).Append(" x").Append(pair.Value);
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// Every block's rendered mesh bounds, brought into floor-plane space and XZ-projected into one
        /// convex footprint per block.
        /// </summary>
        public static CityShape ReadCityShape(Transform cityBlocks, Transform floorPlane)
        {
            var shape = new CityShape();
            if (cityBlocks == null || floorPlane == null) return shape;

            var world = new List<Vector2>(64);

            foreach (Transform block in cityBlocks)
            {
                shape.BlockCount++;
                bool isSkirt = IsSkirtBlock(block.name);

                world.Clear();
                float lowest = float.MaxValue;
                float highest = float.MinValue;
                foreach (var filter in block.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Filters without a MeshRenderer are not visible blocks and add nothing to the
                    // footprint.
                    if (filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null) continue;

                    var bounds = filter.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        var corner = new Vector3(
                            (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                            (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                            (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                        // Bounds corners go through the filter's transform to world space, then
                        // into floor-plane space, so rotated and scaled blocks project correctly.
                        var p = floorPlane.InverseTransformPoint(filter.transform.TransformPoint(corner));
                        world.Add(new Vector2(p.x, p.z));
                        lowest = Mathf.Min(lowest, p.y);
                        highest = Mathf.Max(highest, p.y);
                    }
                }

                // Blocks with no rendered mesh add no footprint and are counted apart.
                if (world.Count == 0)
                {
                    shape.BlocksWithoutGeometry++;
                    continue;
                }

                var hull = ConvexHull(world);
                shape.Footprints.Add(hull);
                shape.FootprintIsSkirt.Add(isSkirt);

                for (int i = 0; i < hull.Length; i++)
                {
                    shape.Min = Vector2.Min(shape.Min, hull[i]);
                    shape.Max = Vector2.Max(shape.Max, hull[i]);
                }
                shape.LowestY = Mathf.Min(shape.LowestY, lowest);
                shape.HighestY = Mathf.Max(shape.HighestY, highest);

                if (isSkirt)
                {
                    shape.SkirtBlockCount++;
                    shape.SkirtLowestY = Mathf.Min(shape.SkirtLowestY, lowest);
                    // Variant counts are keyed by the prefab name, so numbered scene copies add to
                    // one entry.
                    var canonical = CanonicalBlockName(block.name);
                    shape.SkirtVariants.TryGetValue(canonical, out int count);
                    shape.SkirtVariants[canonical] = count + 1;
                }
            }
            return shape;
        }

        public static bool IsSkirtBlock(string blockName)
        {
            if (string.IsNullOrEmpty(blockName)) return false;
            for (int i = 0; i < SkirtPrefabNames.Length; i++)
            {
                // Scene duplicates carry the prefab name as a prefix ("FloatCity_Block009 (5)" and
                // "FloatCity_Block009 (World Space)").
                if (blockName.StartsWith(SkirtPrefabNames[i], StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string CanonicalBlockName(string blockName)
        {
            for (int i = 0; i < SkirtPrefabNames.Length; i++)
            {
                if (blockName.StartsWith(SkirtPrefabNames[i], StringComparison.OrdinalIgnoreCase)) return SkirtPrefabNames[i];
            }
            return blockName;
        }

        public struct CarveOptions
        {
            /// <summary>Distance from the footprint out to where the levelling starts to ease off.</summary>
            public float SkirtMargin;
            /// <summary>Distance over which the ground eases from the levelled height back out to its own.</summary>
            public float BlendWidth;
            /// <summary>Inflates the skirt pieces' footprints by this much. Skirt pieces only: the city's
            /// own edge never grows.</summary>
            public float SkirtOutset;
            /// <summary>Also allow the shelf to sit at the city's lowest point (less
            /// <see cref="DepthClearance"/>) when that is lower than <see cref="SinkBelowFloor"/>.</summary>
            public bool AutoDepth;
            /// <summary>Subtracted from the city's lowest point to get the automatic shelf height.</summary>
            public float DepthClearance;
            /// <summary>Depth of the shelf below the floor plane.</summary>
            public float SinkBelowFloor;
            /// <summary>Vertices further than this from the shelf height are never touched.</summary>
            public float VerticalReach;
            /// <summary>Also raise vertices that lie below the shelf, filling dips up to it.</summary>
            public bool FillDips;
            /// <summary>Size of the footprint-mask cells.</summary>
            public float MaskCellSize;
            /// <summary>Subdivide the triangles near the footprint before carving, so the flat region is
            /// made of many small triangles instead of one or two coarse ones.</summary>
            public bool RefineMesh;
            /// <summary>Longest triangle edge allowed after refining the densest mesh, in world units.</summary>
            public float TargetEdge;
            /// <summary>Cap on subdivision rounds (each splits a triangle 4 ways).</summary>
            public int MaxRefineLevels;
            /// <summary>Biggest upward move allowed for one vertex. Taller rises are clamped to this.
            /// 0 disables the clamp.</summary>
            public float MaxRise;
            /// <summary>Smoothing passes run over the blend ring after levelling. 0 disables it.</summary>
            public int SmoothPasses;
            /// <summary>How far each pass pulls a vertex toward its neighbours' average, 0–1.</summary>
            public float SmoothStrength;

            /// <summary>Default carve settings.</summary>
            public static CarveOptions Default => new CarveOptions
            {
                SkirtMargin = 12f,
                BlendWidth = 45f,
                SkirtOutset = 2f,
                AutoDepth = true,
                DepthClearance = -0.5f,
                SinkBelowFloor = 0.5f,
                VerticalReach = 150f,
                FillDips = true,
                MaskCellSize = 2.5f,
                RefineMesh = true,
                TargetEdge = 6f,
                MaxRefineLevels = 6,
                MaxRise = 30f,
                SmoothPasses = 2,
                SmoothStrength = 0.5f,
            };
        }

        /// <summary>
        /// Blur the heights of the band vertices toward their mesh neighbours, leaving every other vertex
        /// still. Neighbours come from the triangle indices only, so vertices split along UV seams are
        /// not joined. Returns the number of band vertices.
        /// </summary>
        private static int SmoothBandHeights(
            Mesh mesh, Vector3[] floorPos, bool[] band, int passes, float strength)
        {
            int movers = 0;
            // The count is taken before the strength check so a zero strength returns 0 without
            // building neighbour lists.
            for (int i = 0; i < band.Length; i++) if (band[i]) movers++;
            if (movers == 0 || strength <= 0f) return 0;

            var neighbours = new List<int>[floorPos.Length];
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                var tris = mesh.GetTriangles(sub);
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    // Only triangles with a band vertex are linked, and Link records neighbours
                    // for band vertices only, so other vertices act as fixed anchors.
                    if (!(band[a] || band[b] || band[c])) continue;
                    Link(neighbours, band, a, b); Link(neighbours, band, b, a);
                    Link(neighbours, band, b, c); Link(neighbours, band, c, b);
                    Link(neighbours, band, c, a); Link(neighbours, band, a, c);
                }
            }

            // Heights are double-buffered so each pass reads only the previous pass's values.
            float[] read = new float[floorPos.Length];
            for (int i = 0; i < floorPos.Length; i++) read[i] = floorPos[i].y;
            float[] write = new float[floorPos.Length];

            for (int pass = 0; pass < passes; pass++)
            {
                // The copy carries unchanged vertices into the write buffer, so the swap below
                // never exposes stale heights from two passes back.
                Array.Copy(read, write, read.Length);
                for (int v = 0; v < floorPos.Length; v++)
                {
                    var around = neighbours[v];
                    if (around == null || around.Count == 0) continue;
                    float sum = 0f;
                    for (int i = 0; i < around.Count; i++) sum += read[around[i]];
                    write[v] = Mathf.Lerp(read[v], sum / around.Count, strength);
                }
                var swap = read; read = write; write = swap;
            }

            for (int v = 0; v < floorPos.Length; v++)
            {
                if (band[v]) floorPos[v].y = read[v];
            }
            return movers;
        }

        private static void Link(List<int>[] neighbours, bool[] band, int from, int to)
        {
            if (!band[from]) return;
            var list = neighbours[from];
            if (list == null) { list = new List<int>(6); neighbours[from] = list; }
            // A shared edge appears in two triangles; the check keeps each neighbour counted once
            // in the average.
            if (!list.Contains(to)) list.Add(to);
        }

        /// <summary>
        /// Longest edge of any triangle lying wholly inside the flat region, measured after carving.
        /// </summary>
        private static float MeasureFlatEdges(
            Mesh mesh, Vector3[] floorPos, FootprintMask mask, float flatOut)
        {
            float worst = 0f;
            var flat = new bool[floorPos.Length];
            for (int v = 0; v < floorPos.Length; v++)
            {
                // Flat means within flatOut of the footprint, the region given full weight in
                // CarveOne.
                flat[v] = mask.Distance(new Vector2(floorPos[v].x, floorPos[v].z)) < flatOut;
            }
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                var tris = mesh.GetTriangles(sub);
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    if (!flat[a] || !flat[b] || !flat[c]) continue;
                    float edge = Mathf.Max(Vector3.Distance(floorPos[a], floorPos[b]),
                                 Mathf.Max(Vector3.Distance(floorPos[b], floorPos[c]),
                                           Vector3.Distance(floorPos[c], floorPos[a])));
                    worst = Mathf.Max(worst, edge);
                }
            }
            return worst;
        }

        /// <summary>
        /// Subdivide every triangle that lies near the footprint until no edge is longer than
        /// <paramref name="targetEdge"/>, splitting 4-ways with SHARED edge midpoints so the mesh
        /// stays watertight and nothing else about its shape changes.
        ///
        /// Triangles away from the footprint are left as authored. Vertices are never merged, so UV
        /// seams and hard edges survive; only the new midpoints are added.
        /// </summary>
        private static void Refine(
            Mesh mesh, Matrix4x4 toFloor, FootprintMask mask, float zoneOuter, float targetEdge,
            int maxLevels, ref CarveStats stats)
        {
            if (maxLevels <= 0 || mesh.vertexCount == 0) return;
            // Blend shapes and bone weights are not carried through the rebuild, so such meshes are left alone.
            if (mesh.blendShapeCount > 0
                || (mesh.boneWeights != null && mesh.boneWeights.Length != 0)) return;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) return;

            var pos = new List<Vector3>(mesh.vertices);
            // A channel whose length differs from the vertex count comes back null and is dropped
            // from the rebuild rather than indexed out of range.
            var nrm = AsList(mesh.normals, pos.Count);
            var tan = AsList(mesh.tangents, pos.Count);
            var uv0 = AsList(mesh.uv, pos.Count);
            var uv2 = AsList(mesh.uv2, pos.Count);
            var uv3 = AsList(mesh.uv3, pos.Count);
            var uv4 = AsList(mesh.uv4, pos.Count);
            var col = AsList(mesh.colors, pos.Count);
            int originalVertices = pos.Count;

            int subs = mesh.subMeshCount;
            var tris = new List<int>[subs];
            for (int sub = 0; sub < subs; sub++) tris[sub] = new List<int>(mesh.GetTriangles(sub));

            int added = 0;
            for (int level = 0; level < maxLevels; level++)
            {
                if (pos.Count >= MaxRefinedVertices) break;

                // Floor-plane copy of every vertex, computed once per round.
                var floorPos = new Vector3[pos.Count];
                var near = new bool[pos.Count];
                for (int v = 0; v < pos.Count; v++)
                {
                    var p = toFloor.MultiplyPoint3x4(pos[v]);
                    floorPos[v] = p;
                    near[v] = mask.Distance(new Vector2(p.x, p.z)) < zoneOuter;
                }

                var edgeMid = new Dictionary<long, int>();
                int splitThisRound = 0;
                for (int sub = 0; sub < subs; sub++)
                {
                    var src = tris[sub];
                    var outIndices = new List<int>(src.Count);
                    for (int t = 0; t + 2 < src.Count; t += 3)
                    {
                        int a = src[t], b = src[t + 1], c = src[t + 2];

                        var pa = floorPos[a]; var pb = floorPos[b]; var pc = floorPos[c];
                        float triEdge = Mathf.Max(Vector3.Distance(pa, pb), Mathf.Max(Vector3.Distance(pb, pc), Vector3.Distance(pc, pa)));
                        // Once the vertex cap is reached mid-round, the remaining triangles are
                        // copied through unsplit, so a round can end half-refined but never breaks
                        // the index lists.
                        if (triEdge <= targetEdge || pos.Count >= MaxRefinedVertices)
                        {
                            outIndices.Add(a); outIndices.Add(b); outIndices.Add(c);
                            continue;
                        }

                        // Only triangles touching the zone are subdivided. A triangle whose corners all
                        // lie outside it can still cross it, so its edge midpoints and centroid are
                        // tested too.
                        bool budget = near[a] || near[b] || near[c];
                        if (!budget)
                        {
                            budget = InZone(mask, (pa + pb) * 0.5f, zoneOuter)
                                  || InZone(mask, (pb + pc) * 0.5f, zoneOuter)
                                  || InZone(mask, (pc + pa) * 0.5f, zoneOuter)
                                  || InZone(mask, (pa + pb + pc) / 3f, zoneOuter);
                        }
                        if (!budget)
                        {
                            outIndices.Add(a); outIndices.Add(b); outIndices.Add(c);
                            continue;
                        }

                        int ab = Midpoint(edgeMid, pos, nrm, tan, uv0, uv2, uv3, uv4, col, a, b);
                        int bc = Midpoint(edgeMid, pos, nrm, tan, uv0, uv2, uv3, uv4, col, b, c);
                        int ca = Midpoint(edgeMid, pos, nrm, tan, uv0, uv2, uv3, uv4, col, c, a);

                        outIndices.Add(a); outIndices.Add(ab); outIndices.Add(ca);
                        outIndices.Add(ab); outIndices.Add(b); outIndices.Add(bc);
                        outIndices.Add(ca); outIndices.Add(bc); outIndices.Add(c);
                        outIndices.Add(ab); outIndices.Add(bc); outIndices.Add(ca);
                        splitThisRound++;
                    }
                    tris[sub] = outIndices;
                }

                // Triangles left unsplit this round are cut to meet any midpoint a neighbour added on
                // their edges, so no T-junction is left for the carve to open.
                if (splitThisRound > 0)
                {
                    for (int sub = 0; sub < subs; sub++)
                    {
                        var src = tris[sub];
                        var outIndices = new List<int>(src.Count);
                        for (int t = 0; t + 2 < src.Count; t += 3)
                            EmitConforming(outIndices, edgeMid, src[t], src[t + 1], src[t + 2]);
                        tris[sub] = outIndices;
                    }
                }

                added += splitThisRound;
                // Rounds stop early when no triangle qualified, which also ends refinement once
                // every near triangle is under the target edge.
                if (splitThisRound == 0) break;   // nothing was split; another round would be a no-op
            }

            // An untouched mesh is not cleared and rebuilt, so its vertex and index layout stay
            // exactly as authored.
            if (added == 0) return;

            mesh.Clear();
            // Refinement can push the vertex count past 65535, which 16-bit indices cannot
            // address; the format must be set before the triangles are written.
            mesh.indexFormat = pos.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(pos);
            if (nrm != null) mesh.SetNormals(nrm);
            if (tan != null) mesh.SetTangents(tan);
            if (uv0 != null) mesh.SetUVs(0, uv0);
            if (uv2 != null) mesh.SetUVs(1, uv2);
            if (uv3 != null) mesh.SetUVs(2, uv3);
            if (uv4 != null) mesh.SetUVs(3, uv4);
            if (col != null) mesh.SetColors(col);
            mesh.subMeshCount = subs;
            // The third argument false skips bounds recalculation here; the carve recalculates
            // bounds after moving vertices.
            for (int sub = 0; sub < subs; sub++) mesh.SetTriangles(tris[sub], sub, false);

            stats.MeshesRefined++;
            stats.TrianglesSplit += added;
            stats.VerticesAdded += pos.Count - originalVertices;
        }

        private static bool InZone(FootprintMask mask, Vector3 floorPoint, float zoneOuter)
            => mask.Distance(new Vector2(floorPoint.x, floorPoint.z)) < zoneOuter;

        private static long EdgeKey(int a, int b)
            => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        private static void EmitConforming(List<int> outIndices, Dictionary<long, int> edgeMid, int a, int b, int c)
        {
            if (edgeMid.TryGetValue(EdgeKey(a, b), out int ab))
            {
                EmitConforming(outIndices, edgeMid, a, ab, c);
                EmitConforming(outIndices, edgeMid, ab, b, c);
                return;
            }
            if (edgeMid.TryGetValue(EdgeKey(b, c), out int bc))
            {
                EmitConforming(outIndices, edgeMid, a, b, bc);
                EmitConforming(outIndices, edgeMid, a, bc, c);
                return;
            }
            if (edgeMid.TryGetValue(EdgeKey(c, a), out int ca))
            {
                EmitConforming(outIndices, edgeMid, a, b, ca);
                EmitConforming(outIndices, edgeMid, ca, b, c);
                return;
            }
            outIndices.Add(a); outIndices.Add(b); outIndices.Add(c);
        }

        private static int Midpoint(
            Dictionary<long, int> cache,
            List<Vector3> pos, List<Vector3> nrm, List<Vector4> tan, List<Vector2> uv0, List<Vector2> uv2,
            List<Vector2> uv3, List<Vector2> uv4, List<Color> col, int a, int b)
        {
            // Key packs the smaller index in the high 32 bits and the larger in the low 32, so
            // edge (a,b) and edge (b,a) map to one key and both triangles sharing an edge reuse
            // one midpoint. Example: (7,3) and (3,7) both give (3<<32)|7.
            long key = EdgeKey(a, b);
            if (cache.TryGetValue(key, out int existing)) return existing;

            int index = pos.Count;
            pos.Add((pos[a] + pos[b]) * 0.5f);
            if (nrm != null)
            {
                var n = (nrm[a] + nrm[b]) * 0.5f;
                // Opposed normals average to near zero; the first endpoint's normal is used then
                // so normalising never divides by zero.
                nrm.Add(n.sqrMagnitude < 1e-6f ? nrm[a] : n.normalized);
            }
            if (tan != null)
            {
                var ta = tan[a]; var tb = tan[b];
                var xyz = (new Vector3(ta.x, ta.y, ta.z) + new Vector3(tb.x, tb.y, tb.z)) * 0.5f;
                if (xyz.sqrMagnitude < 1e-6f) xyz = new Vector3(ta.x, ta.y, ta.z); else xyz = xyz.normalized;
                // The handedness sign w is taken from the first endpoint, since averaging two
                // signs could give zero.
                tan.Add(new Vector4(xyz.x, xyz.y, xyz.z, ta.w));
            }
            if (uv0 != null) uv0.Add((uv0[a] + uv0[b]) * 0.5f);
            if (uv2 != null) uv2.Add((uv2[a] + uv2[b]) * 0.5f);
            if (uv3 != null) uv3.Add((uv3[a] + uv3[b]) * 0.5f);
            if (uv4 != null) uv4.Add((uv4[a] + uv4[b]) * 0.5f);
            if (col != null) col.Add(Color.Lerp(col[a], col[b], 0.5f));

            cache[key] = index;
            return index;
        }

        private static List<T> AsList<T>(T[] values, int expectedCount)
        {
            if (values == null || values.Length != expectedCount) return null;
            return new List<T>(values);
        }

        /// <summary>
        /// Recompute normals for the vertices that moved, only, from the faces that touch them; every
        /// other vertex keeps its authored normal. A mesh without matching normals gets a full
        /// <see cref="Mesh.RecalculateNormals()"/> instead.
        /// </summary>
        private static void RecalculateMovedNormals(Mesh mesh, bool[] moved)
        {
            var normals = mesh.normals;
            // Missing or mismatched normals fall back to a full recalculation, since there are no
            // authored normals to keep.
            if (normals == null || normals.Length != moved.Length)
            {
                mesh.RecalculateNormals();
                return;
            }

            var verts = mesh.vertices;
            var sum = new Vector3[moved.Length];
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                var tris = mesh.GetTriangles(sub);
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    if (!(moved[a] || moved[b] || moved[c])) continue;
                    // The cross product is left unnormalised, so larger faces weigh more in each
                    // vertex's summed normal.
                    var n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    sum[a] += n; sum[b] += n; sum[c] += n;
                }
            }
            for (int v = 0; v < moved.Length; v++)
            {
                // Near-zero sums, from degenerate faces, keep the existing normal instead of
                // normalising a zero vector.
                if (!moved[v] || sum[v].sqrMagnitude < 1e-6f) continue;
                normals[v] = sum[v].normalized;
            }
            mesh.normals = normals;
        }

        /// <summary>
        /// Put every carved mesh back to its original.
        /// Safe to call even when nothing was carved.
        /// </summary>
        public static bool Restore(Transform asteroid)
        {
            if (asteroid == null) return false;
            var record = asteroid.GetComponent<AsteroidCarveRecord>();
            // Returns false when nothing was recorded, so callers can tell whether any mesh was
            // put back.
            if (record == null || record.Count == 0) return false;
            record.Restore();
            return true;
        }

        // ---------------------------------------------------------------------------------------------
        // 2D geometry (XZ in floor-plane space)
        // ---------------------------------------------------------------------------------------------

        private static float Cross(Vector2 o, Vector2 a, Vector2 b)
        {
            return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        }

        /// <summary>Counter-clockwise convex hull (Andrew's monotone chain).</summary>
        private static Vector2[] ConvexHull(List<Vector2> points)
        {
            // Fewer than three points are returned as they are; FillConvex ignores polygons with
            // fewer than three points.
            if (points.Count < 3) return points.ToArray();
            var sorted = new List<Vector2>(points);
            // Points sort by x, then y, as the monotone chain requires.
            sorted.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
            var hull = new Vector2[sorted.Count * 2];
            int k = 0;
            for (int i = 0; i < sorted.Count; k++, i++)
            {
                while (k >= 2 && Cross(hull[k - 2], hull[k - 1], sorted[i]) <= 0f) k--;
                hull[k] = sorted[i];
            }
            for (int i = sorted.Count - 2, t = k + 1; i >= 0; k++, i--)
            {
                while (k >= t && Cross(hull[k - 2], hull[k - 1], sorted[i]) <= 0f) k--;
                hull[k] = sorted[i];
            }
            // The last point repeats the first and is dropped; at least one point is kept for
            // degenerate input.
            var result = new Vector2[Mathf.Max(1, k - 1)];
            Array.Copy(hull, result, result.Length);
            return result;
        }

        /// <summary>
        /// Grow a polygon outward by <paramref name="radius"/>: every vertex is expanded into a square of
        /// that half-size and the convex hull of all the corners is taken.
        /// </summary>
        private static Vector2[] InflateHull(Vector2[] hull, float radius)
        {
            if (hull == null || hull.Length == 0) return hull;
            // A degenerate hull (fewer than three points) still gets a hair of width.
            if (radius <= 0f) return hull.Length >= 3 ? hull : InflateHull(hull, 0.01f);
            var grown = new List<Vector2>(hull.Length * 4);
            for (int i = 0; i < hull.Length; i++)
            {
                grown.Add(new Vector2(hull[i].x - radius, hull[i].y - radius));
                grown.Add(new Vector2(hull[i].x + radius, hull[i].y - radius));
                grown.Add(new Vector2(hull[i].x - radius, hull[i].y + radius));
                grown.Add(new Vector2(hull[i].x + radius, hull[i].y + radius));
            }
            return ConvexHull(grown);
        }

        private static bool ContainsCcw(Vector2[] poly, Vector2 p)
        {
            for (int i = 0; i < poly.Length; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Length];
                // Points on an edge give a zero cross product and count as inside.
                if (Cross(a, b, p) < 0f) return false;
            }
            return true;
        }

        // ---------------------------------------------------------------------------------------------
        // Footprint mask: one signed-distance field covering the whole sky area
        // ---------------------------------------------------------------------------------------------

        /// <summary>
        /// A grid of signed distances from the combined city footprint, so every asteroid can ask
        /// "how far is my vertex from the footprint?" with one lookup. Shared by all asteroids.
        /// </summary>
        public class FootprintMask
        {
            private float[] _sd;     // negative inside the footprint, positive outside
            private int _w, _h;
            private float _cell;
            private Vector2 _origin;

            public int Width => _w;
            public int Height => _h;
            public float CellSize => _cell;
            public int InsideCells { get; private set; }
            public Vector2 GridMin => _origin;
            public Vector2 GridMax => _origin + new Vector2(_w * _cell, _h * _cell);

            public static FootprintMask Build(CityShape shape, float cellSize, float reach, float skirtOutset)
            {
                var mask = new FootprintMask();
                if (shape == null || shape.IsEmpty) return mask;

                // Cells are at least 0.25 units across, which bounds the grid size for tiny cell
                // settings.
                cellSize = Mathf.Max(0.25f, cellSize);
                float outset = Mathf.Max(0f, skirtOutset);
                // Padding covers the reach, the skirt outset and three extra cells, so the outside
                // distances near the grid edge stay meaningful.
                float pad = Mathf.Max(reach, 0f) + outset + cellSize * 3f;
                var min = shape.Min - new Vector2(pad, pad);
                var span = (shape.Max + new Vector2(pad, pad)) - min;

                int w = Mathf.CeilToInt(span.x / cellSize) + 1;
                int h = Mathf.CeilToInt(span.y / cellSize) + 1;
                // Cap the cell count so a pathological input cannot allocate hundreds of megabytes.
                const long maxCells = 1500000L;
                if ((long)w * h > maxCells)
                {
                    // Both sides shrink by the square root of the overshoot so the product lands
                    // near the cap. Example: 6,000,000 cells gives shrink 2, doubling the cell
                    // size and quartering the count.
                    float shrink = Mathf.Sqrt(((long)w * h) / (float)maxCells);
                    cellSize *= shrink;
                    w = Mathf.CeilToInt(span.x / cellSize) + 1;
                    h = Mathf.CeilToInt(span.y / cellSize) + 1;
                }

                mask._w = Mathf.Max(2, w);
                mask._h = Mathf.Max(2, h);
                mask._cell = cellSize;
                mask._origin = min;

                var inside = new bool[mask._w * mask._h];
                float half = cellSize * 0.5f;   // a cell is "inside" if its centre is

                for (int f = 0; f < shape.Footprints.Count; f++)
                {
                    // Skirt footprints are carried past their own box by the outset; other blocks are not.
                    float inset = half + (shape.FootprintIsSkirt[f] ? outset : 0f);
                    var poly = InflateHull(shape.Footprints[f], inset);
                    mask.FillConvex(inside, poly);
                }

                // Seal any region the footprints fully enclose before distancing.
                mask.FillEnclosedHoles(inside);

                int inside_count = 0;
                for (int i = 0; i < inside.Length; i++) if (inside[i]) inside_count++;
                mask.InsideCells = inside_count;
                // With no inside cell _sd stays null, and Distance then returns float.MaxValue for
                // every point.
                if (inside_count == 0) return mask;

                // Chamfer distance transform (orthogonal step 1, diagonal step √2).
                var distAway = ChamferDistance(inside, mask._w, mask._h, beInside: true);   // distance to nearest inside cell
                var distOutside = ChamferDistance(inside, mask._w, mask._h, beInside: false);
                mask._sd = new float[inside.Length];
                for (int i = 0; i < inside.Length; i++)
                    mask._sd[i] = (distAway[i] - distOutside[i]) * cellSize;
                return mask;
            }

            /// <summary>Signed distance from a world-space (floor-plane) XZ point. Negative = inside.</summary>
            public float Distance(Vector2 p)
            {
                if (_sd == null) return float.MaxValue;
                // The half-cell offset samples between cell centres; clamping to just under the
                // last index keeps x1 and y1 in range at the far edge.
                float fx = Mathf.Clamp((p.x - _origin.x) / _cell - 0.5f, 0f, _w - 1.0001f);
                float fy = Mathf.Clamp((p.y - _origin.y) / _cell - 0.5f, 0f, _h - 1.0001f);
                int x0 = (int)fx, y0 = (int)fy;
                int x1 = Mathf.Min(x0 + 1, _w - 1), y1 = Mathf.Min(y0 + 1, _h - 1);
                float ax = fx - x0, ay = fy - y0;
                float a = Mathf.Lerp(_sd[y0 * _w + x0], _sd[y0 * _w + x1], ax);
                float b = Mathf.Lerp(_sd[y1 * _w + x0], _sd[y1 * _w + x1], ax);
                return Mathf.Lerp(a, b, ay);
            }

            private void FillConvex(bool[] inside, Vector2[] poly)
            {
                if (poly == null || poly.Length < 3) return;
                var min = poly[0];
                var max = poly[0];
                for (int i = 1; i < poly.Length; i++)
                {
                    min = Vector2.Min(min, poly[i]);
                    max = Vector2.Max(max, poly[i]);
                }

                int x0 = Mathf.Max(0, Mathf.FloorToInt((min.x - _origin.x) / _cell - 0.5f));
                int x1 = Mathf.Min(_w - 1, Mathf.CeilToInt((max.x - _origin.x) / _cell - 0.5f));
                int y0 = Mathf.Max(0, Mathf.FloorToInt((min.y - _origin.y) / _cell - 0.5f));
                int y1 = Mathf.Min(_h - 1, Mathf.CeilToInt((max.y - _origin.y) / _cell - 0.5f));

                for (int y = y0; y <= y1; y++)
                {
                    float cy = _origin.y + (y + 0.5f) * _cell;
                    int row = y * _w;
                    for (int x = x0; x <= x1; x++)
                    {
                        if (inside[row + x]) continue;
                        float cx = _origin.x + (x + 0.5f) * _cell;
                        if (ContainsCcw(poly, new Vector2(cx, cy))) inside[row + x] = true;
                    }
                }
            }

            /// <summary>
            /// Mark every non-inside cell that cannot reach the edge of the mask as inside, i.e. fill the
            /// holes the footprints enclose. Cells connected to the border are left alone.
            /// </summary>
            private void FillEnclosedHoles(bool[] inside)
            {
                var reached = new bool[inside.Length];
                var stack = new Stack<int>();

                // The flood starts from every open border cell; whatever it cannot reach is
                // enclosed by footprints and is filled.
                for (int x = 0; x < _w; x++) { PushIfOpen(inside, reached, stack, x, 0); PushIfOpen(inside, reached, stack, x, _h - 1); }
                for (int y = 0; y < _h; y++) { PushIfOpen(inside, reached, stack, 0, y); PushIfOpen(inside, reached, stack, _w - 1, y); }

                while (stack.Count > 0)
                {
                    int i = stack.Pop();
                    int x = i % _w, y = i / _w;
                    PushIfOpen(inside, reached, stack, x - 1, y);
                    PushIfOpen(inside, reached, stack, x + 1, y);
                    PushIfOpen(inside, reached, stack, x, y - 1);
                    PushIfOpen(inside, reached, stack, x, y + 1);
                }

                for (int i = 0; i < inside.Length; i++)
                    if (!inside[i] && !reached[i]) inside[i] = true;
            }

            private void PushIfOpen(bool[] inside, bool[] reached, Stack<int> stack, int x, int y)
            {
                if (x < 0 || y < 0 || x >= _w || y >= _h) return;
                int i = y * _w + x;
                if (inside[i] || reached[i]) return;
                reached[i] = true;
                stack.Push(i);
            }
        }

        /// <summary>
        /// Two-pass chamfer distance transform (orthogonal step 1, diagonal step √2), in cells, from every
        /// cell to the nearest cell whose inside flag equals <paramref name="beInside"/>.
        /// </summary>
        private static float[] ChamferDistance(bool[] inside, int w, int h, bool beInside)
        {
            var dist = new float[inside.Length];
            for (int i = 0; i < dist.Length; i++)
                dist[i] = inside[i] == beInside ? 0f : 1e9f;

            const float OrthogonalCost = 1.0f;
            // The forward pass takes neighbours above and to the left, the backward pass those
            // below and to the right; together they cover all eight directions.
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 0; x < w; x++)
                {
                    int i = row + x;
                    // Cells already at zero are targets and never change.
                    if (dist[i] == 0f) continue;
                    float d = dist[i];
                    if (y > 0)
                    {
                        if (x > 0) d = Mathf.Min(d, dist[i - w - 1] + 1.4142135f);
                        d = Mathf.Min(d, dist[i - w] + OrthogonalCost);
                        if (x < w - 1) d = Mathf.Min(d, dist[i - w + 1] + 1.4142135f);
                    }
                    if (x > 0) d = Mathf.Min(d, dist[i - 1] + OrthogonalCost);
                    dist[i] = d;
                }
            }
            for (int y = h - 1; y >= 0; y--)
            {
                int row = y * w;
                for (int x = w - 1; x >= 0; x--)
                {
                    int i = row + x;
                    if (dist[i] == 0f) continue;
                    float d = dist[i];
                    if (y < h - 1)
                    {
                        if (x < w - 1) d = Mathf.Min(d, dist[i + w + 1] + 1.4142135f);
                        d = Mathf.Min(d, dist[i + w] + OrthogonalCost);
                        if (x > 0) d = Mathf.Min(d, dist[i + w - 1] + 1.4142135f);
                    }
                    if (x < w - 1) d = Mathf.Min(d, dist[i + 1] + OrthogonalCost);
                    dist[i] = d;
                }
            }
            return dist;
        }

        // ---------------------------------------------------------------------------------------------
        // Carve
        // ---------------------------------------------------------------------------------------------

        public struct CarveStats
        {
            public int MeshesCarved;
            public int MeshesUnreadable;
            public int MeshesRefined;
            public int TrianglesSplit;
            public int VerticesAdded;
            public int VerticesMoved;
            /// <summary>Deepest a vertex was cut, in world units.</summary>
            public float DeepestCut;
            /// <summary>Tallest a vertex was raised, in world units.</summary>
            public float TallestFill;
            /// <summary>Levelled height, in world units.</summary>
            public float ShelfDepth;
            /// <summary>Longest edge of a triangle lying wholly inside the flat region, after carving.</summary>
            public float CoarsestFlatEdge;
            /// <summary>Vertex count of the mesh that measurement came from.</summary>
            public int MeasuredMeshVertices;
            /// <summary>Vertices that wanted to come up further than <see cref="CarveOptions.MaxRise"/>.</summary>
            public int RiseClamped;
            /// <summary>Largest part of a rise that was held back by the clamp, in world units.</summary>
            public float WorstUnreached;
            /// <summary>Vertices that took part in smoothing.</summary>
            public int Smoothed;
        }

        /// <summary>
        /// Carve one asteroid so it sits level under the city.
        ///
        /// Every mesh filter and mesh collider under the asteroid is carved from its original mesh: each
        /// vertex within reach of the footprint is moved vertically to the shared shelf height, and the
        /// move falls off smoothly over the blend ring. The originals are kept on the asteroid's
        /// <see cref="AsteroidCarveRecord"/>, so carving again starts from them rather than from an
        /// earlier result.
        /// </summary>
        /// <param name="asteroid">The asteroid root.</param>
        /// <param name="floorPlane">The floor plane the footprint hulls were measured in.</param>
        /// <param name="shape">From <see cref="ReadCityShape"/>.</param>
        /// <param name="mask">From <see cref="FootprintMask.Build"/>.</param>
        public static CarveStats Carve(
            Transform asteroid,
            Transform floorPlane,
            CityShape shape,
            FootprintMask mask,
            CarveOptions options)
        {
            var stats = new CarveStats();
            // An empty mask would report float.MaxValue for every point, so carving stops early
            // and returns zeroed stats.
            if (asteroid == null || floorPlane == null || shape == null || shape.IsEmpty || mask == null || mask.InsideCells == 0)
                return stats;

            // The shelf sits at least SinkBelowFloor below the floor plane; with AutoDepth it goes down to
            // the city's lowest point less DepthClearance when that is lower.
            float shelf = -Mathf.Abs(options.SinkBelowFloor);
            // LowestY stays at float.MaxValue only when no block had geometry; the check keeps
            // that sentinel out of the shelf height.
            if (options.AutoDepth && shape.LowestY < float.MaxValue)
                shelf = Mathf.Min(shelf, shape.LowestY - options.DepthClearance);
            stats.ShelfDepth = shelf;
            float margin = Mathf.Max(0f, options.SkirtMargin);
            // A floor on the blend width keeps the smoothstep division in CarveOne from dividing
            // by zero.
            float blend = Mathf.Max(0.0001f, options.BlendWidth);
            float zoneOuter = margin + blend;

            var record = asteroid.GetComponent<AsteroidCarveRecord>();
            if (record == null) record = asteroid.gameObject.AddComponent<AsteroidCarveRecord>();

            var filters = asteroid.GetComponentsInChildren<MeshFilter>(true);
            var colliders = asteroid.GetComponentsInChildren<MeshCollider>(true);
            // One carved copy per shared source mesh, so every renderer and collider using it gets the same result.
            var carvedFor = new Dictionary<Mesh, Mesh>();

            // When the asteroid's origin lies well below the shelf, vertices below that origin are its
            // far side and are left alone.
            var origin = floorPlane.InverseTransformPoint(asteroid.position);
            float farSideY = origin.y < shelf - 1f ? origin.y : float.NegativeInfinity;

            // The densest mesh under this asteroid sets the scale each mesh's refinement target is
            // measured against.
            int densestVerts = 1;
            // Originals on the record are used first, so a repeat carve measures density from the
            // authored meshes, not from refined copies.
            foreach (var filter in filters)
            {
                var source = record.OriginalFor(filter, null) ?? filter.sharedMesh;
                if (source != null) densestVerts = Mathf.Max(densestVerts, source.vertexCount);
            }

            for (int i = 0; i < filters.Length; i++)
            {
                var filter = filters[i];
                // Carving again restarts from the recorded original, so repeated carves do not
                // compound.
                var source = record.OriginalFor(filter, null);
                if (source == null) source = filter.sharedMesh;
                var mesh = CarveOne(source, filter.transform, floorPlane, mask, options, shelf, margin, zoneOuter, farSideY, densestVerts, carvedFor, ref stats);
                if (mesh == null) continue;
                record.Add(filter, null, source, mesh);
                filter.sharedMesh = mesh;
            }

            for (int i = 0; i < colliders.Length; i++)
            {
                var collider = colliders[i];
                var source = record.OriginalFor(null, collider);
                if (source == null) source = collider.sharedMesh;
                var mesh = CarveOne(source, collider.transform, floorPlane, mask, options, shelf, margin, zoneOuter, farSideY, densestVerts, carvedFor, ref stats);
                if (mesh == null) continue;
                record.Add(null, collider, source, mesh);
                collider.sharedMesh = mesh;
            }

            return stats;
        }

        private static Mesh CarveOne(
            Mesh source, Transform owner, Transform floorPlane, FootprintMask mask, CarveOptions options,
            float shelf, float flatOut, float zeroOut, float farSideY, int densestVerts,
            Dictionary<Mesh, Mesh> carvedFor, ref CarveStats stats)
        {
            if (source == null || owner == null) return null;
            // A source mesh shared by several filters or colliders is carved once, and the later
            // owners receive the same carved instance.
            if (carvedFor.TryGetValue(source, out var existing)) return existing;

            if (!source.isReadable)
            {
                stats.MeshesUnreadable++;
                Debug.LogWarning("[AsteroidMeshCarver] '" + source.name + "' is not readable — tick "
                    + "Read/Write Enabled on its model importer, or this LOD keeps its original bumpy "
                    + "shape while the others are flattened.");
                return null;
            }

            // The carve works on a copy, leaving the source intact for Restore and for a later
            // carve.
            var mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = source.name + " (carved)";

            var toFloor = floorPlane.worldToLocalMatrix * owner.localToWorldMatrix;
            var toOwner = toFloor.inverse;

            // Meshes coarser than the densest one are refined to a proportionally longer edge, so a
            // coarse LOD is not split down to the same size as the detailed one.
            if (options.RefineMesh)
            {
                // Ratios below 1 are raised to 1 by the line after, so the densest mesh uses
                // TargetEdge itself and no mesh is refined finer than it.
                float densityRatio = (float)densestVerts / Mathf.Max(1, source.vertexCount);
                // Density scales the edge by the square root of the vertex ratio, as vertex count
                // grows with area. Example: densest 40000 verts, this mesh 10000, TargetEdge 6
                // gives 6 × √4 = 12.
                float targetEdge = Mathf.Max(0.5f, options.TargetEdge) * Mathf.Sqrt(Mathf.Max(1f, densityRatio));
                // The refine zone reaches past the blend edge by at least two target edges or two
                // mask cells, so triangles straddling the outer edge are also split.
                float rangeForBudget = Mathf.Max(2f * targetEdge, options.MaskCellSize * 2f);
                Refine(mesh, toFloor, mask, zeroOut + rangeForBudget, targetEdge, Mathf.Max(0, options.MaxRefineLevels), ref stats);
            }

            var ownerPos = mesh.vertices;
            var floorPos = new Vector3[ownerPos.Length];
            for (int i = 0; i < ownerPos.Length; i++)
                floorPos[i] = toFloor.MultiplyPoint3x4(ownerPos[i]);

            var levelSet = new bool[ownerPos.Length];
            var moved = new bool[ownerPos.Length];
            int movedCount = 0;

            for (int i = 0; i < ownerPos.Length; i++)
            {
                var p = floorPos[i];
                // Vertices outside the mask grid are skipped before any lookup, since Distance
                // clamps to the edge cell and would report the border value for points far away.
                if (p.x < mask.GridMin.x || p.x > mask.GridMax.x
                    || p.z < mask.GridMin.y || p.z > mask.GridMax.y) continue;

                // Positive means the vertex lies below the shelf and would be raised; negative
                // means it is cut down.
                float deltaUp = shelf - p.y;
                if (Mathf.Abs(deltaUp) > options.VerticalReach) continue;
                // farSideY is negative infinity unless the asteroid origin sits more than 1 unit
                // below the shelf, so this test only skips vertices in that case.
                if (p.y < farSideY) continue;
                if (deltaUp > 0f && !options.FillDips) continue;

                float distance = mask.Distance(new Vector2(p.x, p.z));
                if (distance >= zeroOut) continue;

                // Inside flatOut the full move applies; between flatOut and zeroOut it eases from
                // 1 to 0 along a smoothstep. Example: flatOut 12, zeroOut 57, distance 34.5 is
                // halfway, giving weight 0.5.
                float weight = distance <= flatOut
                    ? 1f
                    : 1f - Mathf.SmoothStep(0f, 1f, (distance - flatOut) / (zeroOut - flatOut));
                if (weight <= 0.0001f) continue;

                float deltaY = deltaUp * weight;
                // The clamp applies to upward moves only; cuts are never limited.
                if (options.MaxRise > 0f && deltaY > options.MaxRise)
                {
                    stats.RiseClamped++;
                    stats.WorstUnreached = Mathf.Max(stats.WorstUnreached, deltaY - options.MaxRise);
                    deltaY = options.MaxRise;
                }
                if (deltaY < 0f) stats.DeepestCut = Mathf.Max(stats.DeepestCut, -deltaY);
                else stats.TallestFill = Mathf.Max(stats.TallestFill, deltaY);

                // Vertices in the blend ring are the ones smoothed afterwards.
                levelSet[i] = weight < 0.999f;

                p.y += deltaY;
                floorPos[i] = p;
                ownerPos[i] = toOwner.MultiplyPoint3x4(p);
                moved[i] = true;
                movedCount++;
            }

            if (movedCount == 0)
            {
                // A copy with no moved vertex is destroyed at once and null is returned, so the
                // owner keeps its original mesh and no record entry is added.
                UnityEngine.Object.DestroyImmediate(mesh);
                return null;
            }

            // Smooth only the blend ring; the levelled interior stays exactly level.
            if (options.SmoothPasses > 0)
            {
                int changed = SmoothBandHeights(mesh, floorPos, levelSet, options.SmoothPasses,
                    Mathf.Clamp01(options.SmoothStrength));
                if (changed > 0)
                {
                    for (int v = 0; v < ownerPos.Length; v++)
                        if (levelSet[v]) ownerPos[v] = toOwner.MultiplyPoint3x4(floorPos[v]);
                    stats.Smoothed += changed;
                }
            }

            mesh.vertices = ownerPos;

            // This must come after the new positions are assigned, since the face normals are read
            // from mesh.vertices.
            RecalculateMovedNormals(mesh, moved);

            // Only re-derived if the mesh shipped tangents.
            var tangents = mesh.tangents;
            if (tangents != null && tangents.Length == ownerPos.Length)
                mesh.RecalculateTangents();

            mesh.RecalculateBounds();

            // Measured only on the largest carved mesh so far.
            if (mesh.vertexCount >= stats.MeasuredMeshVertices)
            {
                stats.MeasuredMeshVertices = mesh.vertexCount;
                stats.CoarsestFlatEdge = MeasureFlatEdges(mesh, floorPos, mask, flatOut);
            }

            stats.MeshesCarved++;
            stats.VerticesMoved += movedCount;
            carvedFor[source] = mesh;
            return mesh;
        }
    }
}

/*
 * Builds a plain-text report for one generated city-on-asteroid instance. It writes a header with
 * the local and UTC time, the engine version, an optional screenshot path and the tester's note.
 * Then come the automatic checks, the recipe, the surface sampled at the site, the city's shape,
 * the carve statistics, a fresh measurement of the rock against the city floor, listings of the
 * meshes and transforms, and the tail of the client log. Build calls MeasureFloor once and passes
 * the result to AppendVerdicts, so the checks and the floor section report the same numbers. If
 * the instance or its root is gone, only the header, the note and the log tail are written.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using VelteDor.Client.Core;

namespace VelteDor.Client.Gameplay
{
    // Writes down as numbers what the tester would otherwise have to read off a screenshot: the
    // surface measured at the site, what the carve reported, and how the rock now sits against the
    // city floor. Captured after the carve, so it carries both. It only reads sharedMesh and never
    // assigns a mesh back.
    public static class CityAsteroidReport
    {
        const int LogTailLines = 200;

        /// <summary>
        /// Returns the whole report as one string. buildMilliseconds is printed unchanged as
        /// buildMs, and a null or empty screenshotPath leaves out the screenshot line.
        /// </summary>
        public static string Build(CityAsteroidInstance instance, string note, long buildMilliseconds, string screenshotPath = null)
        {
            // Every number goes through the invariant culture, so "0.###" always prints a dot as
            // the decimal separator whatever the machine's locale is.
            var ci = CultureInfo.InvariantCulture;
            // The 8 KB is only the starting capacity; the builder grows if the log tail or the
            // mesh listing is longer.
            var sb = new StringBuilder(8 * 1024);

            sb.AppendLine("# CITY ASTEROID — MARKED ERRONEOUS");
            sb.AppendLine("# Written by the in-game Review button (CityAsteroidTestHarness).");
            sb.AppendLine($"# {DateTime.Now:yyyy-MM-dd HH:mm:ss} local / " +
                          $"{DateTime.UtcNow:HH:mm:ss} UTC");
            sb.AppendLine($"# Unity {Application.unityVersion} on {Application.platform}");
            if (!string.IsNullOrEmpty(screenshotPath))
            {
                sb.AppendLine("# Screenshot of what the tester was looking at: " + screenshotPath);
            }
            sb.AppendLine();

            // A note that is only whitespace is skipped, and a kept note is trimmed, so the
            // section never appears empty.
            if (!string.IsNullOrWhiteSpace(note))
            {
                sb.AppendLine("[what the tester saw]");
                sb.AppendLine(note.Trim());
                sb.AppendLine();
            }

            // The log tail is still appended on this early exit, because the log may explain why
            // the generation was cleared.
            if (instance == null || instance.Root == null)
            {
                sb.AppendLine("No live generation to report — it was cleared before Review was pressed.");
                AppendLogTail(sb);
                return sb.ToString();
            }

            var def = instance.Definition;
            // The floor is measured before the verdicts are written because AppendVerdicts reads
            // it, and the later "as it actually is now" section prints the same result.
            var floor = MeasureFloor(instance);

            AppendVerdicts(sb, instance, floor, ci);

            sb.AppendLine("[recipe — reproduces this exact rock and city]");
            sb.AppendLine($"id               = {def.Id}");
            // The prefab index is zero-based but printed one-based: index 0 prints Asteroid1.
            sb.AppendLine($"asteroidPrefab   = Asteroid{def.AsteroidPrefabIndex + 1}");
            sb.AppendLine($"visualScale      = {def.VisualScale.ToString("0.###", ci)}");
            sb.AppendLine($"asteroidRotation = {Fmt(def.AsteroidRotation.eulerAngles, ci)}");
            sb.AppendLine($"citySeed         = {def.CitySeed}");
            sb.AppendLine($"siteAzimuth      = {def.SiteAzimuth.ToString("0.###", ci)}");
            sb.AppendLine($"siteElevation    = {def.SiteElevation.ToString("0.###", ci)}");
            sb.AppendLine($"cityYaw          = {def.CityYaw.ToString("0.###", ci)}");
            sb.AppendLine($"autoPickSite     = {def.AutoPickSite}   " +
                          "(false = the angles above were chosen by the scan)");
            sb.AppendLine($"worldRadius      = {instance.WorldRadius.ToString("0.##", ci)}");
            sb.AppendLine($"buildMs          = {buildMilliseconds}");
            sb.AppendLine();

            sb.AppendLine("[surface the build measured at that site]");
            var surface = instance.Surface;
            var scale = def.VisualScale;
            // Height, roughness, lump and hollow are multiplied by VisualScale before printing;
            // tilt, coverage and the normal are not. For example, Height 1.2 at scale 200 prints
            // 240, and Coverage 0.873 prints 87.3%.
            if (surface.Valid)
            {
                sb.AppendLine($"level            = {(surface.Height * scale).ToString("0.##", ci)}" +
                              "   (from the rock's centre)");
                sb.AppendLine($"roughness        = {(surface.Roughness * scale).ToString("0.##", ci)}" +
                              "   (p90-p10 of the patch)");
                sb.AppendLine($"worstLumpAbove   = {(surface.MaxAbove * scale).ToString("0.##", ci)}");
                sb.AppendLine($"worstHollowBelow = {(surface.MaxBelow * scale).ToString("0.##", ci)}");
                sb.AppendLine($"coverage         = {(surface.Coverage * 100f).ToString("0.#", ci)}" +
                              "%   (share of the patch with rock under it — under 100 means holes)");
                sb.AppendLine($"patchSamples     = {surface.Samples}   (heightfield cells with surface over them)");
                sb.AppendLine($"tiltDegrees      = {surface.TiltDegrees.ToString("0.##", ci)}" +
                              (surface.TiltClamped ? "   CLAMPED — the fit wanted to lean further" : string.Empty));
                sb.AppendLine($"normalLocal      = {Fmt(surface.NormalLocal, ci)}");
            }
            else
            {
                sb.AppendLine("INVALID — the site sampler returned nothing, so the platform was never");
                sb.AppendLine("referenced to the rock at all.");
            }
            sb.AppendLine();

            sb.AppendLine("[city]");
            sb.AppendLine($"blocks           = {instance.BlockCount}");
            sb.AppendLine($"footprint        = {(instance.FootprintExtents.x * 2f).ToString("0.#", ci)} x " +
                          $"{(instance.FootprintExtents.y * 2f).ToString("0.#", ci)}");

            // The city shape is read only when both the blocks and the platform exist. With no
            // shape, or an empty one, the section keeps just the block count and footprint, and
            // the blank line still follows.
            var shape = instance.CityBlocks != null && instance.Platform != null
                ? AsteroidMeshCarver.ReadCityShape(instance.CityBlocks, instance.Platform.transform)
                : null;
            if (shape != null && !shape.IsEmpty)
            {
                sb.AppendLine($"skirtBlocks      = {shape.SkirtBlockCount}");
                sb.AppendLine("skirtVariants    = " + shape.DescribeSkirt());
                // The outline is the 2D extent of the shape's Min and Max. The footprint line
                // above instead doubles FootprintExtents.
                sb.AppendLine($"outline          = {(shape.Max.x - shape.Min.x).ToString("0.#", ci)} x " +
                              $"{(shape.Max.y - shape.Min.y).ToString("0.#", ci)}");
                sb.AppendLine($"hangsBelowFloor  = {shape.LowestY.ToString("0.##", ci)}" +
                              "   (skirt underside, negative)");
                sb.AppendLine($"tallestBlock     = {shape.HighestY.ToString("0.##", ci)}");
                sb.AppendLine($"blocksNoGeometry = {shape.BlocksWithoutGeometry}");
            }
            sb.AppendLine();

            sb.AppendLine("[what the carve reported]");
            var carve = instance.CarveStats;
            sb.AppendLine($"meshesCarved     = {carve.MeshesCarved}");
            sb.AppendLine($"meshesUnreadable = {carve.MeshesUnreadable}");
            sb.AppendLine($"meshesRefined    = {carve.MeshesRefined}  (+{carve.VerticesAdded} verts, " +
                          $"{carve.TrianglesSplit} tris split)");
            sb.AppendLine($"verticesMoved    = {carve.VerticesMoved}");
            sb.AppendLine($"deepestCut       = {carve.DeepestCut.ToString("0.##", ci)}");
            sb.AppendLine($"tallestFill      = {carve.TallestFill.ToString("0.##", ci)}");
            sb.AppendLine($"shelfDepth       = {carve.ShelfDepth.ToString("0.##", ci)}" +
                          "   (under the city floor)");
            // The clamped vertex count is printed together with the largest shortfall among those
            // vertices.
            sb.AppendLine($"riseClamped      = {carve.RiseClamped}  (worst {carve.WorstUnreached.ToString("0.##", ci)} short)");
            sb.AppendLine($"smoothedVerts    = {carve.Smoothed}");
            sb.AppendLine($"coarsestFlatEdge = {carve.CoarsestFlatEdge.ToString("0.##", ci)}" +
                          $"  (on the {carve.MeasuredMeshVertices}-vertex mesh)");
            sb.AppendLine();

            sb.AppendLine("[the rock as it actually is now, measured against the city floor]");
            if (floor.Measured)
            {
                sb.AppendLine($"meshVertices     = {floor.MeshVertices}");
                sb.AppendLine($"samplesUnderCity = {floor.SamplesUnderCity}");
                sb.AppendLine($"highestRock      = {floor.HighestRock.ToString("0.##", ci)}" +
                              "   (above the floor plane: anything positive pokes through the plaza)");
                // LowestRock holds a positive depth, so it is negated here: rock reaching 12 below
                // the floor prints -12.
                sb.AppendLine($"lowestRock       = {(-floor.LowestRock).ToString("0.##", ci)}" +
                              "   (below the floor plane)");
                sb.AppendLine($"meanRock         = {floor.MeanRock.ToString("0.##", ci)}");
                sb.AppendLine($"percentAbove     = {floor.PercentAboveFloor.ToString("0.#", ci)}");
                sb.AppendLine($"shelfSpread      = {floor.ShelfSpread.ToString("0.##", ci)}" +
                              "   (0 would be dead flat; this is how level the shelf came out)");
            }
            else
            {
                sb.AppendLine("NOT MEASURED — no readable mesh on the rock, or no vertices land under");
                sb.AppendLine("the city at all. The second case means the city is not over the rock.");
            }
            sb.AppendLine();

            // These listings and the log tail close the report in a fixed order after the measured
            // sections.
            AppendRockMeshes(sb, instance);
            AppendTransforms(sb, instance, ci);
            AppendLogTail(sb);

            return sb.ToString();
        }

        /// <summary>
        /// Collects one message per tripped check, in the order written, then prints them numbered
        /// from 1. Thresholds are absolute values in the same units as the floor and carve numbers.
        /// </summary>
        static void AppendVerdicts(StringBuilder sb, CityAsteroidInstance instance,
            FloorCheck floor, CultureInfo ci)
        {
            var problems = new System.Collections.Generic.List<string>();
            var s = instance.CarveStats;
            var surface = instance.Surface;

            // Each count or threshold below is tested on its own, so one report can list several
            // problems.
            if (s.MeshesUnreadable > 0)
            {
                problems.Add($"{s.MeshesUnreadable} of the rock's meshes are not Read/Write enabled, " +
                             "so they kept their original shape while the rest were carved.");
            }
            if (s.MeshesCarved == 0)
            {
                problems.Add("NOTHING WAS CARVED — the rock is untouched under the city.");
            }
            if (s.RiseClamped > 0)
            {
                problems.Add($"RISE LIMITED on {s.RiseClamped} vertices (worst " +
                             $"{s.WorstUnreached.ToString("0.#", ci)} short). The platform sits above the " +
                             "local surface; the site level is wrong, not the carve.");
            }
            // The three surface checks form an else-if chain, so at most one of them is reported.
            // An invalid surface hides a clamped tilt, and a clamped tilt hides low coverage.
            if (!surface.Valid)
            {
                problems.Add("The site sampler never returned a valid surface — only " +
                             $"{(surface.Coverage * 100f).ToString("0.#", ci)}% of the patch had any rock " +
                             "under it. The platform was placed blind.");
            }
            else if (surface.TiltClamped)
            {
                problems.Add("The fitted surface leaned further than a real one can and had to be " +
                             "clamped — the patch is too broken to measure.");
            }
            else if (surface.Coverage < 0.95f)
            {
                problems.Add("HOLES UNDER THE CITY: only " +
                             $"{(surface.Coverage * 100f).ToString("0.#", ci)}% of the patch has rock under " +
                             "it. The rest is open space the city's edge hangs over.");
            }
            // MeasureFloor sets Measured before it counts samples. A measured result can therefore
            // still have zero samples, and that reaches the first check here.
            if (floor.Measured)
            {
                if (floor.SamplesUnderCity == 0)
                {
                    problems.Add("NO ROCK UNDER THE CITY at all — it is hanging over empty space.");
                }
                // Up to 0.5 above the floor is tolerated; 0.6 is reported as rock through the
                // plaza.
                if (floor.HighestRock > 0.5f)
                {
                    problems.Add("ROCK THROUGH THE PLAZA: up to " +
                                 $"{floor.HighestRock.ToString("0.#", ci)} above the floor, over " +
                                 $"{floor.PercentAboveFloor.ToString("0.#", ci)}% of the sampled area.");
                }
                // A spread over 8 between the highest and lowest counted vertex means the shelf
                // did not come out flat.
                if (floor.ShelfSpread > 8f)
                {
                    problems.Add("THE SHELF IS NOT FLAT: " +
                                 $"{floor.ShelfSpread.ToString("0.#", ci)} between its highest and lowest " +
                                 "point under the city.");
                }
                // Abs makes the intended gap positive whatever sign ShelfDepth is stored with.
                // ShelfDepth -3 gives a designed gap of 3, which is flagged only when the rock
                // drops more than 13 below the floor.
                var designedGap = Mathf.Abs(s.ShelfDepth);
                if (floor.LowestRock > designedGap + 10f)
                {
                    problems.Add($"GAP UNDER THE CITY: the rock drops to " +
                                 $"{floor.LowestRock.ToString("0.#", ci)} below the floor where " +
                                 $"{designedGap.ToString("0.#", ci)} was intended.");
                }
            }
            // More than 20 of raised ground is reported as a placement fault, not as a carve
            // fault.
            if (s.TallestFill > 20f)
            {
                problems.Add($"BIG FILL: {s.TallestFill.ToString("0.#", ci)} of ground was raised. " +
                             "A carve that has to lift this much is a placement fault.");
            }
            // A flat-area triangle edge longer than 10 is reported as too coarse to follow the
            // outline.
            if (s.CoarsestFlatEdge > 10f)
            {
                problems.Add("COARSE SHELF: triangles up to " +
                             $"{s.CoarsestFlatEdge.ToString("0.#", ci)} across remain in the flat area, " +
                             "so its edge cannot follow the city outline.");
            }

            sb.AppendLine("[automatic checks]");
            if (problems.Count == 0)
            {
                sb.AppendLine("None tripped. Whatever is wrong is not one of the known failure modes —");
                sb.AppendLine("the screenshot and the tester's note are the evidence.");
            }
            else
            {
                for (var i = 0; i < problems.Count; i++)
                {
                    // Each problem is written as " 1. text", with a leading space and one-based
                    // numbering.
                    sb.Append(' ').Append(i + 1).Append(". ").AppendLine(problems[i]);
                }
            }
            sb.AppendLine();
        }

        /// <summary>
        /// The default value (Measured false, all numbers zero) is what MeasureFloor returns on
        /// each early exit.
        /// </summary>
        public struct FloorCheck
        {
            /// False when the rock had no readable vertices to measure against.
            public bool Measured;
            /// <summary>
            /// Vertex count of the largest readable mesh, the one whose vertices are sampled.
            /// </summary>
            public int MeshVertices;
            /// Rock vertices of the largest mesh, tested in the platform's frame.
            public int SamplesUnderCity;
            /// Rock above the floor plane inside the footprint: metres.
            public float HighestRock;
            /// How far the rock sits BELOW the floor plane at its lowest: metres.
            public float LowestRock;
            /// <summary>
            /// Average floor-relative height of the counted vertices; positive means that, on
            /// average, they sit above the floor plane.
            /// </summary>
            public float MeanRock;
            /// Share of samples with rock protruding above the floor plane: 0..100.
            public float PercentAboveFloor;
            /// Spread of floor-relative height down the shelf. The designed answer is 0.
            public float ShelfSpread;
        }

        /// <summary>
        /// Measures the rock's own surface against the piece of it the city actually sits on, in the
        /// platform's frame.
        /// </summary>
        public static FloorCheck MeasureFloor(CityAsteroidInstance instance)
        {
            // Returned unchanged by every early exit below, so callers see Measured false.
            var result = new FloorCheck();
            if (instance?.Asteroid == null || instance.Platform == null || instance.CityBlocks == null)
            {
                return result;
            }

            // The city shape is read in the platform's frame, which is also the frame the vertices
            // are moved into below.
            var shape = AsteroidMeshCarver.ReadCityShape(instance.CityBlocks, instance.Platform.transform);
            if (shape.IsEmpty)
            {
                return result;
            }
            // The footprint mask is built with the default carve options. Its margin argument is
            // SkirtMargin plus BlendWidth, and the skirt outset is passed separately.
            var options = AsteroidMeshCarver.CarveOptions.Default;
            var footprint = AsteroidMeshCarver.FootprintMask.Build(
                shape, options.MaskCellSize, options.SkirtMargin + options.BlendWidth, options.SkirtOutset);
            // A mask with no inside cells gives nothing to measure against, so Measured stays
            // false.
            if (footprint.InsideCells == 0)
            {
                return result;
            }

            // The largest readable mesh is taken as the ground.
            Mesh largest = null;
            Transform largestTransform = null;
            // Inactive children are included. Meshes that are null or not readable are skipped,
            // and on equal vertex counts the first one found is kept.
            foreach (var filter in instance.Asteroid.GetComponentsInChildren<MeshFilter>(true))
            {
                var m = filter.sharedMesh;
                if (m == null || !m.isReadable)
                {
                    continue;
                }
                if (largest == null || m.vertexCount > largest.vertexCount)
                {
                    largest = m;
                    largestTransform = filter.transform;
                }
            }
            // When no child has a readable mesh, the result stays unmeasured.
            if (largest == null || largestTransform == null)
            {
                return result;
            }

            // Measured is set before sampling, so a rock that is readable but not under the city
            // reports Measured true with SamplesUnderCity 0.
            result.Measured = true;
            result.MeshVertices = largest.vertexCount;
            // Composes mesh-local to world to platform-local in one matrix. In that frame y is the
            // height above the city floor, and x and z are positions on it.
            var toPlatform = instance.Platform.transform.worldToLocalMatrix
                             * largestTransform.localToWorldMatrix;
            // The vertex array is fetched once, outside the loop, and read from there.
            var vertices = largest.vertices;
            // These sentinels are replaced by the first counted sample. When no sample is counted
            // they are never used, because of the return below.
            var high = float.MinValue;
            var low = float.MaxValue;
            var sum = 0f;
            var samples = 0;
            var above = 0;
            for (var i = 0; i < vertices.Length; i++)
            {
                var v = toPlatform.MultiplyPoint3x4(vertices[i]);
                // Only the horizontal position is tested against the mask; vertices farther than
                // SkirtMargin from the footprint are skipped.
                var distance = footprint.Distance(new Vector2(v.x, v.z));
                // Only vertices within the skirt margin of the footprint count.
                if (distance > options.SkirtMargin)
                {
                    continue;
                }
                // Keeps only the near surface. With WorldRadius 400, anything below y = -200 in
                // the platform frame is not counted, even when it lies within the footprint's
                // horizontal reach.
                if (v.y < -instance.WorldRadius * 0.5f)
                {
                    continue;
                }
                samples++;
                sum += v.y;
                if (v.y > high)
                {
                    high = v.y;
                }
                if (v.y < low)
                {
                    low = v.y;
                }
                // Counts strictly positive heights only, so a vertex exactly on the floor plane is
                // not counted as above it.
                if (v.y > 0f)
                {
                    above++;
                }
            }
            result.SamplesUnderCity = samples;
            // Zero samples returns with the height fields still zero, which also avoids dividing
            // by zero below.
            if (samples == 0)
            {
                return result;
            }
            result.HighestRock = high;
            // Stored as a positive depth: low -12 gives 12. If every sample is above the floor,
            // low is positive and LowestRock comes out negative.
            result.LowestRock = -low;
            result.MeanRock = sum / samples;
            // For example, 30 vertices above the floor out of 120 samples gives 25.
            result.PercentAboveFloor = 100f * above / samples;
            // The full vertical range of the counted vertices: a high of 0.4 and a low of -6 give
            // a spread of 6.4.
            result.ShelfSpread = high - low;
            return result;
        }

        /// <summary>
        /// Lists every MeshFilter and MeshCollider under the asteroid, inactive ones included, and
        /// shows whether each mesh is readable. A missing mesh prints NO MESH instead of its
        /// details.
        /// </summary>
        static void AppendRockMeshes(StringBuilder sb, CityAsteroidInstance instance)
        {
            sb.AppendLine("[rock meshes]");
            foreach (var filter in instance.Asteroid.GetComponentsInChildren<MeshFilter>(true))
            {
                var m = filter.sharedMesh;
                sb.AppendLine(m == null
                    ? $"  {filter.name}: NO MESH"
                    : $"  {filter.name}: {m.name}, {m.vertexCount} verts, " +
                      $"readable={m.isReadable}, submeshes={m.subMeshCount}");
            }
            foreach (var col in instance.Asteroid.GetComponentsInChildren<MeshCollider>(true))
            {
                var m = col.sharedMesh;
                sb.AppendLine(m == null
                    ? $"  {col.name} (collider): NO MESH"
                    : $"  {col.name} (collider): {m.name}, {m.vertexCount} verts, " +
                      $"readable={m.isReadable}, enabled={col.enabled}");
            }
            // The carve record is looked up on the asteroid's own object only, not on its
            // children.
            var record = instance.Asteroid.GetComponent<AsteroidCarveRecord>();
            sb.AppendLine("  carve record: " +
                          (record == null ? "none" : record.Count + " entries"));
            sb.AppendLine();
        }

        /// <summary>
        /// Positions and angles are local to each transform's parent, except for the root and the
        /// ship, which are printed in world space. Only the x component of the asteroid's scale is
        /// printed.
        /// </summary>
        static void AppendTransforms(StringBuilder sb, CityAsteroidInstance instance, CultureInfo ci)
        {
            sb.AppendLine("[transforms]");
            sb.AppendLine($"  root      pos {Fmt(instance.Root.position, ci)}");
            sb.AppendLine($"  asteroid  local pos {Fmt(instance.Asteroid.localPosition, ci)} " +
                          $"euler {Fmt(instance.Asteroid.localEulerAngles, ci)} " +
                          $"scale {instance.Asteroid.localScale.x.ToString("0.##", ci)}");
            if (instance.Platform != null)
            {
                sb.AppendLine($"  platform  local pos {Fmt(instance.Platform.transform.localPosition, ci)} " +
                              $"euler {Fmt(instance.Platform.transform.localEulerAngles, ci)}");
                // The magnitude of the platform's local position is printed next to WorldRadius
                // for comparison.
                sb.AppendLine($"  platform  distance from rock centre " +
                              $"{instance.Platform.transform.localPosition.magnitude.ToString("0.##", ci)} " +
                              $"of a {instance.WorldRadius.ToString("0.##", ci)} radius");
            }
            if (instance.CityBlocks != null)
            {
                sb.AppendLine($"  city      local pos {Fmt(instance.CityBlocks.localPosition, ci)} " +
                              $"children {instance.CityBlocks.childCount}");
            }
            // When LocalShipRoot is null, "(none)" is printed instead of a ship position.
            var ship = LocalShipUtility.LocalShipRoot;
            sb.AppendLine(ship != null
                ? $"  ship      pos {Fmt(ship.position, ci)}, " +
                  $"{Vector3.Distance(ship.position, instance.Root.position).ToString("0.#", ci)} " +
                  "from the rock's centre"
                : "  ship      (none)");
            sb.AppendLine();
        }

        /// <summary>
        /// If the capture throws, the exception message is written in place of the log and the
        /// report still completes.
        /// </summary>
        static void AppendLogTail(StringBuilder sb)
        {
            sb.AppendLine($"[client log, last {LogTailLines} lines]");
            string log;
            try
            {
                log = ClientLogBuffer.Capture();
            }
            catch (Exception ex)
            {
                sb.AppendLine("  (log capture failed: " + ex.Message + ")");
                return;
            }
            // The log is split on '\n', and TrimEnd then strips any trailing '\r', so CRLF logs
            // produce no stray characters.
            var lines = log.Split('\n');
            for (var i = Mathf.Max(0, lines.Length - LogTailLines); i < lines.Length; i++)
            {
                sb.AppendLine(lines[i].TrimEnd());
            }
        }

        /// <summary>
        /// Prints x, y and z with up to two decimals, separated by commas, in the given culture.
        /// </summary>
        static string Fmt(Vector3 v, CultureInfo ci)
        {
            return $"{v.x.ToString("0.##", ci)}, {v.y.ToString("0.##", ci)}, {v.z.ToString("0.##", ci)}";
        }
    }
}

using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Measures the plane a landed base sits on, directly from an asteroid's mesh.
    ///
    /// Per site: gather the triangles around the radial, project the footprint into the plane
    /// tangent there, and fit
    ///     height = A*x + B*y + C
    /// by least squares. The fit and its residuals are expressed in the local frame, and a
    /// reading with too little coverage is refused instead of returned as valid.
    ///
    /// Every height is a distance along the radial from the asteroid centre.
    /// </summary>
    public static class AsteroidSurfaceSampler
    {
        /// <summary>
        /// Steepest slope kept for a fitted plane; steeper fits are clamped to this limit.
        /// </summary>
        private const float MaxTiltDegrees = 35f;

        /// <summary>
        /// Below this much of the footprint covered by terrain triangles, the "surface" is mostly
        /// outside the body. Refuse.
        /// </summary>
        private const float MinCoverage = 0.35f;

        // Scratch buffers reused across sites.
        private static float[] _projX;
        /// <summary>
        /// Grown only when a mesh has more vertices than any seen before, so they can be longer
        /// than the current mesh; loops bound by the vertex count, never the array length. Shared
        /// static state, so concurrent calls would overwrite each other.
        /// </summary>
        private static float[] _projY;
        private static float[] _projAlong;

        /// <summary>The asteroid's terrain mesh, or false if it cannot be measured.</summary>
        public static bool CollectDetailMesh(Transform asteroid, out Vector3[] verts, out int[] triangles)
        {
            verts = new Vector3[0];
            triangles = new int[0];
            if (asteroid == null) return false;

            // Use the readable child mesh with the most vertices.
            Mesh mesh = null;
            Transform source = null;
            int best = 0;
            foreach (MeshFilter mf in asteroid.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh m = mf.sharedMesh;
                // Strictly greater, so on a vertex-count tie the first filter found is kept;
                // unreadable meshes are skipped because reading vertices from them fails at
                // runtime.
                if (m == null || !m.isReadable || m.vertexCount <= best) continue;
                mesh = m;
                source = mf.transform;
                best = m.vertexCount;
            }
            if (mesh == null)
            {
                // Not silent: this is the asset-missing case, and it must be visible in the log.
                Debug.LogWarning(
                    $"[AsteroidSurfaceSampler] '{asteroid.name}' has no readable mesh to measure a site on " +
                    $"— tick Read/Write Enabled on its model.");
                return false;
            }

            // Vertices are brought from the mesh's own space into the asteroid's local frame.
            verts = mesh.vertices;
            Matrix4x4 toAsteroid = asteroid.worldToLocalMatrix * source.localToWorldMatrix;
            for (int i = 0; i < verts.Length; i++) verts[i] = toAsteroid.MultiplyPoint3x4(verts[i]);
            triangles = mesh.triangles;
            // Fewer than three indices cannot form a triangle, so such a mesh counts as
            // unmeasurable even though it was found.
            return verts.Length > 0 && triangles.Length >= 3;
        }

        /// <summary>Unit direction for an azimuth/elevation.</summary>
        public static Vector3 Direction(float azimuthDeg, float elevationDeg)
        {
            // Elevation is negated because a positive rotation about Unity's X axis pitches
            // forward downward; azimuth 0, elevation 0 gives +Z.
            return Quaternion.Euler(-elevationDeg, azimuthDeg, 0f) * Vector3.forward;
        }

        public struct SiteSurface
        {
            /// <summary>Every precondition held and a plane was fitted.</summary>
            public bool Valid;
            /// <summary>
            /// Height of the fitted plane at the footprint centre, as a distance along the radial.
            /// </summary>
            public float Height;
            /// <summary>Outward unit normal at the centre, local frame.</summary>
            public Vector3 NormalLocal;
            /// <summary>
            /// p90 − p10 of the residuals about the fitted plane, over all covered cells.
            /// </summary>
            public float Roughness;
            /// <summary>Largest residual ABOVE the plane — a ridge under the footprint.</summary>
            public float MaxAbove;
            /// <summary>Largest residual BELOW the plane — a pit under the footprint.</summary>
            public float MaxBelow;
            /// <summary>Fraction of grid cells covered by terrain triangles.</summary>
            public float Coverage;
            public int Samples;

            /// <summary>Tilt of the fitted plane from horizontal, degrees.</summary>
            public float TiltDegrees;
            /// <summary>True when the fit exceeded MaxTiltDegrees and its slope was clamped to it.</summary>
            public bool TiltClamped;
        }

        /// <summary>
        /// Sample the patch of the surface under a footprint.
        /// </summary>
        /// <param name="footprintRadiusLocal">Radius in LOCAL units (caller converts).</param>
        /// <param name="resolution">Grid cells across the diameter. 16 → 256 cells.</param>
        public static SiteSurface SampleSite(
            Vector3[] localVerts,
            int[] triangles,
            Vector3 dirLocal,
            float footprintRadiusLocal,
            int resolution = 16)
        {
            SiteSurface site = default;
            if (localVerts == null || localVerts.Length == 0 || triangles == null || triangles.Length < 3)
                return site;
            if (footprintRadiusLocal <= 0f) return site;

            // A zero vector stays zero after normalizing, which makes every projection zero and
            // every triangle skipped, so the site comes back invalid rather than throwing.
            dirLocal = dirLocal.normalized;
            // Clamped so the grid stays between 16 and 4096 cells; a resolution of 16 over a
            // 10-unit radius gives 1.25-unit cells.
            resolution = Mathf.Clamp(resolution, 4, 64);

            // Tangent frame. Cross with the axis least aligned with the normal — robust at every
            // azimuth, including the poles where world-up degenerates.
            Vector3 helper = Mathf.Abs(dirLocal.y) > 0.9f ? Vector3.forward : Vector3.up;
            Vector3 t1 = Vector3.Cross(dirLocal, helper).normalized;
            // t1 and t2 are orthonormal and perpendicular to dirLocal, so x, y and height below
            // form an orthonormal frame.
            Vector3 t2 = Vector3.Cross(dirLocal, t1).normalized;

            // Project every vertex once into the tangent frame.
            int v = localVerts.Length;
            if (_projX == null || _projX.Length < v)
            {
                _projX = new float[v]; _projY = new float[v]; _projAlong = new float[v];
            }
            for (int i = 0; i < v; i++)
            {
                Vector3 p = localVerts[i];
                _projX[i] = p.x * t1.x + p.y * t1.y + p.z * t1.z;
                _projY[i] = p.x * t2.x + p.y * t2.y + p.z * t2.z;
                _projAlong[i] = p.x * dirLocal.x + p.y * dirLocal.y + p.z * dirLocal.z;
            }

            int cells = resolution * resolution;
            var grid = new float[cells];
            var covered = new bool[cells];
            float cell = (2f * footprintRadiusLocal) / resolution;

            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int ia = triangles[t], ib = triangles[t + 1], ic = triangles[t + 2];

                // Skip triangles lying wholly on the far side of the centre.
                float da = _projAlong[ia], db = _projAlong[ib], dc = _projAlong[ic];
                // A triangle is kept if any vertex is on the near side; per-cell heights at or
                // below zero are dropped later.
                if (da <= 0f && db <= 0f && dc <= 0f) continue;

                float ax = _projX[ia], ay = _projY[ia];
                float bx = _projX[ib], by = _projY[ib];
                float cx = _projX[ic], cy = _projY[ic];

                float minX = Mathf.Min(ax, Mathf.Min(bx, cx));
                float maxX = Mathf.Max(ax, Mathf.Max(bx, cx));
                float minY = Mathf.Min(ay, Mathf.Min(by, cy));
                float maxY = Mathf.Max(ay, Mathf.Max(by, cy));
                if (maxX < -footprintRadiusLocal || minX > footprintRadiusLocal) continue;
                if (maxY < -footprintRadiusLocal || minY > footprintRadiusLocal) continue;

                float denom = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
                // A near-zero projected area means the triangle is seen edge-on along the radial,
                // so barycentric weights would blow up.
                if (Mathf.Abs(denom) < 1e-12f) continue; // degenerate in projection (dir on its plane)

                int i0 = Mathf.Max(0, Mathf.FloorToInt((minX + footprintRadiusLocal) / cell));
                // Ceil can reach one past the bounding box; the inside test below rejects the
                // extra cells, so this only costs a few tests.
                int i1 = Mathf.Min(resolution - 1, Mathf.CeilToInt((maxX + footprintRadiusLocal) / cell));
                int j0 = Mathf.Max(0, Mathf.FloorToInt((minY + footprintRadiusLocal) / cell));
                int j1 = Mathf.Min(resolution - 1, Mathf.CeilToInt((maxY + footprintRadiusLocal) / cell));

                float invDenom = 1f / denom;
                for (int j = j0; j <= j1; j++)
                {
                    float py = (j + 0.5f) * cell - footprintRadiusLocal;
                    for (int i = i0; i <= i1; i++)
                    {
                        float pxx = (i + 0.5f) * cell - footprintRadiusLocal;

                        // Barycentric interpolation of the radial distance.
                        float w0 = ((bx - pxx) * (cy - py) - (by - py) * (cx - pxx)) * invDenom;
                        if (w0 < 0f || w0 > 1f) continue;
                        float w1 = ((cx - pxx) * (ay - py) - (cy - py) * (ax - pxx)) * invDenom;
                        if (w1 < 0f || w1 > 1f) continue;
                        float w2 = 1f - w0 - w1;
                        if (w2 < 0f || w2 > 1f) continue;

                        float along = w0 * da + w1 * db + w2 * dc;
                        if (along <= 0f) continue;

                        int idx = j * resolution + i;
                        // Where several surfaces project onto one cell, the outermost one wins, so
                        // overhangs and back faces never lower a reading.
                        if (!covered[idx] || along > grid[idx])
                        {
                            grid[idx] = along;
                            covered[idx] = true;
                        }
                    }
                }
            }

            // Gather covered cells.
            var xs = new System.Collections.Generic.List<float>(cells);
            var ys = new System.Collections.Generic.List<float>(cells);
            var hs = new System.Collections.Generic.List<float>(cells);
            for (int j = 0; j < resolution; j++)
            {
                for (int i = 0; i < resolution; i++)
                {
                    int idx = j * resolution + i;
                    if (!covered[idx]) continue;
                    xs.Add((i + 0.5f) * cell - footprintRadiusLocal);
                    ys.Add((j + 0.5f) * cell - footprintRadiusLocal);
                    hs.Add(grid[idx]);
                }
            }

            site.Samples = hs.Count;
            site.Coverage = hs.Count / (float)cells;
            // Too little of the footprint is over terrain to fit a plane.
            if (hs.Count < 4 || site.Coverage < MinCoverage) return site;

            // Least-squares plane, refit once without the low outliers.
            FitTilt(xs, ys, hs, keep: null, out float a, out float b);
            // Only low outliers are dropped: a crack or hole under the footprint should not pull
            // the plane down, while ridges stay and show in MaxAbove.
            bool[] keep = RejectLowOutliers(xs, ys, hs, a, b);
            if (keep != null) FitTilt(xs, ys, hs, keep, out a, out b);

            float tilt = Mathf.Sqrt(a * a + b * b);
            float maxTilt = Mathf.Tan(MaxTiltDegrees * Mathf.Deg2Rad);
            // Scaling a and b together keeps the downhill direction and only lowers the slope; tan
            // 35° is about 0.70, so a slope of 1.4 is halved.
            if (tilt > maxTilt && tilt > 1e-4f)
            {
                // Keep the PLANE but restore its slope to the limit.
                float scale = maxTilt / tilt;
                a *= scale; b *= scale; tilt = maxTilt;
                site.TiltClamped = true;
            }
            site.TiltDegrees = Mathf.Atan(tilt) * Mathf.Rad2Deg;

            // Height at the footprint centre (0, 0): median residual of the contributing cells.
            var fitResid = new System.Collections.Generic.List<float>(hs.Count);
            for (int i = 0; i < hs.Count; i++)
                if (keep == null || keep[i]) fitResid.Add(hs[i] - (a * xs[i] + b * ys[i]));
            fitResid.Sort();
            // Intercept is the median rather than the mean, taken after any clamp, so the plane
            // sits on the bulk of the surface even if the slope was changed. Upper median for an
            // even count.
            float interceptLocal = fitResid[fitResid.Count / 2];

            // Residuals about the final plane, over every covered cell.
            var resid = new System.Collections.Generic.List<float>(hs.Count);
            for (int i = 0; i < hs.Count; i++)
                resid.Add(hs[i] - (interceptLocal + a * xs[i] + b * ys[i]));
            resid.Sort();

            site.Valid = true;
            site.Height = interceptLocal;
            site.MaxAbove = resid[resid.Count - 1];
            site.MaxBelow = -resid[0];
            // The upper index is clamped so a count of exactly 10 cannot read past the end; with
            // 100 cells this is resid[90] − resid[10].
            site.Roughness = resid[Mathf.Min(resid.Count - 1, (int)(resid.Count * 0.9f))]
                             - resid[(int)(resid.Count * 0.1f)];

            // Outward normal of the plane h = A*x + B*y + C in the (t1, t2, dirLocal) frame.
            site.NormalLocal = (dirLocal - t1 * a - t2 * b).normalized;
            return site;
        }

        /// <summary>
        /// Solves the 3x3 normal equations for h = A*x + B*y + C with Cramer's rule, restricted
        /// to the cells with keep[i] (keep == null → all).
        /// </summary>
        private static void FitTilt(System.Collections.Generic.List<float> xs,
            System.Collections.Generic.List<float> ys, System.Collections.Generic.List<float> hs,
            bool[] keep, out float a, out float b)
        {
            double n = 0, sx = 0, sy = 0, sxx = 0, sxy = 0, syy = 0, sh = 0, sxh = 0, syh = 0;
            for (int i = 0; i < hs.Count; i++)
            {
                if (keep != null && !keep[i]) continue;
                double x = xs[i], y = ys[i], h = hs[i];
                n++;
                sx += x;   sy += y;
                sxx += x * x; sxy += x * y; syy += y * y;
                sh += h;   sxh += x * h;    syh += y * h;
            }
            // Degenerate geometry (<4 or collinear cells) falls through to a=b=0,
            // which reports a flat plane rather than NaN.
            a = b = 0f;
            // Fewer than four cells leaves the slope at zero; callers already require four, so
            // this only matters with a keep mask.
            if (n < 4) return;
            double det = n * (sxx * syy - sxy * sxy)
                       - sx * (sx * syy - sxy * sy)
                       + sy * (sx * sxy - sxx * sy);
            // Near-zero determinant means the cells lie on a line in the tangent plane and the
            // slope is underdetermined.
            if (System.Math.Abs(det) < 1e-9) return;
            double detA = n * (sxh * syy - syh * sxy)
                        - sh * (sx * syy - sxy * sy)
                        + sy * (sx * syh - sxh * sy);
            double detB = n * (sxx * syh - sxy * sxh)
                        - sx * (sx * syh - sxh * sy)
                        + sh * (sx * sxy - sxx * sy);
            a = (float)(detA / det);
            b = (float)(detB / det);
        }

        /// <summary>
        /// Cells more than 1.5 × IQR below the 25th percentile of the residuals are marked for
        /// dropping, if doing so still leaves at least four cells; otherwise null.
        /// </summary>
        private static bool[] RejectLowOutliers(System.Collections.Generic.List<float> xs,
            System.Collections.Generic.List<float> ys, System.Collections.Generic.List<float> hs,
            float a, float b)
        {
            int n = hs.Count;
            var resid = new System.Collections.Generic.List<float>(n);
            for (int i = 0; i < n; i++) resid.Add(hs[i] - (a * xs[i] + b * ys[i]));
            var sorted = new System.Collections.Generic.List<float>(resid);
            sorted.Sort();
            // Percentiles by index with no interpolation; n ≥ 4 here, so n / 4 is at least 1 and
            // in range.
            float p25 = sorted[n / 4];
            float p75 = sorted[Mathf.Min(n - 1, n * 3 / 4)];

            float floor = p25 - 1.5f * (p75 - p25);
            var keep = new bool[n];
            int kept = 0;
            for (int i = 0; i < n; i++)
            {
                keep[i] = resid[i] >= floor;
                if (keep[i]) kept++;
            }
            // Null means no refit: either nothing is below the floor, or dropping would leave too
            // few cells to fit.
            if (kept == n || kept < 4) return null;
            return keep;
        }

        /// <summary>
        /// The mesh's farthest extent along an (already normalized) direction, in LOCAL units.
        /// Convert to world with the asteroid's lossyScale.
        /// </summary>
        public static float SurfaceRadiusLocal(Vector3[] localVerts, Vector3 dirLocal)
        {
            float best = 0f;
            for (int i = 0; i < localVerts.Length; i++)
                best = Mathf.Max(best, Vector3.Dot(localVerts[i], dirLocal));
            return best;
        }
    }
}

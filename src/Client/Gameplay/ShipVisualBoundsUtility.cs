/*
 * Measures a box around a ship's visible renderers in the ship root's local space and uses it to
 * place the hangar and inspection camera. TryCompute takes the world bounds of each renderer on an
 * active child object, moves all eight corners into ship-root space and grows a min/max box from
 * them. ResolveWorldCenter maps the box's center back to world space. ResolveFitDistance turns the
 * box's radius into a camera distance.
 */
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Computes a ship visual AABB in world space (SHIPS-VISUAL-BOUNDS-V1) for hangar/inspect framing.
    /// Uses renderer world bounds — works while the ship root is parented during install (local-space bounds did not).
    /// </summary>
    public static class ShipVisualBoundsUtility
    {
        public struct LocalBounds
        {
            public Vector3 Center;
            public Vector3 Extents;
            public float BoundingRadius;
            /// <summary>
            /// A box counts as valid only when its radius is positive; TryCompute never produces
            /// less than 0.01, so only a default struct is invalid.
            /// </summary>
            public bool IsValid => BoundingRadius > 0f;
        }

        public static bool TryCompute(Transform shipRoot, Transform visualRoot, out LocalBounds bounds)
        {
            bounds = default;
            if (shipRoot == null || visualRoot == null)
                return false;

            var renderers = visualRoot.GetComponentsInChildren<Renderer>(false);
            if (renderers.Length == 0)
                return false;

            var hasBounds = false;
            var min = Vector3.zero;
            var max = Vector3.zero;
            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null || ShouldExcludeRenderer(renderer))
                    continue;

                // Renderer bounds are world-aligned boxes. Taking their corners into ship space
                // gives a box that follows the ship's rotation, but it can be larger than the mesh
                // when the ship is turned relative to the world axes.
                EncapsulateWorldBoundsCorners(shipRoot, renderer.bounds, ref hasBounds, ref min, ref max);
            }

            if (!hasBounds)
                return false;

            bounds.Center = (min + max) * 0.5f;
            bounds.Extents = (max - min) * 0.5f;
            // The radius is the half-diagonal of the box; for example, extents (3, 4, 0) give 5.
            // The 0.01 floor keeps a flat or single-point box valid.
            bounds.BoundingRadius = Mathf.Max(0.01f, bounds.Extents.magnitude);
            return true;
        }

        /// <summary>World-space center of the ship's visual bounds (not the physics pivot).</summary>
        public static Vector3 ResolveWorldCenter(Transform shipRoot, Transform visualRoot)
        {
            if (TryCompute(shipRoot, visualRoot, out var bounds))
                return shipRoot.position + shipRoot.rotation * bounds.Center;
            // Without usable bounds, the root position is returned, or the world origin when the
            // root is null.
            return shipRoot != null ? shipRoot.position : Vector3.zero;
        }

        /// <summary>Distance so a sphere of <paramref name="bounds"/> radius fits in the vertical FOV with margin.</summary>
        public static float ResolveFitDistance(Camera camera, LocalBounds bounds, float margin = 1.15f)
        {
            if (!bounds.IsValid)
                return 10f;
            var vFovRad = (camera != null ? camera.fieldOfView : 60f) * Mathf.Deg2Rad;
            // A sphere of radius r fits within half-angle θ at distance r / sin θ. For example,
            // radius 5 with a 60 degree FOV gives 5 / 0.5 = 10, and the margin makes it 11.5. A
            // null camera is treated as 60 degrees, and an invalid box gives 10.
            return (bounds.BoundingRadius / Mathf.Sin(vFovRad * 0.5f)) * margin;
        }

        private static bool ShouldExcludeRenderer(Renderer renderer)
        {
            if (renderer == null)
                return true;
            // Renderers whose names start with HangarGlow_ are skipped, so they do not enlarge the
            // box.
            if (renderer.name.StartsWith("HangarGlow_"))
                return true;
            return false;
        }

        private static void EncapsulateWorldBoundsCorners(
            Transform shipRoot,
            Bounds worldBounds,
            ref bool hasBounds,
            ref Vector3 min,
            ref Vector3 max)
        {
            var center = worldBounds.center;
            var extents = worldBounds.extents;
            for (var x = -1; x <= 1; x += 2)
            for (var y = -1; y <= 1; y += 2)
            for (var z = -1; z <= 1; z += 2)
            {
                // Each combination of -1 and +1 for x, y and z picks one of the eight corners of
                // the world box.
                var worldCorner = center + Vector3.Scale(extents, new Vector3(x, y, z));
                var local = shipRoot.InverseTransformPoint(worldCorner);
                // The first corner seeds both min and max, so the zero starting values never pull
                // the origin into the box.
                if (!hasBounds)
                {
                    min = local;
                    max = local;
                    hasBounds = true;
                }
                else
                {
                    min = Vector3.Min(min, local);
                    max = Vector3.Max(max, local);
                }
            }
        }
    }
}

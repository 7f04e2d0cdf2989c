using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Resolves hardpoint module indices on a hull root to barrel exit world positions via
    /// <see cref="ShipModuleMarker"/>.
    /// </summary>
    public static class WeaponHardpointResolver
    {
        /// <summary>
        /// World barrel exit of the first marker with <paramref name="dnaModuleIndex"/>, as reported by that marker.
        /// </summary>
        public static bool TryGetBarrelExitWorldPosition(Transform shipRoot, int dnaModuleIndex, out Vector3 worldPosition)
        {
            worldPosition = Vector3.zero;
            if (shipRoot == null || dnaModuleIndex < 0)
                return false;

            // Includes inactive children, so markers on disabled module objects still resolve.
            var markers = shipRoot.GetComponentsInChildren<ShipModuleMarker>(true);
            foreach (var marker in markers)
            {
                if (marker == null || marker.DnaModuleIndex != dnaModuleIndex)
                    continue;
                // Only the first marker with the index is consulted; if it has no barrel exit,
                // later duplicates are not tried.
                return marker.TryGetBarrelExitWorldPosition(out worldPosition);
            }

            return false;
        }

        /// <summary>
        /// Ascending distinct <see cref="ShipModuleMarker.DnaModuleIndex"/> values that can resolve a muzzle exit.
        /// </summary>
        public static int CollectBarrelDnaIndices(Transform shipRoot, List<byte> results)
        {
            results.Clear();
            if (shipRoot == null)
                return 0;

            var markers = shipRoot.GetComponentsInChildren<ShipModuleMarker>(true);
            foreach (var marker in markers)
            {
                // Indices outside 0..255 are skipped because results are stored as bytes.
                if (marker == null || marker.DnaModuleIndex < 0 || marker.DnaModuleIndex > 255)
                    continue;
                if (!marker.TryGetBarrelExitWorldPosition(out _))
                    continue;

                byte b = (byte)marker.DnaModuleIndex;
                // Linear Contains keeps the list distinct; cost grows with marker count squared.
                if (!results.Contains(b))
                    results.Add(b);
            }

            // Sorting makes the order independent of hierarchy order, e.g. markers 7, 2, 7 give
            // [2, 7].
            results.Sort();
            return results.Count;
        }

        /// <summary>
        /// Collect the indices in <paramref name="moduleIndices"/> whose first matching
        /// <see cref="ShipModuleMarker"/> has a valid barrel exit, in input order.
        /// <para/>
        /// Duplicate module indices produce duplicate entries (both spawn).
        /// </summary>
        /// <param name="shipRoot">Root transform of the hull.</param>
        /// <param name="moduleIndices">Module indices from <see cref="EntityState.FireEventModuleIndicesFlat"/>.</param>
        /// <param name="results">Output list populated with matching barrel DnaModuleIndex bytes.</param>
        /// <returns>Number of barrel indices found.</returns>
        public static int CollectBarrelDnaIndicesForModules(
            Transform shipRoot,
            IReadOnlyList<int> moduleIndices,
            List<byte> results)
        {
            results.Clear();
            if (shipRoot == null || moduleIndices == null || moduleIndices.Count == 0)
                return 0;

            var allMarkers = shipRoot.GetComponentsInChildren<ShipModuleMarker>(true);

            // Map each requested module index → its marker (if the marker has a valid barrel exit).
            // Preserves input order since we iterate moduleIndices, not allMarkers.
            for (int i = 0; i < moduleIndices.Count; i++)
            {
                int targetIdx = moduleIndices[i];
                // Out-of-byte-range indices are dropped silently, so the result can be shorter
                // than the input.
                if (targetIdx < 0 || targetIdx > 255)
                    continue;

                // Linear scan over markers.
                for (int j = 0; j < allMarkers.Length; j++)
                {
                    var marker = allMarkers[j];
                    if (marker == null)
                        continue;
                    if (marker.DnaModuleIndex != targetIdx)
                        continue;
                    if (!marker.TryGetBarrelExitWorldPosition(out _))
                        break; // found the index but no valid barrel — skip
                    // Duplicates in the input are kept, e.g. [4, 4] gives two entries and two
                    // shots.
                    results.Add((byte)targetIdx);
                    break; // first matching marker is enough
                }
            }

            return results.Count;
        }

        /// <summary>
        /// Fires <see cref="ShipModuleMarker.FlashMuzzle"/> on the mount with <paramref name="dnaModuleIndex"/>,
        /// if present. Returns true when a flash was triggered.
        /// </summary>
        public static bool TryFlashMuzzle(Transform shipRoot, byte dnaModuleIndex)
        {
            if (shipRoot == null)
                return false;
            // Indices here are bytes, so only markers with DnaModuleIndex 0..255 can match.
            var markers = shipRoot.GetComponentsInChildren<ShipModuleMarker>(true);
            foreach (var marker in markers)
            {
                if (marker == null || marker.DnaModuleIndex != dnaModuleIndex)
                    continue;
                marker.FlashMuzzle();
                return true;
            }
            return false;
        }
    }
}

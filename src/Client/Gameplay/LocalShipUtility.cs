/*
 * Finds the local player's ship and locates a ship module's transform by its DNA index. The ship
 * root comes from PlayerTracker's local player. A lookup tries the ShipController's spawned-module
 * map first, then ShipModuleMarker components under the root. It falls back last to matching a
 * child's name and local position under the visual model, and stamps the match with a marker
 * carrying the index. ResolveLocalShipController falls back to any ShipController in the scene
 * when the local root has none.
 */
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Core;
using VelteDor.Shared.Gameplay;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    public static class LocalShipUtility
    {
        public static Transform LocalShipRoot
        {
            get
            {
                var tracker = PlayerTracker.Instance;
                if (tracker != null && tracker.LocalPlayer != null)
                    return tracker.LocalPlayer.transform;

                return null;
            }
        }

        public static ShipController ResolveLocalShipController()
        {
            var root = LocalShipRoot;
            if (root != null)
            {
                var controller = root.GetComponent<ShipController>();
                if (controller != null)
                    return controller;
            }

            // This fallback is not tied to the local player; with several ShipControllers present,
            // which one is returned is not fixed.
            return Object.FindAnyObjectByType<ShipController>();
        }

        /// <summary>
        /// IsChildOf also returns true for the root itself, not only its descendants.
        /// </summary>
        public static bool IsUnderLocalShip(Transform transform)
        {
            var root = LocalShipRoot;
            return root != null && transform != null && transform.IsChildOf(root);
        }

        public static bool TryFindLocalModuleByDnaIndex(int dnaIndex, out Transform moduleTransform)
        {
            return TryFindLocalModuleByDnaIndex(dnaIndex, null, out moduleTransform);
        }

        public static bool ModuleHasVisualModel(ShipModuleData moduleData)
        {
            return moduleData != null
                && !string.IsNullOrEmpty(moduleData.PrefabName)
                && ShipAssetManager.HasModuleVisual(moduleData.PrefabName);
        }

        public static bool TryFindLocalModuleByDnaIndex(
            int dnaIndex,
            ShipModuleData moduleData,
            out Transform moduleTransform)
        {
            moduleTransform = null;

            // When module data is given but has no visual model, no search runs at all, even if a
            // marker with this index exists.
            if (moduleData != null && !ModuleHasVisualModel(moduleData))
                return false;

            var shipController = ResolveLocalShipController();
            if (shipController != null && shipController.TryGetSpawnedModuleTransform(dnaIndex, out moduleTransform))
                return true;

            var root = LocalShipRoot;
            if (root == null)
                return false;

            // The scan includes inactive objects, but the loop skips those inactive in the
            // hierarchy; the first matching marker wins.
            var markers = root.GetComponentsInChildren<ShipModuleMarker>(true);
            for (int i = 0; i < markers.Length; i++)
            {
                var marker = markers[i];
                if (marker == null || marker.DnaModuleIndex != dnaIndex || !marker.gameObject.activeInHierarchy)
                    continue;

                moduleTransform = marker.transform;
                return true;
            }

            // Only callers that passed module data reach the name-and-position fallback.
            if (moduleData == null || string.IsNullOrEmpty(moduleData.PrefabName))
                return false;

            return TryFindModuleByNameAndPosition(dnaIndex, moduleData, out moduleTransform);
        }

        private static bool TryFindModuleByNameAndPosition(
            int dnaIndex,
            ShipModuleData moduleData,
            out Transform moduleTransform)
        {
            moduleTransform = null;
            var searchRoot = GetLocalModuleSearchRoot();
            if (searchRoot == null)
                return false;

            // The stored Pos fields are compared with localPosition, so they are offsets from each
            // candidate's parent, not world coordinates.
            var desiredLocalPosition = new Vector3(moduleData.PosX, moduleData.PosY, moduleData.PosZ);
            var all = searchRoot.GetComponentsInChildren<Transform>(true);
            Transform best = null;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < all.Length; i++)
            {
                var transform = all[i];
                if (transform == null || transform == searchRoot || !transform.gameObject.activeInHierarchy)
                    continue;

                if (!NameMatchesModulePrefab(transform, moduleData.PrefabName))
                    continue;

                var existingMarker = transform.GetComponent<ShipModuleMarker>();
                // A marker with a negative index takes the object out of matching; an object with
                // no marker or with another non-negative index stays a candidate, and its index is
                // overwritten below.
                if (existingMarker != null && existingMarker.DnaModuleIndex < 0)
                    continue;

                float distance = Vector3.Distance(transform.localPosition, desiredLocalPosition);
                // Candidates must lie within 0.12 units: one at 0.05 beats one at 0.10, and one at
                // 0.15 is rejected. The >= test keeps the earlier of two equal distances.
                if (distance > 0.12f || distance >= bestDistance)
                    continue;

                bestDistance = distance;
                best = transform;
            }

            if (best == null)
                return false;

            // Stamps the DNA index onto the match, adding a marker first if it has none.
            var marker = best.GetComponent<ShipModuleMarker>();
            if (marker == null)
                marker = best.gameObject.AddComponent<ShipModuleMarker>();
            marker.DnaModuleIndex = dnaIndex;

            moduleTransform = best;
            return true;
        }

        /// <summary>
        /// Prefers the controller's visualModel and falls back to the ship root.
        /// </summary>
        private static Transform GetLocalModuleSearchRoot()
        {
            var shipController = ResolveLocalShipController();
            if (shipController != null && shipController.visualModel != null)
                return shipController.visualModel;

            return LocalShipRoot;
        }

        private static bool NameMatchesModulePrefab(Transform transform, string prefabName)
        {
            if (transform == null || string.IsNullOrEmpty(prefabName))
                return false;

            var objectName = transform.name;
            if (objectName == prefabName)
                return true;

            // Accepts the exact name, or the name followed by '(' or a space: for prefab "Laser",
            // "Laser(Clone)" and "Laser 2" match but "LaserMk2" does not.
            return objectName.StartsWith(prefabName, System.StringComparison.Ordinal)
                && objectName.Length > prefabName.Length
                && (objectName[prefabName.Length] == '(' || objectName[prefabName.Length] == ' ');
        }
    }
}

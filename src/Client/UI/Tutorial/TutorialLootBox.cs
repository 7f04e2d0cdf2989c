/*
 * Helpers for tutorial steps that involve a loot box. They recognise a loot box transform,
 * optionally match it against a tracked entity id, find the closest loot box to the local ship
 * within 500 meters, and check whether the ship is within 20 meters of a box. Entity lookups go
 * through EntityInfo and CombatTargeting, and all distances are measured from the local ship
 * root's position.
 */
using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.UI.Tutorial
{
    public static class TutorialLootBox
    {
        public const float SearchRadiusMeters = 500f;

        public static bool IsLootBoxTransform(Transform target)
        {
            if (target == null)
            {
                return false;
            }

            return EntityInfo.IsLootBox(EntityInfo.FindForTransform(target));
        }

        /// <summary>
        /// A tracked id of zero or less acts as a wildcard, so any loot box transform matches. A
        /// positive id must equal the id resolved from the transform.
        /// </summary>
        public static bool IsTrackedLootBoxTransform(Transform target, int trackedEntityId)
        {
            if (!IsLootBoxTransform(target))
            {
                return false;
            }

            if (trackedEntityId <= 0)
            {
                return true;
            }

            return EntityInfo.ResolveTargetEntityId(target) == trackedEntityId;
        }

        /// <summary>
        /// Scans every EntityInfo in the scene on each call, skips entries under the local ship's
        /// root, and keeps the strictly closest loot box within SearchRadiusMeters. On a tie the
        /// first one found is kept. On failure entity is null and distanceMeters stays
        /// float.MaxValue.
        /// </summary>
        public static bool TryFindNearbyLootBox(out EntityInfo entity, out float distanceMeters)
        {
            entity = null;
            distanceMeters = float.MaxValue;

            var localShip = LocalShipUtility.LocalShipRoot;
            if (localShip == null)
            {
                return false;
            }

            var playerPosition = localShip.position;
            var entities = Object.FindObjectsByType<EntityInfo>();
            EntityInfo bestEntity = null;
            var bestDistance = float.MaxValue;

            foreach (var candidate in entities)
            {
                if (candidate == null || !EntityInfo.IsLootBox(candidate) ||
                    candidate.transform.root == localShip)
                {
                    continue;
                }

                var distance = Vector3.Distance(candidate.transform.position, playerPosition);
                if (distance > SearchRadiusMeters || distance >= bestDistance)
                {
                    continue;
                }

                bestEntity = candidate;
                bestDistance = distance;
            }

            if (bestEntity == null)
            {
                return false;
            }

            entity = bestEntity;
            distanceMeters = bestDistance;
            return true;
        }

        public static bool TryGetLootBoxTransform(int entityId, out Transform transform)
        {
            transform = null;
            if (entityId <= 0)
            {
                return false;
            }

            transform = CombatTargeting.FindTransformByEntityId(entityId);
            return transform != null;
        }

        public static bool IsWithinLootReach(Transform lootBoxTransform)
        {
            if (lootBoxTransform == null)
            {
                return false;
            }

            var localShip = LocalShipUtility.LocalShipRoot;
            if (localShip == null)
            {
                return false;
            }

            // Reach is a fixed 20 meters and inclusive, so a box exactly 20 m away counts as in
            // reach. SearchRadiusMeters only limits TryFindNearbyLootBox.
            return Vector3.Distance(localShip.position, lootBoxTransform.position)
                   <= 20f;
        }

        /// <summary>
        /// Returns false for ids of zero or less, and for ids whose transform cannot be found.
        /// </summary>
        public static bool IsWithinLootReach(int entityId)
        {
            return TryGetLootBoxTransform(entityId, out var transform) && IsWithinLootReach(transform);
        }
    }
}

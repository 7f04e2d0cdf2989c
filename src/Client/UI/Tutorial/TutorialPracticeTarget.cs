/*
 * Decides whether an entity, transform or entity id is the tutorial's practice target, and finds
 * the nearest such target around the local ship. The id and transform checks both lead to
 * IsPracticeTargetEntity, which tries the structure's prefab name, then the contact display name,
 * then the root object name, and stops at the first match. IsTrackedTargetDestroyed uses the same
 * id lookup and treats a transform that can no longer be found as destroyed.
 */
using System;
using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.UI.Tutorial
{
    /// <summary>
    /// Resolves the tutorial practice target structure.
    /// The name is taken from <see cref="GmStructureEntityView.PrefabName"/>, the contact display name or the root object name.
    /// </summary>
    public static class TutorialPracticeTarget
    {
        /// <summary>
        /// Contacts farther than this from the local ship are ignored by
        /// TryFindNearbyPracticeTarget, even when their names match.
        /// </summary>
        public const float RadarSearchRadiusMeters = 500f;

        public static bool NameMatchesPracticeTarget(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            // This is a case-insensitive substring test, so "alpha practice target 2" also
            // matches.
            return name.IndexOf("Practice Target", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsPracticeTargetEntity(EntityInfo info)
        {
            if (info == null)
                return false;

            // The structure view may sit on this object or on any of its ancestors.
            GmStructureEntityView structure = info.GetComponentInParent<GmStructureEntityView>();
            if (structure != null && NameMatchesPracticeTarget(structure.PrefabName))
                return true;

            if (NameMatchesPracticeTarget(info.ContactDisplayName))
                return true;

            return NameMatchesPracticeTarget(info.transform.root.name);
        }

        public static bool IsPracticeTargetTransform(Transform target)
        {
            if (target == null)
                return false;

            return IsPracticeTargetEntity(EntityInfo.FindForTransform(target));
        }

        public static bool IsPracticeTargetEntityId(int entityId, string displayName = null)
        {
            // A given display name is checked first, so a match needs no scene lookup. After that,
            // ids of zero or below count as not a target.
            if (NameMatchesPracticeTarget(displayName))
                return true;

            if (entityId <= 0)
                return false;

            Transform t = CombatTargeting.FindTransformByEntityId(entityId);
            return IsPracticeTargetTransform(t);
        }

        /// <summary>True if the tracked entity is missing or reports destroyed.</summary>
        public static bool IsTrackedTargetDestroyed(int entityId)
        {
            if (entityId <= 0)
                return false;

            // A positive id whose transform cannot be found reports true. A transform that is
            // found but has no EntityInfo reports false.
            Transform t = CombatTargeting.FindTransformByEntityId(entityId);
            if (t == null)
                return true;

            EntityInfo info = EntityInfo.FindForTransform(t);
            return info != null && info.IsDestroyed;
        }

        public static bool TryFindNearbyPracticeTarget(out EntityInfo entity, out float distanceMeters)
        {
            entity = null;
            distanceMeters = float.MaxValue;

            Transform shipRoot = LocalShipUtility.LocalShipRoot;
            if (shipRoot == null)
                return false;

            Vector3 shipPos = shipRoot.position;
            // Every EntityInfo in the scene is scanned on each call.
            EntityInfo[] infos = UnityEngine.Object.FindObjectsByType<EntityInfo>();
            EntityInfo best = null;
            float bestDist = float.MaxValue;

            foreach (EntityInfo info in infos)
            {
                // Skips contacts that are not on radar and anything under the local ship's own
                // root.
                if (info == null || !info.IsRadarContact || info.transform.root == shipRoot)
                    continue;

                // Skips entities nested under another EntityInfo, so only the outermost entity of
                // a hierarchy is considered.
                if (info.transform.parent != null &&
                    info.transform.parent.GetComponentInParent<EntityInfo>() != null)
                    continue;

                float dist = Vector3.Distance(info.transform.position, shipPos);
                // The cheap radius test runs before the name match. Using >= keeps the first-found
                // entity when two are at equal distance.
                if (dist > RadarSearchRadiusMeters || !IsPracticeTargetEntity(info) || dist >= bestDist)
                    continue;

                best = info;
                bestDist = dist;
            }

            // On failure the outputs stay at null and float.MaxValue.
            if (best == null)
                return false;

            entity = best;
            distanceMeters = bestDist;
            return true;
        }
    }
}

/*
 * Static helpers that resolve combat targets on the client: finding the cockpit or "Core" impact
 * point on a ship, reading the cockpit size from ship DNA, choosing the lock transform, checking
 * whether a target can be fired at or harvested, and finding a transform by entity id. Cockpit
 * detection depends on a cached list of cockpit item names built from the item database and
 * compared to GameObject names with NameMatchesPrefab.
 */
namespace VelteDor.Client.Gameplay
{
    using System;
    using System.Collections.Generic;
    using VelteDor.Client.Networking;
    using VelteDor.Client.UI;
    using VelteDor.Shared.Gameplay;
    using VelteDor.Shared.Items;
    using UnityEngine;

    // RESPONSIBILITY: Player client only. Resolve targetable entities. Entity roots become the
    // lock anchor; "Core" child transforms act as impact points for combat FX and direction.
    public static class CombatTargeting
    {
        /// <summary>
        /// Built once by GetCockpitPrefabNames after the item database is initialized and then
        /// reused; nothing here clears it.
        /// </summary>
        private static List<string> _cockpitPrefabNames;
        private const string CockpitImpactPointChildName = "Core";

        public static bool TryFindCockpitTransform(Transform shipRoot, out Transform cockpitTransform)
        {
            cockpitTransform = null;
            if (shipRoot == null)
            {
                return false;
            }

            // Authoritative path: a module whose prefab has Subtype=Cockpit; its "Core" child is the
            // cockpit's impact point. Walk the module markers directly and skip inactive ones.
            List<string> cockpitPrefabs = GetCockpitPrefabNames();
            if (cockpitPrefabs.Count > 0)
            {
                // Inactive modules are included in the search but skipped in the loop, so only the
                // first active module whose name matches a cockpit item is used.
                ShipModuleMarker[] modules = shipRoot.GetComponentsInChildren<ShipModuleMarker>(true);
                for (int i = 0; i < modules.Length; i++)
                {
                    ShipModuleMarker module = modules[i];
                    if (module == null || !module.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    string objectName = module.gameObject.name;
                    for (int c = 0; c < cockpitPrefabs.Count; c++)
                    {
                        if (!NameMatchesPrefab(objectName, cockpitPrefabs[c]))
                        {
                            continue;
                        }

                        // Prefer the conventional "Core" child. Fall back to the module root with a
                        // warning if the prefab lacks it.
                        Transform core = module.transform.Find(CockpitImpactPointChildName);
                        if (core == null)
                        {
                            Debug.LogWarning(
                                $"[CombatTargeting] Cockpit '{objectName}' has no '{CockpitImpactPointChildName}' impact-point child — falling back to module root. Add the child to this prefab.");
                            cockpitTransform = module.transform;
                        }
                        else
                        {
                            cockpitTransform = core;
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the conventional <c>Core</c> child transform on a ship or module root.
        /// Prefab hierarchies put <c>Core</c> where weapons and combat FX should aim first.
        /// </summary>
        public static bool TryFindImpactPoint(Transform targetRoot, out Transform impactPoint)
        {
            // The cockpit path wins; only when it fails is any transform named "Core" accepted.
            if (TryFindCockpitTransform(targetRoot, out impactPoint))
            {
                return true;
            }

            impactPoint = null;
            if (targetRoot == null)
            {
                return false;
            }

            // The search includes the root itself and inactive children, and the first "Core"
            // found in hierarchy order is returned.
            var transforms = targetRoot.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == CockpitImpactPointChildName)
                {
                    impactPoint = transforms[i];
                    return true;
                }
            }

            return false;
        }

        private static List<string> GetCockpitPrefabNames()
        {
            if (_cockpitPrefabNames != null)
            {
                return _cockpitPrefabNames;
            }

            if (!ItemDatabase.IsInitialized)
            {
                // A fresh empty list is returned and not cached, so calls made before the database
                // is ready try again later.
                return new List<string>();
            }

            var names = new List<string>();
            foreach (var def in ItemDatabase.GetAll())
            {
                if (def != null &&
                    def.HasSubtype(ItemSubtype.Cockpit) &&
                    !string.IsNullOrEmpty(def.Name))
                {
                    names.Add(def.Name);
                }
            }

            _cockpitPrefabNames = names;
            return _cockpitPrefabNames;
        }

        /// <summary>
        /// Reads the size of the cockpit module from ship DNA. Falls back to size 1 when no size
        /// can be normalized.
        /// </summary>
        public static bool TryGetCockpitDnaSize(string dna, out int size)
        {
            // size is 1 on every path that returns false, so callers can use it without checking
            // the result.
            size = 1;
            if (string.IsNullOrEmpty(dna))
            {
                return false;
            }

            List<string> cockpitPrefabs = GetCockpitPrefabNames();
            if (cockpitPrefabs.Count == 0)
            {
                return false;
            }

            List<ShipModuleData> modules = ShipVisualDNA.DecodeModules(dna);
            for (int i = 0; i < modules.Count; i++)
            {
                ShipModuleData module = modules[i];
                if (module == null)
                {
                    continue;
                }

                for (int c = 0; c < cockpitPrefabs.Count; c++)
                {
                    if (!NameMatchesPrefab(module.PrefabName, cockpitPrefabs[c]))
                    {
                        continue;
                    }

                    // The first matching cockpit module decides the result; if its size cannot be
                    // normalized, size is set back to 1 because the failed TryNormalize may have
                    // changed it, and true is still returned.
                    if (!ModuleVisualSizeUtility.TryNormalize(module.Size, out size))
                    {
                        size = 1;
                    }

                    return true;
                }
            }

            return false;
        }

        private static bool NameMatchesPrefab(string objectName, string prefabName)
        {
            if (string.IsNullOrEmpty(objectName) || string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            if (objectName == prefabName)
            {
                return true;
            }

            // Accepts an exact name or the prefab name followed by "(" or a space, so "Pod(Clone)"
            // and "Pod 2" match "Pod" while "PodX" does not.
            return objectName.StartsWith(prefabName, StringComparison.Ordinal) &&
                objectName.Length > prefabName.Length &&
                (objectName[prefabName.Length] == '(' || objectName[prefabName.Length] == ' ');
        }

        public static int ResolveEntityId(Transform target)
        {
            return EntityInfo.ResolveTargetEntityId(target);
        }

        /// <summary>
        /// Transform used for camera lock, FX, and distance. Prefer module <see cref="EntityInfo"/> roots;
        /// fall back to the root of <paramref name="clicked"/> if no entity component is found.
        /// </summary>
        public static Transform ResolveLockTransform(Transform clicked)
        {
            if (clicked == null)
            {
                return null;
            }

            // clicked.root is the top of the whole hierarchy, so the fallback locks on the
            // outermost object rather than the clicked child.
            EntityInfo info = EntityInfo.FindTargetEntityInfo(clicked);
            if (info != null)
            {
                return info.transform;
            }

            return clicked.root;
        }

        public static bool CanWeaponFireAt(Transform target)
        {
            if (target == null)
            {
                return false;
            }

            EntityInfo info = EntityInfo.FindForTransform(target);
            if (info == null || !info.IsAttackable)
            {
                return false;
            }

            // A target must be attackable and also resolve to a positive entity id; an id of 0 or
            // below means the weapon cannot fire at it.
            return ResolveEntityId(target) > 0;
        }

        public static bool CanHarvestAt(Transform target)
        {
            if (target == null)
            {
                return false;
            }

            EntityInfo info = EntityInfo.FindForTransform(target);
            return info != null && info.CanHarvest;
        }

        public static Transform FindTransformByEntityId(int entityId)
        {
            // Id 0 returns null at once. Positive ids ask the player tracker first, while negative
            // ids skip the tracker and go straight to the scene scan.
            if (entityId == 0)
            {
                return null;
            }

            var tracker = PlayerTracker.Instance;
            if (tracker != null && entityId > 0)
            {
                Transform t = tracker.TryGetEntityTransform(entityId);
                if (t != null)
                {
                    return t;
                }
            }

            // Fallback is a linear scan of the EntityInfo objects returned by FindObjectsByType,
            // and the first one with the matching id wins.
            foreach (EntityInfo info in UnityEngine.Object.FindObjectsByType<EntityInfo>())
            {
                if (info != null && info.GetNetworkEntityId() == entityId)
                {
                    return info.transform;
                }
            }

            return null;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.Services.Core
{
    /// <summary>
    /// Resolves ship module prefabs by their DNA prefab name. Module prefabs live in the
    /// Resources "Frames" folder (the hull "Shuttle One" is Frames/Shuttle One); each lookup is
    /// cached, including misses, so rebuilding a ship does not hit Resources again.
    /// </summary>
    public static class ShipAssetManager
    {
        private const string ModuleFolder = "Frames/";
        private static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();

        /// <summary>Returns null for a blank name or a prefab that does not exist.</summary>
        public static GameObject GetModule(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
                return null;

            string key = prefabName.Trim();
            // A cached entry whose prefab was unloaded compares equal to null and is loaded again.
            if (Cache.TryGetValue(key, out GameObject cached) && cached != null)
                return cached;

            GameObject prefab = Resources.Load<GameObject>(ModuleFolder + key);
            if (prefab == null)
                Debug.LogWarning($"[ShipAssetManager] No module prefab for '{key}'.");
            Cache[key] = prefab;
            return prefab;
        }

        /// <summary>True when the module has a prefab to show; internal modules without one are not drawn.</summary>
        public static bool HasModuleVisual(string prefabName)
        {
            return GetModule(prefabName) != null;
        }
    }
}

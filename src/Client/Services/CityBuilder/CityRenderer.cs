using UnityEngine;
using VelteDor.Client.Services.CityBuilder.Prediction;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.CityBuilder
{
    /// <summary>
    /// Renders the player's OWN city from its DNA at its persisted origin. One root at a time;
    /// a new state replaces the old geometry.
    /// </summary>
    public static class CityRenderer
    {
        private const string RootNamePrefix = "OwnCity_";
        private const string DefaultSectorName = "Main";

        private static GameObject _root;

        /// <summary>False before the first render and after the root was destroyed (e.g. a scene load).</summary>
        public static bool IsRendered => _root != null;

        /// <summary>Root of the rendered own city, or null.</summary>
        public static Transform Root => _root != null ? _root.transform : null;

        public static void Render(CityStateResponse state)
        {
            Clear();
            // A successful reply without a city only removes the old geometry.
            if (state == null || !state.Success || !state.HasCity)
                return;

            _root = new GameObject(RootNamePrefix + state.CityId);
            _root.transform.position = new Vector3(state.OriginX, state.OriginY, state.OriginZ);
            _root.AddComponent<CityRadarContact>().SetCityName(state.CityName, state.OwnerName);

            int spawned = SpawnBlocks(_root.transform, state.CityDna);
            Debug.Log($"[CityRenderer] City {state.CityId}: spawned {spawned} block(s).");
        }

        public static void Clear()
        {
            if (_root != null)
                Object.Destroy(_root);
            _root = null;
        }

        /// <summary>
        /// Spawns one object per prop of the DNA under a child per sector, placed in the root's
        /// local space. Returns the number of blocks spawned.
        /// </summary>
        public static int SpawnBlocks(Transform root, string cityDna)
        {
            if (root == null || string.IsNullOrEmpty(cityDna))
                return 0;

            int count = 0;
            foreach (var sector in CityDnaCodec.Parse(cityDna, DefaultSectorName))
            {
                var sectorGo = new GameObject("Sector_" + sector.Name);
                sectorGo.transform.SetParent(root, false);
                foreach (var prop in sector.Props)
                {
                    var block = SpawnBlock(prop.PrefabName, sectorGo.transform);
                    block.transform.localPosition = prop.Position;
                    block.transform.localRotation = Quaternion.Euler(prop.EulerRotation);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The DNA names blocks by resource path; a block whose prefab cannot be loaded is a cube
        /// of the block's footprint.
        /// </summary>
        private static GameObject SpawnBlock(string prefabName, Transform parent)
        {
            var prefab = Resources.Load<GameObject>(prefabName);
            GameObject block;
            if (prefab != null)
            {
                block = Object.Instantiate(prefab, parent);
            }
            else
            {
                block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                block.transform.SetParent(parent, false);
                block.transform.localScale = CityPatterns.Footprint(prefabName);
            }
            block.name = prefabName;
            return block;
        }
    }
}

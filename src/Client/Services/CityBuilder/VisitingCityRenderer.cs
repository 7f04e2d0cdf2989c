using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.CityBuilder
{
    /// <summary>
    /// Renders VISITED cities — those you fly into after discovery. They're spawned around their
    /// persisted origin and stay there until you're well clear, so a city is something you come back
    /// to and find again. City has no lifecycle on the server, so they're "left behind" purely
    /// client-side by distance.
    /// </summary>
    public static class VisitingCityRenderer
    {
        /// <summary>Despawn a visiting city once you're this far from its origin.</summary>
        private const float DespawnRadiusMeters = 6000f;

        /// <summary>
        /// Keyed by CityId. _cities decides which cities exist, while _roots may still hold entries
        /// whose GameObject has been destroyed; Maintain rebuilds those.
        /// </summary>
        private static readonly Dictionary<int, CityStateResponse> _cities = new Dictionary<int, CityStateResponse>();
        private static readonly Dictionary<int, GameObject> _roots = new Dictionary<int, GameObject>();

        private const string RootNamePrefix = "VisitingCity_";

        /// <summary>
        /// Cache a city that just came into range and render it, so a city you fly into is there when
        /// you get back. A repeated state for the same city replaces the old geometry.
        /// </summary>
        public static void OnCityReceived(CityStateResponse state)
        {
            // Failed or empty responses are ignored, and any copy already cached for that city is
            // left alone.
            if (state == null || !state.Success || !state.HasCity || string.IsNullOrEmpty(state.CityDna))
                return;

            // A later state for the same CityId overwrites the cached one, so Maintain always
            // rebuilds from the newest.
            _cities[state.CityId] = state;
            RenderCity(state);
        }

        private static void RenderCity(CityStateResponse state)
        {
            // Rebuild from scratch so a republish replaces the geometry cleanly.
            if (_roots.TryGetValue(state.CityId, out var existing) && existing != null)
                Object.Destroy(existing);

            // The name is only a label, e.g. "VisitingCity_42"; lookups always go through _roots.
            var root = new GameObject(RootNamePrefix + state.CityId);
            root.transform.position = new Vector3(state.OriginX, state.OriginY, state.OriginZ);

            // Its radar blip, naming the city for its owner.
            root.AddComponent<CityRadarContact>().SetCityName(state.CityName, state.OwnerName);
            _roots[state.CityId] = root;

            int spawned = CityRenderer.SpawnBlocks(root.transform, state.CityDna);
            Debug.Log($"[VisitingCityRenderer] City {state.CityId}: spawned {spawned} block(s) at " +
                      $"({state.OriginX:0.#}, {state.OriginY:0.#}, {state.OriginZ:0.#})");
        }

        /// <summary>
        /// Per-frame upkeep:
        ///   - cities still cached but without live geometry get re-rendered;
        ///   - cities farther than the despawn radius from the player are despawned and forgotten.
        /// </summary>
        public static void Maintain(Vector3? playerPosition)
        {
            if (_cities.Count == 0)
                return;

            // Ids are collected here and removed after the loop, because removing from _cities
            // while enumerating it would throw.
            List<int> toDespawn = null;
            foreach (var kvp in _cities)
            {
                var state = kvp.Value;

                // With no player position nothing is despawned; only missing geometry is rebuilt.
                if (playerPosition.HasValue)
                {
                    var origin = new Vector3(state.OriginX, state.OriginY, state.OriginZ);
                    if (Vector3.Distance(playerPosition.Value, origin) > DespawnRadiusMeters)
                    {
                        (toDespawn ??= new List<int>()).Add(kvp.Key);
                        // Skips rendering a city that is about to be despawned.
                        continue;
                    }
                }

                // Unity's null check is also true for destroyed objects, so geometry lost to a
                // scene unload is respawned here.
                if (!_roots.TryGetValue(kvp.Key, out var root) || root == null)
                    RenderCity(state);
            }

            if (toDespawn == null)
                return;

            foreach (int id in toDespawn)
            {
                if (_roots.TryGetValue(id, out var root) && root != null)
                    Object.Destroy(root);
                // Both maps are cleared even when the root was already destroyed, so they stay in
                // step.
                _roots.Remove(id);
                _cities.Remove(id);
                Debug.Log($"[VisitingCityRenderer] City {id} left behind — despawned.");
            }
        }

        /// <summary>Drop every cached visiting city and destroy its geometry.</summary>
        public static void ClearAll()
        {
            foreach (var go in _roots.Values)
                if (go != null) Object.Destroy(go);
            _roots.Clear();
            _cities.Clear();
        }
    }
}

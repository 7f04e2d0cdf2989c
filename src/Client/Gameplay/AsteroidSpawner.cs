/*
 * Builds the client's asteroid scene objects from the asteroid fields that NetClient receives, and
 * spawns or removes single asteroids on request. A field arrives through the NetClient event,
 * through the cached LastAsteroidField (checked on enable, on connect, on each Update and on
 * NotifyFieldReady), or through a static call. SpawnAsteroids clears the previous bake and starts
 * a coroutine that keeps the asteroids nearest the player spawn point and creates a few per frame.
 * The seed and the set of spawned ids then stop the same field from being spawned again. Dynamic
 * and tutorial asteroids are tracked apart from the bake, and all three paths share
 * ConfigureSpawnedAsteroid for scale, spin, harvest setup and radar icon.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Tutorial;

namespace VelteDor.Client.Gameplay
{
    public class AsteroidSpawner : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private NetClient netClient;
        [SerializeField] private Transform container; // Root parent for asteroids

        [Header("Prefabs")]
        [Tooltip("Assign your 9 asteroid prefabs here")]
        [SerializeField] private GameObject[] asteroidPrefabs;

        [Header("Entity Info")]
        [SerializeField] private Texture2D defaultAsteroidIcon;

        /// <summary>
        /// Holds int.MinValue until a bake finishes with at least one instance; it then holds the
        /// SectorSeed read at the end of the coroutine, so a matching seed means this sector is
        /// already spawned.
        /// </summary>
        private int _lastSpawnedFieldSeed = int.MinValue;
        /// <summary>
        /// Ids of baked asteroids created since the last clear; used both to skip duplicate ids
        /// within a field and to tell whether anything was spawned at all.
        /// </summary>
        private HashSet<int> _spawnedAsteroidIds = new HashSet<int>();
        private bool _subscribedToNetClient;
        /// <summary>
        /// Time.time before which Update will not retry; set two seconds ahead when prefabs are
        /// missing or a bake produces zero instances. Only TrySpawnWhenReady honours it.
        /// </summary>
        private float _nextSpawnRetryTime;
        private Coroutine _spawnRoutine;
        private bool _spawnInProgress;
        /// <summary>
        /// Static, so every spawner parents dynamic asteroids under the same root object.
        /// </summary>
        private static Transform _dynamicRoot;

        // Dynamic mid-match asteroid spawning (scout fields spawned by the server during
        // a live match) keyed by the asteroid id. Separate from the sector-bake
        // _spawnedAsteroidIds set so a full sector rebake can clear one without the other.
        private readonly Dictionary<int, GameObject> _dynamicAsteroids = new Dictionary<int, GameObject>();

        private void OnEnable()
        {
            TrySubscribeAndSpawn();
        }

        /// <summary>
        /// Polls NetClient.Instance each frame: if the singleton has been replaced, handlers move
        /// off the old client before the new one is adopted, so events from a stale client cannot
        /// trigger spawns.
        /// </summary>
        private void Update()
        {
            var observedClient = NetClient.Instance;
            if (observedClient != netClient)
            {
                UnsubscribeFromNetClient();
                netClient = observedClient;
            }

            if (!_subscribedToNetClient)
                TrySubscribeAndSpawn();

            TrySpawnWhenReady();
        }

        /// <summary>
        /// The polling path is stricter than TrySpawnCachedField: it also waits for the retry time,
        /// a Connected state and a non-zero PlayerId. The event-driven paths skip these checks.
        /// </summary>
        private void TrySpawnWhenReady()
        {
            if (Time.time < _nextSpawnRetryTime) return;
            if (netClient == null || netClient.LastAsteroidField == null) return;
            if (netClient.State != NetClient.ConnectionState.Connected || netClient.PlayerId == 0)
                return;
            if (_spawnInProgress) return;
            // Skips only when something is spawned and the seed still matches, so a new SectorSeed
            // or an empty result (count 0) lets the cached field spawn again.
            if (_spawnedAsteroidIds.Count > 0 && _lastSpawnedFieldSeed == netClient.SectorSeed)
                return;

            TrySpawnCachedField();
        }

        /// <summary>
        /// Call when a baked field has been adopted (e.g. at MatchStart if the message arrived early).
        /// The static path covers spawners that are not subscribed to a NetClient instance.
        /// </summary>
        public static void NotifyFieldReady()
        {
            // Includes inactive objects in the search but then skips any spawner that is not
            // active and enabled.
            var spawners = FindObjectsByType<AsteroidSpawner>(FindObjectsInactive.Include);
            foreach (var spawner in spawners)
            {
                if (!spawner.isActiveAndEnabled) continue;
                spawner.TrySpawnCachedField();
            }
        }

        private void TrySubscribeAndSpawn()
        {
            if (netClient == null)
                netClient = NetClient.Instance;

            if (netClient == null) return;

            // The flag stops handlers from being added twice when both OnEnable and Update call
            // this before a spawn happens.
            if (!_subscribedToNetClient)
            {
                netClient.OnAsteroidFieldReceived += SpawnAsteroids;
                netClient.OnConnected += OnNetClientConnected;
                _subscribedToNetClient = true;
            }

            TrySpawnCachedField();
        }

        private void OnNetClientConnected()
        {
            TrySpawnCachedField();
        }

        private void TrySpawnCachedField()
        {
            if (netClient == null || netClient.LastAsteroidField == null)
                return;

            if (_spawnInProgress)
                return;

            // Same guard as in TrySpawnWhenReady; without it every connect or enable would tear
            // down and rebuild an already spawned field.
            if (_spawnedAsteroidIds.Count > 0 && _lastSpawnedFieldSeed == netClient.SectorSeed)
                return;

            Debug.Log("[AsteroidSpawner] Spawning from cached AsteroidField.");
            SpawnAsteroids(netClient.LastAsteroidField);
        }

        private void UnsubscribeFromNetClient()
        {
            // The flag is cleared even when netClient is null, so the next Update subscribes again
            // to whichever client is current.
            if (netClient != null && _subscribedToNetClient)
            {
                netClient.OnAsteroidFieldReceived -= SpawnAsteroids;
                netClient.OnConnected -= OnNetClientConnected;
            }

            _subscribedToNetClient = false;
        }

        /// <summary>
        /// Phase 23 — clears baked asteroids and allows a new AsteroidField to spawn after reconnect.
        /// </summary>
        public static void ResetForReconnect()
        {
            // Unlike NotifyFieldReady, this clears disabled and inactive spawners as well, so none
            // keeps a stale seed or stale dynamic asteroids after reconnect.
            var spawners = FindObjectsByType<AsteroidSpawner>(FindObjectsInactive.Include);
            foreach (var spawner in spawners)
            {
                spawner.ClearSpawnedAsteroids();
                spawner.ClearDynamicAsteroids();
            }
            Debug.Log(
                $"[AsteroidSpawner] ResetForReconnect: cleared {spawners.Length} spawner(s).");
        }

        /// <summary>
        /// Stops any running bake first, so no coroutine keeps adding children while they are being
        /// destroyed, and resets the seed so the next field is not taken as already spawned.
        /// </summary>
        private void ClearSpawnedAsteroids()
        {
            _spawnInProgress = false;
            if (_spawnRoutine != null)
            {
                StopCoroutine(_spawnRoutine);
                _spawnRoutine = null;
            }

            _spawnedAsteroidIds.Clear();
            _lastSpawnedFieldSeed = int.MinValue;

            if (container != null)
            {
                // Iterates backwards over the container's children. Destroy is deferred, so
                // childCount stays stable during the loop.
                for (int i = container.childCount - 1; i >= 0; i--)
                    Destroy(container.GetChild(i).gameObject);
                return;
            }

            // Without a container, instances were created at the scene root; they are found by the
            // Asteroid_ name prefix set in TrySpawnAsteroid. Dynamic (DynamicAsteroid_) and
            // tutorial (TutorialAsteroid_) instances do not match that prefix.
            foreach (var bootstrap in FindObjectsByType<HarvestTargetBootstrap>())
            {
                if (bootstrap != null && bootstrap.gameObject.name.StartsWith("Asteroid_", System.StringComparison.Ordinal))
                    Destroy(bootstrap.gameObject);
            }
        }

        private void SpawnAsteroids(AsteroidField field)
        {
            // An empty or null field returns before the clear, so whatever is currently spawned
            // stays in place.
            if (field?.Asteroids == null || field.Asteroids.Count == 0)
            {
                Debug.LogWarning("[AsteroidSpawner] Empty AsteroidField — skipping spawn.");
                return;
            }

            // Clears before the prefab check, so a missing prefab array leaves the scene with no
            // baked asteroids until the two-second retry succeeds.
            ClearSpawnedAsteroids();

            Debug.Log($"[AsteroidSpawner] Spawning {field.Asteroids.Count} asteroids...");

            if (asteroidPrefabs == null || asteroidPrefabs.Length == 0)
            {
                Debug.LogError("[AsteroidSpawner] No asteroid prefabs assigned!");
                _nextSpawnRetryTime = Time.time + 2f;
                return;
            }

            // The origin decides which asteroids survive the cap. It falls back to the singleton,
            // and then to the world origin.
            Vector3 spawnOrigin = Vector3.zero;
            if (netClient != null)
            {
                spawnOrigin = netClient.SpawnPosition;
            }
            else if (NetClient.Instance != null)
            {
                spawnOrigin = NetClient.Instance.SpawnPosition;
            }

            _spawnInProgress = true;
            _spawnRoutine = StartCoroutine(SpawnAsteroidsRoutine(field.Asteroids, spawnOrigin));
        }

        /// <summary>
        /// Caps the list and throttles creation. The try/finally releases the in-progress flag and
        /// the routine handle when the loop ends normally or throws.
        /// </summary>
        private IEnumerator SpawnAsteroidsRoutine(IReadOnlyList<AsteroidData> asteroids, Vector3 spawnOrigin)
        {
            try
            {
                // Works on a copy so that sorting and trimming never change the list owned by the
                // message.
                var nearest = new List<AsteroidData>(asteroids);
                int cap = GamePerformance.MaxAsteroidInstances;
                if (nearest.Count > cap)
                {
                    // Sorts by ascending squared distance and keeps the first cap entries.
                    // Example: with cap 3 and five asteroids, the three closest stay and
                    // RemoveRange(3, 2) drops the rest.
                    nearest.Sort((a, b) =>
                    {
                        float da = DistanceSq(a, spawnOrigin);
                        float db = DistanceSq(b, spawnOrigin);
                        return da.CompareTo(db);
                    });
                    nearest.RemoveRange(cap, nearest.Count - cap);
                    Debug.Log(
                        $"[AsteroidSpawner] Capped spawn to nearest {cap} of {asteroids.Count} asteroids.");
                }

                int perFrame = GamePerformance.AsteroidsPerSpawnFrame;
                int spawnedThisFrame = 0;

                // Only successful spawns count toward the per-frame budget. With perFrame 4 and
                // ten spawnable asteroids, it yields after the 4th and 8th, so the last two appear
                // in a third frame.
                foreach (var data in nearest)
                {
                    // Skips ids that appear more than once in a field, so each id yields at most
                    // one instance.
                    if (_spawnedAsteroidIds.Contains(data.Id))
                        continue;

                    if (TrySpawnAsteroid(data))
                    {
                        spawnedThisFrame++;
                        if (spawnedThisFrame >= perFrame)
                        {
                            spawnedThisFrame = 0;
                            yield return null;
                        }
                    }
                }

                // The seed is recorded only on success. A zero-instance result leaves it unset and
                // sets a retry delay instead, so the polling path tries again two seconds later.
                if (_spawnedAsteroidIds.Count > 0)
                {
                    if (netClient != null)
                        _lastSpawnedFieldSeed = netClient.SectorSeed;
                    else if (NetClient.Instance != null)
                        _lastSpawnedFieldSeed = NetClient.Instance.SectorSeed;
                }
                else
                {
                    Debug.LogWarning(
                        "[AsteroidSpawner] Spawn finished with zero instances — will retry.");
                    _nextSpawnRetryTime = Time.time + 2f;
                }

                Debug.Log(
                    $"[AsteroidSpawner] COMPLETED: Spawned {_spawnedAsteroidIds.Count} asteroids (field had {asteroids.Count}).");
            }
            finally
            {
                _spawnInProgress = false;
                _spawnRoutine = null;
            }
        }

        /// <summary>
        /// Squared distance is enough for ordering and needs no square root.
        /// </summary>
        private static float DistanceSq(AsteroidData data, Vector3 origin)
        {
            float dx = data.Position.X - origin.x;
            float dy = data.Position.Y - origin.y;
            float dz = data.Position.Z - origin.z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Returns false for TypeIds outside the prefab array or empty prefab slots, so bad entries
        /// are skipped without stopping the bake.
        /// </summary>
        private bool TrySpawnAsteroid(AsteroidData data)
        {
            if (data.TypeId < 0 || data.TypeId >= asteroidPrefabs.Length)
                return false;

            var prefab = asteroidPrefabs[data.TypeId];
            if (prefab == null)
                return false;

            var pos = new Vector3(data.Position.X, data.Position.Y, data.Position.Z);
            var rot = new Quaternion(data.Rotation.X, data.Rotation.Y, data.Rotation.Z, data.Rotation.W);

            var instance = Instantiate(prefab, pos, rot, container);
            // The id is recorded before configuration, and the instance name uses the Asteroid_
            // prefix that the container-less cleanup looks for.
            _spawnedAsteroidIds.Add(data.Id);
            instance.name = $"Asteroid_{data.Id}";
            ConfigureSpawnedAsteroid(instance, AsteroidEntityIds.ToEntityId(data.Id), data.Scale);
            return true;
        }

        /// <summary>
        /// Reuses an existing DynamicAsteroids object found by name before creating one, and caches
        /// the transform in the static field.
        /// </summary>
        private static Transform EnsureDynamicRoot()
        {
            if (_dynamicRoot != null) return _dynamicRoot;
            var go = GameObject.Find("DynamicAsteroids");
            if (go == null) go = new GameObject("DynamicAsteroids");
            _dynamicRoot = go.transform;
            return _dynamicRoot;
        }

        /// <summary>
        /// Spawns one server-announced dynamic asteroid (mid-match RadarPingResult.SpawnedEntities).
        /// Idempotent on <paramref name="data"/>.Id. Returns false if the entity cannot be spawned.
        /// </summary>
        public bool TrySpawnDynamicAsteroid(AsteroidData data)
        {
            // An entry whose GameObject has been destroyed compares equal to null, so that id is
            // spawned again and the entry is overwritten.
            if (_dynamicAsteroids.TryGetValue(data.Id, out var existing) && existing != null)
                return true;

            if (asteroidPrefabs == null || data.TypeId < 0 || data.TypeId >= asteroidPrefabs.Length)
                return false;

            var prefab = asteroidPrefabs[data.TypeId];
            if (prefab == null) return false;

            var pos = new Vector3(data.Position.X, data.Position.Y, data.Position.Z);
            var rot = new Quaternion(data.Rotation.X, data.Rotation.Y, data.Rotation.Z, data.Rotation.W);

            var instance = Instantiate(prefab, pos, rot, EnsureDynamicRoot());
            instance.name = $"DynamicAsteroid_{data.Id}";
            ConfigureSpawnedAsteroid(instance, AsteroidEntityIds.ToEntityId(data.Id), data.Scale);

            // Added after ConfigureSpawnedAsteroid so prefabs lacking the view still get one.
            // Baked asteroids do not get this step.
            if (instance.GetComponent<HarvestableEntityView>() == null)
                instance.AddComponent<HarvestableEntityView>();

            _dynamicAsteroids[data.Id] = instance;
            return true;
        }

        /// <summary>
        /// Destroys a dynamic asteroid the server reported as EntityRemoved (gone/depleted).
        /// No-op for ids never spawned here.
        /// </summary>
        public bool DespawnDynamicAsteroid(int asteroidId)
        {
            // Returns false for unknown ids. A known id is removed from the map even if its object
            // is already gone.
            if (!_dynamicAsteroids.TryGetValue(asteroidId, out var instance))
                return false;
            if (instance != null)
                Destroy(instance);
            _dynamicAsteroids.Remove(asteroidId);
            return true;
        }

        /// <summary>Clears all dynamic asteroids (match/ship reset). Baked field untouched.</summary>
        public void ClearDynamicAsteroids()
        {
            // Touches only the dictionary entries, so the container and _spawnedAsteroidIds stay
            // as they are.
            foreach (var go in _dynamicAsteroids.Values)
            {
                if (go != null) Destroy(go);
            }
            _dynamicAsteroids.Clear();
        }

        /// <summary>
        /// Phase 8.1 — asteroid 501 only in the spawn-at-cue tutorial variant. Does not touch the main-match field baker.
        /// </summary>
        public bool TrySpawnTutorialAsteroid(AsteroidData data, out GameObject instance)
        {
            instance = null;
            // Any id other than 501 is refused before a prefab lookup or any instantiation.
            if (data.Id != 501)
                return false;
            if (data.TypeId < 0 || data.TypeId >= asteroidPrefabs.Length)
                return false;

            var prefab = asteroidPrefabs[data.TypeId];
            if (prefab == null)
                return false;

            // Parented under the tutorial session root rather than the container or dynamic root,
            // so neither ClearSpawnedAsteroids nor ClearDynamicAsteroids removes it.
            var parent = TutorialAsteroidSpawner.EnsureSessionRoot();
            var pos = new Vector3(data.Position.X, data.Position.Y, data.Position.Z);
            var rot = new Quaternion(data.Rotation.X, data.Rotation.Y, data.Rotation.Z, data.Rotation.W);

            instance = Instantiate(prefab, pos, rot, parent);
            instance.name = $"TutorialAsteroid_{data.Id}";
            ConfigureSpawnedAsteroid(instance, AsteroidEntityIds.ToEntityId(data.Id), data.Scale);

            if (instance.GetComponent<TutorialAsteroid>() == null)
            {
                instance.AddComponent<TutorialAsteroid>();
            }

            // Add HarvestableEntityView if the prefab lacks it.
            if (instance.GetComponent<HarvestableEntityView>() == null)
                instance.AddComponent<HarvestableEntityView>();

            // The tutorial asteroid holds still: remove its Floater.
            if (instance.TryGetComponent<Floater>(out var floater))
                Destroy(floater);

            return true;
        }

        /// <summary>
        /// Shared setup for baked, dynamic and tutorial asteroids. Example: scale 2 with a base
        /// visual scale of 1.5 gives a uniform localScale of 3.
        /// </summary>
        private void ConfigureSpawnedAsteroid(GameObject instance, int networkEntityId, float scale)
        {
            float visualScale = scale * GamePerformance.AsteroidBaseVisualScale;
            instance.transform.localScale = Vector3.one * visualScale;

            // Floater owns the asteroid's stillness policy: spin only after being tugged.
            // Added when floaters are enabled and the prefab omits it.
            if (GamePerformance.AsteroidFloatersEnabled)
            {
                // Reuses a Floater already on the prefab and overwrites its settings, so every
                // spawned asteroid gets the same spin configuration.
                if (!instance.TryGetComponent<Floater>(out var floater))
                    floater = instance.AddComponent<Floater>();
                floater.randomizeOnStart = true;
                floater.minRandomSpeed = 1f;
                floater.maxRandomSpeed = 10f;
                floater.scaleSpeedWithSize = true;
                floater.spinOnlyAfterInteraction = true;
                floater.spinUpSeconds = 8f;
            }

            var bootstrap = instance.GetComponent<HarvestTargetBootstrap>();
            if (bootstrap == null)
            {
                bootstrap = instance.AddComponent<HarvestTargetBootstrap>();
            }
            // Each instance gets a bootstrap, which the container-less cleanup relies on to find
            // baked asteroids.
            bootstrap.ConfigureHarvestEntity(networkEntityId, harvestable: true);

            if (instance.TryGetComponent<EntityInfo>(out var info))
            {
                // The display name is set only when the entity id parses back as an asteroid id.
                if (AsteroidEntityIds.TryParseEntityId(networkEntityId, out _))
                {
                    info.SetContactDisplayName("Asteroid");
                }

                if (string.IsNullOrEmpty(info.RadarIconKey))
                {
                    info.RadarIconKey = "ui.radar.asteroid";
                }
                // Icon fallback order: the serialized texture, then the icon_asteroid resource,
                // then a generated texture. The result is stored in the field, so the load or
                // generation happens at most once per spawner.
                if (info.RadarIcon == null)
                {
                    if (defaultAsteroidIcon == null)
                    {
                        defaultAsteroidIcon = Resources.Load<Texture2D>("icon_asteroid");
                    }
                    if (defaultAsteroidIcon == null)
                    {
                        // Procedural asteroid chip used when no icon is available.
                        defaultAsteroidIcon = new Texture2D(32, 32);
                        // 1024 is 32×32. Pixels are stored row by row at y * 32 + x.
                        Color[] pixels = new Color[1024];
                        Vector2 center = new Vector2(16f, 16f);
                        for (int y = 0; y < 32; y++)
                        {
                            for (int x = 0; x < 32; x++)
                            {
                                // A pixel is gray when it lies within 14 units of the centre (16,
                                // 16). Example: (2, 16) is exactly 14 away and is gray; (1, 16) is
                                // 15 away and is clear.
                                if (Vector2.Distance(new Vector2(x, y), center) <= 14f)
                                {
                                    pixels[y * 32 + x] = Color.gray;
                                }
                                else
                                {
                                    pixels[y * 32 + x] = Color.clear;
                                }
                            }
                        }
                        defaultAsteroidIcon.SetPixels(pixels);
                        // Apply uploads the SetPixels data to the GPU; without it the icon would
                        // not show the drawn disc.
                        defaultAsteroidIcon.Apply();
                        Debug.LogWarning("[AsteroidSpawner] Icon not found/assigned. Generated procedural icon.");
                    }
                    if (defaultAsteroidIcon != null)
                    {
                        info.RadarIcon = defaultAsteroidIcon;
                    }
                }
                
            }
            else
            {
                Debug.LogWarning("[AsteroidSpawner] Asteroid prefab missing EntityInfo component!");
            }
        }

        private void OnDisable()
        {
            // Clears the in-progress flag and handle so that a later enable is not blocked by a
            // flag from a bake that never reached its finally block.
            _spawnInProgress = false;
            _spawnRoutine = null;
            UnsubscribeFromNetClient();
        }

        private void OnDestroy()
        {
            // Removes the event handlers so the NetClient does not keep calling into a destroyed
            // spawner.
            UnsubscribeFromNetClient();
        }
    }
}

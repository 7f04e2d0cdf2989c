/*
 * Supports GM placement of structures through a prefab catalog loaded from Resources, a network
 * client for spawn and despawn requests, and helpers for positions, teleporting and request
 * building. The catalog caches a name-sorted list of prefabs and keeps the LootBox prefab apart,
 * loading it from a separate path on demand. The network client keeps one pending callback per
 * request kind, registers its two response handlers once per NetClient instance, and clears each
 * callback after its reply is handled. The spawner helpers find the local player through
 * PlayerTracker, falling back to the object tagged Player.
 */
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Gameplay
{
    /// <summary>Scans <c>Resources/StructureSpawner</c> for structure prefabs.</summary>
    public static class GmStructurePrefabCatalog
    {
        public const string ResourcesFolder = "StructureSpawner";

        public readonly struct Entry
        {
            public string Name { get; }
            public GameObject Prefab { get; }

            public Entry(string name, GameObject prefab)
            {
                Name = name;
                Prefab = prefab;
            }
        }

        /// <summary>
        /// Loaded lazily by TryGetPrefab from Prefabs/LootBox; the cached catalog list never holds
        /// a LootBox entry.
        /// </summary>
        static GameObject _cachedLootBoxPrefab;

        static List<Entry> _cached = new();

        public static IReadOnlyList<Entry> GetAll(bool forceRefresh = false)
        {
            // An empty cache counts as not loaded, so when the folder holds no prefabs every call
            // scans Resources again.
            if (!forceRefresh && _cached.Count > 0)
                return _cached;

            // A fresh list replaces the old one instead of clearing it, so a list handed out by an
            // earlier call keeps its contents.
            _cached = new List<Entry>();
            var loaded = Resources.LoadAll<GameObject>(ResourcesFolder);
            if (loaded == null || loaded.Length == 0)
                return _cached;

            foreach (var prefab in loaded)
            {
                // LootBox is left out of the pickable list; TryGetPrefab serves it from its own
                // path.
                if (prefab == null || prefab.name == "LootBox")
                    continue;
                _cached.Add(new Entry(prefab.name, prefab));
            }

            // Ordinal case-insensitive sort by name, e.g. "beacon", "Outpost", "relay" in that
            // order.
            _cached.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
            return _cached;
        }

        public static bool TryGetPrefab(string prefabName, out GameObject prefab)
        {
            prefab = null;
            if (string.IsNullOrEmpty(prefabName))
                return false;

            // LootBox resolves only from Prefabs/LootBox; a failed load leaves the cache null, so
            // the next call tries to load it again.
            if (prefabName == "LootBox")
            {
                if (_cachedLootBoxPrefab == null)
                    _cachedLootBoxPrefab = Resources.Load<GameObject>("Prefabs/LootBox");
                prefab = _cachedLootBoxPrefab;
                return prefab != null;
            }

            // Matching here is exact and case-sensitive, unlike the sort, and the first matching
            // entry wins.
            foreach (var entry in GetAll())
            {
                if (entry.Name != prefabName)
                    continue;
                prefab = entry.Prefab;
                return prefab != null;
            }

            return false;
        }

        public static void InvalidateCache()
        {
            // Clears in place, so a list previously returned by GetAll is emptied too.
            _cached.Clear();
            _cachedLootBoxPrefab = null;
        }
    }

    /// <summary>Sends <see cref="NetMsgId.GmStructureSpawnRequest"/> from the GM panel.</summary>
    public static class GmStructureSpawnClient
    {
        /// <summary>The NetClient the handlers are on; a new one is made after a return to login.</summary>
        static NetClient _handlerClient;
        /// <summary>
        /// One slot per request kind; a second TrySend or TryDespawn before its reply replaces the
        /// earlier caller's callback.
        /// </summary>
        private static System.Action<GmStructureSpawnResponse> _pendingSpawnCallback;
        private static System.Action<GmStructureDespawnResponse> _pendingDespawnCallback;

        public static void EnsureHandler()
        {
            // Returns early when the handlers are already on the current instance or there is no
            // instance; after NetClient is replaced, both handlers are registered on the new one.
            if (_handlerClient == NetClient.Instance || NetClient.Instance == null)
                return;
            NetClient.Instance.RegisterHandler(NetMsgId.GmStructureSpawnResponse, OnSpawnResponsePayload);
            NetClient.Instance.RegisterHandler(NetMsgId.GmStructureDespawnResponse, OnDespawnResponsePayload);
            _handlerClient = NetClient.Instance;
        }

        public static bool TrySend(GmStructureSpawnRequest request, System.Action<GmStructureSpawnResponse> onComplete)
        {
            EnsureHandler();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                // Reported synchronously through the callback; nothing is stored or sent.
                onComplete?.Invoke(new GmStructureSpawnResponse
                {
                    Success = false,
                    Error = "Not connected to server.",
                });
                return false;
            }

            _pendingSpawnCallback = onComplete;
            NetClient.Instance.Send(NetMsgId.GmStructureSpawnRequest, request);
            return true;
        }

        public static bool TryDespawn(int entityId, System.Action<GmStructureDespawnResponse> onComplete)
        {
            EnsureHandler();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                onComplete?.Invoke(new GmStructureDespawnResponse
                {
                    Success = false,
                    Error = "Not connected to server.",
                });
                return false;
            }

            // Ids of zero or below are rejected locally before any message is sent; the connection
            // check runs first, so a disconnected client reports that error even for a bad id.
            if (entityId <= 0)
            {
                onComplete?.Invoke(new GmStructureDespawnResponse
                {
                    Success = false,
                    Error = "Invalid entity id.",
                });
                return false;
            }

            _pendingDespawnCallback = onComplete;
            NetClient.Instance.Send(
                NetMsgId.GmStructureDespawnRequest,
                new GmStructureDespawnRequest { EntityId = entityId });
            return true;
        }

        static void OnSpawnResponsePayload(byte[] payload)
        {
            // A decode failure reaches the same pending callback as an error response, and the
            // slot is cleared in finally either way.
            try
            {
                var response = MessagePack.MessagePackSerializer.Deserialize<GmStructureSpawnResponse>(
                    payload,
                    Shared.Protocol.Serialization.PacketCodec.Options);
                _pendingSpawnCallback?.Invoke(response);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[GmStructureSpawnClient] Spawn response decode failed: {ex.Message}");
                _pendingSpawnCallback?.Invoke(new GmStructureSpawnResponse
                {
                    Success = false,
                    Error = "Invalid server response.",
                });
            }
            finally
            {
                _pendingSpawnCallback = null;
            }
        }

        static void OnDespawnResponsePayload(byte[] payload)
        {
            // Same pattern as the spawn handler, using the despawn slot.
            try
            {
                var response = MessagePack.MessagePackSerializer.Deserialize<GmStructureDespawnResponse>(
                    payload,
                    Shared.Protocol.Serialization.PacketCodec.Options);
                _pendingDespawnCallback?.Invoke(response);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[GmStructureSpawnClient] Despawn response decode failed: {ex.Message}");
                _pendingDespawnCallback?.Invoke(new GmStructureDespawnResponse
                {
                    Success = false,
                    Error = "Invalid server response.",
                });
            }
            finally
            {
                _pendingDespawnCallback = null;
            }
        }
    }

    /// <summary>Builds effective spawn position for GM structure placement.</summary>
    public static class GmStructureSpawner
    {
        /// <summary>
        /// Prefers PlayerTracker's local player, then the object tagged Player, and returns the
        /// world origin when neither exists.
        /// </summary>
        public static Vector3 GetGmPosition()
        {
            var tracker = Object.FindAnyObjectByType<PlayerTracker>();
            if (tracker?.LocalPlayer != null)
                return tracker.LocalPlayer.transform.position;

            var playerGo = GameObject.FindGameObjectWithTag("Player");
            return playerGo != null ? playerGo.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Moves the local player to a standoff distance from a structure position and
        /// asks the server to teleport it there.
        /// </summary>
        public static void TeleportLocalPlayerNear(Vector3 structurePosition, float standoffMeters = 40f)
        {
            var tracker = Object.FindAnyObjectByType<PlayerTracker>();
            var player = tracker != null ? tracker.LocalPlayer : null;
            if (player == null)
                player = GameObject.FindGameObjectWithTag("Player");

            var worldTarget = structurePosition;
            if (player != null)
            {
                // The direction is flattened to the horizontal plane and falls back to world
                // forward when the player is within 1 m horizontally; e.g. player at (10,5,0),
                // structure at (0,0,0) and standoff 40 give the target (40,0,0), at the
                // structure's height.
                var awayDir = player.transform.position - structurePosition;
                awayDir.y = 0f;
                if (awayDir.sqrMagnitude < 1f)
                    awayDir = Vector3.forward;
                worldTarget = structurePosition + awayDir.normalized * standoffMeters;
                worldTarget.y = structurePosition.y;
            }

            var net = NetClient.Instance;
            // The server is asked only with a live connection and a positive player id; the local
            // move below does not depend on this, and with no player found the target is the
            // structure position itself.
            if (net != null && net.IsConnected && net.PlayerId > 0)
            {
                net.Send(
                    NetMsgId.RequestAction,
                    new RequestAction
                    {
                        PlayerId = net.PlayerId,
                        ActionType = "teleport",
                        TargetPosition = new Vec3f(worldTarget.x, worldTarget.y, worldTarget.z),
                    });
            }

            if (player != null)
            {
                // Rotation is kept, and a ShipController on the player, when present, is told of
                // the jump after the transform is moved.
                var keepRot = player.transform.rotation;
                player.transform.position = worldTarget;
                var ship = player.GetComponent<ShipController>();
                ship?.HandleTeleport(worldTarget, keepRot);
            }
        }

        public static GmStructureSpawnRequest BuildRequest(
            string prefabName,
            Vector3 position,
            float structureHp,
            float shieldHp,
            float resistancePem,
            float resistanceKinetic,
            float resistanceHeat,
            float despawnTimeSeconds,
            bool respawnOnDestroy,
            float respawnDelaySeconds,
            string dropTableId = "")
        {
            // Despawn and respawn times are floored at 0 and a null drop table id becomes empty;
            // hit points and resistances pass through unclamped, unlike
            // GmSpawnedStructure.ApplySettings.
            return new GmStructureSpawnRequest
            {
                PrefabName = prefabName,
                Position = new Vec3f { X = position.x, Y = position.y, Z = position.z },
                StructureHp = structureHp,
                ShieldHp = shieldHp,
                ResistancePem = resistancePem,
                ResistanceKinetic = resistanceKinetic,
                ResistanceHeat = resistanceHeat,
                DespawnTimeSeconds = Mathf.Max(0f, despawnTimeSeconds),
                RespawnOnDestroy = respawnOnDestroy,
                RespawnDelaySeconds = Mathf.Max(0f, respawnDelaySeconds),
                DropTableId = dropTableId ?? string.Empty,
            };
        }
    }
}

/*
 * Listens for the server's dynamic asteroid spawn and removal messages and forwards them to the
 * scene's AsteroidSpawner. EnsureHandlers registers both handlers with the current NetClient. Each
 * handler ignores empty payloads, decodes with the shared packet codec options, logs and drops a
 * message that fails to decode, and looks up the spawner again for every message.
 */
namespace VelteDor.Client.Gameplay
{
    using System;
    using VelteDor.Client.Networking;
    using VelteDor.Shared.Protocol;
    using VelteDor.Shared.Protocol.Messages;
    using MessagePack;
    using UnityEngine;

    // RESPONSIBILITY: consume the server's dynamic-asteroid stream and drive AsteroidSpawner.
    public static class DynamicAsteroidClient
    {
        private static bool _handlerRegistered;
        /// <summary>
        /// Remembers which NetClient received the handlers, so a new client instance gets them
        /// registered again.
        /// </summary>
        private static NetClient _handlersNetClient;

        public static void EnsureHandlers()
        {
            if (NetClient.Instance == null)
            {
                return;
            }

            // Calling this again for the same client does nothing; when NetClient.Instance has
            // changed, both handlers are registered on the new instance.
            if (_handlerRegistered && _handlersNetClient == NetClient.Instance)
            {
                return;
            }

            _handlersNetClient = NetClient.Instance;
            NetClient.Instance.RegisterHandler(NetMsgId.DynamicAsteroidSpawned, OnSpawnedPayload);
            NetClient.Instance.RegisterHandler(NetMsgId.DynamicAsteroidRemoved, OnRemovedPayload);
            _handlerRegistered = true;
        }

        private static void OnSpawnedPayload(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return;
            }

            DynamicAsteroidSpawned message;
            try
            {
                message = MessagePackSerializer.Deserialize<DynamicAsteroidSpawned>(
                    payload,
                    Shared.Protocol.Serialization.PacketCodec.Options);
            }
            catch (Exception e)
            {
                Debug.LogError($"[DynamicAsteroidClient] Spawn decode failed: {e.Message}");
                return;
            }

            if (message == null)
            {
                return;
            }

            // The spawner is found per message, so a spawner loaded after the handlers were
            // registered is still found; without one, the asteroid is logged and dropped.
            AsteroidSpawner spawner = ResolveSpawner();
            if (spawner == null)
            {
                Debug.LogWarning(
                    $"[DynamicAsteroidClient] No AsteroidSpawner in scene — dropped asteroid #{message.Asteroid.Id}.");
                return;
            }

            if (!spawner.TrySpawnDynamicAsteroid(message.Asteroid))
            {
                Debug.LogWarning(
                    $"[DynamicAsteroidClient] Could not spawn asteroid #{message.Asteroid.Id}" +
                    $" (type {message.Asteroid.TypeId}).");
            }
        }

        private static void OnRemovedPayload(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return;
            }

            DynamicAsteroidRemoved message;
            try
            {
                message = MessagePackSerializer.Deserialize<DynamicAsteroidRemoved>(
                    payload,
                    Shared.Protocol.Serialization.PacketCodec.Options);
            }
            catch (Exception e)
            {
                Debug.LogError($"[DynamicAsteroidClient] Removal decode failed: {e.Message}");
                return;
            }

            if (message == null)
            {
                return;
            }

            AsteroidSpawner spawner = ResolveSpawner();
            if (spawner == null)
            {
                // Unlike a spawn, a removal with no spawner in the scene is dropped without a log.
                return;
            }

            spawner.DespawnDynamicAsteroid(message.AsteroidId);
        }

        private static AsteroidSpawner ResolveSpawner()
        {
            // FindObjectsInactive.Include lets a spawner on a disabled GameObject still receive
            // the messages.
            return UnityEngine.Object.FindAnyObjectByType<AsteroidSpawner>(
                FindObjectsInactive.Include);
        }
    }
}

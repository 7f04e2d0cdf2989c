/*
 * Keeps a process-wide cache from entity id to player display name and resolves names for display.
 * ApplySnapshot and RegisterName fill the cache, Remove and Clear empty it, and ResolveDisplayName
 * reads it after first checking the local player's own names. On a cache miss it scans NetClient's
 * latest snapshot and stores any name it finds, so later lookups skip the scan.
 */
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Auth;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    public static class PlayerIdentity
    {
        /// <summary>
        /// Static and shared by all callers, and ids of zero or below are never stored.
        /// </summary>
        private static readonly Dictionary<int, string> NamesByEntityId = new Dictionary<int, string>();

        public static void Clear()
        {
            NamesByEntityId.Clear();
        }

        public static void ApplySnapshot(WorldSnapshot snapshot)
        {
            // A null snapshot or entity array is ignored, leaving the cache unchanged.
            if (snapshot?.Entities == null)
                return;

            for (int i = 0; i < snapshot.Entities.Length; i++)
            {
                EntityState state = snapshot.Entities[i];
                if (state.EntityType == (int)EntityType.Player && state.EntityId > 0)
                    RegisterName(state.EntityId, state.PlayerDisplayName);
            }
        }

        public static void Remove(int entityId)
        {
            if (entityId > 0)
                NamesByEntityId.Remove(entityId);
        }

        public static void RegisterName(int entityId, string displayName)
        {
            // Blank names are skipped so an existing entry is not overwritten with nothing, and
            // stored names are trimmed.
            if (entityId <= 0 || string.IsNullOrWhiteSpace(displayName))
                return;

            NamesByEntityId[entityId] = displayName.Trim();
        }

        public static bool TryGetCachedName(int entityId, out string displayName)
        {
            displayName = null;
            // Fails for non-positive ids, misses and empty values.
            return entityId > 0
                && NamesByEntityId.TryGetValue(entityId, out displayName)
                && !string.IsNullOrEmpty(displayName);
        }

        public static string ResolveDisplayName(int entityId)
        {
            if (entityId <= 0)
                return "Unknown";

            NetClient client = NetClient.Instance;
            // The local player's own names win over the cache: its session name unless empty or
            // the "Unknown" placeholder, then the stored login username.
            if (client != null && entityId == client.PlayerId)
            {
                if (!string.IsNullOrEmpty(client.PlayerName)
                    && client.PlayerName != "Unknown")
                {
                    return client.PlayerName;
                }

                if (!string.IsNullOrEmpty(TokenStorage.Username))
                    return TokenStorage.Username;
            }

            if (TryGetCachedName(entityId, out string cachedName))
                return cachedName;

            WorldSnapshot snapshot = client?.LatestSnapshot;
            if (snapshot?.Entities != null)
            {
                for (int i = 0; i < snapshot.Entities.Length; i++)
                {
                    EntityState entity = snapshot.Entities[i];
                    // Only the first entity with this id is examined, and if it is not a named
                    // player the scan stops.
                    if (entity.EntityId != entityId)
                        continue;

                    if (entity.EntityType == (int)EntityType.Player
                        && !string.IsNullOrEmpty(entity.PlayerDisplayName))
                    {
                        NamesByEntityId[entityId] = entity.PlayerDisplayName;
                        return entity.PlayerDisplayName;
                    }

                    break;
                }
            }

            // Last resort, so id 42 with no known name gives "#42".
            return "#" + entityId;
        }
    }
}

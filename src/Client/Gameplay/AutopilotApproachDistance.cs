using System;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol.Messages;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Stop distance after an autopilot approach. Default <see cref="DefaultMeters"/> (100 m).
    /// The radar path uses <see cref="ResolveRadarApproachStopDistance"/>, which gives spawned
    /// practice targets <see cref="PracticeTargetMeters"/> and otherwise <see cref="ResolveStopDistance"/>.
    /// </summary>
    public static class AutopilotApproachDistance
    {
        /// <summary>Default arrival distance (100 m) for ships and other targets.</summary>
        public const float DefaultMeters = 100f;

        /// <summary>Arrival distance (3 m) from a coordinate.</summary>
        public const float CoordinateMeters = 3f;

        /// <summary>Arrival distance (100 m) from an asteroid node.</summary>
        public const float AsteroidMeters = 100f;

        /// <summary>Arrival distance (100 m) from a space station.</summary>
        public const float SpaceStationMeters = 100f;

        /// <summary>Arrival distance (7.0 m) from a loot box — close enough to interact / collect.</summary>
        public const float LootBoxMeters = 7f;

        /// <summary>Arrival distance (10 m) from another player's tracked ship.</summary>
        public const float OtherPlayerMeters = 10f;

        /// <summary>Arrival distance (300 m) from a GM-spawned Practice Target.</summary>
        public const float PracticeTargetMeters = 300f;

        private const string PracticeTargetNameToken = "Practice Target";

        /// <summary>Stop distance (m) for the given autopilot target root.</summary>
        public static float ResolveStopDistance(Transform target)
        {
            if (target == null)
                return DefaultMeters;

            if (IsLootBoxTarget(target))
                return LootBoxMeters;

            // Loot boxes are checked first so they get the short collection distance even if their
            // entity could also match a later rule.
            EntityInfo info = EntityInfo.FindForTransform(target);
            if (IsOtherPlayer(info))
                return OtherPlayerMeters;
            // Any harvestable entity is treated as an asteroid for stop distance.
            if (info != null && info.CanHarvest)
                return AsteroidMeters;

            if (IsSpaceStationTarget(target, info))
                return SpaceStationMeters;

            return DefaultMeters;
        }

        /// <summary>
        /// Stop distance (m) when navigating from the radar double-click path. Spawned practice targets
        /// use <see cref="PracticeTargetMeters"/> instead of <see cref="ResolveStopDistance"/>.
        /// </summary>
        public static float ResolveRadarApproachStopDistance(Transform target)
        {
            // Checked ahead of the general rules so a practice target never gets the 100 m default
            // or a closer stop.
            if (IsSpawnedPracticeTargetEntity(target))
                return PracticeTargetMeters;
            return ResolveStopDistance(target);
        }

        private static bool IsLootBoxTarget(Transform target)
        {
            EntityInfo info = EntityInfo.FindForTransform(target);
            if (info != null && EntityInfo.IsLootBox(info))
                return true;

            GmStructureEntityView gmStructure = target.GetComponentInParent<GmStructureEntityView>();
            // Server id must be positive so a local preview placed before the server confirms it
            // is not treated as a loot box.
            return gmStructure != null && gmStructure.PrefabName == "LootBox" && gmStructure.ServerEntityId > 0;
        }

        private static bool IsOtherPlayer(EntityInfo info)
        {
            if (info == null)
                return false;

            int entityId = info.GetCombatEntityId();
            // Falls back to the id in the remote player root name when the entity carries no
            // combat id.
            if (entityId <= 0 && EntityInfo.TryParseRemotePlayerRootId(info.transform.root.name, out int rootId))
                entityId = rootId;

            if (entityId <= 0)
                return false;

            WorldSnapshot snap = NetClient.Instance?.LatestSnapshot;
            if (snap?.Entities != null)
            {
                for (int i = 0; i < snap.Entities.Length; i++)
                {
                    if (snap.Entities[i].EntityId != entityId)
                        continue;
                    // The snapshot is authoritative when it lists this id: type 0 is a player, and
                    // any other type is never a player whatever its tags.
                    if (snap.Entities[i].EntityType != 0)
                        return false;

                    NetClient net = NetClient.Instance;
                    // Without a client the local id is unknown, so the target is counted as
                    // another player.
                    return net == null || entityId != net.PlayerId;
                }
            }

            // Only reached when the snapshot does not list the id; tags and root name then decide.
            if (PlayerTracker.Instance != null && PlayerTracker.Instance.IsGmSpawnedEntity(entityId))
                return false;

            if (info.CompareTag("NPC"))
                return false;

            if (info.CompareTag("Player"))
            {
                NetClient playerNet = NetClient.Instance;
                return playerNet == null || entityId != playerNet.PlayerId;
            }

            // Fallback: remote player visuals are named RemotePlayer_{id}.
            string rootName = info.transform.root.name;
            if (string.IsNullOrEmpty(rootName) || !rootName.StartsWith("RemotePlayer_", StringComparison.Ordinal))
                return false;

            NetClient net2 = NetClient.Instance;
            return net2 == null || entityId != net2.PlayerId;
        }

        private static bool IsSpaceStationTarget(Transform target, EntityInfo info)
        {
            GmStructureEntityView gmStructure = target.GetComponentInParent<GmStructureEntityView>();
            if (gmStructure != null && NameLooksLikeSpaceStation(gmStructure.PrefabName))
                return true;

            if (info != null && NameLooksLikeSpaceStation(info.transform.root.name))
                return true;

            return NameLooksLikeSpaceStation(target.name);
        }

        private static bool NameLooksLikeSpaceStation(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            return name.IndexOf("Space Station", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Spawned practice targets: server structures or entities whose name contains the practice target token.
        /// </summary>
        private static bool IsSpawnedPracticeTargetEntity(Transform target)
        {
            if (target == null)
                return false;

            GmStructureEntityView gmStructure = target.GetComponentInParent<GmStructureEntityView>();
            if (gmStructure != null && gmStructure.ServerEntityId > 0 && NameLooksLikePracticeTarget(gmStructure.PrefabName))
                return true;

            EntityInfo info = EntityInfo.FindForTransform(target);
            return info != null && NameLooksLikePracticeTarget(info.ContactDisplayName);
        }

        private static bool NameLooksLikePracticeTarget(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            return name.IndexOf(PracticeTargetNameToken, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Items;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Streams cosmetic bolts for opponents' <see cref="WeaponShotBroadcast"/> packets.
    /// Per barrel: the <see cref="WeaponShotBroadcast.Origins"/> position the server
    /// resolved as the absolute barrel exit; the client only stream-places the spawn.
    /// One rotation offset per volley is assigned at enqueue, and barrels are
    /// staggered in that rotated order.
    /// </summary>
    public static class WeaponRemoteShotRelay
    {
        /// <summary>
        /// Caps spawns per Drain call to spread bursts over frames.
        /// </summary>
        private const int MaxSpawnsPerFrame = 12;
        private const float MaxAgeSeconds = 2f;
        private const int MaxQueueSize = 384;
        /// <summary>
        /// Same width as the entity-state path so both stagger volleys alike.
        /// </summary>
        private const float StaggerTimingWidthSeconds = 8f;

        private static readonly List<PendingShot> Pending = new List<PendingShot>();

        /// <summary>Cap on live bolts; pending shots are dropped once it is reached.</summary>
        public static int MaxVisibleProjectiles = 200;

        private struct PendingShot
        {
            public int AmmoDefinitionId;
            public int TargetEntityId;
            public Vector3 Origin;
            public Vector3 TargetPosition;
            public float EnqueuedAt;
            public float SpawnAt;
        }

        public static void Enqueue(
            int ammoDefinitionId, int targetEntityId,
            Vector3 origin, Vector3 targetPosition,
            float spawnDelaySeconds = 0f)
        {
            // When full, the oldest shots are dropped to make room.
            while (Pending.Count >= MaxQueueSize)
                Pending.RemoveAt(0);

            // Unscaled time, so ages and delays keep running while time scale is zero.
            float now = Time.unscaledTime;
            Pending.Add(new PendingShot
            {
                AmmoDefinitionId = ammoDefinitionId,
                TargetEntityId   = targetEntityId,
                Origin           = origin,
                TargetPosition   = targetPosition,
                EnqueuedAt       = now,
                SpawnAt          = now + spawnDelaySeconds,
            });
        }

        /// <summary>
        /// Server-resolved barrel exits from a remote broadcast. The positions already
        /// carry the authoritative turret/gun transforms — the client only stream-places
        /// the spawn, staggered by its own rotation sequence.
        /// </summary>
        public static void EnqueueFromBroadcast(WeaponShotBroadcast shot)
        {
            if (shot == null)
                return;
            var target = new Vector3(
                shot.TargetPosition.X, shot.TargetPosition.Y, shot.TargetPosition.Z);
            // Multi-barrel volleys start at a rotating barrel per attacker, so successive volleys
            // lead from different barrels; each later barrel waits one more stagger step.
            if (shot.Origins != null && shot.Origins.Length > 1)
            {
                int count = shot.Origins.Length;
                int rot   = BlasterVolleyVisualSync.GetNextRotationOffset(
                    shot.AttackerPlayerId, count);
                float stagger = BlasterVolleyVisualSync.ComputeStaggerSeconds(
                    count, StaggerTimingWidthSeconds);
                for (int i = 0; i < count; i++)
                {
                    // E.g. count 4, rot 2: barrels 2, 3, 0, 1 at delays 0, s, 2s, 3s.
                    int idx = (rot + i) % count;
                    EnqueueVec(
                        shot.AmmoDefinitionId, shot.TargetEntityId,
                        shot.Origins[idx], target, i * stagger);
                }
                return;
            }
            // Single origin (one-barrel volley) still passes through the relay.
            if (shot.Origins != null && shot.Origins.Length == 1)
            {
                EnqueueVec(
                    shot.AmmoDefinitionId, shot.TargetEntityId,
                    shot.Origins[0], target, 0f);
                return;
            }
            // With no per-barrel origins, the single legacy Origin field is used.
            EnqueueVec(
                shot.AmmoDefinitionId, shot.TargetEntityId,
                shot.Origin, target, 0f);
        }

        private static void EnqueueVec(
            int ammoDefinitionId, int targetEntityId,
            Vec3f origin, Vector3 targetPosition,
            float spawnDelaySeconds = 0f)
        {
            Enqueue(
                ammoDefinitionId, targetEntityId,
                new Vector3(origin.X, origin.Y, origin.Z),
                targetPosition,
                spawnDelaySeconds);
        }

        /// <summary>
        /// Drains buffered shots, resolving each to the bot's transform fresh each
        /// drain — the entity may have spawned since the shot was buffered.
        /// </summary>
        public static void Drain()
        {
            float now = Time.unscaledTime;
            int spawned = 0;
            // Iterates backward so RemoveAt does not shift entries not yet visited; newest shots
            // are considered first.
            for (int i = Pending.Count - 1; i >= 0 && spawned < MaxSpawnsPerFrame; i--)
            {
                var shot = Pending[i];
                if (now - shot.EnqueuedAt > MaxAgeSeconds)
                {
                    // A shot whose bot never spawned would otherwise block the queue forever.
                    Pending.RemoveAt(i);
                    continue;
                }
                // Not-yet-due shots stay queued and do not count toward the per-frame limit.
                if (now < shot.SpawnAt)
                    continue;
                if (LaserBolt.LiveCount >= MaxVisibleProjectiles)
                {
                    // Reaching the live-bolt cap discards every pending shot, not only the current
                    // one.
                    Pending.Clear();
                    return;
                }
                // A missing transform still spawns the shot, aimed at the stored target position.
                var target = CombatTargeting.FindTransformByEntityId(shot.TargetEntityId);
                Debug.Log($"[BulletDiag] Drain: targetEntityId={shot.TargetEntityId} " +
                          $"resolvedTransform={(target != null ? target.name : "null")} " +
                          $"origin={shot.Origin} fallbackTargetPos={shot.TargetPosition}");
                WeaponProjectileSpawner.SpawnShot(
                    shot.AmmoDefinitionId, shot.Origin, target,
                    trackTarget: true,
                    fallbackTargetPosition: shot.TargetPosition);
                Pending.RemoveAt(i);
                spawned++;
            }
        }
    }
}

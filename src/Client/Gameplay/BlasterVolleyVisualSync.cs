using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Networking;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Plays confirmed blaster volleys as staggered cosmetic bolts from each firing barrel.
    /// A volley's barrels (DNA module indices with a barrel exit) fire one after another, led by a
    /// barrel that rotates per shooter, so consecutive volleys start from different guns.
    /// The timing width is the volley cadence in volleys per second: the barrels of one volley are
    /// spread evenly across one cadence period (local volleys use the weapon's fire rate, remote
    /// ones a fixed width). Bit i of the hit mask says whether shot i hit, so a hit homes on the
    /// target and a miss flies straight at where the target was. Driven by NetClient every frame.
    /// </summary>
    public static class BlasterVolleyVisualSync
    {
        /// <summary>Shots not played within this time (shooter never resolved) are dropped.</summary>
        private const float MaxAgeSeconds = 2f;
        private const int MaxQueueSize = 384;

        private struct ScheduledShot
        {
            public int AmmoDefinitionId;
            public int TargetEntityId;
            public int ShooterEntityId;
            public byte BarrelDnaIndex;
            public bool Hit;
            public float EnqueuedAt;
            public float FireAt;
        }

        private static readonly List<ScheduledShot> Scheduled = new List<ScheduledShot>();
        private static readonly Dictionary<int, int> RotationByKey = new Dictionary<int, int>();

        /// <summary>A confirmed volley of the local ship; all barrels fire, spread across one fire-rate period.</summary>
        public static void ScheduleVolley(
            int ammoDefinitionId,
            int targetEntityId,
            int shooterEntityId,
            List<byte> barrelDnaIndices,
            float fireRate,
            int rotationKey,
            uint hitMask)
        {
            if (barrelDnaIndices == null)
                return;

            ScheduleVolleyFromList(ammoDefinitionId, targetEntityId, shooterEntityId, barrelDnaIndices,
                barrelDnaIndices.Count, fireRate, rotationKey, hitMask);
        }

        /// <summary>
        /// Queues <paramref name="shotCount"/> shots over the rotated barrel list. The list is
        /// copied, so callers may reuse it.
        /// </summary>
        public static void ScheduleVolleyFromList(
            int ammoId,
            int targetId,
            int shooterId,
            List<byte> barrels,
            int shotCount,
            float timingWidthSeconds,
            int rotationKey,
            uint mask)
        {
            if (barrels == null || barrels.Count == 0 || shotCount <= 0)
                return;

            int count = barrels.Count;
            shotCount = Mathf.Min(shotCount, count);
            int rotation = GetNextRotationOffset(rotationKey, count);
            float stagger = ComputeStaggerSeconds(shotCount, timingWidthSeconds);
            float now = Time.unscaledTime;

            for (int i = 0; i < shotCount; i++)
            {
                // When full, the oldest shots make room.
                if (Scheduled.Count >= MaxQueueSize)
                    Scheduled.RemoveAt(0);

                Scheduled.Add(new ScheduledShot
                {
                    AmmoDefinitionId = ammoId,
                    TargetEntityId = targetId,
                    ShooterEntityId = shooterId,
                    BarrelDnaIndex = barrels[(rotation + i) % count],
                    // Masks cover 32 shots; any later shot counts as a hit.
                    Hit = i >= 32 || (mask & (1u << i)) != 0,
                    EnqueuedAt = now,
                    FireAt = now + i * stagger
                });
            }
        }

        /// <summary>Drops the rotation state of a shooter that left the view.</summary>
        public static void ForgetRotation(int key)
        {
            RotationByKey.Remove(key);
        }

        /// <summary>
        /// The leading barrel for this attacker's next volley, then advances by one: with three
        /// barrels successive volleys lead with 0, 1, 2, 0, …
        /// </summary>
        public static int GetNextRotationOffset(int attackerId, int count)
        {
            if (count <= 1)
                return 0;

            RotationByKey.TryGetValue(attackerId, out int next);
            int offset = ((next % count) + count) % count;
            RotationByKey[attackerId] = (offset + 1) % count;
            return offset;
        }

        /// <summary>
        /// Delay between consecutive barrels: one cadence period (1 / width) divided among the
        /// shots, e.g. 4 shots at width 8 are 1/32 s apart. A single shot has no stagger.
        /// </summary>
        public static float ComputeStaggerSeconds(int count, float width)
        {
            if (count <= 1 || width <= 0f)
                return 0f;

            return 1f / (width * count);
        }

        /// <summary>Fires every due shot from its barrel; shots whose shooter is not resolvable yet wait until they expire.</summary>
        public static void Tick()
        {
            if (Scheduled.Count == 0)
                return;

            float now = Time.unscaledTime;
            int localPlayerId = NetClient.Instance != null ? NetClient.Instance.PlayerId : 0;

            for (int i = 0; i < Scheduled.Count; i++)
            {
                ScheduledShot shot = Scheduled[i];
                if (now - shot.EnqueuedAt > MaxAgeSeconds)
                {
                    Scheduled.RemoveAt(i--);
                    continue;
                }

                if (now < shot.FireAt)
                    continue;

                Transform shooter = shot.ShooterEntityId == localPlayerId && localPlayerId != 0
                    ? LocalShipUtility.LocalShipRoot
                    : CombatTargeting.FindTransformByEntityId(shot.ShooterEntityId);
                if (shooter == null)
                    continue;

                Scheduled.RemoveAt(i--);
                if (!WeaponHardpointResolver.TryGetBarrelExitWorldPosition(shooter, shot.BarrelDnaIndex, out Vector3 origin))
                    continue;

                WeaponHardpointResolver.TryFlashMuzzle(shooter, shot.BarrelDnaIndex);
                Transform target = CombatTargeting.FindTransformByEntityId(shot.TargetEntityId);
                WeaponProjectileSpawner.SpawnShot(
                    shot.AmmoDefinitionId,
                    origin,
                    target,
                    trackTarget: shot.Hit,
                    fallbackTargetPosition: target != null ? target.position : (Vector3?)null);
            }
        }
    }
}

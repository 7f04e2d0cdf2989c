/*
 * Turns server rocket messages into client-only projectile visuals. EnsureHandler registers two
 * payload handlers on the current NetClient. A launch payload is MessagePack-decoded; it spawns a
 * prefab found by the ammo item's name, strips its physics and tracks it in Live by rocket id. A
 * detonate payload removes that entry, destroys its object and plays the explosion effect. Live is
 * static and shared by both handlers, so a launch whose id is already present is ignored. A
 * detonate for an unknown id still plays its explosion at the reported position.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Client.VFX;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.Items;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Receives server rocket messages and builds in-flight projectile visuals.
    /// The server decides detonation and damage.
    /// </summary>
    public static class RocketClient
    {
        /// <summary>
        /// The NetClient the handlers were last registered on; comparing against it keeps
        /// registration to once per client instance.
        /// </summary>
        private static NetClient _handlerClient;
        /// <summary>
        /// Maps rocket id to its visual; entries are added on launch and removed only on detonate.
        /// </summary>
        private static readonly Dictionary<int, RocketProjectile> Live = new Dictionary<int, RocketProjectile>();

        // Detonation reasons, kept in sync with the server.
        public const byte ReasonReachedTarget = 0;
        public const byte ReasonFuelExpired = 1;
        public const byte ReasonTargetLost = 2;
        /// <summary>
        /// Of these reasons, only ReasonReachedTarget changes what the client does here; every
        /// reason is also passed on to the explosion effect.
        /// </summary>
        public const byte ReasonIntercepted = 3;

        /// <summary>Call once after NetClient exists (e.g. from player spawn bootstrap).</summary>
        public static void EnsureHandler()
        {
            // Registration happens once per NetClient (a new one is made after a return to login);
            // if NetClient is absent the call is a no-op and must be repeated later.
            var net = NetClient.Instance;
            if (net == null || _handlerClient == net)
                return;

            net.RegisterHandler(NetMsgId.RocketLaunch, OnLaunchPayload);
            net.RegisterHandler(NetMsgId.RocketDetonate, OnDetonatePayload);
            _handlerClient = net;
            Debug.Log("[RocketClient] Handlers registered for RocketLaunch/RocketDetonate.");
        }

        private static void OnLaunchPayload(byte[] payload)
        {
            // Null or empty payloads are dropped before decoding. Decode failures are logged as
            // warnings and swallowed, so one bad packet does not throw out of the handler.
            if (payload == null || payload.Length == 0)
                return;
            try
            {
                var msg = MessagePackSerializer.Deserialize<RocketLaunch>(
                    payload,
                    PacketCodec.Options);
                if (msg != null)
                    SpawnRocket(msg);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[RocketClient] Failed to decode RocketLaunch: " + ex.Message);
            }
        }

        private static void OnDetonatePayload(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
                return;
            try
            {
                var msg = MessagePackSerializer.Deserialize<RocketDetonate>(
                    payload,
                    PacketCodec.Options);
                if (msg != null)
                    Detonate(msg);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[RocketClient] Failed to decode RocketDetonate: " + ex.Message);
            }
        }

        private static void SpawnRocket(RocketLaunch launch)
        {
            // A duplicate launch for an id still in flight keeps the existing visual instead of
            // spawning a second one.
            if (Live.ContainsKey(launch.RocketId))
                return;

            // A missing prefab means no visual, no Live entry and no fire sound; a later detonate
            // for this id then only plays the explosion.
            GameObject prefab = ResolveRocketPrefab(launch.AmmoDefinitionId);
            if (prefab == null)
            {
                Debug.LogWarning(
                    $"[RocketClient] No projectile prefab for ammo id {launch.AmmoDefinitionId} — " +
                    "expected Resources/Projectiles/<item name>. Rocket will be invisible.");
                return;
            }

            Vector3 origin = ToUnity(launch.Origin);
            Vector3 forward = ToUnity(launch.Forward);

            // The rocket is instantiated at the launch origin with identity rotation; forward is
            // passed only to Launch below.
            GameObject go = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.identity);
            // Destroy is deferred to the end of the frame, so the physics components still exist
            // for the rest of this call.
            StripCollisionPhysics(go);

            var proj = go.GetComponent<RocketProjectile>();
            if (proj == null)
                proj = go.AddComponent<RocketProjectile>();

            // The target transform is looked up by entity id. The last argument to Launch is a
            // point 100 units along forward from the origin; origin (0,0,0) and forward (0,0,1)
            // give (0,0,100).
            Transform target = CombatTargeting.FindTransformByEntityId(launch.TargetEntityId);
            proj.Launch(
                launch.RocketId,
                origin,
                forward,
                launch.CruiseSpeed,
                launch.LifetimeSeconds,
                launch.BoostSpeed,
                target,
                origin + forward * 100f);

            // The rocket is registered only after a successful spawn, so Detonate can find it and
            // destroy it.
            Live[launch.RocketId] = proj;
            RocketSmokeTrail.Attach(go.transform);
            WeaponProjectileSpawner.PlayAmmoFireSound(launch.AmmoDefinitionId, origin);
        }

        private static void Detonate(RocketDetonate detonate)
        {
            Vector3 detonationPosition = ToUnity(detonate.Position);
            // The explosion starts from the server's position; only a tracked rocket can move it.
            if (Live.TryGetValue(detonate.RocketId, out var proj))
            {
                Live.Remove(detonate.RocketId);
                // The entry is removed even when its object has already been destroyed and
                // compares as null.
                if (proj != null)
                {
                    // For a rocket that reached its target, place the explosion visual on
                    // the target's impact point. The server keeps its own detonation point.
                    if (detonate.Reason == RocketClient.ReasonReachedTarget
                        && proj.Target != null
                        && CombatTargeting.TryFindImpactPoint(proj.Target, out Transform surface)
                        && surface != null)
                    {
                        detonationPosition = surface.position;
                    }
                    UnityEngine.Object.Destroy(proj.gameObject);
                }
            }

            // The explosion plays whether or not the rocket was tracked, using the server's blast
            // radius and reason.
            RocketExplosionVfx.Play(detonationPosition, detonate.BlastRadius, detonate.Reason);
        }

        /// <summary>Loads the projectile prefab from Resources/Projectiles/&lt;item name&gt;.</summary>
        private static GameObject ResolveRocketPrefab(int ammoDefinitionId)
        {
            // Returns null while the item database is not initialized or the id is zero or
            // negative; the caller then logs a warning and skips the rocket.
            if (!ItemDatabase.IsInitialized || ammoDefinitionId <= 0)
                return null;
            ItemDefinition def = ItemDatabase.GetItem(ammoDefinitionId);
            if (def == null || string.IsNullOrEmpty(def.Name))
                return null;
            // The item name is used directly as the Resources path, so an item named Foo loads
            // Projectiles/Foo.
            return Resources.Load<GameObject>("Projectiles/" + def.Name);
        }

        private static void StripCollisionPhysics(GameObject go)
        {
            // Inactive children are included, so no rigidbody or collider is left anywhere in the
            // prefab instance.
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.Destroy(rb);
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(col);
        }

        /// <summary>
        /// Copies the protocol vector component by component, with no axis swap or scaling.
        /// </summary>
        private static Vector3 ToUnity(Vec3f v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }
    }
}

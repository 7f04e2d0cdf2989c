using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.UI;
using VelteDor.Shared.Items;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Spawns the cosmetic remote shot. Projectile path is Assets/Resources/Projectiles/{ammo item name} —
    /// no fallback chain. Fire sound comes from Resources/Sounds/{same name}, else the weapon subtype's
    /// fire sound, else the default shot sound.
    /// Test override: set <see cref="TestPrefabOverride"/> from an EditMode fixture.
    /// </summary>
    public static class WeaponProjectileSpawner
    {
        private const string DefaultFireSoundPath = "Sounds/laser_shot";
        private const float DefaultFireSoundVolume = 1f;
        /// <summary>
        /// Per-prefab-path cap on parked bolts; returns beyond it are destroyed.
        /// </summary>
        private const int BoltPoolMaxPerPath = 256;

        private static readonly Dictionary<string, Queue<GameObject>> _boltPool = new Dictionary<string, Queue<GameObject>>();
        private static AudioClip _defaultFireSound;
        private static AudioSource _fireAudioSource;
        private static readonly Dictionary<int, string> _subtypeSoundPathByAmmoId = new Dictionary<int, string>();

        /// <summary>The bolt mesh (a capsule) is authored nose-up (+Y), so we map the
        /// travel direction onto +Y.</summary>
        public static readonly Vector3 BoltMeshAxis = Vector3.up;

        /// <summary>Optional test override for projectile path string (e.g. "Tests/TestProjectileBolt").</summary>
        public static string TestPrefabOverride;

        /// <summary>Travel direction: toward target, else the aim vector.</summary>
        public static Vector3 ResolveTravelDirection(
            Vector3 aimForward,
            Vector3 spawnPosition,
            Vector3? targetPosition)
        {
            if (targetPosition.HasValue)
            {
                var toTarget = targetPosition.Value - spawnPosition;
                // Targets closer than 0.5 units (squared 0.25) give an unstable direction, so the
                // aim vector is used instead.
                if (toTarget.sqrMagnitude > 0.25f)
                    return toTarget.normalized;
            }

            // A zero-length aim vector falls back to world forward.
            return aimForward.sqrMagnitude > 0.0001f ? aimForward.normalized : Vector3.forward;
        }

        /// <summary>
        /// Orientation that points the nose-up (+Y) capsule down <paramref name="travelDirection"/>.
        /// </summary>
        public static Quaternion BoltRotation(Vector3 travelDirection)
        {
            var dir = travelDirection.sqrMagnitude > 0.0001f ? travelDirection.normalized : Vector3.forward;
            // Near-parallel or anti-parallel cases are handled explicitly, since FromToRotation
            // has no unique axis for opposite vectors.
            if (Vector3.Dot(dir, BoltMeshAxis) > 0.999f)
                return Quaternion.identity;
            if (Vector3.Dot(dir, -BoltMeshAxis) > 0.999f)
                return Quaternion.Euler(180f, 0f, 0f);
            return Quaternion.FromToRotation(BoltMeshAxis, dir);
        }

        /// <summary>Spawn from the firing barrel; uses item stats + Projectiles prefab for travel.</summary>
        /// <param name="ammoDefinitionId">Loaded ammo item id (0 = laser).</param>
        /// <param name="muzzleOrigin">World-space barrel origin.</param>
        /// <param name="target">Remote bot: converge bolts on this transform (cosmetic). Null for your own burst.</param>
        /// <param name="trackTarget">Passed to the bolt's launch.</param>
        /// <param name="fallbackTargetPosition">Aim point when <paramref name="target"/> is null.</param>
        public static void SpawnShot(
            int ammoDefinitionId,
            Vector3 muzzleOrigin,
            Transform target = null,
            bool trackTarget = true,
            Vector3? fallbackTargetPosition = default)
        {
            // Projectile ammo gets no cosmetic bolt and no fire sound here.
            if (IsServerSimulatedAmmo(ammoDefinitionId))
                return; // projectile ammo is simulated authoritatively on the server

            string prefabPath = ResolvePrefabPath(ammoDefinitionId);
            // An empty path means no override and no named prefab was found, including ammo id 0
            // and an uninitialised item database.
            if (string.IsNullOrEmpty(prefabPath))
            {
                Debug.LogWarning(
                    $"[WeaponProjectileSpawner] No projectile prefab for ammo id {ammoDefinitionId}; " +
                    "expected Resources/Projectiles/<item name>. Nothing fired.");
                return;
            }

            Vector3? aimTarget = target != null ? target.position : fallbackTargetPosition;
            // Forward is only the fallback when no target position is known or it is within 0.5
            // units.
            var direction = ResolveTravelDirection(Vector3.forward, muzzleOrigin, aimTarget);
            Debug.Log($"[BulletDiag] SpawnShot: prefabPath={prefabPath} muzzleOrigin={muzzleOrigin} " +
                      $"targetPosition={(aimTarget.HasValue ? aimTarget.Value.ToString() : "null")} direction={direction}");
            var boltRotation = BoltRotation(direction);

            // Reuse a pooled (inactive) bolt if available, otherwise instantiate new.
            GameObject bolt = TryDequeueFromPool(prefabPath);
            if (bolt != null)
            {
                // Pooled bolts are repositioned before activation so they never show a frame at
                // their old position.
                bolt.transform.SetPositionAndRotation(muzzleOrigin, boltRotation);
                bolt.SetActive(true);
            }
            else
            {
                var prefab = Resources.Load<GameObject>(prefabPath);
                if (prefab == null)
                {
                    Debug.LogWarning($"[WeaponProjectileSpawner] Missing prefab at Resources/{prefabPath}");
                    return;
                }

                // Instantiated at the muzzle with its rotation already set.
                bolt = Object.Instantiate(prefab, muzzleOrigin, boltRotation);

                // The bolt prefab may carry a Rigidbody + Colliders. Strip the physics;
                // impact is client-side proximity.
                StripCollisionPhysics(bolt);

                if (!bolt.TryGetComponent<LaserBolt>(out _))
                    bolt.AddComponent<LaserBolt>();

                // Ensure pool queue exists and tag the bolt so it can return itself.
                if (!_boltPool.ContainsKey(prefabPath))
                    _boltPool[prefabPath] = new Queue<GameObject>();
                // The pool path tag is what lets ReturnBoltToPool find the queue; untagged bolts
                // are destroyed.
                bolt.GetComponent<LaserBolt>().PoolPath = prefabPath;
            }

            if (bolt.TryGetComponent<LaserBolt>(out var controller))
                controller.Launch(direction, target, trackTarget);

            PlayFireSound(ammoDefinitionId, muzzleOrigin);
        }

        /// <summary>Backward-compatible entry point (forward travel).</summary>
        public static void SpawnLaser(
            Vector3 aimForward,
            Vector3 shipPosition,
            Transform target = null)
        {
            SpawnShot(0, shipPosition, target);
        }

        /// <summary>
        /// Returns a completed bolt to its pool queue instead of destroying it.
        /// Called by <see cref="LaserBolt"/> on expiry / impact.
        /// </summary>
        public static void ReturnBoltToPool(LaserBolt bolt)
        {
            if (bolt == null)
                return;

            // Marked before deactivation or destruction, whichever branch follows.
            bolt.MarkReturnedToPool();

            var go      = bolt.gameObject;
            string path = bolt.PoolPath;

            // A bolt whose path has no queue is destroyed rather than given a new queue.
            if (path != null && _boltPool.TryGetValue(path, out var queue))
            {
                if (queue.Count < BoltPoolMaxPerPath)
                {
                    go.SetActive(false);
                    queue.Enqueue(go);
                    return;
                }
            }

            // Pool untagged or at capacity — destroy the instance.
            Object.Destroy(go);
        }

        private static GameObject TryDequeueFromPool(string prefabPath)
        {
            if (_boltPool.TryGetValue(prefabPath, out var queue) && queue.Count > 0)
                return queue.Dequeue();
            return null;
        }

        private static bool IsServerSimulatedAmmo(int ammoDefinitionId)
        {
            if (!ItemDatabase.IsInitialized || ammoDefinitionId <= 0)
                return false;
            var def = ItemDatabase.GetItem(ammoDefinitionId);
            var stats = def?.ModuleStats;
            return stats != null && stats.IsProjectileAmmo();
        }

        private static string ResolvePrefabPath(int ammoDefinitionId)
        {
            if (!string.IsNullOrEmpty(TestPrefabOverride))
                return TestPrefabOverride;

            if (ItemDatabase.IsInitialized && ammoDefinitionId > 0)
            {
                var ammoDef = ItemDatabase.GetItem(ammoDefinitionId);
                if (ammoDef != null && !string.IsNullOrEmpty(ammoDef.Name))
                {
                    string named = "Projectiles/" + ammoDef.Name;
                    // Loads the prefab only to test that it exists; SpawnShot loads it again when
                    // the pool is empty.
                    if (Resources.Load<GameObject>(named) != null)
                        return named;
                }
            }

            return string.Empty;
        }

        /// <summary>Ammo fire cue at the muzzle (ammo asset, else weapon subtype sound).</summary>
        public static void PlayAmmoFireSound(int ammoDefinitionId, Vector3 position)
        {
            PlayFireSound(ammoDefinitionId, position);
        }

        private static void PlayFireSound(int ammoDefinitionId, Vector3 position)
        {
            float level = GameSettings.SfxLevel01;
            // At zero or negative SFX level nothing is loaded or played.
            if (level <= 0f) return;

            var clip = ResolveFireSound(ammoDefinitionId);
            if (clip == null)
                return;

            // Clips set not to preload must be loaded before PlayOneShot can sound.
            if (clip.loadState == AudioDataLoadState.Unloaded)
                clip.LoadAudioData();

            EnsureFireAudioSource();
            _fireAudioSource.PlayOneShot(clip, DefaultFireSoundVolume * level);
        }

        private static void EnsureFireAudioSource()
        {
            if (_fireAudioSource != null)
                return;

            // Parented to the listener when one exists; otherwise the host is kept across scene
            // loads.
            var listener = Object.FindAnyObjectByType<AudioListener>();
            var host = new GameObject("WeaponFireAudio");
            if (listener != null)
                host.transform.SetParent(listener.transform, false);
            else
                Object.DontDestroyOnLoad(host);

            _fireAudioSource = host.AddComponent<AudioSource>();
            _fireAudioSource.playOnAwake = false;
            // Fully 2D, so every fire sound plays at the same level wherever the muzzle is.
            _fireAudioSource.spatialBlend = 0f;
        }

        private static AudioClip ResolveFireSound(int ammoDefinitionId)
        {
            if (ItemDatabase.IsInitialized && ammoDefinitionId > 0)
            {
                var ammoDef = ItemDatabase.GetItem(ammoDefinitionId);
                if (ammoDef != null && !string.IsNullOrEmpty(ammoDef.Name))
                {
                    var ammoClip = Resources.Load<AudioClip>("Sounds/" + ammoDef.Name);
                    if (ammoClip != null)
                        return ammoClip;
                    string subtypePath = ResolveSubtypeSoundPath(ammoDef);
                    if (!string.IsNullOrEmpty(subtypePath))
                    {
                        var subtypeClip = Resources.Load<AudioClip>(subtypePath);
                        if (subtypeClip != null)
                            return subtypeClip;
                    }
                }
            }

            // The default clip is cached after the first successful load; a failed load is retried
            // and warned about on every shot.
            if (_defaultFireSound == null)
                _defaultFireSound = Resources.Load<AudioClip>(DefaultFireSoundPath);
            if (_defaultFireSound == null)
            {
                Debug.LogWarning(
                    $"[WeaponProjectileSpawner] Missing fire sound at Resources/{DefaultFireSoundPath}");
            }
            return _defaultFireSound;
        }

        /// <summary>
        /// Defined lookup: resolve the weapon that pairs with compatible ammo, read its subtype
        /// fire-sound title, load <c>Resources/Sounds/{title}</c>.
        /// </summary>
        private static string ResolveSubtypeSoundPath(ItemDefinition ammoDef)
        {
            // Results are cached per ammo id, including an empty string when no weapon matched, so
            // the full item scan runs once per id.
            if (_subtypeSoundPathByAmmoId.TryGetValue(ammoDef.Id, out var cached))
                return cached;

            string resolved = string.Empty;
            foreach (var weaponDef in ItemDatabase.GetAll())
            {
                var wStats = weaponDef.ModuleStats;
                if (wStats == null || !wStats.IsWeapon()
                    || !wStats.AcceptsAmmunitionName(ammoDef.Name))
                { continue; }

                foreach (var subtype in weaponDef.Subtypes)
                {
                    if (ItemSubtypeFireSounds.TryGetDefaultFireSound(subtype, out string soundTitle))
                    {
                        resolved = "Sounds/" + soundTitle;
                        break;
                    }
                }
                // The first accepting weapon with a known subtype sound wins; order follows
                // ItemDatabase.GetAll.
                if (resolved.Length > 0) break;
            }

            _subtypeSoundPathByAmmoId[ammoDef.Id] = resolved;
            return resolved;
        }

        /// <summary>Removes all Rigidbodies and Colliders from a bolt hierarchy, leaving only
        /// transform + mesh so proximity-based impact detection stays authoritative.</summary>
        private static void StripCollisionPhysics(GameObject bolt)
        {
            // Destroy is deferred to end of frame, so the components still exist during the first
            // Launch call.
            foreach (var rb in bolt.GetComponentsInChildren<Rigidbody>(true))
                Object.Destroy(rb);
            foreach (var col in bolt.GetComponentsInChildren<Collider>(true))
                Object.Destroy(col);
        }
    }
}

using UnityEngine;
using VelteDor.Client.UI;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Spawns the rocket detonation visual and plays its accompanying sound.
    /// A random prefab variant is loaded from Resources, scaled to the requested
    /// world size and destroyed after a fixed time; the sound is played through a
    /// single non-positional AudioSource.
    /// </summary>
    public static class RocketExplosionVfx
    {
        private const string PrefabPathFormat = "VFX/RocketExplosion{0}";
        private const int PrefabVariantCount = 6;
        private const string SoundPath = "Sounds/rocket_explosion";

        // Used only when a detonation arrives with an unusable BlastRadius (0/NaN).
        private const float FallbackRadiusMeters = 5f;
        /// <summary>
        /// MaxLifetimeSeconds is not read anywhere here; the spawned object is destroyed after the
        /// literal delay in SpawnVisual.
        /// </summary>
        private const float MaxLifetimeSeconds = 6f;
        private const float VisualScale = 0.25f;
        private const float PlaybackSpeed = 1f; // Normal playback speed
        private const float LifetimeStretch = 2f; // Lifetime multiplier for lingering effects

        private static GameObject[] _prefabs;
        private static bool _prefabsResolved;

        private static AudioClip _sound;
        private static bool _soundResolved;
        private static AudioSource _audioSource;

        /// <summary>
        /// Spawns both effects at the given position, sized from the blast radius.
        /// The reason is metadata only and never gates spawning.
        /// </summary>
        public static void Play(Vector3 position, float blastRadius, byte reason)
        {
            // BlastRadius of 0 or below falls back to 5 m, so a detonation with no radius still
            // gets a visual of 5 * 0.25 = 1.25 world units.
            float radius = blastRadius > 0f ? blastRadius : FallbackRadiusMeters;
            SpawnVisual(position, radius * VisualScale);
            PlaySound(position);
        }

        /// <summary>
        /// Equals FallbackRadiusMeters * VisualScale (5 * 0.25); update it if either constant
        /// changes.
        /// </summary>
        public static float BaselineScale => 1.25f; // VisualScale applied to radius of 5m

        /// <summary>
        /// Plays the detonation effects at an explicit world-space scale.
        /// Non-positive scales are ignored.
        /// </summary>
        public static void PlayAtScale(Vector3 position, float worldScale)
        {
            if (worldScale <= 0f) return;
            SpawnVisual(position, worldScale);
            PlaySound(position);
        }

        private static void SpawnVisual(Vector3 position, float worldScale)
        {
            // Resolution runs once per session, including when nothing loads, so missing prefabs
            // are not retried on every detonation.
            if (!_prefabsResolved)
            {
                var loaded = new System.Collections.Generic.List<GameObject>(PrefabVariantCount);
                // Variants are numbered from 1, giving RocketExplosion1 through RocketExplosion6;
                // gaps are skipped rather than stored as nulls.
                for (var i = 1; i <= PrefabVariantCount; i++)
                {
                    var p = Resources.Load<GameObject>(string.Format(PrefabPathFormat, i));
                    if (p != null) loaded.Add(p);
                }

                _prefabs = loaded.ToArray();
                _prefabsResolved = true;

                if (_prefabs.Length == 0)
                {
                    Debug.LogWarning("[RocketExplosionVfx] No explosion prefabs at Resources/VFX/RocketExplosion1..6 — rocket detonations will be invisible (damage still applies).");
                }
                else if (_prefabs.Length < PrefabVariantCount)
                {
                    Debug.LogWarning($"[RocketExplosionVfx] Only {_prefabs.Length}/{PrefabVariantCount} explosion prefabs found — detonations will draw from the ones that loaded.");
                }
            }

            // With no prefabs loaded the detonation has no visual, but the sound is still played
            // by the caller.
            if (_prefabs.Length == 0)
            {
                return;
            }

            var fx = Object.Instantiate(
                _prefabs[Random.Range(0, _prefabs.Length)],
                position,
                Quaternion.identity);
            fx.transform.localScale = Vector3.one * worldScale;

            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.simulationSpeed = PlaybackSpeed;
                // Multiplies the prefab's own start lifetime, so each particle lives twice as long
                // as authored.
                main.startLifetimeMultiplier = main.startLifetimeMultiplier * LifetimeStretch;
                // Give every particle an independent random spin.
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            }

            // Fixed 12 s teardown, independent of the stretched particle lifetimes.
            Object.Destroy(fx, 12f);
        }

        private static void PlaySound(Vector3 position)
        {
            // A zero SFX level returns before loading the clip or creating the audio host.
            var level = GameSettings.SfxLevel01;
            if (level <= 0f) return;

            if (!_soundResolved)
            {
                _sound = Resources.Load<AudioClip>(SoundPath);
                _soundResolved = true;
            }

            // Load is attempted only once; a missing clip leaves every later detonation silent.
            if (_sound == null) return;

            EnsureAudioSource();
            _audioSource.PlayOneShot(_sound, level);
        }

        private static void EnsureAudioSource()
        {
            // Unity's overloaded null check also treats a destroyed source as missing, so a new
            // host is built after the listener's object is gone.
            if (_audioSource != null) return;

            // Parent under the scene's AudioListener when one exists.
            var listener = Object.FindAnyObjectByType<AudioListener>();
            var host = new GameObject("RocketExplosionAudio");

            if (listener != null)
            {
                // The host is parented with worldPositionStays false, so it follows the listener
                // and is destroyed along with it.
                host.transform.SetParent(listener.transform, false);
            }
            else
            {
                // No listener yet — keep the host alive across scene loads.
                Object.DontDestroyOnLoad(host);
            }

            _audioSource = host.AddComponent<AudioSource>();
            _audioSource.playOnAwake = false;

            // Non-positional (2D) playback.
            _audioSource.spatialBlend = 0f;
        }
    }
}

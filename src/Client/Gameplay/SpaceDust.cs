using UnityEngine;
using UnityEngine.Rendering.Universal;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI;
using VelteDor.Client.VFX;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Space dust ambient effect that follows the player around.
    /// Particles are persistent and those leaving the kill zone are respawned around camera.
    /// </summary>
    [RequireComponent(typeof(ParticleSystem))]
    public class SpaceDust : MonoBehaviour
    {
        [Header("Particle Settings")]
        [Tooltip("Number of dust particles")]
        [SerializeField] private int particleCount = 300;
        
        [Header("Spawn Zone")]
        [Tooltip("Radius of the spawn sphere around camera")]
        [SerializeField] private float spawnRadius = 500f;
        [Tooltip("Particles beyond this distance are killed and respawned")]
        [SerializeField] private float killRadius = 600f;
        
        [Header("Appearance")]
        [Tooltip("Base size of dust particles")]
        [SerializeField] private float particleSize = 0.4f;
        [Tooltip("Size variation (0.5 = 50% smaller to 50% larger)")]
        [SerializeField] private float sizeVariation = 0.5f;
        [Tooltip("Minimum alpha/brightness")]
        [Range(0f, 1f)]
        [SerializeField] private float minAlpha = 0.2f;
        [Tooltip("Maximum alpha/brightness")]
        [Range(0f, 1f)]
        [SerializeField] private float maxAlpha = 0.8f;
        
        [Header("Drift")]
        [Tooltip("World-space direction the dust drifts in, forever, whether or not the player is moving.")]
        [SerializeField] private Vector3 driftDirection = Vector3.down;
        [Tooltip("Drift speed in units/sec. Keep it low - this is meant to read as a lazy current, not wind.")]
        [SerializeField] private float driftSpeed = 1.8f;
        [Tooltip("Per-particle randomness on drift speed (0.3 = each particle drifts at 70%-130% of the speed).")]
        [Range(0f, 1f)]
        [SerializeField] private float driftVariation = 0.3f;

        private ParticleSystem _particleSystem;
        private ParticleSystem.Particle[] _particles;
        private Transform _cameraTransform;
        private bool _initialized;
        private float _lastSpawnCheckTime;
        private const float SPAWN_CHECK_INTERVAL = 0.5f; // Check for kills twice per second

        private void Awake()
        {
            _particleSystem = GetComponent<ParticleSystem>();
            
            // Camera is parented to this object, so use our transform
            _cameraTransform = transform;
            
            if (_particleSystem == null)
            {
                enabled = false;
                return;
            }
            
            // The performance setting overrides the serialized particleCount, so the inspector
            // value is only a default.
            particleCount = GamePerformance.DustParticleCount;
            // The buffer is twice the configured count so GetParticles never truncates if the
            // system briefly holds more than particleCount motes.
            _particles = new ParticleSystem.Particle[particleCount * 2];
        }

        private void Start()
        {
            StartCoroutine(InitializeCoroutine());
        }

        private System.Collections.IEnumerator InitializeCoroutine()
        {
            if (_particleSystem == null)
                yield break;
                
            // Stop and clear everything first
            _particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _particleSystem.Clear(true);
            
            // Configure modules
            ConfigureParticleSystem();
            
            // Setup material
            SetupMaterial();
            
            // Emit ALL particles ONCE at initialization
            // They will persist forever, we just respawn them when they escape
            _particleSystem.Play();
            
            // Wait one frame for camera to be set up
            yield return null;
            
            // Wait until camera is ready
            float waitTime = 0f;
            // A camera still near the origin is taken as not yet placed; waits up to 5 s in 0.5 s
            // steps (10 checks), then spawns anyway.
            while (_cameraTransform.position.sqrMagnitude < 1f && waitTime < 5f)
            {
                yield return new WaitForSeconds(0.5f);
                waitTime += 0.5f;
            }
            
            // Now emit all particles around the actual camera position
            SpawnAllParticles();
            
            // One extra frame lets the emitted motes exist before LateUpdate starts reading and
            // culling them.
            yield return null;
            _initialized = true;
        }

        private void ConfigureParticleSystem()
        {
            var main = _particleSystem.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation space keeps motes fixed in the world as the camera moves, which is
            // what lets them fall behind and be culled.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // maxParticles is capped at particleCount, so emits beyond it are dropped rather than
            // growing the system.
            main.maxParticles = particleCount;
            // An effectively infinite lifetime means motes only disappear when the kill-radius
            // check removes them.
            main.startLifetime = float.MaxValue;
            main.startSpeed = 0f;
            main.startSize = particleSize;
            
            // Disable gravity
            main.gravityModifier = 0f;
            
            // Disable emission (we emit manually)
            var emission = _particleSystem.emission;
            emission.enabled = false;
            
            // Disable shape (no auto-spawn)
            var shape = _particleSystem.shape;
            shape.enabled = false;
            
            // Disable all velocity modules - particles drift WORLD space
            var velocity = _particleSystem.velocityOverLifetime;
            velocity.enabled = false;
            
            var limitVelocity = _particleSystem.limitVelocityOverLifetime;
            limitVelocity.enabled = false;
            
            var inheritVelocity = _particleSystem.inheritVelocity;
            inheritVelocity.enabled = false;
            
            var forceOverLifetime = _particleSystem.forceOverLifetime;
            forceOverLifetime.enabled = false;
        }

        private void SetupMaterial()
        {
            // Soft white/grey dots. Colours come from startColor at emission, not the renderer.
            var material = ParticleTextures.CreateParticleMaterial(ParticleTextures.SoftDust());
            
            var renderer = GetComponent<ParticleSystemRenderer>();
            if (renderer == null)
                return;

            if (material != null)
                renderer.material = material;

            ParticleTextures.ConfigureUnlitRenderer(renderer);
        }

        /// <summary>
        /// World-space velocity for a newly emitted dust mote. Returned zero when the drift is
        /// configured off.
        /// </summary>
        private Vector3 RandomDriftVelocity()
        {
            // A near-zero direction would normalise to garbage, so drift is treated as off below a
            // squared length of 0.0001.
            if (driftSpeed <= 0f || driftDirection.sqrMagnitude < 0.0001f)
                return Vector3.zero;

            // With driftSpeed 1.8 and variation 0.3, each mote gets between 1.26 and 2.34
            // units/sec.
            var speed = driftSpeed * Random.Range(1f - driftVariation, 1f + driftVariation);
            return driftDirection.normalized * speed;
        }

        private void SpawnAllParticles()
        {
            Vector3 center = _cameraTransform.position;
            
            var emitParams = new ParticleSystem.EmitParams();
            
            for (int i = 0; i < particleCount; i++)
            {
                // Random position in sphere around camera
                Vector3 dir = Random.onUnitSphere;
                // The 0.1 floor keeps motes at least 10% of spawnRadius from the camera, e.g. 50
                // units at the 500 default.
                float dist = Random.Range(0.1f, 1f) * spawnRadius;
                Vector3 pos = center + dir * dist;
                
                // Random size
                float size = particleSize * Random.Range(1f - sizeVariation, 1f + sizeVariation);
                
                // Random brightness
                Color color = new Color(1f, 1f, 1f, Random.Range(minAlpha, maxAlpha));
                
                emitParams.position = pos;
                emitParams.startSize = size;
                emitParams.startColor = color;
                emitParams.startLifetime = float.MaxValue;
                // Each mote carries its own one-way drift from birth, so the dust keeps
                // sliding while the player holds still instead of only moving with them.
                emitParams.velocity = RandomDriftVelocity();
                
                _particleSystem.Emit(emitParams, 1);
            }
        }

        private void LateUpdate()
        {
            if (!_initialized || _particleSystem == null)
                return;
                
            // Only check for kills periodically to save performance
            if (Time.time - _lastSpawnCheckTime < SPAWN_CHECK_INTERVAL)
                return;
                
            _lastSpawnCheckTime = Time.time;
            
            // Get all particles
            int count = _particleSystem.GetParticles(_particles);
            Vector3 center = _cameraTransform.position;
            // Squared distances avoid a square root per mote; killRadius should stay above
            // spawnRadius or fresh motes can be culled at once.
            float killRadiusSq = killRadius * killRadius;
            
            // Count how many particles survived
            int survivingCount = 0;
            
            // Compact array - remove killed particles
            for (int i = 0; i < count; i++)
            {
                float distSq = (_particles[i].position - center).sqrMagnitude;
                
                if (distSq <= killRadiusSq)
                {
                    // Keep this particle
                    _particles[survivingCount] = _particles[i];
                    survivingCount++;
                }
            }
            
            // Update particle system with surviving particles
            _particleSystem.SetParticles(_particles, survivingCount);
            
            // Calculate how many we need to respawn
            count = survivingCount;
            int deficit = particleCount - count;
            
            // Respawn killed particles, limiting the total spawned per frame to prevent overload
            if (deficit <= 0)
                return;
                
            int maxSpawnPerFrame = 20; // Limit spawns per frame to prevent performance issues
            // At most 20 motes return per check, and checks run every 0.5 s, so a full 300-mote
            // refill takes about 7.5 s.
            deficit = Mathf.Min(deficit, maxSpawnPerFrame);
            
            var emitParams = new ParticleSystem.EmitParams();
            
            for (int i = 0; i < deficit; i++)
            {
                // Random position in sphere around camera
                Vector3 dir = Random.onUnitSphere;
                float dist = Random.Range(0.1f, 1f) * spawnRadius;
                Vector3 pos = center + dir * dist;
                
                float size = particleSize * Random.Range(1f - sizeVariation, 1f + sizeVariation);
                
                Color color = new Color(1f, 1f, 1f, Random.Range(minAlpha, maxAlpha));
                
                emitParams.position = pos;
                emitParams.startSize = size;
                emitParams.startColor = color;
                emitParams.startLifetime = float.MaxValue;
                // Respawned motes pick up the same one-way drift as the originals.
                emitParams.velocity = RandomDriftVelocity();
                
                _particleSystem.Emit(emitParams, 1);
            }
        }
    }
}

/*
 * Collects the particle systems under this object once in Start and plays, stops or re-times them
 * as a group. With autoPlay on, Start plays them at playRate. SetPlayRate updates the stored rate
 * and each system's simulation speed, so later PlayEffects calls reuse it. The array is filled in
 * Start, so the public methods need Start to have run first.
 */
using UnityEngine;

namespace VelteDor.Client.VFX
{
    /// <summary>
    /// Controls particle systems on thruster components
    /// </summary>
    public class ThrusterVFXController : MonoBehaviour
    {
        [Header("VFX Control")]
        [Tooltip("Auto-play VFX on start")]
        public bool autoPlay = true;
        
        [Tooltip("VFX play rate multiplier")]
        public float playRate = 1f;
        
        private ParticleSystem[] _particleSystems;
        
        private void Start()
        {
            // Inactive children are skipped, because no includeInactive argument is passed.
            _particleSystems = GetComponentsInChildren<ParticleSystem>();
            
            if (_particleSystems.Length == 0)
            {
                Debug.LogWarning($"[ThrusterVFX] No Visual Effect or ParticleSystem components found on {gameObject.name}");
            }
            else
            {
                Debug.Log($"[ThrusterVFX] Found 0 VFX effects (Disabled) and {_particleSystems.Length} Particle Systems on {gameObject.name}");
                
                if (autoPlay)
                {
                    PlayEffects();
                }
            }
        }
        
        public void PlayEffects()
        {
            foreach (var ps in _particleSystems)
            {
                if (ps != null)
                {
                    var main = ps.main;
                    // The simulation speed is reapplied before each play, so a playRate changed in
                    // the inspector takes effect on the next PlayEffects call.
                    main.simulationSpeed = playRate;
                    if (!ps.isPlaying) ps.Play();
                }
            }
        }
        
        public void StopEffects()
        {
            foreach (var ps in _particleSystems)
            {
                if (ps != null)
                {
                    // Stop is called whether or not the system is playing, unlike PlayEffects,
                    // which checks isPlaying first.
                    ps.Stop();
                }
            }
        }
        
        public void SetPlayRate(float rate)
        {
            playRate = rate;
            foreach (var ps in _particleSystems)
            {
                if (ps != null)
                {
                    var main = ps.main;
                    main.simulationSpeed = rate;
                }
            }
        }
    }
}

/*
 * Maps ship movement and rotation input onto six groups of particle-system thrusters.
 * UpdateThrusters splits forward input between the main and retro groups, and pitch and yaw
 * between the top/bottom and left/right groups. SetThrusters then sets each group's emission rate
 * and start speed from its intensity. A group whose intensity falls to the cut-off gets zero
 * emission but stops only once its live particles are gone, so calls must keep coming, for example
 * each frame, for it to stop fully.
 */
using UnityEngine;

namespace VelteDor.Client.VFX
{
    public class ShipThrusterController : MonoBehaviour
    {
        [Header("Main Engines")]
        [Tooltip("Forward Propulsion")]
        public ParticleSystem[] mainThrusters;

        [Header("Retro Rockets")]
        [Tooltip("Backward Propulsion / Braking")]
        public ParticleSystem[] retroThrusters;

        [Header("RCS - Translation")]
        [Tooltip("Pushes Ship Right (Strafe Left)")]
        public ParticleSystem[] leftThrusters;
        [Tooltip("Pushes Ship Left (Strafe Right)")]
        public ParticleSystem[] rightThrusters;
        [Tooltip("Pushes Ship Down (Strafe Up)")]
        public ParticleSystem[] topThrusters;
        [Tooltip("Pushes Ship Up (Strafe Down)")]
        public ParticleSystem[] bottomThrusters;
        public float mainIntensity = 1.0f;

        [Header("Settings")]
        public float baseEmission = 10f;
        public float boostMultiplier = 2.0f;

        /// <summary>
        /// Only the main group can boost; retro and RCS groups always pass false. Rotation input
        /// within 0.01 of zero fires neither side of its axis.
        /// </summary>
        public void UpdateThrusters(Vector2 moveInput, Vector3 rotInput, bool isBoosting)
        {
            // Main / Retro
            float forward = moveInput.y;
            SetThrusters(mainThrusters, forward > 0 ? forward : 0f, isBoosting);
            SetThrusters(retroThrusters, forward < 0 ? -forward : 0f, false);

            // RCS
            float pitch = rotInput.x; // X Axis Rotation (Pitch)
            float yaw = rotInput.y;   // Y Axis Rotation (Yaw)

            float topInt = 0f;
            float botInt = 0f;

            // Negative pitch drives the bottom group and positive pitch the top group; positive
            // yaw drives the left group and negative yaw the right group.
            if (pitch < -0.01f) botInt = -pitch;
            else if (pitch > 0.01f) topInt = pitch;

            float leftIntensity = yaw > 0.01f ? yaw : 0f;
            float rightIntensity = yaw < -0.01f ? -yaw : 0f;
            
            SetThrusters(leftThrusters, leftIntensity, false);
            SetThrusters(rightThrusters, rightIntensity, false);
            SetThrusters(bottomThrusters, botInt, false);
            SetThrusters(topThrusters, topInt, false);
        }
        
        private void SetThrusters(ParticleSystem[] systems, float intensity, bool boost)
        {
            if (systems == null) return;
            foreach(var ps in systems)
            {
                if (ps == null) continue;
                
                var emission = ps.emission;
                var main = ps.main;
                
                // Intensities at or below 0.05 count as off, which ignores small input noise.
                if (intensity > 0.05f)
                {
                    if (!ps.isPlaying) ps.Play();
                    
                    float multi = boost ? boostMultiplier : 1f;
                    // Example: baseEmission 10 and intensity 0.5 with boost (multiplier 2) give 10
                    // particles per second and a start speed of 5 + 0.5*10*2 = 15.
                    float rate = baseEmission * intensity * multi;
                    emission.rateOverTime = rate;
                    
                    // Scale visual speed slightly
                    main.startSpeed = 5f + (intensity * 10f * multi); 
                }
                else
                {
                    emission.rateOverTime = 0;
                    // Ensure particles finish naturally
                    if (ps.particleCount == 0 && ps.isPlaying) 
                        ps.Stop();
                }
            }
        }
        
        /// <summary>
        /// Sends zero intensity to all six groups, with the same deferred stop described above.
        /// </summary>
        public void StopAll()
        {
            SetThrusters(mainThrusters, 0, false);
            SetThrusters(retroThrusters, 0, false);
            SetThrusters(leftThrusters, 0, false);
            SetThrusters(rightThrusters, 0, false);
            SetThrusters(topThrusters, 0, false);
            SetThrusters(bottomThrusters, 0, false);
        }
    }
}

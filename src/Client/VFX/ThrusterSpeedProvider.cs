using UnityEngine;

namespace VelteDor.Client.VFX
{
    /// <summary>
    /// Drives a thruster's flame scale from outside the ship.
    /// ThrusterFlameScaler reads it when no ShipController exists.
    /// </summary>
    public class ThrusterSpeedProvider : MonoBehaviour
    {
        /// <summary>
        /// Never negative, since SetSpeed clamps at zero.
        /// </summary>
        public float Speed { get; private set; }

        public void SetSpeed(float speed)
        {
            Speed = Mathf.Max(0f, speed);
        }
    }
}

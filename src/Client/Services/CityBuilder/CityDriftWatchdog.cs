using UnityEngine;

namespace VelteDor.Client.Services.CityBuilder
{
    // Measures how far a prop has moved from its position when it started.
    public class CityDriftWatchdog : MonoBehaviour
    {
        /// <summary>
        /// Captured in Start, so moves made between AddComponent and the first frame are not
        /// counted.
        /// </summary>
        private Vector3 _spawnPosition;

        /// <summary>
        /// Straight-line world-space distance; it does not tell direction or count rotation.
        /// </summary>
        public float DriftSinceSpawn { get { return Vector3.Distance(transform.position, _spawnPosition); } }

        private void Start() { _spawnPosition = transform.position; }
    }
}

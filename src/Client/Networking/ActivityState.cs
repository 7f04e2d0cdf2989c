using UnityEngine;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Activity levels.
    /// </summary>
    public enum ActivityState
    {
        /// <summary>
        /// Ordered from least to most network traffic.
        /// </summary>
        Low,       // Simple heartbeats
        Moderate,  // Standard polling
        High       // Full real-time updates
    }
}

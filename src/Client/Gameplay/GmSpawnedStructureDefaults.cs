/*
 * Stores inspector-editable starting values for a GM-spawned structure: structure and shield hit
 * points, three resistances limited to 0–1 in the inspector, respawn on destroy with a delay, and
 * an auto-despawn time where 0 means never.
 */
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>Starting values applied to <see cref="GmSpawnedStructure"/> before placement.</summary>
    public class GmSpawnedStructureDefaults : MonoBehaviour
    {
        public float DefaultStructureHp = 1000f;
        public float DefaultShieldHp;
        [Range(0f, 1f)] public float DefaultResistancePem;
        [Range(0f, 1f)] public float DefaultResistanceKinetic;
        [Range(0f, 1f)] public float DefaultResistanceHeat = 0.1f;
        public bool DefaultRespawnOnDestroy = true;
        public float DefaultRespawnDelaySeconds = 30f;
        [Tooltip("0 = never auto-despawn")]
        public float DefaultDespawnTimeSeconds;
    }
}

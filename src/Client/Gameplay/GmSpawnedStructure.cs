/*
 * Holds a structure's hit points, shield and damage resistances on the client, filled either from
 * GM panel inputs or from server values. ApplySettings clamps its inputs and resets current values
 * to full, ApplyFromServer copies server numbers as given, and ApplyFromServerIfChanged wraps
 * ApplyFromServer and reports whether anything differed.
 */
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>Structure rules editable in the GM structure spawn panel before placement.</summary>
    public class GmSpawnedStructure : MonoBehaviour
    {
        [Header("Structure")]
        public float MaxStructure = 1000f;
        public float CurrentStructure = 1000f;

        public int ServerEntityId;
        public float MaxShield;
        public float CurrentShield;

        [Header("Resistances (0–1)")]
        [Range(0f, 1f)] public float ResistancePem;
        [Range(0f, 1f)] public float ResistanceKinetic;
        [Range(0f, 1f)] public float ResistanceHeat;

        public void ApplySettings(
            float structureHp,
            float shieldHp,
            float resistancePem,
            float resistanceKinetic,
            float resistanceHeat)
        {
            // Structure is floored at 1 and shield at 0, and each current value is set to its new
            // maximum; e.g. structureHp -5 and shieldHp -5 give 1/1 structure and 0/0 shield, and
            // a resistance of 1.5 becomes 1.
            MaxStructure = Mathf.Max(1f, structureHp);
            CurrentStructure = MaxStructure;
            MaxShield = Mathf.Max(0f, shieldHp);
            CurrentShield = MaxShield;
            ResistancePem = Mathf.Clamp01(resistancePem);
            ResistanceKinetic = Mathf.Clamp01(resistanceKinetic);
            ResistanceHeat = Mathf.Clamp01(resistanceHeat);
        }

        public void ApplyFromServer(
            int entityId,
            float structureCurrent,
            float structureMax,
            float shieldCurrent,
            float shieldMax)
        {
            // No clamping here, unlike ApplySettings: values are stored exactly as received, and
            // resistances are left untouched.
            ServerEntityId = entityId;
            MaxStructure = structureMax;
            CurrentStructure = structureCurrent;
            MaxShield = shieldMax;
            CurrentShield = shieldCurrent;
        }

        public bool ApplyFromServerIfChanged(
            int entityId,
            float structureCurrent,
            float structureMax,
            float shieldCurrent,
            float shieldMax)
        {
            // Exact float equality on all five values; any difference, including a new entity id,
            // overwrites everything and returns true, while false means nothing was written.
            if (ServerEntityId == entityId
                && CurrentStructure == structureCurrent
                && MaxStructure == structureMax
                && CurrentShield == shieldCurrent
                && MaxShield == shieldMax)
            {
                return false;
            }

            ApplyFromServer(entityId, structureCurrent, structureMax, shieldCurrent, shieldMax);
            return true;
        }
    }
}

/*
 * Marks a scene object as a harvest target and gives it the components the view layer needs. On
 * Awake, and again on each ConfigureHarvestEntity call, it sets the Harvestable tag if enabled. It
 * then makes sure an EntityInfo exists and pushes the serialized id and harvestable flag into it.
 * Last, it adds a HarvestableEntityView if none is present, so re-running Apply never adds a
 * second EntityInfo or view.
 */
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Tags a scene object as a harvest target and makes sure it carries an EntityInfo and a HarvestableEntityView.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HarvestTargetBootstrap : MonoBehaviour
    {
        [Tooltip("Negative id for procedural asteroids. Set at runtime by AsteroidSpawner when 0.")]
        [SerializeField] private int networkEntityId;
        [SerializeField] private bool hasHarvestResource = true;
        [Tooltip("Assign the Harvestable tag so radar treats this object as a mining contact.")]
        [SerializeField] private bool applyHarvestableTag = true;

        /// <summary>
        /// Overwrites the serialized values and reapplies at once, so a spawner calling this after
        /// Awake replaces what Awake pushed into EntityInfo.
        /// </summary>
        public void ConfigureHarvestEntity(int entityId, bool harvestable = true)
        {
            networkEntityId = entityId;
            hasHarvestResource = harvestable;
            Apply();
        }

        private void Awake()
        {
            Apply();
        }

        private void Apply()
        {
            if (applyHarvestableTag)
            {
                // Setting a tag missing from the project's tag list throws UnityException;
                // catching it lets the EntityInfo and view setup below still run.
                try
                {
                    gameObject.tag = "Harvestable";
                }
                catch (UnityException ex)
                {
                    Debug.LogWarning("[HarvestTargetBootstrap] Could not set Harvestable tag on '" + name + "': " + ex.Message);
                }
            }

            var info = GetComponent<EntityInfo>();
            if (info == null)
                info = gameObject.AddComponent<EntityInfo>();
            info.ConfigureHarvestEntity(networkEntityId, hasHarvestResource);

            // Added after EntityInfo on purpose: on an active object AddComponent runs the view's
            // Awake immediately, and that Awake caches EntityInfo.
            if (!TryGetComponent(out HarvestableEntityView _))
                gameObject.AddComponent<HarvestableEntityView>();
        }
    }
}

/*
 * Turns a scene object into a combat contact when it wakes: it optionally sets the Target tag,
 * makes sure an EntityInfo exists and configures it with the serialized entity id and HP flag,
 * then picks a radar icon key if none is set.
 */
namespace VelteDor.Client.Gameplay
{
    using VelteDor.Client.UI.Icons;
    using UnityEngine;

    /// <summary>
    /// Prepares practice or scene-only combat targets at runtime: Target tag, attackable entity presentation,
    /// and optional entity id for server-side hit resolution.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CombatTargetBootstrap : MonoBehaviour
    {
        [Tooltip("Assign the Target tag so radar and IsAttackable treat this object as a contact.")]
        [SerializeField] private bool applyTargetTag = true;

        [SerializeField] private bool hasCombatHp = true;

        [Tooltip("Server entity id when server-side combat exists. 0 for scene-only targets.")]
        [SerializeField] private int networkEntityId;

        private void Awake()
        {
            if (applyTargetTag)
            {
                try
                {
                    // Unity throws a UnityException when the tag is not defined in the project;
                    // the warning keeps the rest of Awake running.
                    gameObject.tag = "Target";
                }
                catch (UnityException e)
                {
                    Debug.LogWarning($"[CombatTargetBootstrap] Could not set Target tag on '{name}': {e.Message}");
                }
            }

            EntityInfo entity = GetComponent<EntityInfo>();
            if (entity == null)
            {
                // An EntityInfo is added when missing so the configuration below always has a
                // component to work on.
                entity = gameObject.AddComponent<EntityInfo>();
            }

            entity.ConfigureCombatEntity(networkEntityId, hasCombatHp);

            if (string.IsNullOrEmpty(entity.RadarIconKey))
            {
                // An existing key is kept. Otherwise the icon map is tried, then the key falls
                // back by HP: ships with combat HP get ui.radar.ship and the rest get
                // ui.radar.practicetarget.
                entity.RadarIconKey = FaRadarIconMap.TryGetFaKeyForContact(entity, out var key)
                    ? key
                    : hasCombatHp ? "ui.radar.ship" : "ui.radar.practicetarget";
            }
        }
    }
}

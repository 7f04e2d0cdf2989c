using System.Collections.Generic;
using VelteDor.Shared.Protocol.Messages;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Drives weapon-fire visuals from the module indices the <em>server</em>
    /// says fired.
    /// Each fire event from the server carries its module indices
    /// (<see cref="EntityState.FireEventModuleIndicesFlat"/>, counted per event by
    /// <see cref="EntityState.FireEventModuleIndexCounts"/>); this driver
    /// resolves those indices to barrel markers and schedules one volley per event.
    /// </summary>
    public static class WeaponFireVfxDriver
    {
        /// <summary>
        /// Reused across calls to avoid per-event allocations; contents are only valid until the
        /// next fire event is processed.
        /// </summary>
        private static readonly List<byte> _barrelDnaIndices = new List<byte>();
        private static readonly List<int> _eventModuleIndices = new List<int>();

        /// <summary>
        /// Applies one <see cref="EntityState"/> packet: for each fire event,
        /// resolves the module indices to barrel markers and schedules a volley
        /// over them.
        /// </summary>
        /// <param name="entity">Decoded packet for one entity this tick.</param>
        /// <param name="lite">True when the Lite profile is active.</param>
        /// <param name="liteMaxShots">Shot cap per volley when <paramref name="lite"/> is set.</param>
        /// <param name="shipTransform">Root transform of the entity's own ship.</param>
        public static void OnEntityState(
            EntityState entity,
            bool lite,
            int liteMaxShots,
            Transform shipTransform)
        {
            if (entity == null || shipTransform == null)
                return;

            // Fire events are parallel arrays indexed by event; the target id array defines how
            // many events there are.
            var fireTargetIds = entity.FireEventTargetIds;
            if (fireTargetIds == null || fireTargetIds.Length == 0)
                return;

            var ammoIds    = entity.FireEventAmmoIds;
            var hitMasks   = entity.FireEventHitMasks;
            var moddCounts = entity.FireEventModuleIndexCounts;
            var moddFlat   = entity.FireEventModuleIndicesFlat;
            // Walks the flat index array across events: event i consumes the next moddCounts[i]
            // entries, so counts must be read in event order.
            int moddCursor = 0;

            for (int i = 0; i < fireTargetIds.Length; i++)
            {
                int targetId = fireTargetIds[i];
                int ammoId   = ammoIds  != null && i < ammoIds.Length  ? ammoIds[i]  : 0;
                // A missing hit mask defaults to all bits set rather than zero.
                uint mask    = hitMasks != null && i < hitMasks.Length
                    ? (uint)hitMasks[i]
                    : ~0u;

                int moddCount = moddCounts != null && i < moddCounts.Length
                    ? moddCounts[i]
                    : 0;

                _eventModuleIndices.Clear();
                if (moddCount > 0 && moddFlat != null)
                {
                    // Stops at the end of the flat array, so a count larger than the remaining
                    // entries yields a shorter list instead of throwing.
                    for (int k = 0; k < moddCount && moddCursor < moddFlat.Length; k++, moddCursor++)
                        _eventModuleIndices.Add(moddFlat[moddCursor]);
                }

                // A zero or absent count skips the event without advancing the cursor, so later
                // events still read their own indices.
                if (_eventModuleIndices.Count == 0)
                {
                    Debug.LogError(
                        $"[WeaponFireVfxDriver] Fire event for entity={entity.EntityId} target={targetId} " +
                        "carries no module indices — cannot resolve which weapon fired. Skipping.");
                    continue;
                }

                WeaponHardpointResolver.CollectBarrelDnaIndicesForModules(shipTransform, _eventModuleIndices, _barrelDnaIndices);

                if (_barrelDnaIndices.Count == 0)
                {
                    Debug.LogError(
                        $"[WeaponFireVfxDriver] Entity={entity.EntityId} fired but no barrel hardpoints resolved " +
                        $"for module indices [{string.Join(",", _eventModuleIndices)}] — cannot spawn a volley. Skipping.");
                    continue;
                }

                // Lite mode keeps at least one shot even when liteMaxShots is zero or negative,
                // and never more than the resolved barrels; e.g. cap 3 with 5 barrels gives 3.
                int shotCount = lite
                    ? Mathf.Clamp(liteMaxShots, 1, _barrelDnaIndices.Count)
                    : _barrelDnaIndices.Count;

                // The entity id is passed twice: once as the shooter and once as the key for the
                // scheduler's rotation state.
                BlasterVolleyVisualSync.ScheduleVolleyFromList(
                    ammoId,
                    targetId,
                    entity.EntityId,
                    _barrelDnaIndices,
                    shotCount,
                    TimingWidthSeconds,
                    entity.EntityId,
                    mask);
            }
        }

        /// <summary>Timing width passed to the volley scheduler.</summary>
        private const float TimingWidthSeconds = 8f;

        /// <summary>Clears response-rotation state for an entity that left the view.</summary>
        public static void Forget(int entityId)
        {
            // Drops the per-entity rotation state so a returning entity id starts fresh.
            BlasterVolleyVisualSync.ForgetRotation(entityId);
        }
    }
}

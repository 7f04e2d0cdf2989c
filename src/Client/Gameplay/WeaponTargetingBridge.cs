/*
 * Turns the radar's locked transform into a target id and passes it to the player tracker and to
 * the engagement controller on the same object. Update and SyncFromRadarLock both compare the
 * current lock with the last one seen and act only when it changes, so each new lock is pushed
 * once rather than every frame. NotifyTargetCleared resets that cached lock, so the next probe
 * pushes the target again if the radar still reports one.
 */
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Watches radar lock changes and feeds target ids to fire commands.
    /// Attach to the ship with <see cref="WeaponEngagementController"/>.
    /// </summary>
    public class WeaponTargetingBridge : MonoBehaviour
    {
        /// <summary>
        /// Change detector for the radar lock: null before any lock and after a clear.
        /// </summary>
        private Transform _lastLockedTransform;
        private int? _lastTargetId;
        private PlayerTracker _playerTracker;
        private WeaponEngagementController _engagement;

        private void Awake()
        {
            _engagement = GetComponent<WeaponEngagementController>();
        }

        private void Start()
        {
            // Looked up once; if no PlayerTracker exists at Start, target ids are never published
            // to one.
            _playerTracker = FindAnyObjectByType<PlayerTracker>();
        }

        private void Update()
        {
            if (RadarUI.Instance == null)
                return;

            var locked = RadarUI.Instance.GetLockedTarget();
            if (locked == _lastLockedTransform)
                return;

            _lastLockedTransform = locked;
            ApplyLockChange(locked);
        }

        /// <summary>Immediate radar probe (used when a module activates so fire sees the current lock).</summary>
        public void SyncFromRadarLock()
        {
            if (RadarUI.Instance == null)
                return;

            var locked = RadarUI.Instance.GetLockedTarget();
            if (locked == _lastLockedTransform)
                return;

            _lastLockedTransform = locked;
            ApplyLockChange(locked);
        }

        private void ApplyLockChange(Transform locked)
        {
            int? targetId = null;
            Transform lockTransform = null;
            if (locked != null)
            {
                var info = EntityInfo.FindForTransform(locked);
                int resolvedId = CombatTargeting.ResolveEntityId(locked);
                // A lock counts only if it is attackable with a positive resolved id, or
                // harvestable whatever its id; anything else sends a null target.
                bool hasLiveAttackableEntity = info != null && info.IsAttackable && resolvedId > 0;
                bool isHarvestable = info != null && info.CanHarvest;
                if (hasLiveAttackableEntity || isHarvestable)
                {
                    lockTransform = info.transform;
                    // A zero resolved id falls back to the entity's network id; if that is also
                    // zero, targetId stays null while lockTransform is still passed on.
                    int netId = resolvedId != 0 ? resolvedId : info.GetNetworkEntityId();
                    targetId = netId != 0 ? netId : (int?)null;
                }
            }
            _lastTargetId = targetId;
            if (_playerTracker != null)
                _playerTracker.CurrentTargetId = targetId;
            if (_engagement != null)
            {
                _engagement.OnTargetChanged(targetId, lockTransform);
                _engagement.RefreshEngagedVisual();
            }
        }

        /// <summary>Called when the player presses Esc to clear lock.</summary>
        public void NotifyTargetCleared()
        {
            _lastLockedTransform = null;
            _lastTargetId = null;
            if (_playerTracker != null)
                _playerTracker.CurrentTargetId = null;
            if (_engagement != null)
                _engagement.OnTargetChanged(null, null);
        }
    }
}

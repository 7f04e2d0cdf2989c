using UnityEngine;
using VelteDor.Shared.Protocol;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Client-side flight visual for NPCs.
    /// Turns the NPC towards its server-reported combat target while one is set. Otherwise it
    /// faces along the server-reported velocity, or, when that is too slow, along the actual
    /// per-frame position delta.
    /// </summary>
    public sealed class NpcClientFlightVisual : MonoBehaviour
    {
        /// <summary>
        /// Below this speed in units per second the per-frame position delta is treated as noise
        /// and gives no facing; compared squared, so 0.75 becomes 0.5625.
        /// </summary>
        private const float MinFacingSpeed = 0.75f;
        // Yaw rate in degrees per second used while no combat target is set.
        private const float RotationSpeedDeg = 85f;
        /// <summary>
        /// Faster yaw rate in degrees per second while the server reports an active combat target.
        /// </summary>
        private const float CombatRotationSpeedDeg = 240f;
        private Vector3 _snapshotVelocity;
        private Vector3 _previousPosition;
        private bool _hasPreviousPosition;
        /// <summary>
        /// Server-reported combat target position (set only while firing). When set, the
        /// NPC's visual yaw points towards the target rather than along its velocity.
        /// Cleared when combat ends.
        /// </summary>
        private Vector3? _combatTargetPosition;

        /// <summary>
        /// Only the first call seeds the previous position; later calls update velocity alone, so
        /// LateUpdate stays the single owner of the frame-to-frame delta.
        /// </summary>
        public void SetMotion(Vector3 snapshotVelocity, Vector3 worldPosition)
        {
            _snapshotVelocity = snapshotVelocity;
            if (!_hasPreviousPosition)
            {
                _previousPosition = worldPosition;
                _hasPreviousPosition = true;
            }
        }

        public void SetCombatTarget(Vector3? worldPosition)
        {
            _combatTargetPosition = worldPosition;
        }

        private void LateUpdate()
        {
            // The actual per-frame displacement of the rendered position.
            Vector3 actualDelta = _hasPreviousPosition ? transform.position - _previousPosition : Vector3.zero;
            // Prefer the server-reported combat target for facing whenever it is set.
            Vector3 moveDirection = _combatTargetPosition.HasValue
                ? _combatTargetPosition.Value - transform.position
                : ResolveMoveDirection();

            // Skips near-zero directions, which LookRotation cannot turn into a rotation; the ship
            // then keeps its current yaw.
            if (moveDirection.sqrMagnitude >= 0.0001f)
            {
                Quaternion desired = Quaternion.LookRotation(moveDirection, Vector3.up);
                float rotSpeed = _combatTargetPosition.HasValue ? CombatRotationSpeedDeg : RotationSpeedDeg;
                // RotateTowards caps the turn per frame, for example 85 deg/s at 60 fps allows
                // about 1.4 degrees, so facing eases instead of snapping.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, desired, rotSpeed * Time.deltaTime);
            }

            // Diagnostic: warn at most once per second when the nose faces away from the
            // actual per-frame travel direction.
            if (actualDelta.sqrMagnitude > 0.01f)
            {
                float facingDot = Vector3.Dot(transform.forward, actualDelta.normalized);
                // A dot below -0.3 means the nose is more than about 107 degrees off the travel
                // direction.
                if (facingDot < -0.3f && Time.time - _diagLastLogTime > 1f)
                {
                    _diagLastLogTime = Time.time;
                    Debug.LogWarning(
                        $"[NpcHiccupDiag] {gameObject.name} t={Time.time:F2} NOSE FACES AWAY FROM TRAVEL " +
                        $"dot={facingDot:F2} forward={transform.forward} actualDelta={actualDelta} " +
                        $"combatTarget={_combatTargetPosition} snapshotVelocity={_snapshotVelocity} moveDir={moveDirection}");
                }
            }
            // Stored after the facing update so the next frame's delta and ResolveMoveDirection
            // measure one frame of rendered motion.
            _previousPosition = transform.position;
            _hasPreviousPosition = true;
        }

        private float _diagLastLogTime = -999f;

        private Vector3 ResolveMoveDirection()
        {
            // 0.5625 is MinFacingSpeed squared, so the server velocity wins whenever it is at
            // least 0.75 units per second.
            if (_snapshotVelocity.sqrMagnitude >= 0.5625f)
                return _snapshotVelocity.normalized;

            if (!_hasPreviousPosition)
                return Vector3.zero;

            Vector3 delta = transform.position - _previousPosition;
            // Guards against a zero deltaTime dividing the delta into infinity.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 movementVelocity = delta / dt;
            Vector3 direction = movementVelocity.sqrMagnitude >= MinFacingSpeed * MinFacingSpeed
                ? movementVelocity.normalized
                : Vector3.zero;
            return direction;
        }
    }
}

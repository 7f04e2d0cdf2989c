/*
 * Flies a client-side rocket toward a target by feeding its state into the shared
 * RocketFlight.Step each frame and copying the results back onto the transform. Launch seeds that
 * state with a fixed 1.5-second boost at boostSpeed, and it must run before the first Update:
 * until then _selfDestructAt is 0, so the rocket destroys itself at once. Removal depends only on
 * elapsed time.
 */
using UnityEngine;
using VelteDor.Shared.Combat;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Client-side rocket that flies toward its target using the shared
    /// RocketFlight step and destroys itself after its lifetime.
    /// </summary>
    public class RocketProjectile : MonoBehaviour
    {
        private Transform _target;
        private Vector3 _lastKnownTargetPos;
        private Vector3 _direction;
        private float _boostRemainingSeconds;
        private float _boostSpeed;
        private float _currentSpeed;
        private float _cruiseSpeed;
        private float _selfDestructAt;

        public int RocketId { get; private set; }

        public bool IsBoosting => RocketFlight.IsBoosting(_boostRemainingSeconds);
        /// <summary>
        /// Assumes the 1.5-second boost set in Launch: 0 at launch, 0.5 after 0.75 seconds, and 1
        /// once the timer reaches 0, with Clamp01 holding it there if the timer goes negative.
        /// </summary>
        public float BoostProgress01 => Mathf.Clamp01(1f - (_boostRemainingSeconds / 1.5f));

        public Transform Target => _target;

        public void Launch(int rocketId, Vector3 origin, Vector3 forward, float cruiseSpeed, float lifetimeSeconds, float boostSpeed, Transform target, Vector3 fallbackTargetPos)
        {
            RocketId = rocketId;
            _target = target;
            _lastKnownTargetPos = target != null ? target.position : fallbackTargetPos;
            _direction = forward.sqrMagnitude > 1.0E-4f ? forward.normalized : Vector3.forward;
            _boostRemainingSeconds = 1.5f;
            // A non-positive boostSpeed falls back to 40, which is also the starting speed.
            _boostSpeed = boostSpeed > 0f ? boostSpeed : 40f;
            _currentSpeed = _boostSpeed;
            _cruiseSpeed = cruiseSpeed;
            // The lifetime is padded by the boost and a 3-second margin, so a 4-second lifetime
            // destroys the rocket 8.5 seconds after Launch.
            _selfDestructAt = Time.time + 1.5f + lifetimeSeconds + 3f;
            transform.SetPositionAndRotation(origin, WeaponProjectileSpawner.BoltRotation(_direction));
        }

        private void Update()
        {
            if (Time.time >= _selfDestructAt)
            {
                Destroy(gameObject);
                return;
            }

            if (_target != null)
            {
                // A destroyed target compares equal to null in Unity, so from then on the rocket
                // keeps heading for the last position seen while the target lived.
                _lastKnownTargetPos = _target.position;
            }

            // RocketFlight.Step takes combat-space values by ref, so the fields are copied into
            // locals, stepped, and then written back.
            var position = ToCombat(transform.position);
            var direction = ToCombat(_direction);
            var timer = _boostRemainingSeconds;
            var speed = _currentSpeed;
            RocketFlight.Step(
                ref position,
                ref direction,
                ref timer,
                ref speed,
                ToCombat(_lastKnownTargetPos),
                _cruiseSpeed,
                _boostSpeed,
                Time.deltaTime);
            _direction = ToUnity(direction);
            _boostRemainingSeconds = timer;
            _currentSpeed = speed;
            transform.position = ToUnity(position);

            // Keeps the previous rotation when the step leaves a near-zero direction, which would
            // give no usable heading.
            if (_direction.sqrMagnitude > 1.0E-4f)
            {
                transform.rotation = WeaponProjectileSpawner.BoltRotation(_direction);
            }
        }

        private static CombatVec3 ToCombat(Vector3 v) => new CombatVec3(v.x, v.y, v.z);

        private static Vector3 ToUnity(CombatVec3 v) => new Vector3(v.X, v.Y, v.Z);
    }
}

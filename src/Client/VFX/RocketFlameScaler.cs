using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.VFX
{
    /// <summary>
    /// Sizes the rocket flame by the missile's drive state, read straight off
    /// <see cref="RocketProjectile.IsBoosting"/>: a faint coast-flicker while
    /// it is still just coasting; the full flame once the motor is lit and the
    /// missile is accelerating.
    ///
    /// Lives on the flame, not the controller, because the flame is instantiated
    /// from the prefab - an inspector reference to it dangles.
    /// </summary>
    public class RocketFlameScaler : MonoBehaviour
    {
        [Header("Flame - Boost (slow, straight out of the tube)")]
        [Tooltip("Flame scale while the rocket is still coasting and has not lit its motor.")]
        public Vector3 boostScale = new Vector3(0.25f, 0.25f, 0.25f);

        [Header("Flame - Motor lit (homing, accelerating to cruise)")]
        [Tooltip("Flame scale once the motor is burning.")]
        public Vector3 litScale = Vector3.one;

        [Header("Ignition")]
        [Tooltip("Seconds the flame takes to swell from boost size to full size when the motor lights. 0 = instant.")]
        [SerializeField] private float ignitionSeconds = 0.35f;

        /// <summary>
        /// Looked up on every enable, so a pooled flame picks up whichever rocket it is parented to
        /// at that moment.
        /// </summary>
        private RocketProjectile _rocket;

        /// <summary>0 = boost size, 1 = lit size. The actual scale is the lerp.</summary>
        private float _ignitionProgress;

        private float _enabledAt;

        /// <summary>
        /// Every enable starts at boost size, so a reused flame does not carry over the lit size
        /// from its last flight.
        /// </summary>
        private void OnEnable()
        {
            _rocket = GetComponentInParent<RocketProjectile>();
            _enabledAt = Time.time;
            _ignitionProgress = 0f;
            transform.localScale = boostScale;
        }

        private void Update()
        {
            // The flame does not switch on the instant IsBoosting flips false -
            // it *spools up* across ignitionSeconds instead, so the motor reads
            // as firing rather than snapping on.
            var target = IsBoosting() ? 0f : 1f;

            // A value of zero or less snaps straight to the target, which also avoids dividing by
            // zero below.
            if (ignitionSeconds <= 0f)
            {
                _ignitionProgress = target;
            }
            else
            {
                // Progress moves at 1/ignitionSeconds per second. With 0.35 s, it goes from boost
                // size to full size in 0.35 s, and shrinks back just as fast if boosting resumes.
                _ignitionProgress = Mathf.MoveTowards(_ignitionProgress, target, Time.deltaTime / ignitionSeconds);
            }

            // Progress stays within 0..1, so the scale never goes outside the range between
            // boostScale and litScale.
            transform.localScale = Vector3.Lerp(boostScale, litScale, _ignitionProgress);
        }

        private bool IsBoosting()
        {
            if (_rocket != null)
            {
                return _rocket.IsBoosting;
            }

            // Fallback for a flame with no rocket parent: a best-effort age
            // check that switches to the full flame once past 1.5s.
            return Time.time - _enabledAt < 1.5f;
        }
    }
}

/*
 * Moves and scales a thruster flame's transform between stopped, slow and fast poses, based on a
 * burn value read from the ship. The burn comes from the first source found in the parents: a
 * ShipController's 0..1 throttle, else a ThrusterSpeedProvider's speed, else a Rigidbody's
 * velocity magnitude. The throttle source uses the throttle cutoffs, and the other two use the
 * speed cutoffs. Each Update picks a state, computes the target pose and eases the transform
 * toward it. Test mode freezes Update so TestState can pin a pose, and Awake adds a
 * ThrusterCenterFlameFlash to this object if none is present.
 */
using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.VFX
{
    /// <summary>
    /// Scales the thruster flame to reflect ship speed.
    ///
    /// States (driven by the local ship's throttle 0..1, or by speed for remote ships / NPCs):
    ///   Stopped (burn &lt;  stopped cutoff) :
    ///       Scale     = stoppedScale     position = stoppedPosition
    ///   Slow    (stopped cutoff .. fast cutoff) :
    ///       Scale ramps slowScale -> fastScale   position lerps slowPosition -> fastPosition
    ///   Fast    (burn &gt;= fast cutoff)   :
    ///       Scale     = fastScale        position = fastPosition
    /// </summary>
    public class ThrusterFlameScaler : MonoBehaviour
    {
        public enum FlameState
        {
            Stopped,
            Slow,
            Fast
        }

        [Header("Throttle Thresholds (local ship)")]
        [SerializeField] private float stoppedThrottle = 0.05f;
        [SerializeField] private float fastThrottle = 0.9f;

        [Header("Speed Thresholds (remote ships / NPCs)")]
        [SerializeField] private float stoppedThreshold = 0.5f;
        [SerializeField] private float fastThreshold = 35f;

        [Header("Flame - Stopped")]
        public Vector3 stoppedScale = new Vector3(1.0f, 0.1f, 1.0f);
        public Vector3 stoppedPosition = Vector3.zero;

        [Header("Flame - Slow")]
        public Vector3 slowScale = new Vector3(1.0f, 1.0f, 1.0f);
        public Vector3 slowPosition = Vector3.zero;

        [Header("Flame - Fast")]
        public Vector3 fastScale = new Vector3(1.0f, 2.0f, 1.0f);
        public Vector3 fastPosition = Vector3.zero;

        [Header("Transition Settings")]
        [SerializeField] private float transitionSpeed = 1f;

        private ShipController _shipController;
        private ThrusterSpeedProvider _speedProvider;
        private Rigidbody _rigidbody;
        private bool _resolved;

        private Vector3 _targetScale;
        private Vector3 _targetPosition;
        [HideInInspector] public bool isTestMode;
        private FlameState _currentState = FlameState.Stopped;

        public FlameState CurrentState => _currentState;
        public bool IsMoving => _currentState != FlameState.Stopped;

        private void Awake()
        {
            // Point and spot lights under the flame lose their shadows; directional lights are
            // left unchanged.
            DisableThrusterLightShadows();

            if (GetComponent<ThrusterCenterFlameFlash>() == null)
                gameObject.AddComponent<ThrusterCenterFlameFlash>();
        }

        private void DisableThrusterLightShadows()
        {
            Light[] lights = GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null || light.type == LightType.Directional)
                    continue;

                light.shadows = LightShadows.None;
            }
        }

        private void Start()
        {
            // Clears any test mode set before Start, then snaps to the stopped pose so the first
            // frames do not ease in from the prefab's transform.
            isTestMode = false;
            ResolveSpeedSources();

            _targetScale = stoppedScale;
            _targetPosition = stoppedPosition;
            transform.localScale = stoppedScale;
            transform.localPosition = stoppedPosition;
        }

        private void ResolveSpeedSources()
        {
            _shipController = GetComponentInParent<ShipController>();
            _speedProvider = GetComponentInParent<ThrusterSpeedProvider>();
            _rigidbody = GetComponentInParent<Rigidbody>();
            // True when any of the three sources exists. Update retries the lookup each frame
            // until one does and does nothing before that.
            _resolved = _shipController != null || _speedProvider != null || _rigidbody != null;
        }

        private bool UsesThrottle => _shipController != null;

        private float ReadBurn()
        {
            if (_shipController != null) return _shipController.Throttle01;
            if (_speedProvider != null) return _speedProvider.Speed;
            if (_rigidbody != null) return _rigidbody.linearVelocity.magnitude;
            return 0f;
        }

        /// <summary>
        /// Example: with a ShipController the cutoffs are 0.05 and 0.9 of throttle; without one
        /// they are 0.5 and 35 of speed.
        /// </summary>
        private float StoppedCutoff => UsesThrottle ? stoppedThrottle : stoppedThreshold;
        private float FastCutoff => UsesThrottle ? fastThrottle : fastThreshold;

        private void Update()
        {
            if (isTestMode)
                return;

            if (!_resolved)
            {
                ResolveSpeedSources();
                if (!_resolved)
                    return;
            }

            float burn = ReadBurn();
            FlameState state = DetermineState(burn);
            _currentState = state;
            GetTargetValues(state, burn, out _targetScale, out _targetPosition);

            // The factor is deltaTime times transitionSpeed, so each frame closes that fraction of
            // the remaining gap: at 60 fps and speed 1 that is about 1.7%, an approach that slows
            // as the target nears. Lerp clamps the factor, so a value of 1 or more snaps to the
            // target.
            transform.localScale = Vector3.Lerp(transform.localScale, _targetScale, Time.deltaTime * transitionSpeed);
            transform.localPosition = Vector3.Lerp(transform.localPosition, _targetPosition, Time.deltaTime * transitionSpeed);
        }

        private FlameState DetermineState(float burn)
        {
            // Stopped is below the lower cutoff, Fast is at or above the upper cutoff, and Slow
            // covers the range in between.
            if (burn < StoppedCutoff)
                return FlameState.Stopped;
            if (burn >= FastCutoff)
                return FlameState.Fast;
            return FlameState.Slow;
        }

        private void GetTargetValues(FlameState state, float burn, out Vector3 scale, out Vector3 position)
        {
            switch (state)
            {
                case FlameState.Stopped:
                    scale = stoppedScale;
                    position = stoppedPosition;
                    break;

                case FlameState.Fast:
                    scale = fastScale;
                    position = fastPosition;
                    break;

                case FlameState.Slow:
                default:
                    // Example with throttle cutoffs 0.05 and 0.9: a burn of 0.475 gives t = 0.5,
                    // so the default scales yield (1, 1.5, 1). Just above the lower cutoff t is
                    // near 0, so leaving Stopped jumps the target from stoppedScale to slowScale.
                    float t = Mathf.InverseLerp(StoppedCutoff, FastCutoff, burn);
                    scale = Vector3.Lerp(slowScale, fastScale, t);
                    position = Vector3.Lerp(slowPosition, fastPosition, t);
                    break;
            }
        }

        /// <summary>
        /// Applies the pose at once with no easing, and isTestMode keeps Update from overriding it
        /// until ExitTestMode or Start runs.
        /// </summary>
        public void TestState(FlameState state)
        {
            isTestMode = true;
            _currentState = state;

            switch (state)
            {
                case FlameState.Stopped:
                    transform.localScale = stoppedScale;
                    transform.localPosition = stoppedPosition;
                    break;

                case FlameState.Slow:
                    transform.localScale = slowScale;
                    transform.localPosition = slowPosition;
                    break;

                case FlameState.Fast:
                    transform.localScale = fastScale;
                    transform.localPosition = fastPosition;
                    break;
            }
        }

        /// <summary>
        /// Snaps the transform and both targets to the stopped pose; normal Update driving resumes
        /// from the next frame.
        /// </summary>
        public void ExitTestMode()
        {
            isTestMode = false;
            _currentState = FlameState.Stopped;
            transform.localScale = stoppedScale;
            transform.localPosition = stoppedPosition;
            _targetScale = stoppedScale;
            _targetPosition = stoppedPosition;
        }

        /// <summary>
        /// Sets only the state and targets. Update replaces both targets and the state on each
        /// frame it gets past its early returns, so values set here last only until then.
        /// </summary>
        public void SetFlameState(FlameState state)
        {
            _currentState = state;

            switch (state)
            {
                case FlameState.Stopped:
                    _targetScale = stoppedScale;
                    _targetPosition = stoppedPosition;
                    break;

                case FlameState.Slow:
                    _targetScale = slowScale;
                    _targetPosition = slowPosition;
                    break;

                case FlameState.Fast:
                    _targetScale = fastScale;
                    _targetPosition = fastPosition;
                    break;
            }
        }

        /// <summary>
        /// Snaps the transform and makes the same values the targets; a running Update eases away
        /// from them toward its own computed pose on the next frame.
        /// </summary>
        public void ForceTransform(Vector3 scale, Vector3 position)
        {
            transform.localScale = scale;
            transform.localPosition = position;
            _targetScale = scale;
            _targetPosition = position;
        }
    }
}

/*
 * Flies the ship on its own toward or around a target Transform by driving ShipController's
 * override fields. ApproachTarget or OrbitTarget sets the state and target. Each physics tick then
 * turns the nose toward an aim point and, once roughly aligned, thrusts under a speed cap derived
 * from the remaining distance, braking near the stop distance until the ship rests there. Update
 * watches for the disengage key or manual flight input and hands control back. Disengage resets
 * the overrides and raises AutopilotDisengaged. While approaching, the cockpit thrust and cruise
 * settings are rewritten to mirror what the autopilot does.
 */
using System;
using UnityEngine;
using VelteDor.Client.UI;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Autopilot with alignment-gated thrust:
    /// ALIGN first (rotate until target is centered), THEN THRUST forward.
    /// </summary>
    [RequireComponent(typeof(ShipController))]
    public class ShipAutopilot : MonoBehaviour
    {
        [Header("Alignment")]
        [SerializeField] private float alignmentSpeed    = 2f;
        /// <summary>
        /// Steering gain per degree of error: a 20° yaw error gives 0.44, and times alignmentSpeed
        /// 2 a turn of about 0.89. From about 34° upward the 0.75 clamp applies, so turn input
        /// peaks at 1.5.
        /// </summary>
        [SerializeField] private float alignmentGain     = 0.022222223f; // 2f / 90f
        [SerializeField] private float alignmentClamp    = 0.75f;
        /// <summary>
        /// Errors under this many degrees produce no steering. RunApproachThrottle also uses this
        /// value as the alignment tolerance for arriving.
        /// </summary>
        [SerializeField] private float alignmentDeadZone = 1.5f;

        [Header("Approach")]
        [SerializeField] private float approachStopSpeed   = 1.5f;
        /// <summary>
        /// Fraction of the controller's Acceleration assumed for braking when the speed cap is
        /// computed, so the ship plans its stop on half its rated acceleration.
        /// </summary>
        [SerializeField] private float approachDecelFactor = 0.5f;

        [Header("Orbit")]
        [SerializeField] private float orbitRadius      = 100f;
        [SerializeField] private float orbitSpeedFactor = 0.4f;

        private enum AutoState { Idle, Approaching, Orbiting }

        private AutoState  _state       = AutoState.Idle;
        private float      _engageTime  = 0f;
        private Transform  _target      = null;
        /// <summary>
        /// Set once the ship comes within 1.75 times the stop distance, and reset only by a new
        /// ApproachTarget.
        /// </summary>
        private bool       _approachInStopZone;
        private ShipController _controller;
        private ShipCamera     _camera;
        private float          _activeStopDistance = 100f;
        /// <summary>
        /// Last percentages written by SyncSliders. -1 never equals a rounded percentage, so
        /// resetting to it forces the next sync to write.
        /// </summary>
        private float          _lastSyncedThrustPct = -1f;
        private float          _lastSyncedCruisePct = -1f;

        public Transform CurrentTarget  => _target;
        public bool      IsApproaching => _state == AutoState.Approaching;
        public bool      IsOrbiting    => _state == AutoState.Orbiting;

        /// <summary>
        /// Uses the visual model's position when the controller has one, else this object's. All
        /// distances and aiming use this point.
        /// </summary>
        private Vector3 ShipPosition =>
            _controller?.visualModel != null
                ? _controller.visualModel.position
                : transform.position;

        private Transform ShipRootTransform =>
            _controller != null ? _controller.transform : transform;

        // ─── Lifecycle ────────────────────────────────────────────────────────

        void Start()
        {
            _controller = GetComponent<ShipController>();
            GameObject camGo = GameObject.FindWithTag("MainCamera");
            if (camGo != null) _camera = camGo.GetComponent<ShipCamera>();

            if (GetComponent<TargetMarkerController>() == null)
                gameObject.AddComponent<TargetMarkerController>();
        }

        // ─── Public API ───────────────────────────────────────────────────────

        public void SetTarget(Transform target) => ApproachTarget(target);

        public void ApproachTarget(Transform target)
        {
            ApproachTarget(target, AutopilotApproachDistance.ResolveStopDistance(target));
        }

        public void ApproachTarget(Transform target, float stopDistanceMeters)
        {
            if (target == null) return;
            if (_controller == null) _controller = GetComponent<ShipController>();

            _target             = target;
            _activeStopDistance = stopDistanceMeters;
            _approachInStopZone  = false;
            _lastSyncedThrustPct = -1f;
            _lastSyncedCruisePct = -1f;
            _state              = AutoState.Approaching;
            _engageTime         = Time.time;

            // InputOverride makes the controller take its movement from the Override fields set
            // here and in RunAutopilot.
            _controller.InputOverride = true;
            _controller.AutopilotBraking = false;

            float dist = Vector3.Distance(ShipPosition, target.position);
            float stopBraking = Mathf.Max(0f, dist - stopDistanceMeters);
            // Initial cap v = √(2·a·f·d). Example: Acceleration 10, factor 0.5, target 200 m away,
            // stop at 100 m gives √(2·10·0.5·100) ≈ 31.6 m/s, then limited to MaxSpeed. A ship
            // already inside the stop distance gets a cap of 0.
            float speedFull    = Mathf.Sqrt(2f * _controller.Acceleration * approachDecelFactor * stopBraking);
            _controller.AutopilotSpeedCap = Mathf.Min(_controller.MaxSpeed, speedFull);

            // Seed some forward movement right away so tiny alignment errors
            // do not leave the ship rotating without actually moving.
            _controller.OverrideMove = new Vector2(0f, 1f);

            Debug.Log($"[Autopilot] Approaching {target.name} — dist {dist:F1}m, stop {_activeStopDistance:F0}m, cap {_controller.AutopilotSpeedCap:F1} m/s");
        }

        public void OrbitTarget(Transform target)
        {
            if (target == null) return;
            if (_controller == null) _controller = GetComponent<ShipController>();

            // The speed cap is left as it was here. The first orbit tick in RunAutopilot sets it
            // to -1.
            _target = target; _state = AutoState.Orbiting; _engageTime = Time.time;
            _controller.InputOverride = true;
            _controller.AutopilotBraking = false;
            Debug.Log("[Autopilot] Orbiting " + target.name);
        }

        public void Disengage(bool zeroThrust = false)
        {
            Transform wasTarget = _target;
            _state  = AutoState.Idle;
            _target = null;
            if (_controller != null)
            {
                _controller.InputOverride      = false;
                // -1 is also the value the orbit tick writes when it drops the approach cap.
                _controller.AutopilotSpeedCap  = -1f;
                _controller.AutopilotBraking   = false;
            }

            if (zeroThrust)
            {
                // Arrival passes true here, so the stored thrust and cruise settings end at zero.
                GameSettings.SetThrustPercent(0f);
                GameSettings.SetCruiseSpeedPercent(0f);
            }

            TouchThrustHud.Instance?.SyncFromSettings();

            // Fires only when a target was actually held, so repeated Disengage calls raise the
            // event at most once.
            if (wasTarget != null)
                AutopilotDisengaged?.Invoke(wasTarget);

            Debug.Log("[Autopilot] Disengaged.");
        }

        /// <summary>Fires when the autopilot disengages while it still had a target.</summary>
        public static event Action<Transform> AutopilotDisengaged;

        public void ClearTarget() => Disengage();

        // ─── Per-frame check ──────────────────────────────────────────────────

        void Update()
        {
            // While text is being typed, keys are not read as flight or disengage commands.
            if (ScreenLogger.IsTyping) return;

            if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.DisengageAutopilot))
            {
                Disengage();
                return;
            }

            // A half-second grace period after engaging keeps the input that started the autopilot
            // from counting as a manual override.
            if (_state != AutoState.Idle &&
                Time.time - _engageTime > 0.5f &&
                DetectManualInput())
            {
                Debug.Log("[Autopilot] Manual input — disengaging.");
                Disengage();
            }
        }

        /// <summary>
        /// Stick deflection below this is not treated as manual input.
        /// </summary>
        private const float TouchInputThreshold = 0.12f;

        private bool DetectManualInput()
        {
            if (GameKeybinds.WasAnyPressedThisFrame(
                    GameKeybindAction.ThrustIncrease,
                    GameKeybindAction.ThrustDecrease,
                    GameKeybindAction.RollLeft, GameKeybindAction.RollRight,
                    GameKeybindAction.PitchUp, GameKeybindAction.PitchDown,
                    GameKeybindAction.YawLeft, GameKeybindAction.YawRight))
                return true;

            if (TouchShipControls.HasDeflectedStickInput(TouchInputThreshold))
                return true;

            // Only thrust HUD adjustments made by the user after the engage time count.
            if (TouchThrustHud.WasAdjustedByUserSince(_engageTime))
                return true;

            return false;
        }

        // ─── Physics tick ─────────────────────────────────────────────────────

        void FixedUpdate()
        {
            if (_state == AutoState.Idle) return;
            // A destroyed or cleared target ends the autopilot rather than steering at a stale
            // position.
            if (_target == null) { Disengage(); return; }

            RunAutopilot();
        }

        private void RunAutopilot()
        {
            if (_controller == null) _controller = GetComponent<ShipController>();
            if (_controller == null) { Disengage(); return; }

            _controller.InputOverride = true;   // ALWAYS override — both ALIGN and THRUST need this

            Vector3 targetPos = _target.position;

            // ── Orbit: position point orbiting at 30° inclination ──
            if (_state == AutoState.Orbiting)
            {
                // The orbit plane is tilted 30° and turned about the vertical axis by 1.5° per
                // second of game time.
                float angle     = Time.time * 1.5f;
                Quaternion tilt = Quaternion.Euler(30f, angle, 0f);

                // Project ship onto orbit plane for smooth arc phase
                Vector3 relPos  = ShipPosition - _target.position;
                Vector3 localPos = Quaternion.Inverse(tilt) * relPos;
                // Takes the ship's current phase angle in the orbit plane and aims 20° ahead of
                // it, so the aim point keeps leading the ship around a circle of orbitRadius.
                float lookAhead  = Mathf.Atan2(localPos.y, localPos.x) + 20f * Mathf.Deg2Rad;

                targetPos = _target.position + (tilt * new Vector3(
                    Mathf.Cos(lookAhead) * orbitRadius,
                    Mathf.Sin(lookAhead) * orbitRadius,
                    0f));
            }

            // ── ALIGN FIRST: compute yaw/pitch toward target ───────────────────
            Vector3 toTargetWorld = targetPos - ShipPosition;
            float   dist          = toTargetWorld.magnitude;

            Vector3 localDir = ShipRootTransform.InverseTransformDirection(toTargetWorld.normalized);
            float yawError    = Mathf.Atan2(localDir.x, localDir.z) * Mathf.Rad2Deg;   // – = left, + = right
            float pitchError  = -Mathf.Atan2(localDir.y, localDir.z) * Mathf.Rad2Deg;  // + = target above, – = below

            float yawInput   = Mathf.Abs(yawError)   < alignmentDeadZone ? 0f : Mathf.Clamp(yawError   * alignmentGain, -alignmentClamp, alignmentClamp);
            float pitchInput = Mathf.Abs(pitchError) < alignmentDeadZone ? 0f : Mathf.Clamp(pitchError * alignmentGain, -alignmentClamp, alignmentClamp);

            // Turn command: vec3.y drives yaw in ShipController
            _controller.OverrideTurn = new Vector3(
                0f,
                yawInput   * alignmentSpeed,
                0f);

            // Pitch command
            _controller.OverridePitch = pitchInput * alignmentSpeed;

            // ── THRUST: clamp approach speed by remaining distance (v² = 2·a·d past stop) ──
            if (_state == AutoState.Approaching)
            {
                RunApproachThrottle(dist, toTargetWorld);
                return;
            }

            if (_state == AutoState.Orbiting)
            {
                _controller.AutopilotSpeedCap = -1f;
                // Throttle scales with distance to the aim point: 10 m gives 0.5 × 0.4 = 0.2, and
                // 40 m or more gives 2 × 0.4 = 0.8.
                float orbitPct = Mathf.Clamp(dist / 20f, 0.5f, 2.0f);
                _controller.OverrideMove = new Vector2(0f, Mathf.Min(orbitPct * orbitSpeedFactor, 1f));
            }
        }

        private void RunApproachThrottle(float dist, Vector3 toTargetWorld)
        {
            // Recomputed every tick from the live distance, so the envelope shrinks as the ship
            // closes in: 64 m beyond the stop distance at deceleration 5 allows √640 ≈ 25.3 m/s.
            float stopBraking = Mathf.Max(0f, dist - _activeStopDistance);
            float decel         = _controller.Acceleration * approachDecelFactor;
            float speedEnvelope = Mathf.Min(_controller.MaxSpeed,
                Mathf.Sqrt(2f * decel * stopBraking));

            // Latching at 1.75 times the stop distance starts braking early and keeps it braking
            // if the ship drifts back out past that line, while it is faster than the envelope;
            // a ship braked to rest short of the stop distance closes in along the envelope.
            if (dist <= _activeStopDistance * 1.75f)
                _approachInStopZone = true;

            // Brakes when inside the stop distance, or when the zone flag is set and the ship is
            // faster than the envelope.
            if (dist <= _activeStopDistance || (_approachInStopZone && _controller.CurrentSpeed > speedEnvelope))
            {
                Vector3 targetDir  = dist > 0.01f ? toTargetWorld / dist : ShipRootTransform.forward;
                float   radialSpeed = Vector3.Dot(_controller.Velocity, targetDir);
                // Counts as still moving if total speed exceeds approachStopSpeed or the ship
                // closes on the target faster than half of it (0.75 m/s with the default 1.5).
                bool    stillMoving = _controller.CurrentSpeed > approachStopSpeed ||
                                      radialSpeed > approachStopSpeed * 0.5f;
                // Measured per axis, as the steering's dead zone is: inside it on both axes the
                // ship turns no further.
                Vector3 localAim    = ShipRootTransform.InverseTransformDirection(toTargetWorld);
                float angleToTarget = Mathf.Max(Mathf.Abs(Mathf.Atan2(localAim.x, localAim.z)),
                                                Mathf.Abs(Mathf.Atan2(localAim.y, localAim.z))) * Mathf.Rad2Deg;

                // Arrival needs all three conditions: inside the stop distance, nearly at rest,
                // and aimed within the dead zone. Otherwise braking continues while the nose keeps
                // turning.
                if (dist <= _activeStopDistance && !stillMoving && angleToTarget <= alignmentDeadZone)
                {
                    _controller.HaltMovement();
                    Debug.Log($"[Autopilot] Arrived at {dist:F1}m (stop {_activeStopDistance:F1}m).");
                    Disengage(zeroThrust: true);
                    return;
                }

                _controller.AutopilotBraking   = true;
                _controller.AutopilotSpeedCap  = 0f;
                _controller.OverrideMove       = Vector2.zero;   // forward composite = 0 — no velocity build
                SyncSliders(thrusting: false, capMps: 0f);
                return;
            }

            _controller.AutopilotBraking = false;
            // Outside the braking branch, thrust only when the target lies within 45° of the nose.
            // At wider angles the ship gets no forward input and a zero cap while alignment turns
            // it.
            if (Vector3.Angle(ShipRootTransform.forward, toTargetWorld) > 45f)
            {
                _controller.OverrideMove = Vector2.zero;
                _controller.AutopilotSpeedCap = 0f;
                SyncSliders(thrusting: false, capMps: 0f);
                return;
            }

            _controller.AutopilotSpeedCap = speedEnvelope;
            _controller.OverrideMove      = new Vector2(0f, 1f);   // ← forward ACTIVE
            SyncSliders(thrusting: true, capMps: speedEnvelope);
        }

        /// <summary>
        /// Keeps cockpit CRUISE / THRUST sliders aligned with the ship’s actual envelope
        /// (MaxSpeed = 100% cruise; AutopilotSpeedCap clamped to that max) so ALIGN / DOCK read consistently.
        /// </summary>
        private void SyncSliders(bool thrusting, float capMps)
        {
            float maxS = _controller.MaxSpeed;
            float thrustPct;
            float cruisePct;

            // When not thrusting, or when the ship has no positive top speed, both sliders show 0.
            if (!thrusting || maxS <= 0f)
            {
                thrustPct = 0f;
                cruisePct = 0f;
            }
            else
            {
                thrustPct = 100f;
                // Cruise shows the cap as a share of MaxSpeed: a cap of 31.6 with MaxSpeed 50
                // gives 63.2, rounded to 63. A negative cap shows 100.
                cruisePct = capMps >= 0f
                    ? Mathf.Clamp01(capMps / maxS) * 100f
                    : 100f;
            }

            thrustPct = Mathf.Round(thrustPct);
            cruisePct = Mathf.Round(cruisePct);

            // Settings and the HUD are written only when a rounded value changes, not on every
            // physics tick.
            if (Mathf.Approximately(thrustPct, _lastSyncedThrustPct) &&
                Mathf.Approximately(cruisePct, _lastSyncedCruisePct))
                return;

            _lastSyncedThrustPct = thrustPct;
            _lastSyncedCruisePct = cruisePct;

            GameSettings.SetThrustPercent(thrustPct);
            GameSettings.SetCruiseSpeedPercent(cruisePct);
            TouchThrustHud.Instance?.SyncFromSettings();
        }
    }
}

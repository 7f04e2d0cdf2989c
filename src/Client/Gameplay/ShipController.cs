using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using VelteDor.Client.UI;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// 3D Spaceship physics controller with mixed 2D input support.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class ShipController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Networking.NetClient netClient;  // Assigned in Inspector or auto-found

        [Header("Physics Settings")]
        [SerializeField] private float acceleration = 20f;
        [SerializeField] private float maxSpeed = 30f;
        [SerializeField] private float turnSpeed = 1.0f;  // Radians per second
        
        [Header("Touch Settings")]
        [SerializeField] private float deadzone = 0.1f;
        
        [Header("Input Settings")]
        [SerializeField] private float throttleSensitivity = 0.5f;  // How fast W/S or Left Stick Y changes throttle
        
        [Header("Momentum")]
        [SerializeField] private float velocityRotationCoupling = 0.5f;

        [SerializeField] private float steeringLateralBleedPerSec = 1f;

        [Header("Collision Response")]
        [Tooltip("Velocity kick (m/s) applied along the contact normal on hard impact (e.g. rotating asteroid geometry).")]
        [SerializeField] private float knockbackImpulse = 6f;
        [SerializeField] private float knockbackMaxSpeed = 18f;
        [SerializeField] private float knockbackDecayPerSec = 10f;

        [SerializeField] private float bankingAmount = 45f;
        [SerializeField] private float bankingSmooth = 5f;

        private float _currentBankAngle;
        private float _currentPitchBankAngle;
        private Vector3 _velocity;
        private Vector3 _rotationInput;
        private Vector2 _currentInput; // Move.x (Strafe), Move.y (Thrust)
        private float _throttleLevel; // 0.0 to 1.0 - ship's thruster power setting
        private Vector3 _knockbackVelocity;

        // Idle drift: after IdleSpinDelay seconds with zero input/velocity, start a slow cosmetic spin.
        [Header("Idle Drift")]
        [Tooltip("Seconds of full inactivity before the cosmetic 0G idle spin starts")]
        [SerializeField] private float idleSpinDelay = 10f;
        [SerializeField] private float idleSpinMinSpeed = 0.5f;
        [SerializeField] private float idleSpinMaxSpeed = 2.0f;
        private float _lastActivityTime;
        private Vector3 _idleSpinVelocity;
        private bool _idleSpinActive;
        private bool _hasServerPhysics;

        private Rigidbody _rb;
        private const float MaxDepenetrationVelocity = 0.5f;

        public float CurrentSpeed => _velocity.magnitude;
        public float Throttle01 => _throttleLevel;
        public float Acceleration => acceleration;
        public float MaxSpeed => maxSpeed;

        public void ApplyModulePhysics(float thrustNewtons, float moduleMaxSpeed, float massKg)
        {
            // Mass is floored at 1 kg so a zero or negative mass cannot divide by zero.
            // Acceleration is thrust/mass in m/s², e.g. 6000 N / 300 kg = 20 m/s².
            float mass = Mathf.Max(massKg, 1f);
            acceleration = Mathf.Max(thrustNewtons, 0f) / mass;
            // A floor of 0.1 keeps maxSpeed positive, since it is used as a divisor in the coast
            // and overshoot decay.
            maxSpeed = Mathf.Max(moduleMaxSpeed, 0.1f);
            FindRigidbody();
            if (_rb != null)
                _rb.mass = mass;
            // Physics integration stays disabled until this flag is set; see ApplyPhysics.
            _hasServerPhysics = true;
        }
        
        // AI Override Settings
        public bool InputOverride { get; set; } = false;
        
        /// <summary>
        /// When true (Shipyard / ship inspection): do not integrate movement physics on the host ship.
        /// Avoids the ship drifting or spinning away when the hangar is purely visual.
        /// </summary>
        public bool HangarMode { get; set; } = false;

        /// <summary>
        /// When HangarMode is active, blocks ApplyShipDNA from destroying/rebuilding visuals.
        /// Only the DNA preview in ShipSelectUI should call ApplyShipDNA / ForceApplyShipDNA directly.
        /// </summary>
        public static bool BlockNetworkDnaApply { get; private set; }

        public static void SetHangarVisualLock(bool locked)
        {
            BlockNetworkDnaApply = locked;
        }

        /// <summary>
        /// When true (cutscene: camera tilt / dialogue), skip all input-driven velocity and angular motion for this ship.
        /// </summary>
        public bool ControlsSuspended;
        public Vector2 OverrideMove { get; set; } = Vector2.zero; // Acts as (Strafe, Throttle)
        public Vector3 OverrideTurn { get; set; } = Vector3.zero; // x=Pitch, y=Yaw, z=Roll
        public float OverridePitch { get; set; } = 0f; // Explicit pitch override for AI logic
        
        /// <summary>
        /// Negative means no autopilot cap. Zero or above is a forward speed cap in m/s used only
        /// while InputOverride is true.
        /// </summary>
        public float AutopilotSpeedCap { get; set; } = -1f;
        public bool AutopilotBraking { get; set; } = false;
        
        public Vector3 Velocity => _velocity;
        
        /// <summary>Immediately stop linear velocity. Used by mining so the ship holds still while laser pulses.</summary>
        public void HaltMovement()
        {
            _velocity = Vector3.zero;
            _knockbackVelocity = Vector3.zero;
            if (_rb != null)
                _rb.linearVelocity = Vector3.zero;
        }
        
        private void Update()
        {
            // This fallback picks the first renderer as visualModel. Its name is not "VisualRoot",
            // so the next ApplyShipDNA will rebuild the containers.
            if (visualModel == null && transform.childCount > 0)
            {
                if (_cachedRenderers == null) _cachedRenderers = GetComponentsInChildren<Renderer>();
                if (_cachedRenderers.Length > 0) visualModel = _cachedRenderers[0].transform;
            }

            if (ControlsSuspended)
                return;
                
            // Block input and physics entirely while awaiting reconstruction or during a trade session.
            bool awaitingDeath = Client.UI.DestroyedOverlayUI.Instance != null
                                 && Client.UI.DestroyedOverlayUI.Instance.IsAwaitingReconstruct;
            // While blocked, input is still sent every frame so the server sees zero throttle
            // rather than the last value.
            if (awaitingDeath || Client.Services.Trading.TradeSessionUI.IsTradeSessionActive)
            {
                _throttleLevel = 0f;
                _velocity = Vector3.zero;
                _rotationInput = Vector3.zero;
                _currentInput = Vector2.zero;
                if (_rb != null)
                {
                    _rb.linearVelocity = Vector3.zero;
                    _rb.angularVelocity = Vector3.zero;
                }
                SendNetworkInput();
                return;
            }

            if (!InputOverride)
            {
                // --- STICKS (Flight + touch joystick when TouchControlsEnabled) ---------
                TouchShipControls.GetRollAxis(out float stickW);
                TouchShipControls.GetSteeringAxes(out var steerX, out var stickPitch);
                bool touchFlight = GameSettings.TouchControlsEnabled;
                bool uiCapture = UiInputBlocker.ShouldBlockGameplayShortcuts();

                // --- KEYBOARD + STICK (Thrust / Throttle) -------------------------------
                var keyboard      = Keyboard.current;
                var gamepad       = Gamepad.current;

                if (!HangarMode)
                {
                // Keyboard first (priority), then gamepad
                if (GameSettings.TutorialMovementFrozen) { _throttleLevel = 0f; }
                else if (!uiCapture && keyboard != null &&
                    (GameKeybinds.IsPressed(GameKeybindAction.ThrustIncrease) ||
                     GameKeybinds.IsPressed(GameKeybindAction.ThrustDecrease)))
                {
                    // Keyboard throttle: dual-key system with cruise filling overflow.
                    float delta = Time.deltaTime * throttleSensitivity * 100f;
                    if (GameKeybinds.IsPressed(GameKeybindAction.ThrustIncrease))
                    {
                        float newThrust = Mathf.Min(GameSettings.ThrustPercent + delta, 100f);
                        // Overflow past 100% thrust spills into cruise: thrust 95 plus a delta of
                        // 8 sets thrust to 100 and adds 3 to cruise. It is computed from the
                        // pre-set ThrustPercent, so it must be read before SetThrustPercent.
                        float overflow = GameSettings.ThrustPercent + delta - 100f;
                        GameSettings.SetThrustPercent(newThrust);
                        if (overflow > 0f)
                            GameSettings.SetCruiseSpeedPercent(Mathf.Clamp(GameSettings.CruiseSpeedPercent + overflow, 0f, 100f));
                    }
                    else
                    {
                        float newCruise = Mathf.Max(GameSettings.CruiseSpeedPercent - delta, 0f);
                        // Decrease drains cruise first and only the remainder lowers thrust:
                        // cruise 2 with a delta of 5 sets cruise to 0 and takes 3 off thrust. The
                        // overflow must use cruise before SetCruiseSpeedPercent.
                        float overflow = delta - GameSettings.CruiseSpeedPercent;
                        GameSettings.SetCruiseSpeedPercent(newCruise);
                        if (overflow > 0f)
                            GameSettings.SetThrustPercent(Mathf.Clamp(GameSettings.ThrustPercent - overflow, 0f, 100f));
                    }
                    _throttleLevel = GameSettings.ThrustLevel01;
                }
                else if (!GameSettings.TutorialMovementFrozen && gamepad != null)
                {
                    // Gamepad: Left Stick Y adjusts ThrustPercent directly (up=more, down=less).
                    // Overflow from ThrustPercent cascades into CruiseSpeedPercent.
                    float stickDelta = gamepad.leftStick.y.ReadValue();
                    if (Mathf.Abs(stickDelta) > deadzone)
                    {
                        // The stick magnitude scales the rate, so a half-deflected stick moves
                        // throttle at half the keyboard speed. Inside the deadzone nothing
                        // changes, but the throttle is still re-read below.
                        float delta = Time.deltaTime * throttleSensitivity * 100f * Mathf.Abs(stickDelta);
                        if (stickDelta > 0f)
                        {
                            float newThrust = Mathf.Min(GameSettings.ThrustPercent + delta, 100f);
                            // This is the same cascade as the keyboard branch: overflow is
                            // measured against the value before the set call.
                            float overflow  = GameSettings.ThrustPercent + delta - 100f;
                            GameSettings.SetThrustPercent(newThrust);
                            if (overflow > 0f)
                                GameSettings.SetCruiseSpeedPercent(Mathf.Clamp(GameSettings.CruiseSpeedPercent + overflow, 0f, 100f));
                        }
                        else
                        {
                            float newCruise = Mathf.Max(GameSettings.CruiseSpeedPercent - delta, 0f);
                            float overflow  = delta - GameSettings.CruiseSpeedPercent;
                            GameSettings.SetCruiseSpeedPercent(newCruise);
                            if (overflow > 0f)
                                GameSettings.SetThrustPercent(Mathf.Clamp(GameSettings.ThrustPercent - overflow, 0f, 100f));
                        }
                    }
                    _throttleLevel = GameSettings.ThrustLevel01;
                }
                else
                {
                    // No input – hold current level
                    _throttleLevel = GameSettings.ThrustLevel01;
                }
                // Keyboard, gamepad and idle all re-read ThrustLevel01, so GameSettings is the
                // single source of throttle.
                _throttleLevel = Mathf.Clamp(_throttleLevel, 0f, 1f);
                }
                else
                {
                    // In hangar mode, throttle and velocity are cleared every frame, yet steering
                    // is still read below.
                    _throttleLevel = 0f;
                    _velocity = Vector3.zero;
                }

                // --- STRAFE ---
                float strafeInput = 0f;
                if (!GameSettings.TutorialMovementFrozen && !uiCapture && keyboard != null)
                {
                    // The roll keybinds feed the roll (z) axis of _rotationInput, not the strafe
                    // on _currentInput.
                    if      (GameKeybinds.IsPressed(GameKeybindAction.RollLeft))  strafeInput =  1f;
                    else if (GameKeybinds.IsPressed(GameKeybindAction.RollRight)) strafeInput = -1f;
                }
                // Priority is keyboard, then touch stick, then gamepad stick. A lower source is
                // read only while the higher one gives zero.
                if (!GameSettings.TutorialMovementFrozen && !uiCapture && strafeInput == 0f && Mathf.Abs(stickW) > deadzone)
                    strafeInput = -stickW;
                if (!GameSettings.TutorialMovementFrozen && strafeInput == 0f && gamepad != null)
                {
                    float stickInput = gamepad.leftStick.x.ReadValue();
                    if (Mathf.Abs(stickInput) > deadzone)
                        strafeInput = -stickInput;
                }

                // --- PITCH (Up/Down) ---
                float pitchMod = 0f;
                if (!GameSettings.TutorialMovementFrozen && !uiCapture && keyboard != null)
                {
                    if      (GameKeybinds.IsPressed(GameKeybindAction.PitchDown)) pitchMod =  1f;
                    else if (GameKeybinds.IsPressed(GameKeybindAction.PitchUp))   pitchMod = -1f;
                }
                if (!GameSettings.TutorialMovementFrozen && !uiCapture && pitchMod == 0f && Mathf.Abs(stickPitch) > deadzone)
                    pitchMod = -stickPitch;
                // The gamepad checks skip uiCapture, so the gamepad still steers while UI blocks
                // keyboard and touch.
                if (!GameSettings.TutorialMovementFrozen && pitchMod == 0f && gamepad != null)
                {
                    float stickInput = gamepad.rightStick.y.ReadValue();
                    if (Mathf.Abs(stickInput) > deadzone)
                        pitchMod = -stickInput;
                }
                
                // --- YAW (Rotation) ---
                float yawMod = 0f;
                if (!GameSettings.TutorialMovementFrozen && !uiCapture && keyboard != null)
                {
                    if      (GameKeybinds.IsPressed(GameKeybindAction.YawLeft))  yawMod = -1f;
                    else if (GameKeybinds.IsPressed(GameKeybindAction.YawRight)) yawMod =  1f;
                }
                if (!GameSettings.TutorialMovementFrozen && !uiCapture && yawMod == 0f && Mathf.Abs(steerX) > deadzone)
                    yawMod = steerX;
                if (!GameSettings.TutorialMovementFrozen && yawMod == 0f && gamepad != null)
                {
                    float stickInput = gamepad.rightStick.x.ReadValue();
                    if (Mathf.Abs(stickInput) > deadzone)
                        yawMod = stickInput;
                }

                // Only throttle goes into _currentInput, and the network always sends MoveX as 0.
                _currentInput = new Vector2(0, _throttleLevel); // Strafe removed from input path
                // ApplyPhysics maps x→pitch, y→yaw, z→roll around the SHIP LOCAL axes,
                // so the mapping here is local-space: X = pitch (nose up/down),
                // Y = yaw (nose left/right, around vertical), Z = roll (bank left/right).
                _rotationInput = GameSettings.TutorialMovementFrozen ? Vector3.zero : new Vector3(pitchMod, yawMod, strafeInput);
            
                // Inspect camera owns the mouse button; don't also steer the ship.
                if (Services.CityBuilder.CityInspectionController.IsActive)
                    _rotationInput = Vector3.zero;
            }
            else
            {
                // Apply AI Overrides
                _throttleLevel = OverrideMove.y;
                _currentInput = OverrideMove;
                _rotationInput = OverrideTurn;
                // A zero OverridePitch is treated as "not set" and leaves OverrideTurn.x in place.
                if (OverridePitch != 0f) _rotationInput.x = OverridePitch;
            }

            UpdateVisuals();
            SendNetworkInput();
        }

        private void FixedUpdate()
        {
            ApplyPhysics();
        }

        private CombatLogic _combatLogic;

        private void ApplyPhysics()
        {
            if (_rb == null) FindRigidbody();
            if (_rb == null) return;

            float dt = Time.fixedDeltaTime;

            if (_combatLogic == null) _combatLogic = GetComponent<CombatLogic>();
            if (_combatLogic != null && _combatLogic.ThrustBlockedByPowerOff)
                _throttleLevel = 0f;

            // Smooth Rotation
            Vector3 angularStep = _rotationInput * turnSpeed * dt * Mathf.Rad2Deg;
            Quaternion headingRotDelta = Quaternion.identity;
            // Rotation is applied before the hangar and freeze returns below, so heading can still
            // turn in hangar mode.
            if (!GameSettings.TutorialMovementFrozen && angularStep.sqrMagnitude > 0f)
            {
                headingRotDelta = Quaternion.Euler(angularStep.x, angularStep.y, angularStep.z);
                _rb.MoveRotation(_rb.rotation * headingRotDelta);
            }

            // 0G idle spin: when entirely still, ramp up a slow random spin so the ship looks
            // "weightless" instead of frozen. Any input or velocity cancels it immediately.
            UpdateIdleSpin(dt);

            // Hangar inspection: hold position.
            if (HangarMode)
            {
                _velocity = Vector3.zero;
                _knockbackVelocity = Vector3.zero;
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                return;
            }

            // Tutorial mission freeze: no thrust, no velocity integration, no knockback.
            if (GameSettings.TutorialMovementFrozen)
            {
                _throttleLevel = 0f;
                _velocity = Vector3.zero;
                _knockbackVelocity = Vector3.zero;
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                return;
            }

            // We separate the total velocity into engine-driven velocity (_velocity)
            // and external knockback velocity (_knockbackVelocity) so that engine limits
            // don't destroy the impact physics.
            _velocity = _rb.linearVelocity - _knockbackVelocity;

            // Physics values come from the server. Without a positive cap and thrust, do NOT apply
            // Time.fixedDeltaTime*acceleration (default Inspector acceleration would invent speed and ignore DNA).
            bool hasServerPhysics = _hasServerPhysics;
            // Until ApplyModulePhysics has run, the ship is pinned at zero velocity, so the
            // Inspector defaults for acceleration and maxSpeed never move it.
            if (!hasServerPhysics || maxSpeed <= 0.01f || acceleration <= 0f)
            {
                _velocity = Vector3.zero;
                _knockbackVelocity = Vector3.zero;
                _rb.linearVelocity = Vector3.zero;
                return;
            }

            // Velocity Rotation Coupling:
            // Rotate the velocity persistently by a fraction of the heading change
            // so the ship's velocity direction tracks heading without erasing all momentum.
            if (headingRotDelta != Quaternion.identity && _velocity.sqrMagnitude > 0.001f && velocityRotationCoupling > 0f)
            {
                // Slerp from identity by the coupling factor gives a partial rotation that accumulates
                // across frames: e.g. at 50% coupling, each frame the velocity follows 50% of the
                // heading change, producing smooth banking without instant momentum loss.
                Quaternion partialCouple = Quaternion.Slerp(Quaternion.identity, headingRotDelta, velocityRotationCoupling);
                _velocity = partialCouple * _velocity;
            }

            // Steering-specific lateral bleed: while a steer input is held, exponentially decay the
            // perpendicular-to-forward component of velocity (half-life in seconds).
            if (_rotationInput.sqrMagnitude > 0.001f && _velocity.sqrMagnitude > 0.01f && steeringLateralBleedPerSec > 0f)
            {
                Vector3 shipForwardBefore = _rb.transform.forward;
                float alongBefore = Vector3.Dot(_velocity, shipForwardBefore);
                Vector3 lateralBefore = _velocity - shipForwardBefore * alongBefore;
                // keep = 0.5^(dt·rate). At rate 1 and dt 0.02 this is about 0.986 per step, so
                // lateral speed halves after 1 second of held steering. Forward speed is
                // untouched.
                float keep = Mathf.Pow(0.5f, dt * steeringLateralBleedPerSec);
                _velocity = shipForwardBefore * alongBefore + lateralBefore * keep;
            }

            // Manual Thrust / Cruise Control
            Vector3 shipForward = _rb.transform.forward;
            float throttle = _throttleLevel;

            // Autopilot braking flag (city arrival wind-down): override all acceleration and decelerate
            // at 3× the normal rate until velocity is effectively zero. Only runs when
            // InputOverride is active, so it never fires during manual flight.
            if (InputOverride && AutopilotBraking)
            {
                float brakeSpeed = _velocity.magnitude;
                if (brakeSpeed > 0.15f)
                {
                    // Braking at 3× acceleration: with acceleration 20 m/s² and dt 0.02, 1.2 m/s
                    // comes off per step. Below 0.15 m/s velocity snaps to zero so it never
                    // overshoots into reverse.
                    float brakeDecel = acceleration * 3f;
                    _velocity -= _velocity.normalized * (brakeDecel * dt);
                }
                else
                {
                    _velocity = Vector3.zero;
                }
            }
            else if (throttle > 0.001f)
            {
                // 'cap' is the forward speed ceiling: the autopilot cap (or MaxSpeed) under AI override,
                // otherwise the player's cruise cap derived from MaxSpeed.
                float cap;
                // AutopilotSpeedCap below 0 means "no autopilot cap", so maxSpeed is used instead.
                if (InputOverride)
                    cap = AutopilotSpeedCap >= 0f ? AutopilotSpeedCap : maxSpeed;
                else
                    cap = GameSettings.GetCruiseCapMps(maxSpeed);
                ApplyForwardThrustAndCruiseCap(shipForward, cap, acceleration * throttle, dt);
            }
            else if (InputOverride && AutopilotSpeedCap >= 0f)
            {
                // Autopilot flight: hold the autopilot cap without adding thrust.
                ApplyForwardThrustAndCruiseCap(shipForward, AutopilotSpeedCap, 0f, dt);
            }
            else
            {
                float currentSpeed = _velocity.magnitude;
                if (currentSpeed > 0.001f)
                {
                    // Low cruise setting brakes at full acceleration; otherwise decay at acceleration / maxSpeed.
                    float thrustAccel = !InputOverride && GameSettings.CruiseSpeedPercent < 0.5f
                        ? acceleration
                        : acceleration / maxSpeed;
                    // Clamping to currentSpeed stops the decel from flipping the velocity
                    // direction.
                    float decel = Mathf.Min(thrustAccel * dt, currentSpeed);
                    _velocity -= _velocity.normalized * decel;
                }
                else
                {
                    _velocity = Vector3.zero;
                }

                // Kill residual tiny drift to prevent micro-sliding
                if (_velocity.magnitude < 0.5f)
                    _velocity = Vector3.zero;
            }

            // Hard speed ceiling
            if (_velocity.magnitude > maxSpeed)
                _velocity = _velocity.normalized * maxSpeed;

            // Asteroid [and similar] collisions: decay the injected components before applying translation
            _knockbackVelocity = Vector3.MoveTowards(_knockbackVelocity, Vector3.zero, knockbackDecayPerSec * dt);
            _rb.linearVelocity = _velocity + _knockbackVelocity;
        }

        /// <summary>
        /// Cosmetic 0G idle spin. Any activity (input, throttle, velocity, hangar or inspect mode)
        /// resets the idle timer; only rotation is added, no translation.
        /// </summary>
        private void UpdateIdleSpin(float dt)
        {
            // Any one condition resets the timer. The spin starts only after idleSpinDelay seconds
            // with all of them false.
            bool hasActivity =
                HangarMode
                || GameSettings.TutorialMovementFrozen
                || InputOverride
                || _throttleLevel > 0.001f
                || _rotationInput.sqrMagnitude > 0.001f
                || _velocity.sqrMagnitude > 0.01f
                || ShipHudVisibility.IsHangarOrInspectMode();
            
            if (hasActivity)
            {
                _lastActivityTime = Time.time;
                _idleSpinActive = false;
                return;
            }
            if (Time.time - _lastActivityTime < idleSpinDelay) return;
            // Speeds are picked once per idle period and kept until activity resets
            // _idleSpinActive. They are in degrees per second on each axis.
            if (!_idleSpinActive)
            {
                _idleSpinActive = true;
                // Random axis with random velocity — the component-wise ternaries give each
                // axis its own independent sign so the ship spins unpredictably.
                _idleSpinVelocity = new Vector3(
                    UnityEngine.Random.Range(idleSpinMinSpeed, idleSpinMaxSpeed) * (UnityEngine.Random.value < 0.5f ? -1f : 1f),
                    UnityEngine.Random.Range(idleSpinMinSpeed, idleSpinMaxSpeed) * (UnityEngine.Random.value < 0.5f ? -1f : 1f),
                    UnityEngine.Random.Range(idleSpinMinSpeed, idleSpinMaxSpeed) * (UnityEngine.Random.value < 0.5f ? -1f : 1f)
                );
            }
            _rb.MoveRotation(_rb.rotation * Quaternion.Euler(_idleSpinVelocity * dt));
        }

        /// <summary>
        /// Cruise-controller-style forward cap. Throttled forward applies a cap-bounded thrust envelope:
        /// speed climbs along heading toward 'cap' but lateral / reverse motion is preserved. Above the
        /// cap (left over from a prior higher cap or external injection) speed decays at MaxSpeed-based
        /// rate to get back inside the cap.
        /// </summary>
        private void ApplyForwardThrustAndCruiseCap(Vector3 forward, float cap, float thrustAccel, float dt)
        {
            float along = Vector3.Dot(_velocity, forward);
            Vector3 lateral = _velocity - forward * along;

            // The 0.001 band around cap avoids jitter. Inside the band, forward speed is snapped
            // exactly to cap.
            if (along < cap - 0.001f)
            {
                if (thrustAccel > 0.001f)
                {
                    // The boost is limited to the gap, so thrust never pushes the forward
                    // component past cap within one step.
                    float boost = Mathf.Min(thrustAccel * dt, cap - along);
                    _velocity = forward * (along + boost) + lateral;
                }
            }
            else if (along > cap + 0.001f)
            {
                // Above cap, the decay is proportional to speed: along 40, with accel 20, maxSpeed
                // 30 and dt 0.02, gives 40 − 0.53 = 39.47, floored at cap. Lateral and reverse
                // components are preserved.
                float overshootDecel = (acceleration / maxSpeed);
                float decel = overshootDecel * along * dt;
                float target = along - decel;
                _velocity = forward * Mathf.Max(target, cap) + lateral;
            }
            else
            {
                // Snapping here also means a negative cap pins forward speed at that value. An
                // AutopilotSpeedCap of 0 holds the ship still along its heading.
                _velocity = forward * cap + lateral;
            }
        }

        private void Start()
        {
            FindRigidbody();
            
            // Auto-find NetClient if not assigned
            if (netClient == null)
                netClient = FindAnyObjectByType<Networking.NetClient>();

            if (netClient != null)
                netClient.OnTeleport += HandleTeleport;
        }

        private void OnDestroy()
        {
            if (netClient != null)
                netClient.OnTeleport -= HandleTeleport;
        }

        public void HandleTeleport(Vector3 pos, Quaternion rot)
        {
            Debug.Log($"[ShipController] Teleporting to {pos}");

            transform.position = pos;
            transform.rotation = rot;

            if (_rb != null)
            {
                _rb.position = pos;
                _rb.rotation = rot;
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }

            _velocity = Vector3.zero;
            _throttleLevel = 0f;
            _currentInput = Vector2.zero;
            _rotationInput = Vector3.zero;

            if (visualModel != null)
            {
                visualModel.localPosition = Vector3.zero;
                visualModel.localRotation = Quaternion.identity;
            }

            FindAnyObjectByType<ShipCamera>();
        }

        private void FindRigidbody()
        {
            if (_rb != null) return;
            _rb = GetComponent<Rigidbody>();
            if (_rb == null)
            {
                _rb = gameObject.AddComponent<Rigidbody>();
                // A newly added body has no gravity or damping, because drag and cruise are
                // integrated manually in ApplyPhysics.
                _rb.isKinematic = false;
                _rb.useGravity = false;
                _rb.linearDamping = 0f; // We handle drag manually for cruise control
                _rb.angularDamping = 0f;
                _rb.interpolation = RigidbodyInterpolation.Interpolate;
                _rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
                // Rotation is frozen for the physics engine, so collisions cannot spin the ship.
                // Heading changes only through MoveRotation.
                _rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
                // A low depenetration speed keeps overlap resolution from launching the ship. Deep
                // overlaps are pushed out manually in ApplyKnockbackFromCollision.
                _rb.maxDepenetrationVelocity = MaxDepenetrationVelocity;
                _rb.centerOfMass = Vector3.zero;
                return;
            }

            // Walk-in mission ships are authored as kinematic helpers without full ship control wiring.
            // Restore the normal player-ship rigidbody profile once gameplay starts.
            _rb.isKinematic = false;
            _rb.useGravity = false;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.maxDepenetrationVelocity = MaxDepenetrationVelocity;
            _rb.centerOfMass = Vector3.zero;
        }

        private void OnCollisionEnter(Collision collision)
        {
            ApplyKnockbackFromCollision(collision);
        }

        /// <summary>
        /// Running on every stay contact adds knockback each physics step while touching, bounded
        /// by knockbackMaxSpeed.
        /// </summary>
        private void OnCollisionStay(Collision collision)
        {
            ApplyKnockbackFromCollision(collision);
        }

        private void ApplyKnockbackFromCollision(Collision collision)
        {
            GameObject other = collision.gameObject;
            // Only objects under a HarvestTargetBootstrap cause knockback. Other collisions are
            // left to the physics engine alone.
            if (other.GetComponentInParent<HarvestTargetBootstrap>() == null)
                return;

            Vector3 nSum = Vector3.zero;
            float maxPen = 0f;
            int count = collision.contactCount;
            for (int i = 0; i < count; i++)
            {
                ContactPoint c = collision.GetContact(i);
                nSum += c.normal;
                // Separation is negative when penetrating, so maxPen holds the deepest overlap, or
                // stays 0 if there is none.
                if (c.separation < maxPen) maxPen = c.separation;
            }

            // Opposing normals can cancel out to zero. In that case no push direction exists, so
            // nothing is applied.
            if (nSum.sqrMagnitude <= 0.0001f) return;
            nSum.Normalize();

            // Positional pop-out for deep intersection from high-speed bodies.
            if (maxPen < 0f)
            {
                Vector3 pos = _rb.position;
                // For a separation of −0.1, the ship moves 0.12 along the averaged normal.
                Vector3 fix = nSum * (-maxPen + 0.02f); // small slop margin
                _rb.position = pos + fix;
            }

            // With the 6 m/s base and an impact at 20 m/s relative speed, this adds 6 + 10 = 16
            // m/s, capped at 18 m/s in total.
            float jv = knockbackImpulse + collision.relativeVelocity.magnitude * 0.5f;
            _knockbackVelocity += nSum * jv;
            if (_knockbackVelocity.magnitude > knockbackMaxSpeed)
                _knockbackVelocity = _knockbackVelocity.normalized * knockbackMaxSpeed;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
        }

        [Header("Visuals")]
        public Transform visualModel;

        private Renderer[] _cachedRenderers;
        public Transform bankingTarget;
        [SerializeField] private VFX.ShipThrusterController thrusterController;

        private void UpdateVisuals()
        {
            if (bankingTarget != null)
            {
                // Smoothly bank towards the input
                float targetAngle = 0f;
                float targetPitch = 0f;
                if (!HangarMode)
                {
                    // Yaw input banks around local z and pitch input tilts around local x, up to
                    // ±bankingAmount degrees. The lerp rate is frame-rate dependent.
                    targetAngle = -_rotationInput.y * bankingAmount;
                    targetPitch = _rotationInput.x * bankingAmount;
                }

                _currentBankAngle = Mathf.Lerp(_currentBankAngle, targetAngle, Time.deltaTime * bankingSmooth);
                _currentPitchBankAngle = Mathf.Lerp(_currentPitchBankAngle, targetPitch, Time.deltaTime * bankingSmooth);

                // Apply to the target transform, explicit pitch and roll (banking)
                bankingTarget.localRotation = Quaternion.Euler(_currentPitchBankAngle, 0, _currentBankAngle);
            }

            if (thrusterController != null)
            {
                thrusterController.UpdateThrusters(_currentInput, _rotationInput, false);
            }
        }

        private void SendNetworkInput()
        {
            if (netClient == null) return;
            
            // Calculate Pitch explicitly here so it gets sent to the server
            var netRb = _rb != null ? _rb.transform : transform;
            float pitch = netRb.eulerAngles.x;
            // eulerAngles.x is in 0..360, so 350° becomes −10° before conversion to radians.
            if (pitch > 180f) pitch -= 360f; // Normalize to -180..180
            
            netClient.CurrentInput = new Shared.Protocol.Messages.InputCmd
            {
                MoveX = 0f, // Strafe removed
                MoveY = _currentInput.y,
                Yaw = netRb.eulerAngles.y * Mathf.Deg2Rad,
                Pitch = pitch * Mathf.Deg2Rad,
                Buttons = Shared.Protocol.InputButtons.None
            };
        }

        public string CurrentDNA { get; private set; }
        public static event Action OnShipDNAApplied;

        /// <summary>Sync DNA label after refit without tearing down visuals (keeps chip transforms / VFX alive).</summary>
        public void SyncCurrentDnaWithoutRespawn(string dna)
        {
            CurrentDNA = dna;
        }

        /// <summary>Rebuild visuals even when DNA string matches (e.g. chip preview / stale assets).</summary>
        public void ForceApplyShipDNA(string dna)
        {
            CurrentDNA = null;
            ApplyShipDNA(dna);
        }

        /// <summary>World transform of a spawned module chip (DNA index), e.g. repair-arc origin. Returns false if not found.</summary>
        public bool TryGetSpawnedModuleTransform(int dnaIndex, out Transform moduleTransform)
        {
            moduleTransform = null;
            if (dnaIndex < 0) return false;
            for (int i = 0; i < _spawnedModules.Count; i++)
            {
                var go = _spawnedModules[i];
                if (go == null) continue;
                var marker = go.GetComponent<ShipModuleMarker>();
                if (marker != null && marker.DnaModuleIndex == dnaIndex)
                {
                    moduleTransform = go.transform;
                    return true;
                }
            }
            return false;
        }

        // Dynamic Assembly
        [Header("Hangar / Visuals")]
        private List<GameObject> _spawnedModules = new List<GameObject>();

        public void ApplyShipDNA(string dna)
        {
            // This early out requires the built hierarchy too, so the same DNA still rebuilds if
            // the containers were lost. ForceApplyShipDNA clears CurrentDNA to skip it.
            if (string.Equals(dna, CurrentDNA) && visualModel != null && visualModel.name == "VisualRoot" && bankingTarget != null) return;

            CurrentDNA = dna;
            ShipActiveSkills.InvalidateCache();

            // Decode the new DNA string into module data
            var modules = Shared.Gameplay.ShipVisualDNA.DecodeModules(dna);

            // The container hierarchy is ready when both anchors exist and the visual root is named VisualRoot.
            bool bankingReady = bankingTarget != null
                && visualModel != null
                && visualModel.name == "VisualRoot";

            // Setup hierarchy: VisualRoot → Module Spawns
            Transform moduleParent = visualModel != null ? visualModel : transform;

            // Only rebuild containers once per ship lifetime; later DNA swaps just adjust modules.
            bool needsContainerRebuild = !bankingReady;
            if (needsContainerRebuild)
            {
                // Destroy any old visual children (cubes or old VisualRoot)
                var childrenToDestroy = new List<GameObject>();
                foreach (Transform child in transform)
                {
                    // Only destroy if it's a visual container
                    if (child.GetComponentInChildren<Renderer>() != null)
                        childrenToDestroy.Add(child.gameObject);
                }
                foreach (var child in childrenToDestroy)
                {
                    Debug.Log($"[ShipController] Destroying old visual child: {child.name}");
                    Destroy(child);
                }

                visualModel = null;
                bankingTarget = null;

                // 1. Create BankingWrapper (child of ship root)
                GameObject bankingWrapper = new GameObject("BankingWrapper");
                bankingWrapper.transform.SetParent(transform, false);
                bankingWrapper.transform.localPosition = Vector3.zero;
                bankingWrapper.transform.localRotation = Quaternion.identity;

                // 2. Create VisualRoot (child of BankingWrapper)
                GameObject visual = new GameObject("VisualRoot");
                visual.transform.SetParent(bankingWrapper.transform, false);
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                visual.transform.localScale = Vector3.one;

                FindRigidbody();

                visualModel = visual.transform;
                bankingTarget = bankingWrapper.transform;
                moduleParent = visual.transform;
                if (Networking.PlayerTracker.Instance != null)
                    Networking.PlayerTracker.Instance.LocalPlayer = this.gameObject;
            }

            // Clean up any previously spawned modules
            foreach (var m in _spawnedModules)
            {
                if (m)
                {
                    var marker = m.GetComponent<ShipModuleMarker>();
                    // The index is reset before Destroy because destruction is deferred to end of
                    // frame. Until then, TryGetSpawnedModuleTransform skips the entry because it
                    // is removed from the list.
                    if (marker != null) marker.DnaModuleIndex = -1;
                    Destroy(m);
                }
            }
            _spawnedModules.Clear();

            if (modules == null || moduleParent == null)
            {
                Debug.LogWarning($"[ShipController] Cannot spawn modules: modules={(modules == null ? "NULL" : modules.Count.ToString())}, moduleParent={(moduleParent != null ? moduleParent.name : "NULL")}");
                return;
            }

            // Spawn each module from DNA and apply visual properties
            for (int i = 0; i < modules.Count; i++)
            {
                var mod = modules[i];
                var prefab = Services.Core.ShipAssetManager.GetModule(mod.PrefabName);
                // Modules whose prefab is not found are skipped silently. DNA indices on markers
                // still match their position in the decoded list, not in _spawnedModules.
                if (prefab != null)
                {
                    var go = Instantiate(prefab, moduleParent);
                    go.transform.localPosition = new Vector3(mod.PosX, mod.PosY, mod.PosZ);
                    go.transform.localRotation = Quaternion.Euler(mod.RotX, mod.RotY, mod.RotZ);
                    go.transform.localScale = Services.Core.ModuleVisualApplicator.ResolveLocalScale(mod.PrefabName, prefab.transform.localScale, mod);
                    var marker = go.GetComponent<ShipModuleMarker>();
                    if (marker == null) marker = go.AddComponent<ShipModuleMarker>();
                    marker.DnaModuleIndex = i;

                    // Apply visual overrides from the genotype
                    Services.Core.ModuleVisualApplicator.Apply(go, mod);

                    _spawnedModules.Add(go);
                }
            }

            if (bankingTarget != null)
            {
                Services.Core.ShipVisualScaleApplicator.ApplyUniform(bankingTarget, dna);
            }

            // Stripping/rebuilding children can leave NetworkId unset; server targeting uses GetComponentsInChildren matching PlayerId when the root has no EntityInfo row.
            var netClient = Networking.NetClient.Instance;
            if (netClient != null && netClient.PlayerId > 0)
            {
                EntityInfo.SyncHierarchyNetworkIds(gameObject, netClient.PlayerId, hasCombatHp: true);
            }

            // The renderer cache is refreshed after the rebuild. Update only fills it when it is
            // null.
            _cachedRenderers = GetComponentsInChildren<Renderer>();
            OnShipDNAApplied?.Invoke();
        }

        public void SyncVisuals(string dna)
        {
            // Immediate local update for responsive UI
            ApplyShipDNA(dna);

            if (netClient != null)
            {
                var packet = new Shared.Protocol.Messages.UpdateShipVisualsPacket
                {
                    EntityId = 0, // Server authority: use session PlayerId, never EntityId
                    DnaString = dna,
                    Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                netClient.Send(Shared.Protocol.NetMsgId.UpdateShipVisuals, packet);
                Debug.Log($"[ShipController] Sent Visuals Update: {dna}");
            }
        }
    }
}

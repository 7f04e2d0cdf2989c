/*
 * Toggles debug control between the player's ship and a spawned ER1 builder robot when F2 is
 * pressed. A bootstrap creates a persistent instance after scene load when none exists. Each frame
 * Update re-finds the ship if it has gone, skips input while the UI blocks gameplay shortcuts, and
 * flips _onRobot on F2. Going onto the robot spawns it, suspends ship controls, and points the
 * proximity collision activator and the camera at the robot. Going back destroys the robot and
 * undoes each of those steps.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using VelteDor.Client.UI;
namespace VelteDor.Client.Gameplay
{
    public class RobotDebugSwitch : MonoBehaviour
    {
        /// <summary>
        /// Robot spawn position relative to the ship; with the default it appears 2 units above the
        /// ship's origin.
        /// </summary>
        [SerializeField] private Vector3 spawnOffset = new Vector3(0f, 2f, 0f);
        /// <summary>
        /// Camera offset used while following the robot, in place of the ship camera's usual offset
        /// until ClearManualOffset is called.
        /// </summary>
        [SerializeField] private Vector3 robotCameraOffset = new Vector3(0f, 6f, -3.5f);

        private ShipController _ship;
        private BuilderRobotController _robot;
        /// <summary>
        /// True while the robot holds control; it is flipped before spawning, so a failed spawn has
        /// to set it back.
        /// </summary>
        private bool _onRobot;
        /// <summary>
        /// Cached from the found ship so its activation origin can be moved to the robot and later
        /// restored.
        /// </summary>
        private ProximityCollisionActivator _proximityActivator;

        /// <summary>
        /// Runs after the scene loads; DontDestroyOnLoad keeps the instance across later scene
        /// loads, and the find check stops a second one being made.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<RobotDebugSwitch>() != null)
                return;

            var go = new GameObject("RobotDebugSwitch_AutoCreated");
            DontDestroyOnLoad(go);
            go.AddComponent<RobotDebugSwitch>();
        }

        private void Update()
        {
            // Re-find the ship when none is held or it has been destroyed, and refresh the
            // activator from that ship; nothing else runs until a ship exists.
            if (_ship == null || !_ship)
            {
                _ship = FindAnyObjectByType<ShipController>();
                if (_ship == null)
                    return;
                _proximityActivator = _ship.GetComponent<ProximityCollisionActivator>();
            }

            if (UiInputBlocker.ShouldBlockGameplayShortcuts())
                return;

            var keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard is attached; the toggle fires only on the
            // frame F2 goes down.
            if (keyboard == null || !keyboard.f2Key.wasPressedThisFrame)
                return;

            _onRobot = !_onRobot;

            if (_onRobot)
            {
                // Spawn the robot next to the ship and switch control to it.
                var robotGo = CharacterSpawner.Spawn(
                    "ER1",
                    _ship.transform.position + spawnOffset,
                    _ship.transform.rotation);
                _robot = robotGo != null ? robotGo.GetComponent<BuilderRobotController>() : null;

                if (_robot == null)
                {
                    Debug.LogError("[RobotDebugSwitch] Failed to spawn ER1 — staying on ship.");
                    _onRobot = false;
                    return;
                }

                // The robot spawns right beside the ship, so its colliders would otherwise touch
                // the ship's own colliders.
                IgnoreCollisionsWithShip(_robot);

                // The ship stays in the scene but ignores input while the robot is driven.
                _ship.ControlsSuspended = true;

                _robot.enabled = true;

                // The robot becomes the collision activation origin while it is controlled.
                if (_proximityActivator != null)
                    _proximityActivator.OriginOverride = _robot.transform;

                ShipCamera.Active?.SetManualOffset(robotCameraOffset);
                ShipCamera.Active?.SetTarget(_robot.CameraTarget);
            }
            else
            {
                // Leaving the robot destroys it and reverses each step of the entry branch.
                Destroy(_robot.gameObject);
                _robot = null;

                _ship.ControlsSuspended = false;
                if (_proximityActivator != null)
                    _proximityActivator.OriginOverride = null;
                ShipCamera.Active?.ClearManualOffset();
                ShipCamera.Active?.SetTarget(_ship.transform);
            }
        }

        /// <summary>
        /// Tells physics to ignore every robot-ship collider pair, inactive children included; 3
        /// robot and 10 ship colliders mean 30 IgnoreCollision calls.
        /// </summary>
        private void IgnoreCollisionsWithShip(BuilderRobotController robot)
        {
            var robotCols = robot.GetComponentsInChildren<Collider>(true);
            var shipCols  = _ship.GetComponentsInChildren<Collider>(true);
            foreach (var rc in robotCols)
                foreach (var sc in shipCols)
                    Physics.IgnoreCollision(rc, sc, true);
        }
    }
}

using UnityEngine;
using VelteDor.Client.UI;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Free-flying builder robot driven with the ship's flight keybinds while the player is
    /// switched onto it (RobotDebugSwitch): thrust keys move forward/back, yaw keys turn, roll keys
    /// strafe and pitch keys rise/sink. The camera follows <see cref="CameraTarget"/>.
    /// </summary>
    public class BuilderRobotController : MonoBehaviour
    {
        [SerializeField] private float moveSpeed = 6f;
        [SerializeField] private float turnSpeedDegrees = 90f;
        [SerializeField] private float cameraTargetHeight = 1.5f;

        /// <summary>A child at head height; created on Awake when the prefab has none.</summary>
        public Transform CameraTarget { get; private set; }

        private void Awake()
        {
            CameraTarget = transform.Find("CameraTarget");
            if (CameraTarget == null)
            {
                var go = new GameObject("CameraTarget");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, cameraTargetHeight, 0f);
                CameraTarget = go.transform;
            }
        }

        private void Update()
        {
            if (UiInputBlocker.ShouldBlockGameplayShortcuts())
                return;

            float forward = Axis(GameKeybindAction.ThrustIncrease, GameKeybindAction.ThrustDecrease);
            float strafe = Axis(GameKeybindAction.RollRight, GameKeybindAction.RollLeft);
            float lift = Axis(GameKeybindAction.PitchUp, GameKeybindAction.PitchDown);
            float turn = Axis(GameKeybindAction.YawRight, GameKeybindAction.YawLeft);

            float dt = Time.deltaTime;
            if (turn != 0f)
                transform.Rotate(new Vector3(0f, turn * turnSpeedDegrees * dt, 0f), Space.Self);

            Vector3 move = new Vector3(strafe, lift, forward);
            if (move.sqrMagnitude > 1f)
                move.Normalize();
            if (move.sqrMagnitude > 0f)
                transform.position += transform.rotation * move * (moveSpeed * dt);
        }

        private static float Axis(GameKeybindAction positive, GameKeybindAction negative)
        {
            float value = 0f;
            if (GameKeybinds.IsPressed(positive)) value += 1f;
            if (GameKeybinds.IsPressed(negative)) value -= 1f;
            return value;
        }
    }
}

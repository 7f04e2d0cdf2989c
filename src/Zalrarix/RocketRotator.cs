using UnityEngine;

namespace Zalrarix
{
    /// <summary>
    /// Spins its object continuously while isRotating is set.
    /// </summary>
    public class RocketRotator : MonoBehaviour
    {
        // variables for adjusting rotation
        [Header("Rotation Settings")]
        [SerializeField] private Vector3 rotationAngle = new Vector3(0, 45, 0);
        //control rotation variables
        [SerializeField] private bool isRotating = true;

        // Update is called once per frame
        private void Update()
        {
            if (isRotating)
            {
                RotateObject();
            }
        }

        private void RotateObject()
        {
            // Scaling by deltaTime turns rotationAngle into degrees per second, e.g. 45 degrees of
            // yaw each second whatever the frame rate.
            transform.Rotate(rotationAngle * Time.deltaTime, Space.Self);
        }
    }
}

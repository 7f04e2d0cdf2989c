using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Keeps a billboard quad pointed along the projectile's travel axis while
    /// rolling it about that axis so that its face turns toward the camera.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ProjectileBillboard : MonoBehaviour
    {
        private Vector3 _axis = Vector3.forward;
        private Camera _camera;

        public void SetAxis(Vector3 worldTravelDirection)
        {
            // Near-zero directions are ignored so the last valid axis is kept rather than being
            // normalised from noise.
            if (worldTravelDirection.sqrMagnitude > 0.0001f)
                _axis = worldTravelDirection.normalized;
        }

        private void LateUpdate()
        {
            if (_camera == null)
                _camera = ShipCamera.Active != null ? ShipCamera.Active.Camera : Camera.main;
            if (_camera == null)
                return;

            var toCamera = Vector3.ProjectOnPlane(
                _camera.transform.position - transform.position,
                _axis);
            // The camera sits almost on the travel axis, so no roll is defined; the previous
            // rotation is kept.
            if (toCamera.sqrMagnitude < 0.000001f)
                return;

            // Forward stays on the travel axis, and the up vector points away from the camera so
            // the quad's face turns toward it.
            transform.rotation = Quaternion.LookRotation(_axis, -toCamera.normalized);
        }
    }
}

using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    public static class ScreenAimEvaluator
    {
        /// <summary>
        /// Returns the target's offset from screen center as normalized coordinates.
        /// X and Y are in [-1, 1] range where 0 = center. Also outputs distance.
        /// </summary>
        public static bool TryGetScreenOffset(Camera cam, Vector3 targetWorldPos, out Vector2 normalizedOffset, out float normalizedDistance)
        {
            normalizedOffset = Vector2.zero;
            normalizedDistance = 1f;

            if (cam == null)
                return false;

            var screenPoint = cam.WorldToScreenPoint(targetWorldPos);

            // Points behind the camera or nearer than the near plane return false, which callers
            // treat as not aimed.
            if (screenPoint.z < cam.nearClipPlane)
                return false;

            var centerX = Screen.width * 0.5f;
            var centerY = Screen.height * 0.5f;
            // The offset is divided by the full width, not half, so the on-screen range is [-0.5,
            // 0.5]; a point at the right edge gives x = 0.5.
            var ndcX = (screenPoint.x - centerX) / Screen.width;
            var ndcY = (screenPoint.y - centerY) / Screen.height;

            normalizedOffset = new Vector2(ndcX, ndcY);
            normalizedDistance = Mathf.Sqrt(ndcX * ndcX + ndcY * ndcY);
            return true;
        }

        /// <summary>
        /// Returns the HUD align circle radius in normalized screen space,
        /// converting the world-space cone angle to screen-space fraction.
        /// </summary>
        public static float GetHudAlignRadiusNormalized(Camera cam, float coneHalfAngleDeg)
        {
            if (cam == null || coneHalfAngleDeg <= 0f)
                return 0.15f;

            var fovRad = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
            var coneRad = coneHalfAngleDeg * Mathf.Deg2Rad;
            // The cone angle is taken as a fraction of the half vertical FOV, then halved to match
            // the offset scale; for example a 6° cone with a 60° FOV gives 0.1.
            var radius = (coneRad / fovRad) * 0.5f;
            // The result is kept between 0.04 and 0.35 so the circle stays visible and never
            // covers most of the screen.
            return Mathf.Clamp(radius, 0.04f, 0.35f);
        }

        /// <summary>
        /// Returns true when the target's screen position falls within the HUD align circle.
        /// </summary>
        public static bool IsScreenAligned(Camera cam, Vector3 targetWorldPos, float hudRadiusNormalized)
        {
            if (!TryGetScreenOffset(cam, targetWorldPos, out _, out var dist))
                return false;
            return dist <= hudRadiusNormalized;
        }

        /// <summary>
        /// Returns a quality value [0,1] for how aligned the target is on screen.
        /// 1.0 = dead center, 0.0 = at the edge of the HUD circle or behind camera.
        /// Linear falloff from center to circle boundary.
        /// </summary>
        public static float ScreenAimQuality01(Camera cam, Vector3 targetWorldPos, float hudRadiusNormalized)
        {
            if (!TryGetScreenOffset(cam, targetWorldPos, out _, out var dist))
                return 0f;
            if (hudRadiusNormalized <= 0f)
                return 0f;
            // For example, a distance of 0.05 in a 0.1 radius gives 0.5; outside the circle it
            // clamps to 0.
            return Mathf.Clamp01(1f - dist / hudRadiusNormalized);
        }

        /// <summary>
        /// Computes the aim ray origin and forward direction from the screen center
        /// through the camera.
        /// Returns false if no camera is available.
        /// </summary>
        public static bool TryGetAimVectors(out Vector3 aimOrigin, out Vector3 aimForward)
        {
            // The ship camera is preferred; Camera.main is used only when none is active.
            var cam = ShipCamera.Active != null ? ShipCamera.Active.Camera : null;
            if (cam == null)
                cam = Camera.main;

            if (cam != null)
            {
                var screenCenter = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                var ray = cam.ScreenPointToRay(screenCenter);
                aimOrigin = ray.origin;
                aimForward = ray.direction.normalized;
                return true;
            }

            aimOrigin = Vector3.zero;
            aimForward = Vector3.forward;
            return false;
        }
    }
}

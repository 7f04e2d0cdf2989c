using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Tutorial-only guidance target marker, placed on a tutorial asteroid's GameObject.
    /// </summary>
    public sealed class TutorialAsteroid : MonoBehaviour
    {
        /// <summary>Resolves a transform (typically the radar lock target) to its tutorial asteroid marker.</summary>
        public static bool TryGetOnTransform(Transform target, out TutorialAsteroid marker)
        {
            marker = null;
            if (target == null)
                return false;

            // Searches the target and its parents, so a child collider of a tutorial asteroid also
            // resolves.
            marker = target.GetComponentInParent<TutorialAsteroid>();
            return marker != null;
        }

        public static bool IsTutorialTransform(Transform target)
        {
            return TryGetOnTransform(target, out _);
        }
    }
}

/*
 * Gives two positions for a mining target: the centre of its combined renderer bounds for visuals,
 * and its plain transform position for gate checks.
 */
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    public static class MiningTargetUtility
    {
        public static Vector3 ResolveVisualCenter(Transform target)
        {
            if (target == null)
                return Vector3.zero;

            // The parameterless overload skips inactive children; with no active renderers, the
            // transform position is returned.
            var renderers = target.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
                return target.position;

            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);

            return bounds.center;
        }

        public static Vector3 ResolveMiningGatePosition(Transform target)
        {
            if (target == null)
                return Vector3.zero;

            return target.position;
        }
    }
}

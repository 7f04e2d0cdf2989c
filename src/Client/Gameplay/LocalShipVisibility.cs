/*
 * Shows or hides a ship by switching every Renderer and Collider on it and its children, inactive
 * ones included; a null ship is ignored.
 */
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    public static class LocalShipVisibility
    {
        public static void SetVisible(GameObject ship, bool visible)
        {
            if (ship == null)
                return;

            // Only the enabled flags change; the GameObjects stay active, so scripts on the ship
            // keep running.
            var renderers = ship.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer != null)
                    renderer.enabled = visible;
            }

            var colliders = ship.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                var collider = colliders[i];
                if (collider != null)
                    collider.enabled = visible;
            }
        }
    }
}

/*
 * Turns an icon key into a loaded sprite only while GameSettings.MinimalisticIconsEnabled is on,
 * getting the path from FaIconRegistry and the sprite from FaSvgLoader. Any failed step gives
 * false and a null sprite.
 */
using UnityEngine;
using VelteDor.Client.UI;

namespace VelteDor.Client.UI.Icons
{
    public static class FaIconResolve
    {
        public static bool TryResolveFaSprite(string faIconKey, out Sprite sprite)
        {
            sprite = null;
            if (!GameSettings.MinimalisticIconsEnabled)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(faIconKey))
            {
                return false;
            }

            if (!FaIconRegistry.TryResolve(faIconKey.Trim(), out var svgPath))
            {
                return false;
            }

            return FaSvgLoader.TryLoad(svgPath, out sprite) && sprite != null;
        }
    }
}

/*
 * Resolves a radar contact or a Font Awesome key to a loaded sprite by chaining FaRadarIconMap for
 * the key, FaIconRegistry for the resource path and FaSvgLoader for the sprite. Any failed step
 * returns false with a null sprite.
 */
using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.UI.Icons
{
    public static class FaRadarIconSprite
    {
        public static bool TryGetForContact(EntityInfo info, out Sprite sprite)
        {
            sprite = null;
            if (info == null)
                return false;

            if (!FaRadarIconMap.TryGetFaKeyForContact(info, out string faKey))
                return false;

            return TryGetForKey(faKey, out sprite);
        }

        public static bool TryGetForKey(string faKey, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrWhiteSpace(faKey))
                return false;

            // The key is trimmed before the registry lookup, so surrounding spaces do not break
            // resolution.
            if (!FaIconRegistry.TryResolve(faKey.Trim(), out string resourcePath))
                return false;

            return FaSvgLoader.TryLoad(resourcePath, out sprite) && sprite != null;
        }
    }
}

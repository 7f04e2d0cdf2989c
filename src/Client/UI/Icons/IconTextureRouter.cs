/*
 * Chooses a sprite for a texture icon. The active custom pack is asked first by key. The built-in
 * Resources path is loaded only when the pack is unset, the key is blank, or the pack gives no
 * sprite. The active pack is one static slot shared by every caller.
 */
using UnityEngine;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>Texture fallback resolution: custom pack → built-in Resources.</summary>
    public static class IconTextureRouter
    {
        private static ICustomIconTexturePack _activePack;

        public static void SetActiveTexturePack(ICustomIconTexturePack pack)
        {
            // Passing null turns the custom pack off.
            _activePack = pack;
        }

        public static Sprite LoadBuiltIn(string resourcePath)
        {
            return UiIconResolver.LoadTextureSprite(resourcePath);
        }

        public static bool TryGetTextureSprite(string textureKey, string builtInResourcePath, out Sprite sprite)
        {
            sprite = null;

            if (!string.IsNullOrWhiteSpace(textureKey)
                && _activePack != null
                && _activePack.TryGetSprite(textureKey, out sprite)
                && sprite != null)
            {
                return true;
            }

            // A pack that reports success but hands back a null sprite also falls through to the
            // built-in path.
            if (!string.IsNullOrWhiteSpace(builtInResourcePath))
            {
                sprite = LoadBuiltIn(builtInResourcePath);
                return sprite != null;
            }

            return false;
        }
    }
}

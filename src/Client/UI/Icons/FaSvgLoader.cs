/*
 * Loads Font Awesome sprites from Resources and caches them by trimmed path. TryLoad first looks
 * through every sprite stored at a path for one without a baked atlas, then falls back to a single
 * Resources.Load. HasBakedAtlas is the test used throughout to tell an atlas-backed raster sprite
 * from a vector display sprite. TryLoadTexture reuses TryLoad when no plain texture exists at the
 * path, and cached entries live until ClearCache.
 */
using System.Collections.Generic;
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>Loads Font Awesome SVGs from Resources (before Import); baked sprites after Import Font Awesome SVGs.</summary>
    public static class FaSvgLoader
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        /// <summary>Resources path without extension, e.g. Icons/FA/Solid/faPlus</summary>
        public static bool TryLoad(string svgResourcePath, out Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrWhiteSpace(svgResourcePath))
                return false;

            string path = svgResourcePath.Trim();
            // A cached sprite that Unity has destroyed compares equal to null and is loaded again.
            if (Cache.TryGetValue(path, out Sprite cached) && cached != null)
            {
                sprite = cached;
                return true;
            }

            // Import Font Awesome SVGs may create a baked atlas and extra variant
            // sprites; UI must use the full VectorGraphics display sprite.
            Sprite[] all = Resources.LoadAll<Sprite>(path);
            if (all != null && all.Length > 0)
            {
                // This returns null only when every loaded entry is null.
                sprite = PickVectorDisplaySprite(all);
                if (sprite != null)
                {
                    Cache[path] = sprite;
                    return true;
                }
            }

            // Both branches below cache and return the loaded sprite, so an atlas-backed sprite is
            // accepted when it is the only one found.
            sprite = Resources.Load<Sprite>(path);
            if (sprite != null && !HasBakedAtlas(sprite))
            {
                Cache[path] = sprite;
                return true;
            }

            if (sprite != null)
            {
                Cache[path] = sprite;
                return true;
            }

            // Failures are not cached, so a missing path logs this warning on every call.
            Debug.LogWarning(
                $"[FaSvgLoader] Missing Font Awesome SVG at Resources/{path}. " +
                "Reimport via BradaZo/Icons/Reimport Font Awesome SVGs.");
            return false;
        }

        public static bool IsVectorDisplaySprite(Sprite sprite)
        {
            return sprite != null && !HasBakedAtlas(sprite);
        }

        /// <summary>Prefer the live VectorGraphics display; avoid packed rasters.</summary>
        private static Sprite PickVectorDisplaySprite(Sprite[] sprites)
        {
            // Tracks the last non-null sprite, so when all are atlas-backed, the last one in load
            // order is returned.
            Sprite fallback = null;
            for (int i = 0; i < sprites.Length; i++)
            {
                Sprite candidate = sprites[i];
                if (candidate == null)
                    continue;
                fallback = candidate;
                if (!HasBakedAtlas(candidate))
                    return candidate;
            }

            return fallback;
        }

        internal static bool HasBakedAtlas(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null)
                return false;

            // Example: a 64x64 rect counts as atlas-backed; a sprite with no texture, or with a
            // rect of 2 or less in either dimension, counts as vector display.
            if (sprite.textureRect.width > 2f)
                return sprite.textureRect.height > 2f;

            return false;
        }

        public static bool TryLoadTexture(string svgResourcePath, out Texture2D texture)
        {
            texture = null;
            if (string.IsNullOrWhiteSpace(svgResourcePath))
                return false;

            string path = svgResourcePath.Trim();
            // A plain Texture2D stored at the path wins over any sprite.
            Texture2D direct = Resources.Load<Texture2D>(path);
            if (direct != null)
            {
                texture = direct;
                return true;
            }

            if (TryLoad(path, out Sprite sprite) && sprite != null && sprite.texture != null && HasBakedAtlas(sprite))
            {
                Rect r = sprite.textureRect;
                // The sprite must cover the whole texture within one pixel: a 63x64 rect on a
                // 64x64 texture passes, while a 32x32 icon inside a larger atlas does not.
                if (r.width >= sprite.texture.width - 1 && r.height >= sprite.texture.height - 1)
                {
                    texture = sprite.texture;
                    return true;
                }
            }

            return false;
        }

        public static void ClearCache()
        {
            Cache.Clear();
        }
    }
}

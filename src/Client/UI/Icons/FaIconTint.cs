/*
 * Turns icon sprites and textures into single-color masks. Each pixel's coverage comes from its
 * alpha and its darkness, and its color comes from a tint. NeedsWhiteMask decides whether a sprite
 * is a dark-glyph or empty icon worth masking. GetWhiteSprite then asks GetWhiteTexture for the
 * masked pixels and wraps them in a new sprite. Both read pixels through GetReadablePixels, which
 * copies non-readable textures through a temporary render texture, and results stay in two static
 * caches until ClearCache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>
    /// Converts full-color PNG icons into white glyph masks (preserve alpha, tint to UI color).
    /// </summary>
    public static class FaIconTint
    {
        /// <summary>
        /// Keyed by a combined hash of sprite and tint; a cached sprite that Unity has destroyed
        /// compares equal to null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<int, Sprite> SpriteCache = new Dictionary<int, Sprite>();
        private static readonly Dictionary<int, Texture2D> TextureCache = new Dictionary<int, Texture2D>();

        /// <summary>Detects transparent+colored vs black-on-white PNG icons.</summary>
        public static bool NeedsWhiteMask(Sprite source)
        {
            if (source == null || source.texture == null)
                return false;

            // Only the sprite's own textureRect is scanned, so neighbours in a shared atlas do not
            // affect the decision.
            Color[] pixels = ReadPixels(source.texture, source.textureRect, out int w, out int h);
            if (pixels == null || pixels.Length == 0)
                return false;

            bool hasOpaque = false;
            bool hasDarkGlyph = false;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color p = pixels[i];
                // Pixels at or below 1% alpha count toward neither flag.
                if (p.a <= 0.01f)
                    continue;
                hasOpaque = true;
                // Example: an opaque (0.2, 0.2, 0.2) pixel has luminance 0.2 and marks a dark
                // glyph; an opaque (1, 0.8, 0.4) pixel averages about 0.73 and does not.
                float lum = (p.r + p.g + p.b) / 3f;
                if (lum < 0.6f)
                    hasDarkGlyph = true;
            }

            // A fully transparent icon also returns true, while an icon whose visible pixels are
            // all light returns false and keeps its own colors.
            return hasDarkGlyph || !hasOpaque;
        }

        /// <summary>Cached white sprite derived from source (alpha or luminance mask).</summary>
        public static Sprite GetWhiteSprite(Sprite source, Color tint)
        {
            if (source == null)
                return null;

            // Light colored icons come back unchanged, so the tint is not applied to them here.
            if (!NeedsWhiteMask(source))
                return source;

            // Multiplication binds tighter than XOR, so this is (sprite hash * 397) XOR tint hash.
            int key = source.GetHashCode() * 397 ^ tint.GetHashCode();
            if (SpriteCache.TryGetValue(key, out Sprite cached) && cached != null)
                return cached;

            // The returned texture is already cropped to textureRect, which is why the new sprite
            // spans the whole texture with a centered pivot.
            Texture2D whiteTex = GetWhiteTexture(source.texture, tint, source.textureRect);
            if (whiteTex == null)
                return source;

            // A source pixels-per-unit of zero or less falls back to 100.
            float ppu = source.pixelsPerUnit > 0f ? source.pixelsPerUnit : 100f;
            Sprite created = Sprite.Create(
                whiteTex,
                new Rect(0f, 0f, whiteTex.width, whiteTex.height),
                new Vector2(0.5f, 0.5f),
                ppu);

            SpriteCache[key] = created;
            return created;
        }

        /// <summary>Renders source texture (or sub-rect) to a white RGBA texture with glyph alpha.</summary>
        public static Texture2D GetWhiteTexture(Texture2D source, Color tint, Rect? subRect = null)
        {
            if (source == null)
                return null;

            // Adding the sub-rect hash keeps different sprites from one atlas in separate entries;
            // a null sub-rect contributes 0.
            int key = source.GetHashCode() * 397 ^ tint.GetHashCode() ^ (subRect.HasValue ? subRect.Value.GetHashCode() : 0);
            if (TextureCache.TryGetValue(key, out Texture2D cached) && cached != null)
                return cached;

            Color[] pixels = ReadPixels(source, subRect, out int width, out int height);
            // GetReadablePixels clamps both sizes to at least 1, so this rejects only a null
            // source.
            if (pixels == null || width <= 0 || height <= 0)
                return null;

            var result = new Texture2D(width, height, TextureFormat.RGBA32, false);
            result.wrapMode = TextureWrapMode.Clamp;
            result.filterMode = FilterMode.Bilinear;

            // Example with a white tint: opaque ink of luminance 0.2 gives mask 0.8; a transparent
            // pixel of luminance 0.5 gives 0.5; an opaque white pixel gives 0 and becomes clear.
            for (int i = 0; i < pixels.Length; i++)
            {
                Color p = pixels[i];
                float lum = (p.r + p.g + p.b) / 3f;
                float mask;

                // Visible pixels combine their alpha with inverse luminance, so dark ink gives
                // full coverage and a white background gives none. Only near-transparent pixels
                // fall back to inverse luminance alone.
                if (p.a > 0.01f)
                    mask = p.a * (1f - lum);
                else if (lum > 0.02f && lum < 0.98f)
                    mask = 1f - lum;
                else
                    mask = 0f;

                // Coverage at or below 1% is written as fully transparent black rather than a
                // faint tinted pixel.
                if (mask <= 0.01f)
                {
                    pixels[i] = Color.clear;
                    continue;
                }

                // Tint alpha scales coverage, so a half-transparent tint halves every pixel's
                // alpha.
                pixels[i] = new Color(tint.r, tint.g, tint.b, mask * tint.a);
            }

            result.SetPixels(pixels);
            // The second argument drops the CPU-side copy, so the cached texture is no longer
            // readable and reading it again takes the render-texture path below.
            result.Apply(false, true);
            TextureCache[key] = result;
            return result;
        }

        public static Color[] ReadPixels(Texture2D source, Rect? subRect, out int width, out int height)
        {
            return GetReadablePixels(source, subRect, out width, out height);
        }

        private static Color[] GetReadablePixels(Texture2D source, Rect? subRect, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (source == null)
                return null;

            Rect region = subRect ?? new Rect(0f, 0f, source.width, source.height);
            // Sizes are rounded and held to at least 1, so a region 0.4 pixels wide still reads
            // one column.
            width = Mathf.Max(1, Mathf.RoundToInt(region.width));
            height = Mathf.Max(1, Mathf.RoundToInt(region.height));

            // Readable textures are cropped directly on the CPU, with no GPU round trip.
            if (source.isReadable)
                return source.GetPixels(Mathf.RoundToInt(region.x), Mathf.RoundToInt(region.y), width, height);

            RenderTexture previous = RenderTexture.active;
            // The whole source is blitted to a temporary ARGB32 target and read back at full size;
            // the crop to the region happens afterwards.
            RenderTexture temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(source, temp);

            RenderTexture.active = temp;
            var readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            readable.Apply(false, false);

            // The previously active render texture is restored before the temporary one goes back
            // to the pool, so later rendering sees RenderTexture.active as it was.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);

            Color[] result = readable.GetPixels(Mathf.RoundToInt(region.x), Mathf.RoundToInt(region.y), width, height);
            // The pixels are already copied into the array, so destroying the intermediate texture
            // does not affect the result.
            Object.Destroy(readable);
            return result;
        }

        /// <summary>
        /// Both caches are emptied; the textures and sprites they held are dropped from the
        /// dictionaries but not destroyed here.
        /// </summary>
        public static void ClearCache()
        {
            SpriteCache.Clear();
            TextureCache.Clear();
        }
    }
}

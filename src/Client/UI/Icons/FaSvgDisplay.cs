using System.Collections.Generic;
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>Applies a Font Awesome vector to UI image widgets.</summary>
    public static class FaSvgDisplay
    {
        /// <summary>
        /// Vector sprites are rasterized at 64×64 before masking.
        /// </summary>
        private const int WhiteIconBakeSize = 64;

        /// <summary>
        /// Keyed by the trimmed path; only successful bakes are stored, so failures are retried on
        /// each call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> WhiteImageSpriteCache =
            new Dictionary<string, Sprite>();

        public static bool Apply(SVGImage target, string svgResourcePath, Color? tint = null, bool raycastTarget = false)
        {
            if (target == null)
                return false;

            target.preserveAspect = true;
            // The tint is applied before loading, so a failed load still leaves the color and
            // raycast changes on the target.
            target.color = tint ?? Color.white;
            target.raycastTarget = raycastTarget;

            if (!FaSvgLoader.TryLoad(svgResourcePath, out Sprite sprite) || sprite == null)
                return false;

            target.sprite = sprite;
            target.enabled = true;
            return true;
        }

        /// <summary>
        /// Applies a pre-baked white glyph to a plain UI.Image. Preferred for
        /// minimalistic icon mode.
        /// </summary>
        public static bool ApplyWhiteImage(Image target, string svgResourcePath)
        {
            if (target == null)
                return false;

            target.preserveAspect = true;
            target.color = Color.white;
            // White images never take raycasts.
            target.raycastTarget = false;

            Sprite sprite = GetWhiteImageSprite(svgResourcePath);
            if (sprite == null)
                return false;

            target.sprite = sprite;
            target.enabled = true;
            return true;
        }

        /// <summary>
        /// Loads a vector FA SVG and returns a white Image sprite.
        /// Pre-baked atlas sprites fall through to FaIconTint masking; vector
        /// sprites are rasterized then masked.
        /// </summary>
        public static Sprite GetWhiteImageSprite(string svgResourcePath)
        {
            if (string.IsNullOrWhiteSpace(svgResourcePath))
                return null;

            string path = svgResourcePath.Trim();
            if (WhiteImageSpriteCache.TryGetValue(path, out Sprite cached) && cached != null)
                return cached;

            if (!FaSvgLoader.TryLoad(path, out Sprite source) || source == null)
                return null;

            Sprite white = BakeWhiteImageSprite(source);
            if (white != null)
                WhiteImageSpriteCache[path] = white;

            return white;
        }

        private static Sprite BakeWhiteImageSprite(Sprite source)
        {
            if (source == null)
                return null;

            // Vector FA sprites: rasterize through VectorUtils, then build an Image-safe white mask.
            if (!FaSvgLoader.HasBakedAtlas(source))
            {
                try
                {
                    // Renders at 4x antialiasing; the final true argument is passed through to
                    // VectorUtils unchanged.
                    Texture2D rendered = VectorUtils.RenderSpriteToTexture2D(
                        source,
                        WhiteIconBakeSize,
                        WhiteIconBakeSize,
                        FaIconGuiCache.GetVectorMaterialForBake(),
                        4,
                        true);

                    if (rendered != null)
                    {
                        // The result is keyed by the rendered texture's hash, which is new on
                        // every bake, so each call adds an entry to the tint cache.
                        Texture2D whiteTex = FaIconTint.GetWhiteTexture(rendered, Color.white);
                        if (whiteTex != null)
                            return Sprite.Create(
                                whiteTex,
                                new Rect(0f, 0f, whiteTex.width, whiteTex.height),
                                new Vector2(0.5f, 0.5f),
                                100f);
                    }
                }
                catch (System.Exception)
                {
                    // Fall through to source mask.
                }
            }

            // Pre-baked FA atlas: straightforward white tint masking.
            if (FaIconTint.NeedsWhiteMask(source))
                return FaIconTint.GetWhiteSprite(source, Color.white) ?? source;

            // If the mask is not needed, the original sprite is shown as-is.
            return source;
        }
    }
}

/*
 * Draws icons in IMGUI and hands out Texture2D icons for uGUI hosts, preferring a rasterized icon
 * and falling back to a texture the caller supplies. A key goes through FaIconRegistry to an SVG
 * resource path and is loaded with FaSvgLoader. The sprite is then either rendered from its vector
 * shapes into a 256x256 texture or cut from its baked atlas, with the tint multiplied into the
 * pixels. Results sit in one static TextureCache keyed by icon key and tint, so each tint of an
 * icon is built once until ClearCache runs. Draw calls GUI.DrawTexture, so it only works inside
 * OnGUI.
 */
using System;
using System.Collections.Generic;
using Unity.VectorGraphics;
using UnityEngine;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>Draws minimalistic icons in IMGUI strips (store captain rows, etc.).</summary>
    public static class FaGuiIcons
    {
        /// <summary>
        /// GetRasterizedIcon and ResolveTexture share this dictionary. The "|raster|" and "|tex:"
        /// parts of their keys keep their entries apart, and nothing is evicted until ClearCache.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();

        public static void Draw(Rect rect, string faIconKey, string textureResourcePath, Color? tint = null)
        {
            // A blank path means there is no fallback. Otherwise the trimmed path is loaded from
            // Resources on every call, and a missing asset also leaves the fallback null.
            Texture2D fallback = string.IsNullOrWhiteSpace(textureResourcePath)
                ? null
                : Resources.Load<Texture2D>(textureResourcePath.Trim());
            Draw(rect, faIconKey, fallback, tint);
        }

        public static void Draw(Rect rect, string faIconKey, Texture2D textureFallback, Color? tint = null)
        {
            Color appliedTint = tint ?? Color.white;
            Color previousColor = GUI.color;
            // The rasterized icon already carries the tint in its pixels, so GUI.color is set to
            // white to keep it from being multiplied twice. The caller's color is restored on both
            // exits.
            GUI.color = Color.white;

            if (TryDrawFaSprite(rect, faIconKey, appliedTint))
            {
                GUI.color = previousColor;
                return;
            }

            if (textureFallback != null)
            {
                // Only the plain fallback is tinted through GUI.color, because it has no tint
                // baked in.
                GUI.color = appliedTint;
                GUI.DrawTexture(rect, textureFallback, ScaleMode.ScaleToFit, true);
            }

            GUI.color = previousColor;
        }

        /// <summary>
        /// Resolves a catalog key to a baked Texture2D for Unity UI Image components, using the
        /// same FA sprite path as Latin strip rows. Cached per key + tint. Use directly on Image.sprite
        /// hosts — do not wrap in GUI.DrawTexture.
        /// </summary>
        public static Texture2D ResolveTexture(string faIconKey, string textureResourcePath, Color tint = default(Color))
        {
            // default(Color) is transparent black (0,0,0,0), so both an omitted tint and an
            // explicit Color.clear become white.
            if (tint == default(Color))
            {
                tint = Color.white;
            }

            Texture2D fallback = string.IsNullOrWhiteSpace(textureResourcePath)
                ? null
                : Resources.Load<Texture2D>(textureResourcePath.Trim());

            return ResolveTexture(faIconKey, fallback, tint);
        }

        public static Texture2D ResolveTexture(string faIconKey, Texture2D textureFallback, Color tint = default(Color))
        {
            if (tint == default(Color))
            {
                tint = Color.white;
            }

            // The fallback's hash code, or "0" when there is none, is part of the key, so one icon
            // key with different fallbacks caches separately. For example, "ui.store" with no
            // fallback and a white tint gives "ui.store|tex:0|" followed by the tint's string
            // form.
            var cacheKey = faIconKey + "|tex:" + (textureFallback != null ? textureFallback.GetHashCode().ToString() : "0") + "|" + tint;
            if (TextureCache.TryGetValue(cacheKey, out var cached) && cached != null)
            {
                return cached;
            }

            Texture2D resolved = null;
            // The rasterized icon wins. The fallback is used only when the key is blank, has no
            // mapping, or fails to rasterize.
            resolved = GetRasterizedIcon(faIconKey, tint);

            if (resolved == null)
            {
                resolved = textureFallback;
            }

            // Null results are not stored, so a miss is tried again on the next call.
            if (resolved != null)
            {
                TextureCache[cacheKey] = resolved;
            }

            return resolved;
        }

        private static bool TryDrawFaSprite(Rect rect, string faIconKey, Color tint)
        {
            Texture2D rasterized = GetRasterizedIcon(faIconKey, tint);
            if (rasterized == null)
            {
                return false;
            }

            GUI.DrawTexture(rect, rasterized, ScaleMode.ScaleToFit, true);
            return true;
        }

        private static Texture2D GetRasterizedIcon(string faIconKey, Color tint)
        {
            // Unlike FaIconGuiCache, which goes through FaIconResolve, this lookup does not check
            // GameSettings.MinimalisticIconsEnabled.
            if (string.IsNullOrWhiteSpace(faIconKey))
            {
                return null;
            }

            var cacheKey = faIconKey + "|raster|" + tint;
            if (TextureCache.TryGetValue(cacheKey, out var cached) && cached != null)
            {
                return cached;
            }

            if (!FaIconRegistry.TryResolve(faIconKey, out var svgResourcePath))
            {
                return null;
            }

            var texture = RasterizeSvgForGui(svgResourcePath, tint);
            if (texture != null)
            {
                TextureCache[cacheKey] = texture;
            }

            return texture;
        }

        private static Texture2D RasterizeSvgForGui(string svgResourcePath, Color tint)
        {
            if (!FaSvgLoader.TryLoad(svgResourcePath, out var sprite) || sprite == null)
            {
                return null;
            }

            // A sprite without a baked atlas is rendered from its geometry at 256x256 with 4x
            // antialiasing, using FaIconGuiCache's material and tint step. A thrown exception or a
            // null render yields null.
            if (!FaSvgLoader.HasBakedAtlas(sprite))
            {
                try
                {
                    var material = FaIconGuiCache.GetVectorMaterialForBake();
                    var rendered = VectorUtils.RenderSpriteToTexture2D(
                        sprite,
                        256,
                        256,
                        material,
                        4,
                        true);
                    if (rendered != null)
                    {
                        return FaIconGuiCache.ApplyTintForBake(rendered, tint);
                    }
                }
                catch (Exception)
                {
                    return null;
                }

                return null;
            }

            // An atlas-backed sprite is copied from its sub-rectangle of the shared texture, and
            // an empty rectangle gives nothing to copy.
            Rect rect = sprite.textureRect;
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return null;
            }

            // If the white-mask copy comes back null, the plain region copy below still runs.
            if (FaIconTint.NeedsWhiteMask(sprite))
            {
                Texture2D whiteMask = FaIconTint.GetWhiteTexture(sprite.texture, tint, rect);
                if (whiteMask != null)
                {
                    return whiteMask;
                }
            }

            return RasterizeSpriteForGui(sprite, tint);
        }

        private static Texture2D TintTextureForGui(Texture2D source, Rect? subRect, Color tint)
        {
            Color[] pixels = FaIconTint.ReadPixels(source, subRect, out int width, out int height);
            if (pixels == null || width <= 0 || height <= 0)
            {
                return null;
            }

            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int i = 0; i < pixels.Length; i++)
            {
                Color pixel = pixels[i];
                if (pixel.a <= 0.01f)
                {
                    pixels[i] = Color.clear;
                    continue;
                }

                pixels[i] = new Color(
                    pixel.r * tint.r,
                    pixel.g * tint.g,
                    pixel.b * tint.b,
                    pixel.a * tint.a);
            }

            texture.SetPixels(pixels);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Copies only the sprite's textureRect region into a new RGBA32 texture, so GUI draws one
        /// icon rather than the whole atlas. Each pixel is multiplied by the tint.
        /// </summary>
        public static Texture2D RasterizeSpriteForGui(Sprite sprite, Color tint)
        {
            if (sprite == null)
            {
                return null;
            }

            if (sprite.texture == null)
            {
                return null;
            }

            Rect rect = sprite.textureRect;
            Color[] pixels = FaIconTint.ReadPixels(sprite.texture, rect, out int width, out int height);
            if (pixels == null || width <= 0 || height <= 0)
            {
                return null;
            }

            var result = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int i = 0; i < pixels.Length; i++)
            {
                Color pixel = pixels[i];
                // Pixels with alpha at or below 0.01 are cleared outright. Others are multiplied
                // channel by channel, so pixel (1, 1, 1, 0.8) with tint (1, 0.5, 0, 1) becomes (1,
                // 0.5, 0, 0.8).
                if (pixel.a <= 0.01f)
                {
                    pixels[i] = Color.clear;
                    continue;
                }

                pixels[i] = new Color(
                    pixel.r * tint.r,
                    pixel.g * tint.g,
                    pixel.b * tint.b,
                    pixel.a * tint.a);
            }

            result.SetPixels(pixels);
            // Apply(false, true) uploads without mipmaps and releases the CPU copy, so GetPixels
            // cannot be used on the result afterwards.
            result.Apply(false, true);
            return result;
        }

        /// <summary>
        /// Clears this class's dictionary and FaIconTint's cache. The textures are only dropped
        /// from the dictionary, not destroyed.
        /// </summary>
        public static void ClearCache()
        {
            TextureCache.Clear();
            FaIconTint.ClearCache();
        }
    }
}

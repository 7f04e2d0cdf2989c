/*
 * Bakes icon sprites into tinted Texture2D rasters for IMGUI and holds them in an LRU cache keyed
 * by trimmed icon key plus tint. TryGetTexture and Warm both go through TryBake. TryBake resolves
 * the sprite with FaIconResolve, bakes it, and records the key in Cache on success or in Failed
 * when the bake returns null. Vector sprites are rendered at BakeSize square, while atlas sprites
 * are copied through FaIconTint or FaGuiIcons. FaGuiIcons reuses the shared material and tint step
 * through the two internal forwarding methods.
 */
using System;
using System.Collections.Generic;
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Core;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>
    /// Bakes catalog FA sprites (incl. SVGAsset+SVGImage) into RGBA32 Texture2D for IMGUI — avoids
    /// GUI.DrawTexture(sprite) showing the atlas and loses PPU auto-fit from SVGImage in GUI.
    /// </summary>
    public static class FaIconGuiCache
    {
        const int BakeSize = 256;
        /// <summary>
        /// EvictTexture is handed to the cache so that textures it drops get destroyed instead of
        /// staying alive under HideAndDontSave.
        /// </summary>
        static readonly LruCache<string, Texture2D> Cache = new LruCache<string, Texture2D>(128, EvictTexture);
        /// <summary>
        /// Holds keys whose bake returned null, and TryBake skips them until ClearCache. A key
        /// whose sprite did not resolve is never added here, so it is attempted again on each call.
        /// </summary>
        static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>
        /// Holds message keys already written, so each diagnostic appears once per key until
        /// ClearCache.
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();
        static Material _vectorMaterial;

        private static void EvictTexture(Texture2D tex)
        {
            if (tex != null) UnityEngine.Object.Destroy(tex);
        }

        /// <summary>Pre-bake a tinted raster before first IMGUI draw (call from menus after localization).</summary>
        public static void Warm(string faIconKey, Color tint)
        {
            TryBake(faIconKey, tint, true);
        }

        public static bool TryGetTexture(string faIconKey, Color tint, out Texture2D texture)
        {
            texture = null;
            if (string.IsNullOrWhiteSpace(faIconKey))
            {
                return false;
            }

            var cacheKey = BuildCacheKey(faIconKey, tint);
            if (Cache.TryGet(cacheKey, out texture) && texture != null)
            {
                return true;
            }

            TryBake(faIconKey, tint, true);
            // The cache is read again after TryBake. False means the key did not resolve, was
            // already marked failed, or baked to null.
            return Cache.TryGet(cacheKey, out texture) && texture != null;
        }

        public static void ClearCache()
        {
            Cache.Clear();
            Failed.Clear();
            Logged.Clear();
        }

        /// <summary>
        /// Skips Cache and Failed entirely. Each call bakes a fresh texture that the caller then
        /// owns.
        /// </summary>
        internal static Texture2D BakeUncached(string faIconKey, Color tint)
        {
            if (string.IsNullOrWhiteSpace(faIconKey))
            {
                return null;
            }

            if (!FaIconResolve.TryResolveFaSprite(faIconKey, out var sprite) || sprite == null)
            {
                return null;
            }

            var baked = Bake(sprite, tint, true);
            if (baked != null)
            {
                baked.hideFlags = HideFlags.HideAndDontSave;
            }
            return baked;
        }

        internal static Material GetVectorMaterialForBake() => GetVectorMaterial();

        internal static Texture2D ApplyTintForBake(Texture2D source, Color tint) => ApplyTint(source, tint);

        private static string BuildCacheKey(string faIconKey, Color tint)
        {
            return faIconKey.Trim() + "|" + tint;
        }

        private static void TryBake(string faIconKey, Color tint, bool allowVectorRender)
        {
            if (string.IsNullOrWhiteSpace(faIconKey))
            {
                return;
            }

            var cacheKey = BuildCacheKey(faIconKey, tint);
            // A cached or already-failed key returns with no logging or baking, so repeated OnGUI
            // calls do no extra work.
            if (Cache.ContainsKey(cacheKey) || Failed.Contains(cacheKey))
            {
                return;
            }

            if (!FaIconResolve.TryResolveFaSprite(faIconKey, out var sprite) || sprite == null)
            {
                LogOnce(cacheKey, string.Format(
                    "[FaIconGuiCache] '{0}': sprite did NOT resolve (minimalist={1}).",
                    faIconKey, GameSettings.MinimalisticIconsEnabled));
                return;
            }

            bool atlasMode = FaSvgLoader.HasBakedAtlas(sprite);
            LogOnce(cacheKey, string.Format(
                "[FaIconGuiCache] '{0}': sprite='{1}' tex={2} rect={3} hasAtlas={4} allowVector={5}",
                faIconKey, sprite.name,
                sprite.texture != null ? sprite.texture.name + " " + sprite.texture.width + "x" + sprite.texture.height : "NULL",
                sprite.textureRect, atlasMode, allowVectorRender));

            // On success the texture enters the LRU cache and any earlier failure mark for the key
            // is removed.
            var texture = Bake(sprite, tint, allowVectorRender);
            if (texture != null)
            {
                texture.hideFlags = HideFlags.HideAndDontSave;
                Cache.Set(cacheKey, texture);
                Failed.Remove(cacheKey);
                LogOnce(cacheKey + "|ok", string.Format(
                    "[FaIconGuiCache] '{0}': BAKED ok ({1}x{2}).",
                    faIconKey, texture.width, texture.height));
                return;
            }

            Failed.Add(cacheKey);
            LogOnce(cacheKey + "|fail", string.Format(
                "[FaIconGuiCache] '{0}': bake returned NULL (hasAtlas={1}, allowVector={2}).",
                faIconKey, atlasMode, allowVectorRender));
        }

        private static void LogOnce(string key, string message)
        {
            if (Logged.Add(key))
            {
                Debug.Log(message);
            }
        }

        private static Texture2D Bake(Sprite sprite, Color tint, bool allowVectorRender)
        {
            bool atlasMode = FaSvgLoader.HasBakedAtlas(sprite);

            try
            {
                // If the vector render returns null, atlasMode is false here, so the method falls
                // through to return null.
                if (allowVectorRender && !atlasMode)
                {
                    var rendered = VectorUtils.RenderSpriteToTexture2D(
                        sprite,
                        BakeSize,
                        BakeSize,
                        GetVectorMaterial(),
                        4,
                        true);
                    if (rendered != null)
                    {
                        return ApplyTint(rendered, tint);
                    }
                }

                // Atlas sprites use the white-mask copy when FaIconTint asks for one and it
                // succeeds. Otherwise they use a tinted copy of the sprite's region.
                if (atlasMode)
                {
                    if (FaIconTint.NeedsWhiteMask(sprite))
                    {
                        var whiteMask = FaIconTint.GetWhiteTexture(sprite.texture, tint, sprite.textureRect);
                        if (whiteMask != null)
                        {
                            return whiteMask;
                        }
                    }

                    return FaGuiIcons.RasterizeSpriteForGui(sprite, tint);
                }
            }
            catch (Exception)
            {
                // Fall through and return null.
            }

            return null;
        }

        private static Texture2D ApplyTint(Texture2D source, Color tint)
        {
            // Tints in place and returns the same texture, and a white tint leaves it untouched.
            // For example, tint (1, 0, 0, 1) turns an opaque white pixel red, while pixels with
            // alpha at or below 0.01 become clear.
            if (source == null || tint == Color.white)
            {
                return source;
            }

            Color[] pixels = source.GetPixels();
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
            source.SetPixels(pixels);
            // Apply(false, true) releases the CPU copy, so this texture cannot be read with
            // GetPixels or tinted again afterwards.
            source.Apply(false, true);
            return source;
        }

        private static Material GetVectorMaterial()
        {
            if (_vectorMaterial != null)
            {
                return _vectorMaterial;
            }

            // A throwaway GameObject with an SVGImage supplies the material that SVGImage uses.
            // Destroy is deferred to the end of the frame, and the material reference is kept.
            var probe = new GameObject("FaIconGuiCache_MaterialProbe", typeof(SVGImage));
            _vectorMaterial = probe.GetComponent<SVGImage>().material;
            UnityEngine.Object.Destroy(probe);

            if (_vectorMaterial == null)
            {
                // If the probe gave no material, the first shader found in this order is used. If
                // none is found the field stays null and the probe runs again on the next call.
                var shader = Shader.Find("Unlit/VectorGradient");
                if (shader == null)
                {
                    shader = Shader.Find("Unlit/Vector");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                }
                if (shader != null)
                {
                    _vectorMaterial = new Material(shader);
                }
            }

            return _vectorMaterial;
        }
    }
}

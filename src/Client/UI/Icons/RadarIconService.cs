/*
 * Gives radar contacts an icon key and turns keys into white textures for IMGUI drawing. An
 * explicit RadarIconKey on the contact wins over the FaRadarIconMap heuristics. Baked textures are
 * kept in Pinned for reuse, and nothing here removes them, so they stay referenced.
 */
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>Resolves radar contact icon keys for IMGUI rendering with GC pinning.</summary>
    public static class RadarIconService
    {
        private static readonly Dictionary<string, Texture2D> Pinned = new Dictionary<string, Texture2D>();
        private static readonly HashSet<string> Failed = new HashSet<string>();

        public static bool TryGetKey(EntityInfo info, out string key)
        {
            key = null;
            if (info == null)
                return false;

            if (!string.IsNullOrEmpty(info.RadarIconKey))
            {
                key = info.RadarIconKey;
                return true;
            }

            return FaRadarIconMap.TryGetFaKeyForContact(info, out key);
        }

        public static Texture2D GetTexture(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;

            // A pinned texture that was destroyed compares equal to null and is baked again.
            if (Pinned.TryGetValue(key, out Texture2D pinned) && pinned != null)
                return pinned;

            // A key is marked failed only when a Font Awesome sprite resolves but baking still
            // returns null. Keys with no sprite at all are not recorded and are tried again on the
            // next call.
            if (Failed.Contains(key))
                return null;

            Texture2D bake = FaIconGuiCache.BakeUncached(key, Color.white);
            if (bake == null)
            {
                if (FaIconResolve.TryResolveFaSprite(key, out Sprite sprite) && sprite != null)
                    Failed.Add(key);
                return null;
            }

            Pinned[key] = bake;
            return bake;
        }
    }
}

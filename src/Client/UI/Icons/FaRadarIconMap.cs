/*
 * Maps radar contacts to Font Awesome icon keys of the form "ui.radar.*". TryGetFaKeyForContact
 * tries, in order, the contact's own radar texture, the radar textures of child EntityInfo
 * components, the GameObject name, a loot-box check and an attackable check. When none of these
 * match, it settles on the practice-target key. Names pass through NormalizeTextureName before a
 * case-insensitive table lookup. Texture names also get substring heuristics, but object names do
 * not.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>Unity radar PNG textures → Font Awesome keys for SpaceMap.</summary>
    public static class FaRadarIconMap
    {
        /// <summary>
        /// Lookup ignores case, so "Icon_Ship" and "icon_ship" map alike; both the spaced and
        /// underscored shuttle names are listed.
        /// </summary>
        private static readonly Dictionary<string, string> ByTextureName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "icon_ship", "ui.radar.ship" },
            { "shuttle one", "ui.radar.ship" },
            { "shuttle_one", "ui.radar.ship" },
            { "icon_artifact", "ui.radar.structure" },
            { "icon_asteroid", "ui.radar.asteroid" },
            { "icon_practice_target", "ui.radar.practicetarget" },
            { "lootbox", "ui.radar.lootbox" },
        };

        private static Texture2D _shuttleOneRadarIcon;

        /// <summary>Ship contact icon: Shuttle One.prefab radarIcon (not legacy icon_ship.png).</summary>
        public static Texture2D ShuttleOneRadarIcon
        {
            get
            {
                // Loaded on first read and kept; if the prefab or its EntityInfo is missing, the
                // field stays null and the load is retried on the next read.
                if (_shuttleOneRadarIcon == null)
                {
                    var shuttlePrefab = Resources.Load<GameObject>("Frames/Shuttle One");
                    var shuttleInfo = shuttlePrefab != null ? shuttlePrefab.GetComponent<EntityInfo>() : null;
                    _shuttleOneRadarIcon = shuttleInfo != null ? shuttleInfo.RadarIcon : null;
                }
                return _shuttleOneRadarIcon;
            }
        }

        /// <summary>
        /// Resolves FA key from EntityInfo.RadarIcon, children with EntityInfo, name heuristics, then static contacts.
        /// </summary>
        public static bool TryGetFaKeyForContact(EntityInfo info, out string faKey)
        {
            faKey = string.Empty;
            if (info == null)
                return false;

            if (TryGetFaKey(info.RadarIcon, out faKey))
                return true;

            // The true argument includes inactive children; the array also contains info itself,
            // which the loop skips.
            EntityInfo[] children = info.GetComponentsInChildren<EntityInfo>(true);
            for (int i = 0; i < children.Length; i++)
            {
                EntityInfo child = children[i];
                if (child == info || child.RadarIcon == null)
                    continue;
                if (TryGetFaKey(child.RadarIcon, out faKey))
                    return true;
            }

            if (TryGetFaKeyByName(info.gameObject.name, out faKey))
                return true;

            if (EntityInfo.IsLootBox(info))
            {
                faKey = "ui.radar.lootbox";
                return true;
            }

            // Attackable contacts that matched nothing above are drawn as ships.
            if (info.IsAttackable)
            {
                faKey = "ui.radar.ship";
                return true;
            }

            // Every remaining contact lands here, so this method returns false only for a null
            // info.
            faKey = "ui.radar.practicetarget";
            return true;
        }

        public static bool TryGetFaKey(Texture2D radarIcon, out string faKey)
        {
            faKey = string.Empty;
            if (radarIcon == null)
                return false;

            string name = NormalizeTextureName(radarIcon.name);
            if (ByTextureName.TryGetValue(name, out faKey))
                return true;

            // Unlike the table lookup, these Contains checks are case-sensitive, and their order
            // settles overlaps: a name containing both "ship" and "target" maps to the ship key.
            if (name.Contains("ship") || name.Contains("shuttle"))
            {
                faKey = "ui.radar.ship";
                return true;
            }

            if (name.Contains("asteroid"))
            {
                faKey = "ui.radar.asteroid";
                return true;
            }

            if (name.Contains("lootbox") || name.Contains("loot_box"))
            {
                faKey = "ui.radar.lootbox";
                return true;
            }

            if (name.Contains("target"))
            {
                faKey = "ui.radar.practicetarget";
                return true;
            }

            if (name.Contains("artifact") || name.Contains("station"))
            {
                faKey = "ui.radar.structure";
                return true;
            }

            // faKey is null here, because the failed TryGetValue above reset it.
            return false;
        }

        private static bool TryGetFaKeyByName(string objectName, out string faKey)
        {
            faKey = string.Empty;
            string name = NormalizeTextureName(objectName);
            if (string.IsNullOrEmpty(name))
                return false;

            // Example: "PlayerCity(Clone)" normalizes to "PlayerCity" and matches this prefix,
            // giving the structure key.
            if (name.StartsWith("PlayerCity", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("VisitingCity", StringComparison.OrdinalIgnoreCase))
            {
                faKey = "ui.radar.structure";
                return true;
            }

            // Object names get only an exact table match, never the substring rules used for
            // textures.
            return ByTextureName.TryGetValue(name, out faKey);
        }

        private static string NormalizeTextureName(string textureName)
        {
            if (string.IsNullOrWhiteSpace(textureName))
                return string.Empty;
            // Example: "icon_asteroid(Clone)" becomes "icon_asteroid"; the "(Clone)" and extension
            // removals are case-sensitive.
            return textureName.Replace("(Clone)", string.Empty).Replace(".png", string.Empty).Replace(".jpg", string.Empty).Trim();
        }
    }
}

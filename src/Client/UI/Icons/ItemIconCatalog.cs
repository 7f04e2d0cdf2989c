using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>
    /// Item icon sprites from Resources: the definition's IconPath first, then the per-item
    /// Icons/Items/&lt;name&gt; sprite, then a generic icon chosen from keywords in the name
    /// (raw resources show the asteroid icon, containers the inventory icon).
    /// </summary>
    public static class ItemIconCatalog
    {
        private const string ItemIconFolder = "Icons/Items/";
        private const string ResourceIconPath = "UI/icon_asteroid";
        private const string ContainerIconPath = "UI/icon_inventory";
        private static readonly string[] ResourceKeywords = { "ore", "stone", "rock", "asteroid", "ice", "crystal", "metal", "scrap" };
        private static readonly string[] ContainerKeywords = { "box", "crate", "chest", "treasure", "loot", "container" };

        private static readonly Dictionary<int, Sprite> ById = new Dictionary<int, Sprite>();
        private static readonly Dictionary<string, Sprite> ByHint = new Dictionary<string, Sprite>();

        /// <summary>Called when item definitions are (re)synced, since icon paths may have changed.</summary>
        public static void ClearCache()
        {
            ById.Clear();
            ByHint.Clear();
        }

        /// <summary>The definition's IconPath sprite, or null when the item or its path is unknown.</summary>
        public static Sprite LoadSprite(int definitionId)
        {
            if (ById.TryGetValue(definitionId, out Sprite cached) && cached != null)
                return cached;

            ItemDefinition def = ItemDatabase.GetItem(definitionId);
            if (def == null || string.IsNullOrWhiteSpace(def.IconPath))
                return null;

            Sprite sprite = UiIconResolver.LoadTextureSprite(def.IconPath);
            if (sprite != null)
                ById[definitionId] = sprite;
            return sprite;
        }

        /// <summary>Resolves an icon from an item or loot name; null for a blank name.</summary>
        public static Sprite LoadSpriteByNameHint(string nameHint)
        {
            if (string.IsNullOrWhiteSpace(nameHint))
                return null;

            string hint = nameHint.Trim();
            if (ByHint.TryGetValue(hint, out Sprite cached) && cached != null)
                return cached;

            Sprite sprite = null;
            ItemDefinition def = ItemDatabase.IsInitialized ? ItemDatabase.GetItemByName(hint) : null;
            if (def != null && !string.IsNullOrWhiteSpace(def.IconPath))
                sprite = UiIconResolver.LoadTextureSprite(def.IconPath);
            if (sprite == null)
                sprite = UiIconResolver.LoadTextureSprite(ItemIconFolder + hint);
            if (sprite == null)
            {
                string lower = hint.ToLowerInvariant();
                if (ContainsAny(lower, ContainerKeywords))
                    sprite = UiIconResolver.LoadTextureSprite(ContainerIconPath);
                else if (ContainsAny(lower, ResourceKeywords))
                    sprite = UiIconResolver.LoadTextureSprite(ResourceIconPath);
            }

            if (sprite != null)
                ByHint[hint] = sprite;
            return sprite;
        }

        private static bool ContainsAny(string text, string[] keywords)
        {
            foreach (string keyword in keywords)
            {
                if (text.Contains(keyword))
                    return true;
            }
            return false;
        }
    }
}

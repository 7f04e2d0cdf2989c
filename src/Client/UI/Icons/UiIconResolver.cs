/*
 * Puts icons on UI elements through a UiIconDisplay component, given an icon key, a fallback
 * sprite and an optional tint. A fallback can also be given as a Resources path. The path is
 * loaded as a Sprite first, or else as a Texture2D wrapped in a new Sprite that covers the whole
 * texture. Apply reuses or adds a display on an existing Image and fills a missing fallback or
 * tint from current state. CreateIcon builds a new sized RectTransform child with its own display.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.UI;

namespace VelteDor.Client.UI.Icons
{
    public static class UiIconResolver
    {
        public static Sprite LoadTextureSprite(string resourcePath)
        {
            // A null, empty or whitespace-only path returns null without loading anything. The
            // path is trimmed before both loads.
            if (string.IsNullOrWhiteSpace(resourcePath))
            {
                return null;
            }

            var sprite = Resources.Load<Sprite>(resourcePath.Trim());
            if (sprite != null)
            {
                return sprite;
            }

            var texture = Resources.Load<Texture2D>(resourcePath.Trim());
            if (texture == null)
            {
                return null;
            }

            // The sprite is centred with 100 pixels per unit. A new Sprite is made on every call
            // and is not cached, so repeated loads create separate objects.
            return Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
        }

        public static UiIconDisplay EnsureDisplay(Component target)
        {
            if (target == null)
            {
                return null;
            }

            // An existing display is reused, so repeated Apply calls never stack components on the
            // same object.
            var display = target.GetComponent<UiIconDisplay>();
            if (display == null)
            {
                display = target.gameObject.AddComponent<UiIconDisplay>();
            }

            return display;
        }

        public static void Apply(Image image, string faIconKey, Sprite textureFallback, Color? tint = null)
        {
            if (image == null)
            {
                return;
            }

            var display = EnsureDisplay(image);
            // Null fallback or tint keeps what the Image already shows, so applying a key never
            // blanks an existing sprite or colour. While a vector icon shows, the Image is only its
            // hit area, so the display's own last fallback and tint are kept instead.
            bool vector = display.IsShowingFontAwesome;
            display.Apply(faIconKey,
                textureFallback ?? (vector ? display.TextureFallback : image.sprite),
                tint ?? (vector ? display.LastTint : image.color));
        }

        /// <summary>
        /// A path that is empty or fails to load yields a null fallback, so the Image keeps its
        /// current sprite.
        /// </summary>
        public static void Apply(Image image, string faIconKey, string textureResourcePath, Color? tint = null)
        {
            Apply(image, faIconKey, LoadTextureSprite(textureResourcePath), tint);
        }

        public static GameObject CreateIcon(Transform parent, Vector2 size, string faIconKey, Sprite textureFallback, Color? tint = null)
        {
            var go = new GameObject("Icon", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // A new RectTransform's anchors meet at the centre, so sizeDelta here equals the final
            // width and height.
            go.GetComponent<RectTransform>().sizeDelta = size;
            var display = go.AddComponent<UiIconDisplay>();
            // The tint is passed as given, even when null, because a new object has no previous
            // colour to keep.
            display.Apply(faIconKey, textureFallback, tint);
            return go;
        }

        public static GameObject CreateIcon(Transform parent, Vector2 size, string faIconKey, string textureResourcePath, Color? tint = null)
        {
            return CreateIcon(parent, size, faIconKey, LoadTextureSprite(textureResourcePath), tint);
        }
    }
}

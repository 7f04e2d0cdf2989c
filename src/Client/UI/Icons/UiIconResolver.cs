using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.UI;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>
    /// Resolves interface icons from an icon-font key with a sprite as fallback, adding the display
    /// component where it is missing.
    /// </summary>
    public static class UiIconResolver
    {
        private sealed class AppliedState
        {
            public Sprite Fallback;
            public Color Tint;
        }

        private static readonly ConditionalWeakTable<Image, AppliedState> LastApplied = new ConditionalWeakTable<Image, AppliedState>();

        public static Sprite LoadTextureSprite(string resourcePath)
        {
            if (string.IsNullOrWhiteSpace(resourcePath))
            {
                return null;
            }

            // A sprite asset is preferred. A plain texture at the same path is only used when no
            // sprite imports there.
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

            // Wraps the whole texture with a centred pivot at 100 pixels per unit. A new sprite is
            // built on every call, so repeated loads of the same path are not shared.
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
            // blanks an existing sprite or colour. When the Image is hidden behind a vector icon,
            // the fallback and tint of the previous apply are kept instead.
            var fallback = textureFallback ?? image.sprite;
            var colour = tint ?? image.color;
            if (image.sprite == null && image.color.a <= 0f && LastApplied.TryGetValue(image, out var last))
            {
                fallback = textureFallback ?? last.Fallback;
                colour = tint ?? last.Tint;
            }

            var state = LastApplied.GetOrCreateValue(image);
            state.Fallback = fallback;
            state.Tint = colour;
            display.Apply(faIconKey, fallback, colour);
        }

        public static void Apply(Image image, string faIconKey, string textureResourcePath, Color? tint = null)
        {
            Apply(image, faIconKey, LoadTextureSprite(textureResourcePath), tint);
        }

        public static GameObject CreateIcon(Transform parent, Vector2 size, string faIconKey, Sprite textureFallback, Color? tint = null)
        {
            var go = new GameObject("Icon", typeof(RectTransform));
            // Passing false keeps local layout values, so the RectTransform size set next is not
            // rescaled by the parent.
            go.transform.SetParent(parent, false);
            go.GetComponent<RectTransform>().sizeDelta = size;
            var display = go.AddComponent<UiIconDisplay>();
            // Unlike Apply on an Image, the fallback and tint are passed as given, including null.
            display.Apply(faIconKey, textureFallback, tint);
            return go;
        }

        public static GameObject CreateIcon(Transform parent, Vector2 size, string faIconKey, string textureResourcePath, Color? tint = null)
        {
            return CreateIcon(parent, size, faIconKey, LoadTextureSprite(textureResourcePath), tint);
        }
    }
}

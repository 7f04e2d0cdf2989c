/*
 * Shows one icon on a UI element using two layers: an Image on the element for texture sprites,
 * and an SVGImage on a stretched "FaIcon" child for Font Awesome sprites. Apply stores the key,
 * fallback and tint. It shows the Font Awesome layer when the key resolves and the texture layer
 * otherwise. SyncHitArea runs after either choice to keep buttons clickable. While enabled, the
 * component reapplies its stored inputs on GameSettings.Changed and clears shared icon caches when
 * the minimalistic-icons setting flips.
 */
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>
    /// Renders one icon per element: Font Awesome SVG when available, else texture fallback.
    /// </summary>
    [DisallowMultipleComponent]
    public class UiIconDisplay : MonoBehaviour
    {
        [SerializeField] private string faIconKey = string.Empty;
        [SerializeField] private Image textureLayer;
        [SerializeField] private SVGImage faLayer;
        /// <summary>
        /// Kept so the texture can be reapplied on settings changes and reused by ApplyFontAwesome.
        /// </summary>
        [SerializeField] private Sprite cachedTextureSprite;

        private Color? _lastTint;
        /// <summary>
        /// Static, so all instances share it: the first instance to see the setting change clears
        /// the caches and updates this, and the rest only reapply.
        /// </summary>
        private static bool _lastMinimalisticIcons = GameSettings.MinimalisticIconsEnabled;

        public string FaIconKey => faIconKey;

        public bool IsShowingFontAwesome => faLayer != null && faLayer.enabled;

        public Sprite TextureFallback => cachedTextureSprite;

        public Color? LastTint => _lastTint;

        /// <summary>
        /// While the SVG layer is shown, callers get it; otherwise they get the texture layer.
        /// </summary>
        public Graphic PrimaryGraphic => faLayer != null && faLayer.enabled ? (Graphic)faLayer : textureLayer;

        private void Awake()
        {
            EnsureLayers();
        }

        private void OnEnable()
        {
            // Paired with the unsubscribe in OnDisable, so disabled or destroyed instances stop
            // receiving the event.
            GameSettings.Changed += OnSettingsChanged;
        }

        private void OnDisable()
        {
            GameSettings.Changed -= OnSettingsChanged;
        }

        private void OnSettingsChanged()
        {
            // An element that has never been given an icon ignores settings changes.
            if (string.IsNullOrEmpty(faIconKey) && cachedTextureSprite == null)
                return;

            if (_lastMinimalisticIcons != GameSettings.MinimalisticIconsEnabled)
            {
                _lastMinimalisticIcons = GameSettings.MinimalisticIconsEnabled;
                FaGuiIcons.ClearCache();
                FaIconGuiCache.ClearCache();
            }

            // Reapplies with the stored tint; a null tint again means white.
            Apply(faIconKey, cachedTextureSprite, _lastTint);
        }

        private void EnsureLayers()
        {
            if (textureLayer == null)
            {
                textureLayer = GetComponent<Image>();
                if (textureLayer == null)
                    textureLayer = gameObject.AddComponent<Image>();
            }

            if (faLayer == null)
            {
                // An existing "FaIcon" child is reused, so repeated calls do not add a second
                // child.
                Transform child = transform.Find("FaIcon");
                if (child == null)
                {
                    var go = new GameObject("FaIcon", typeof(RectTransform));
                    child = go.transform;
                    child.SetParent(transform, false);
                    StretchToParent((RectTransform)child);
                }

                faLayer = child.GetComponent<SVGImage>();
                if (faLayer == null)
                    faLayer = child.gameObject.AddComponent<SVGImage>();
            }

            faLayer.preserveAspect = true;
            textureLayer.preserveAspect = true;
            // Both layers end up hidden and only ShowFontAwesome or ShowTexture turns one back on,
            // so after Awake alone the element shows nothing.
            faLayer.enabled = false;
            textureLayer.enabled = false;

            SyncHitArea();
        }

        private void SyncHitArea()
        {
            bool isButton = GetComponent<Button>() != null;
            faLayer.raycastTarget = false;

            if (!isButton)
            {
                // Non-button elements block clicks on neither layer.
                textureLayer.raycastTarget = false;
                if (faLayer.enabled)
                    textureLayer.enabled = false;
                return;
            }

            // A Button needs a raycastable graphic, so while the SVG layer shows, the texture
            // layer stays enabled with no sprite and zero alpha as an invisible hit area.
            textureLayer.raycastTarget = true;
            if (faLayer.enabled)
            {
                textureLayer.enabled = true;
                textureLayer.sprite = null;
                textureLayer.color = new Color(1f, 1f, 1f, 0f);
            }
        }

        public void Apply(string iconKey, Sprite textureFallback, Color? tint = null)
        {
            EnsureLayers();

            faIconKey = iconKey ?? string.Empty;
            cachedTextureSprite = textureFallback;
            _lastTint = tint;

            Color color = tint ?? Color.white;
            textureLayer.color = color;
            faLayer.color = color;

            // A resolved key decides the path; the texture fallback stays stored but is not shown.
            if (FaIconResolve.TryResolveFaSprite(faIconKey, out Sprite faSprite))
            {
                ShowFontAwesome(faSprite, color);
                return;
            }

            ShowTexture(textureFallback, color);
        }

        public void ApplyTexture(Sprite textureSprite, Color? tint = null)
        {
            // Passes an empty key and keeps the given sprite and tint.
            Apply(string.Empty, textureSprite, tint);
        }

        public void ApplyFontAwesome(string iconKey, Color? tint = null)
        {
            // Keeps the previously stored texture fallback.
            Apply(iconKey, cachedTextureSprite, tint);
        }

        private void ShowFontAwesome(Sprite faSprite, Color tint)
        {
            faLayer.sprite = faSprite;
            faLayer.color = tint;
            faLayer.enabled = true;

            textureLayer.sprite = null;

            SyncHitArea();
        }

        private void ShowTexture(Sprite textureSprite, Color tint)
        {
            faLayer.enabled = false;
            faLayer.sprite = null;

            if (textureSprite != null)
            {
                textureLayer.sprite = ResolveTextureSprite(textureSprite, tint);
                textureLayer.enabled = true;
                // The layer is drawn in white, so the tint reaches the image only through the
                // masked sprite in minimalistic mode; otherwise the sprite shows its own colors.
                textureLayer.color = Color.white;
            }
            else
            {
                textureLayer.sprite = null;
                textureLayer.enabled = false;
            }

            SyncHitArea();
        }

        private static Sprite ResolveTextureSprite(Sprite textureSprite, Color tint)
        {
            if (textureSprite == null)
                return null;

            // With minimalistic icons off, texture sprites are shown as authored.
            if (!GameSettings.MinimalisticIconsEnabled)
                return textureSprite;

            // Only dark-glyph or empty sprites are masked, and a null mask result keeps the
            // original sprite.
            if (FaIconTint.NeedsWhiteMask(textureSprite))
                return FaIconTint.GetWhiteSprite(textureSprite, tint) ?? textureSprite;

            return textureSprite;
        }

        private static void StretchToParent(RectTransform rt)
        {
            // Full-parent anchors with zero offsets make the SVG layer match the element's rect
            // exactly.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
        }
    }
}

// Stand-in for Unity.VectorGraphics: SVGImage keeps its sprite; rendering a sprite to a texture gives a blank
// placeholder texture of the requested size (nothing is rasterized).
using UnityEngine;
using UnityEngine.UI;

namespace Unity.VectorGraphics
{
    public class SVGImage : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetAllDirty(); } }
        public bool preserveAspect { get; set; }
        public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : s_WhiteTexture;
    }

    public static class VectorUtils
    {
        public static Texture2D RenderSpriteToTexture2D(Sprite sprite, int width, int height, Material mat, int antiAliasing = 1, bool expandEdges = false)
        {
            if (sprite == null || width <= 0 || height <= 0) return null;
            return new Texture2D(width, height, TextureFormat.RGBA32, false) { name = sprite.name };
        }
    }
}

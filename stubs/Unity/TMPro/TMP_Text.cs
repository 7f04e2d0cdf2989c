// Stand-in for TextMesh Pro: text components and assets keep their state (nothing is drawn; sizes are estimates).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Text components here only store their settings, and their sizes come from character and line
    /// counts, whereas TextMesh Pro shapes the glyphs and draws them.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextureMappingOptions { Character = 0, Line = 1, Paragraph = 2, MatchAspect = 3 }

    public abstract class TMP_Asset : ScriptableObject
    {
        public int instanceID => GetInstanceID();
        public Material material { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        /// <summary>
        /// This always returns true, whatever the character, whereas TextMesh Pro looks the
        /// character up in the font asset's character table and its fallbacks.
        /// </summary>
        public bool HasCharacter(char c) => true;
        public bool HasCharacters(string text) => true;
        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { m_Name = font != null ? font.name + " SDF" : "SDF" };
    }

    public class TMP_SpriteAsset : TMP_Asset { }
    public class TMP_ColorGradient : ScriptableObject
    {
        public Color topLeft { get; set; } = Color.white;
        public Color topRight { get; set; } = Color.white;
        public Color bottomLeft { get; set; } = Color.white;
        public Color bottomRight { get; set; } = Color.white;
    }

    [Serializable]
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, spriteCount, spaceCount, wordCount, linkCount, lineCount, pageCount, materialCount;
    }


    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private static readonly Regex s_Tags = new Regex("<[^>]+>", RegexOptions.Compiled);
        [SerializeField] protected string m_text = "";
        private float m_FontSize = 36f;
        private TextWrappingModes m_Wrapping = TextWrappingModes.Normal;

        public virtual string text { get => m_text; set { m_text = value ?? ""; havePropertiesChanged = true; SetVerticesDirty(); SetLayoutDirty(); } }
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public virtual Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public virtual Material[] fontSharedMaterials { get; set; } = Array.Empty<Material>();
        public float fontSize { get => m_FontSize; set { m_FontSize = value; SetLayoutDirty(); } }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public bool isUsingBold => (fontStyle & FontStyles.Bold) != 0;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & 0xFF00); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get => m_Wrapping; set => m_Wrapping = value; }
        public bool enableWordWrapping { get => m_Wrapping == TextWrappingModes.Normal || m_Wrapping == TextWrappingModes.PreserveWhitespace; set => m_Wrapping = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        /// <summary>
        /// This is always false in this stub, whereas TextMesh Pro sets it during layout when the
        /// text does not fit its container.
        /// </summary>
        public bool isTextOverflowing => false;
        public bool isTextTruncated => false;
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public float characterWidthAdjustment { get; set; }
        public bool isRightToLeftText { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool enableKerning { get; set; } = true;
        public bool isOrthographic { get; set; } = true;
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public TMP_ColorGradient colorGradientPreset { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int firstVisibleCharacter { get; set; }
        public int pageToDisplay { get; set; } = 1;
        public bool useMaxVisibleDescender { get; set; } = true;
        public bool havePropertiesChanged { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public TextureMappingOptions horizontalMapping { get; set; }
        public TextureMappingOptions verticalMapping { get; set; }
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0));
        public Bounds textBounds => bounds;

        /// <summary>Text without rich-text tags, as it would be displayed.</summary>
        public string GetParsedText() => richText ? s_Tags.Replace(m_text ?? "", "") : m_text ?? "";
        public TMP_TextInfo textInfo
        {
            // This is rebuilt from the tag-stripped string on every read, and lines are counted
            // only at newline characters, so wrapped lines are not counted; TextMesh Pro returns a
            // persistent object that its mesh generation fills in.
            get
            {
                var t = GetParsedText();
                return new TMP_TextInfo { textComponent = this, characterCount = t.Length, lineCount = string.IsNullOrEmpty(t) ? 0 : t.Split('\n').Length, wordCount = t.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length, spaceCount = t.Split(' ').Length - 1, pageCount = 1, materialCount = 1 };
            }
        }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);
        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);
        public void SetText(StringBuilder sourceText) => text = sourceText?.ToString();
        public void SetText(char[] sourceText) => text = sourceText == null ? "" : new string(sourceText);
        public void SetCharArray(char[] sourceText) => SetText(sourceText);
        private static string Format(string fmt, params float[] args)
        {
            return Regex.Replace(fmt ?? "", @"\{(\d+)(?::(\d+))?\}", m =>
            {
                int i = int.Parse(m.Groups[1].Value);
                if (i >= args.Length) return m.Value;
                return m.Groups[2].Success ? args[i].ToString("F" + m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : args[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
            });
        }

        private string[] Lines() => GetParsedText().Split('\n');
        /// <summary>
        /// This is an estimate: each character counts as half the font size wide and each line as
        /// 1.2 times the font size tall, so "abc" at size 36 gives a width of 54 and a height of
        /// 43.2, plus margins; TextMesh Pro measures the actual glyph metrics.
        /// </summary>
        public virtual float preferredWidth { get { float w = 0; foreach (var l in Lines()) w = Mathf.Max(w, l.Length * m_FontSize * 0.5f); return w + margin.x + margin.z; } }
        public virtual float preferredHeight => (string.IsNullOrEmpty(m_text) ? 1 : Lines().Length) * m_FontSize * 1.2f + margin.y + margin.w;
        public virtual float renderedWidth => preferredWidth;
        public virtual float renderedHeight => preferredHeight;
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        /// <summary>
        /// The width and height are ignored here, whereas TextMesh Pro uses them as the space to
        /// wrap the text into.
        /// </summary>
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public Vector2 GetPreferredValues(string t) { var old = m_text; m_text = t ?? ""; var r = GetPreferredValues(); m_text = old; return r; }
        public Vector2 GetPreferredValues(string t, float width, float height) => GetPreferredValues(t);
        public Vector2 GetRenderedValues() => GetPreferredValues();
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => GetPreferredValues();
        /// <summary>
        /// This only clears the changed flag, whereas TextMesh Pro regenerates the mesh and the
        /// text info here.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { havePropertiesChanged = false; }
        public virtual void UpdateMeshPadding() { }
        public virtual void UpdateVertexData() { }
        public void ClearMesh() { }
        public virtual void ComputeMarginSize() { }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text { }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public Renderer renderer => GetComponent<MeshRenderer>();
    }
}

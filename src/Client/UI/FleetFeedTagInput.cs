/*
 * Builds a multiline text box whose tags, a # followed by ASCII letters or digits, appear bold and
 * underlined when the box is not focused. Create places a top-anchored child, and Build assembles
 * a masked input field and a rich-text overlay at the same insets. The field's select and deselect
 * events switch between the two layers. Every text change recounts tags through BuildStyled, but
 * the overlay text follows edits only in view mode and is rebuilt in full each time the box
 * returns to it.
 */
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Multiline description input with inline #tag highlighting. While editing,
    /// the raw TMP_InputField text is visible and the styled overlay is hidden;
    /// while unfocused the raw text is made invisible (so the caret layout stays)
    /// and a read-only overlay TMP_Text shows the tags bold and underlined.
    /// Tag rule is client-side: # followed by one or more letters or digits, max 5 tags styled.
    /// Invalid style markup renders as typed; the server remains the authority.
    /// </summary>
    public class FleetFeedTagInput : MonoBehaviour
    {
        /// <summary>
        /// Caps how many matches BuildStyled wraps in markup; later matches are still appended,
        /// only unstyled, and are not counted in TagCount.
        /// </summary>
        public const int MaxTags = 5;
        /// <summary>
        /// Passed to the field as its character limit, so typed input stops at 500 characters.
        /// </summary>
        public const int MaxLength = 500;

        /// <summary>
        /// Matches greedily, so in "#ab-c" only "#ab" is a tag. A lone "#" matches nothing, and
        /// accented letters end a tag because only ASCII ranges are listed.
        /// </summary>
        private static readonly Regex TagPattern = new Regex(@"#[A-Za-z0-9]+");

        private TMP_InputField _field;
        private TMP_Text _overlay;
        /// <summary>
        /// True while unfocused; OnValueChanged reads it to decide whether the overlay text must
        /// follow each edit.
        /// </summary>
        private bool _overlayMode;

        /// <summary>
        /// Returns the unstyled text, or an empty string before BuildField has created the field.
        /// </summary>
        public string RawText => _field != null ? _field.text : string.Empty;
        public int TagCount { get; private set; }

        /// <summary>
        /// Anchors the new object to the parent's top edge and stretches it across the parent's
        /// width. The pivot sits at the top, so yOffset measures down from that edge and height
        /// stays fixed.
        /// </summary>
        public static FleetFeedTagInput Create(Transform parent, float yOffset, float height, int fontSize)
        {
            var go = new GameObject("DescriptionInput", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, yOffset);
            rt.sizeDelta = new Vector2(0f, height);

            return go.AddComponent<FleetFeedTagInput>().Build(fontSize);
        }

        private FleetFeedTagInput Build(int fontSize)
        {
            gameObject.AddComponent<Image>().color = new Color(0.07f, 0.09f, 0.12f);

            BuildField(fontSize);
            BuildOverlay(fontSize);

            // Focus changes swap the visible layer, and every edit, focused or not, reaches
            // OnValueChanged.
            _field.onSelect.AddListener(_ => EnterEditMode());
            _field.onDeselect.AddListener(_ => EnterViewMode());
            _field.onValueChanged.AddListener(OnValueChanged);

            // Starts unfocused: the raw text loses its color and the overlay is built from
            // whatever the field holds, which is empty here.
            EnterViewMode();
            return this;
        }

        private void BuildField(int fontSize)
        {
            // Viewport insets and masks the raw text; the overlay uses the same insets.
            var vpGo = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            vpGo.transform.SetParent(transform, false);
            var vpRect = vpGo.GetComponent<RectTransform>();
            vpRect.anchorMin = Vector2.zero;
            vpRect.anchorMax = Vector2.one;
            // The 8-unit inset on each side is repeated in BuildOverlay; changing one without the
            // other shifts the overlay glyphs away from the hidden raw glyphs.
            vpRect.offsetMin = new Vector2(8f, 8f);
            vpRect.offsetMax = new Vector2(-8f, -8f);

            var textGo = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            textGo.transform.SetParent(vpGo.transform, false);
            var textRect = textGo.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var raw = textGo.GetComponent<TextMeshProUGUI>();
            raw.fontSize = fontSize;
            raw.color = Color.white; // cleared while the overlay is the visible one
            raw.textWrappingMode = TextWrappingModes.Normal;
            raw.richText = false;    // user input never becomes markup; overlay is the markup owner
            raw.raycastTarget = false;

            var placeholderGo = new GameObject("Placeholder", typeof(RectTransform), typeof(TextMeshProUGUI));
            placeholderGo.transform.SetParent(vpGo.transform, false);
            var placeholderRect = placeholderGo.GetComponent<RectTransform>();
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            placeholderRect.offsetMin = Vector2.zero;
            placeholderRect.offsetMax = Vector2.zero;

            var placeholder = placeholderGo.GetComponent<TextMeshProUGUI>();
            placeholder.fontSize = fontSize;
            placeholder.color = new Color(0.45f, 0.5f, 0.55f);
            placeholder.text = Loc.Get("fleet_feed_tag_input.placeholder");
            placeholder.textWrappingMode = TextWrappingModes.Normal;
            placeholder.richText = false;
            placeholder.raycastTarget = false;

            // The field goes on this root object, beside the Image background, while its text and
            // placeholder live under the masked viewport.
            _field = gameObject.AddComponent<TMP_InputField>();
            _field.textViewport = vpRect;
            _field.textComponent = raw;
            _field.placeholder = placeholder;
            _field.lineType = TMP_InputField.LineType.MultiLineNewline;
            _field.characterLimit = MaxLength;
            _field.richText = false;
        }

        private void BuildOverlay(int fontSize)
        {
            // Sibling of the viewport, with the same insets as the raw text.
            var overlayGo = new GameObject("StyleOverlay", typeof(RectTransform), typeof(TextMeshProUGUI));
            overlayGo.transform.SetParent(transform, false);
            var overlayRect = overlayGo.GetComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = new Vector2(8f, 8f);
            overlayRect.offsetMax = new Vector2(-8f, -8f);

            _overlay = overlayGo.GetComponent<TextMeshProUGUI>();
            _overlay.fontSize = fontSize;
            _overlay.color = Color.white;
            _overlay.textWrappingMode = TextWrappingModes.Normal;
            // Only the overlay parses markup, so the <b><u> tags from BuildStyled render here
            // while the same characters stay literal in the raw field.
            _overlay.richText = true;
            // Clicks on the overlay are not caught by it.
            _overlay.raycastTarget = false;
        }

        private void EnterEditMode()
        {
            _overlayMode = false;
            if (_overlay != null)
            {
                _overlay.gameObject.SetActive(false);
            }
            if (_field != null && _field.textComponent != null)
            {
                // Restores visible raw text so the caret and selection line up with what is shown.
                _field.textComponent.color = Color.white;
            }
        }

        private void EnterViewMode()
        {
            _overlayMode = true;
            if (_field != null && _field.textComponent != null)
            {
                // A clear color keeps the raw glyphs laid out, so wrapping matches the overlay
                // while only the overlay can be seen.
                _field.textComponent.color = Color.clear;
            }
            // Refresh runs before the overlay is shown because edits made in edit mode never
            // reached it, so it would otherwise appear with old text.
            RefreshOverlay();
            if (_overlay != null)
            {
                _overlay.gameObject.SetActive(true);
            }
        }

        private void OnValueChanged(string raw)
        {
            var (styled, count) = BuildStyled(raw);
            // TagCount is updated even while editing, so it follows each keystroke although the
            // hidden overlay text waits for EnterViewMode.
            TagCount = count;
            // Don't toggle SetActive here: TMP_Text's own OnEnable dirty mark would
            // reveal a stale overlay. Exactly one of the two is ever visible.
            if (_overlayMode && _overlay != null)
            {
                _overlay.text = styled;
            }
        }

        private void RefreshOverlay()
        {
            if (_overlay == null)
            {
                return;
            }
            var raw = _field != null ? _field.text : string.Empty;
            var (styled, count) = BuildStyled(raw);
            TagCount = count;
            _overlay.text = styled;
        }

        /// <summary>
        /// Copies the text between matches unchanged and wraps each of the first MaxTags matches.
        /// Example: "go #a1 now #b" gives "go &lt;b&gt;&lt;u&gt;#a1&lt;/u&gt;&lt;/b&gt; now
        /// &lt;b&gt;&lt;u&gt;#b&lt;/u&gt;&lt;/b&gt;" with a count of 2, and a sixth tag would be
        /// copied plainly. Null or empty input returns an empty string and zero.
        /// </summary>
        private static (string styled, int tagCount) BuildStyled(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return (string.Empty, 0);
            }

            var matches = TagPattern.Matches(raw);
            // The extra 64 characters is only a starting capacity for the markup; the builder
            // grows if more is needed.
            var sb = new StringBuilder(raw.Length + 64);
            var lastEnd = 0;
            var count = 0;
            foreach (Match m in matches)
            {
                if (m.Index > lastEnd)
                {
                    sb.Append(raw, lastEnd, m.Index - lastEnd);
                }
                if (count < MaxTags)
                {
                    sb.Append("<b><u>").Append(m.Value).Append("</u></b>");
                    count++;
                }
                else
                {
                    sb.Append(m.Value);
                }
                // lastEnd marks where the next unmatched gap begins; regex matches do not overlap,
                // so it only moves forward.
                lastEnd = m.Index + m.Length;
            }
            // Copies the tail after the last match, or the whole text when nothing matched.
            if (lastEnd < raw.Length)
            {
                sb.Append(raw, lastEnd, raw.Length - lastEnd);
            }

            return (sb.ToString(), count);
        }

        /// <summary>Clear all text (channel/class reset after publish).</summary>
        public void Clear()
        {
            if (_field != null)
            {
                _field.text = string.Empty;
            }
            // The overlay and TagCount are reset directly as well, so both read empty whichever
            // mode the box is in.
            if (_overlay != null)
            {
                _overlay.text = string.Empty;
            }
            TagCount = 0;
        }
    }
}

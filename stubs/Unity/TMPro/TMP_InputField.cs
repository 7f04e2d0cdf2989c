// Stand-in for TextMesh Pro: TMP_InputField (focus, typed text with onValidateInput / content type / characterLimit,
// events) and TMP_Dropdown, TMP_DefaultControls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler, IUpdateSelectedHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }
        public enum CharacterValidation { None = 0, Digit = 1, Integer = 2, Decimal = 3, Alphanumeric = 4, Name = 5, Regex = 6, EmailAddress = 7, CustomValidator = 8 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class TextSelectionEvent : UnityEvent<string, int, int> { }
        [Serializable] public class TouchScreenKeyboardEvent : UnityEvent<TouchScreenKeyboard.Status> { }

        [SerializeField] private string m_Text = "";
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private ContentType m_ContentType;
        [SerializeField] private LineType m_LineType;
        [NonSerialized] private bool m_Focused;
        [NonSerialized] private string m_OriginalText = "";
        private int m_Caret;

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; } = 14f;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TextSelectionEvent onTextSelection { get; set; } = new TextSelectionEvent();
        public TextSelectionEvent onEndTextSelection { get; set; } = new TextSelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public TouchScreenKeyboardEvent onTouchScreenKeyboardStatusChanged { get; set; } = new TouchScreenKeyboardEvent();
        public OnValidateInput onValidateInput { get; set; }
        public InputType inputType { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public string regexValue { get; set; } = "";
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public bool isRichTextEditingAllowed { get; set; }
        public bool shouldHideMobileInput { get; set; }
        public bool shouldHideSoftKeyboard { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool resetOnDeActivation { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool keepTextSelectionVisible { get; set; }
        public char asteriskChar { get; set; } = '*';
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public bool isFocused => m_Focused;
        public bool multiLine => m_LineType != LineType.SingleLine;
        public bool wasCanceled { get; private set; }
        public int caretPosition { get => m_Caret; set => m_Caret = Mathf.Clamp(value, 0, m_Text.Length); }
        public int stringPosition { get => caretPosition; set => caretPosition = value; }
        /// <summary>
        /// The four selection setters do nothing, and each getter returns the caret, so there is
        /// never a selected range. TextMesh Pro tracks the anchor and focus of a selection
        /// separately.
        /// </summary>
        public int selectionAnchorPosition { get => m_Caret; set { } }
        public int selectionFocusPosition { get => m_Caret; set { } }
        public int selectionStringAnchorPosition { get => m_Caret; set { } }
        public int selectionStringFocusPosition { get => m_Caret; set { } }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) text = m_Text.Substring(0, m_CharacterLimit); } }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                switch (value)
                {
                    case ContentType.IntegerNumber: characterValidation = CharacterValidation.Integer; m_LineType = LineType.SingleLine; break;
                    case ContentType.DecimalNumber: characterValidation = CharacterValidation.Decimal; m_LineType = LineType.SingleLine; break;
                    case ContentType.Alphanumeric: characterValidation = CharacterValidation.Alphanumeric; m_LineType = LineType.SingleLine; break;
                    case ContentType.Name: characterValidation = CharacterValidation.Name; m_LineType = LineType.SingleLine; break;
                    case ContentType.EmailAddress: characterValidation = CharacterValidation.EmailAddress; m_LineType = LineType.SingleLine; break;
                    case ContentType.Pin: characterValidation = CharacterValidation.Digit; inputType = InputType.Password; m_LineType = LineType.SingleLine; break;
                    case ContentType.Password: characterValidation = CharacterValidation.None; inputType = InputType.Password; m_LineType = LineType.SingleLine; break;
                    case ContentType.Standard: case ContentType.Autocorrected: characterValidation = CharacterValidation.None; break;
                }
            }
        }

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        private void SetText(string value, bool notify)
        {
            value ??= "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (value == m_Text) return;
            m_Text = value;
            m_Caret = Mathf.Min(m_Caret, m_Text.Length);
            UpdateLabel();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (textComponent != null) textComponent.text = inputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
            if (placeholder != null) placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void Start() { base.Start(); UpdateLabel(); }

        private bool m_AllSelected;
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || m_Focused) return;
            m_Focused = true;
            wasCanceled = false;
            m_OriginalText = m_Text;
            m_Caret = m_Text.Length;
            m_AllSelected = onFocusSelectAll && m_Text.Length > 0;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
        }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            onEndEdit.Invoke(m_Text);
        }
        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }
        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable() && !m_Focused) ActivateInputField(); }
        public virtual void OnCancel(BaseEventData eventData) => Cancel();
        /// <summary>
        /// Empty in this stub, unlike TextMesh Pro, which processes the frame's key events here. In
        /// this stub, keys reach the field through LateUpdate and TypeCharacter.
        /// </summary>
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        /// <summary>
        /// The shift argument is ignored, so no selection is extended. The line moves go to the
        /// ends of the whole text, even in a multi-line field, unlike TextMesh Pro, which moves to
        /// the ends of the current line.
        /// </summary>
        public void MoveTextEnd(bool shift) => m_Caret = m_Text.Length;
        public void MoveTextStart(bool shift) => m_Caret = 0;
        public void MoveToEndOfLine(bool shift, bool ctrl) => m_Caret = m_Text.Length;
        public void MoveToStartOfLine(bool shift, bool ctrl) => m_Caret = 0;
        public void ForceLabelUpdate() => UpdateLabel();
        public void Rebuild(CanvasUpdate update) { }

        private void Cancel()
        {
            if (!m_Focused) return;
            wasCanceled = true;
            if (restoreOriginalTextOnEscape) SetText(m_OriginalText, true);
            DeactivateInputField();
            EventSystem.current?.SetSelectedGameObject(null);
        }

        private void Submit()
        {
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        /// <summary>One typed character (backspace '\b', Enter '\n'), as the engine's keyboard handling enters it.</summary>
        internal void TypeCharacter(char c)
        {
            if (!m_Focused || readOnly || !IsActive() || !IsInteractable()) return;
            if (m_AllSelected && c != '\n' && c != '\r')
            {
                // Focus selected the whole text: the first key replaces it (a backspace just clears it).
                m_AllSelected = false;
                SetText(string.Empty, true);
                m_Caret = 0;
                if (c == '\b') return;
            }
            if (c == '\b') { if (m_Caret > 0) { int at = m_Caret - 1; SetText(m_Text.Remove(at, 1), true); m_Caret = at; } return; }
            if (c == '\n' || c == '\r')
            {
                if (m_LineType != LineType.MultiLineNewline) { Submit(); return; }
                c = '\n';
            }
            if (c == '\t' || c == 27) return;
            if (onValidateInput != null) c = onValidateInput(m_Text, m_Caret, c);
            else if (characterValidation != CharacterValidation.None) c = Validate(m_Text, m_Caret, c);
            if (c == '\0') return;
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) return;
            int pos = Mathf.Clamp(m_Caret, 0, m_Text.Length);
            SetText(m_Text.Insert(pos, c.ToString()), true);
            m_Caret = pos + 1;
        }

        protected char Validate(string text, int pos, char ch)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Digit: return char.IsDigit(ch) ? ch : '\0';
                case CharacterValidation.Integer:
                    if (char.IsDigit(ch)) return ch;
                    return ch == '-' && pos == 0 && !text.Contains("-") ? ch : '\0';
                case CharacterValidation.Decimal:
                    if (char.IsDigit(ch)) return ch;
                    if (ch == '-' && pos == 0 && !text.Contains("-")) return ch;
                    if ((ch == '.' || ch == ',') && !text.Contains(".") && !text.Contains(",")) return ch;
                    return '\0';
                case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(ch) && ch < 128 ? ch : '\0';
                case CharacterValidation.Name:
                    if (char.IsLetter(ch)) return pos == 0 || (text.Length > 0 && pos > 0 && text[pos - 1] == ' ') ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch);
                    return ch == ' ' && pos > 0 && text[pos - 1] != ' ' ? ch : ch == '\'' && !text.Contains("'") ? ch : '\0';
                case CharacterValidation.EmailAddress:
                    if (char.IsLetterOrDigit(ch) && ch < 128) return ch;
                    if (ch == '@' && !text.Contains("@")) return ch;
                    return "!#$%&'*+-/=?^_`{|}~.".IndexOf(ch) >= 0 ? ch : '\0';
                default: return ch;
            }
        }

        /// <summary>
        /// Only backspace, Enter and Escape are read from the keyboard in this stub. Printable
        /// characters arrive only through TypeCharacter, unlike TextMesh Pro, which takes them from
        /// the platform's text input.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (!m_Focused) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb.backspaceKey.wasPressedThisFrame) TypeCharacter('\b');
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) TypeCharacter('\n');
            if (kb.escapeKey.wasPressedThisFrame) Cancel();
        }
    }

    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;
            [SerializeField] private Sprite m_Image;
            [SerializeField] private Color m_Color = Color.white;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(Sprite image) { m_Image = image; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }
            public OptionData(string text, Sprite image, Color color) { m_Text = text; m_Image = image; m_Color = color; }
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
            public Color color { get => m_Color; set => m_Color = value; }
        }
        [Serializable] public class OptionDataList { public List<OptionData> options { get; set; } = new List<OptionData>(); }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [NonSerialized] private bool m_Expanded;
        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public Image captionImage { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_Text itemText { get; set; }
        public Image itemImage { get; set; }
        public float alphaFadeSpeed { get; set; } = 0.15f;
        public bool MultiSelect { get; set; }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public int value { get => m_Value; set => Set(value, true); }
        public bool IsExpanded => m_Expanded;
        public void SetValueWithoutNotify(int input) => Set(input, false);
        private void Set(int v, bool notify)
        {
            if (m_Options.Count == 0) return;
            v = Mathf.Clamp(v, 0, m_Options.Count - 1);
            if (m_Value == v) return;
            m_Value = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(m_Value);
        }
        public void RefreshShownValue()
        {
            var d = m_Options.Count > 0 && m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value] : null;
            if (captionText != null) captionText.text = d?.text ?? "";
            if (captionImage != null) { captionImage.sprite = d?.image; captionImage.enabled = d?.image != null; }
            if (placeholder != null) placeholder.enabled = m_Options.Count == 0;
        }
        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (var o in options) m_Options.Add(new OptionData(o)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { foreach (var o in options) m_Options.Add(new OptionData(o)); RefreshShownValue(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }
        [NonSerialized] private GameObject m_List;

        /// <summary>Opens the option list under the dropdown: a "Dropdown List" with one toggle per option, "Item i: text".</summary>
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Expanded) return;
            m_Expanded = true;
            float h = ((RectTransform)transform).rect.height > 0f ? ((RectTransform)transform).rect.height : 30f;
            m_List = new GameObject("Dropdown List", typeof(RectTransform), typeof(Image));
            m_List.transform.SetParent(transform, false);
            var listRect = (RectTransform)m_List.transform;
            listRect.anchorMin = Vector2.zero;
            listRect.anchorMax = new Vector2(1f, 0f);
            listRect.pivot = new Vector2(0.5f, 1f);
            listRect.sizeDelta = new Vector2(0f, h * m_Options.Count);
            for (int i = 0; i < m_Options.Count; i++)
            {
                int index = i;
                var item = new GameObject($"Item {i}: {m_Options[i].text}", typeof(RectTransform), typeof(Image), typeof(Toggle));
                item.transform.SetParent(m_List.transform, false);
                var itemRect = (RectTransform)item.transform;
                itemRect.anchorMin = new Vector2(0f, 1f);
                itemRect.anchorMax = Vector2.one;
                itemRect.pivot = new Vector2(0.5f, 1f);
                itemRect.anchoredPosition = new Vector2(0f, -h * i);
                itemRect.sizeDelta = new Vector2(0f, h);
                var label = new GameObject("Item Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                label.transform.SetParent(item.transform, false);
                ((RectTransform)label.transform).anchorMin = Vector2.zero;
                ((RectTransform)label.transform).anchorMax = Vector2.one;
                label.GetComponent<TextMeshProUGUI>().text = m_Options[i].text;
                var toggle = item.GetComponent<Toggle>();
                toggle.targetGraphic = item.GetComponent<Image>();
                toggle.SetIsOnWithoutNotify(i == m_Value);
                toggle.onValueChanged.AddListener(_ => { value = index; Hide(); });
            }
        }

        public void Hide()
        {
            m_Expanded = false;
            // The list is destroyed at once in this stub, unlike TextMesh Pro, which fades it out
            // at alphaFadeSpeed before destroying it.
            if (m_List != null) Destroy(m_List);
            m_List = null;
        }
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        public virtual void OnCancel(BaseEventData eventData) => Hide();
        protected override void Start() { base.Start(); RefreshShownValue(); }
    }

    public static class TMP_DefaultControls
    {
        public struct Resources
        {
            public Sprite standard, background, inputField, knob, checkmark, dropdown, mask;
        }

        private static GameObject Ui(string name, Transform parent, params Type[] types)
        {
            var all = new List<Type> { typeof(RectTransform) };
            all.AddRange(types);
            var go = new GameObject(name, all.ToArray());
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }
        private static void Stretch(RectTransform rt, Vector2 offsetMin, Vector2 offsetMax)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = offsetMin; rt.offsetMax = offsetMax;
        }

        /// <summary>
        /// The resources argument is ignored in this stub, so no sprites are assigned, unlike
        /// TextMesh Pro, which puts them on the created images.
        /// </summary>
        public static GameObject CreateDropdown(Resources resources)
        {
            var root = Ui("Dropdown", null, typeof(Image), typeof(TMP_Dropdown));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 30f);
            var label = Ui("Label", root.transform, typeof(TextMeshProUGUI));
            Stretch((RectTransform)label.transform, new Vector2(10, 6), new Vector2(-25, -7));
            var arrow = Ui("Arrow", root.transform, typeof(Image));
            var art = (RectTransform)arrow.transform;
            art.anchorMin = new Vector2(1, 0.5f); art.anchorMax = new Vector2(1, 0.5f); art.sizeDelta = new Vector2(20, 20); art.anchoredPosition = new Vector2(-15, 0);
            var template = Ui("Template", root.transform, typeof(Image), typeof(ScrollRect));
            var trt = (RectTransform)template.transform;
            trt.anchorMin = new Vector2(0, 0); trt.anchorMax = new Vector2(1, 0); trt.pivot = new Vector2(0.5f, 1f); trt.anchoredPosition = new Vector2(0, 2); trt.sizeDelta = new Vector2(0, 150);
            var viewport = Ui("Viewport", template.transform, typeof(Image), typeof(Mask));
            Stretch((RectTransform)viewport.transform, Vector2.zero, Vector2.zero);
            var content = Ui("Content", viewport.transform);
            var crt = (RectTransform)content.transform;
            crt.anchorMin = new Vector2(0, 1); crt.anchorMax = new Vector2(1, 1); crt.pivot = new Vector2(0.5f, 1f); crt.sizeDelta = new Vector2(0, 28);
            var item = Ui("Item", content.transform, typeof(Toggle));
            var irt = (RectTransform)item.transform;
            irt.anchorMin = new Vector2(0, 0.5f); irt.anchorMax = new Vector2(1, 0.5f); irt.sizeDelta = new Vector2(0, 20);
            var itemBg = Ui("Item Background", item.transform, typeof(Image));
            Stretch((RectTransform)itemBg.transform, Vector2.zero, Vector2.zero);
            var itemCheck = Ui("Item Checkmark", item.transform, typeof(Image));
            var itemLabel = Ui("Item Label", item.transform, typeof(TextMeshProUGUI));
            Stretch((RectTransform)itemLabel.transform, new Vector2(20, 1), new Vector2(-10, -2));
            var toggle = item.GetComponent<Toggle>();
            toggle.targetGraphic = itemBg.GetComponent<Image>();
            toggle.graphic = itemCheck.GetComponent<Image>();
            toggle.isOn = true;
            var scroll = template.GetComponent<ScrollRect>();
            scroll.content = crt; scroll.viewport = (RectTransform)viewport.transform; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            template.SetActive(false);

            var dd = root.GetComponent<TMP_Dropdown>();
            dd.targetGraphic = root.GetComponent<Image>();
            dd.template = trt;
            dd.captionText = label.GetComponent<TextMeshProUGUI>();
            dd.itemText = itemLabel.GetComponent<TextMeshProUGUI>();
            dd.options.Add(new TMP_Dropdown.OptionData("Option A"));
            dd.options.Add(new TMP_Dropdown.OptionData("Option B"));
            dd.options.Add(new TMP_Dropdown.OptionData("Option C"));
            dd.RefreshShownValue();
            return root;
        }
    }
}

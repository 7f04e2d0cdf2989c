// Stand-in for the Unity engine: legacy UnityEngine.UI.InputField (typed text, validation, characterLimit, events).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class EndEditEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        [NonSerialized] private bool m_Focused;
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused => m_Focused;
        public int caretPosition { get; set; }
        public OnValidateInput onValidateInput { get; set; }
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        private void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = contentType == ContentType.Password ? new string('*', value.Length) : value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            if (notify) onValueChanged.Invoke(m_Text);
        }
        public void ActivateInputField() { if (IsActive() && IsInteractable()) { m_Focused = true; caretPosition = m_Text.Length; if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject && !EventSystem.current.alreadySelecting) EventSystem.current.SetSelectedGameObject(gameObject); } }
        public void DeactivateInputField() { if (!m_Focused) return; m_Focused = false; onEndEdit.Invoke(m_Text); }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        public virtual void OnSubmit(BaseEventData eventData) => ActivateInputField();

        internal void TypeCharacter(char c)
        {
            if (!m_Focused || readOnly || !IsInteractable()) return;
            if (c == '\b') { if (caretPosition > 0) { int at = caretPosition - 1; SetText(m_Text.Remove(at, 1), true); caretPosition = at; } return; }
            if (c == '\n' || c == '\r')
            {
                if (lineType != LineType.MultiLineNewline) { onSubmit.Invoke(m_Text); DeactivateInputField(); return; }
                c = '\n';
            }
            // DecimalNumber accepts '.' and '-' anywhere and any number of times, and Name and
            // EmailAddress filter nothing here; Unity's InputField allows one '.' and only a
            // leading '-', and validates those types too.
            if (onValidateInput != null) c = onValidateInput(m_Text, caretPosition, c);
            else if ((contentType == ContentType.IntegerNumber || contentType == ContentType.Pin) && !char.IsDigit(c) && !(c == '-' && caretPosition == 0 && contentType == ContentType.IntegerNumber)) c = '\0';
            else if (contentType == ContentType.DecimalNumber && !char.IsDigit(c) && c != '.' && c != '-') c = '\0';
            else if (contentType == ContentType.Alphanumeric && !char.IsLetterOrDigit(c)) c = '\0';
            if (c == '\0') return;
            if (characterLimit > 0 && m_Text.Length >= characterLimit) return;
            int pos = Mathf.Clamp(caretPosition, 0, m_Text.Length);
            SetText(m_Text.Insert(pos, c.ToString()), true);
            caretPosition = pos + 1;
        }

        protected virtual void LateUpdate()
        {
            if (!m_Focused) return;
            var kb = Keyboard.current;
            // Only backspace, enter and escape are read from the keyboard; other characters arrive
            // only through TypeCharacter, while Unity's InputField takes typed text from its key
            // events.
            if (kb.backspaceKey.wasPressedThisFrame) TypeCharacter('\b');
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) TypeCharacter('\n');
            // Escape keeps the edited text here; Unity's InputField by default restores the text
            // it had before editing began.
            if (kb.escapeKey.wasPressedThisFrame) DeactivateInputField();
        }
    }
}

using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Blocks gameplay shortcuts while typing in chat, pause reason, or settings fields.
    /// </summary>
    public static class UiInputBlocker
    {
        /// <summary>
        /// Number of registered inputs currently selected. It goes up on select and down on
        /// deselect, never below zero.
        /// </summary>
        private static int _focusedUiInputCount;

        /// <summary>
        /// Set briefly when Enter is pressed to open immediate mode. Blocks shortcuts on
        /// subsequent frames until the field gains keyboard focus (SmartChat coroutine path) —
        /// avoids a one-frame gap where HandleActivationKeys would misfire.
        /// </summary>
        public static bool ImmediateModeTypingActive { get; set; }

        /// <summary>True when focus is in any TMP/Unity input or typed chat composition.</summary>
        public static bool ShouldBlockGameplayShortcuts()
        {
            if (GameSettingsUI.IsKeybindConfigurationActive)
            {
                return true;
            }

            if (ImmediateModeTypingActive)
            {
                return true;
            }

            // These checks come before the EventSystem lookup, so typing still blocks shortcuts
            // when nothing is selected in the EventSystem.
            if (ScreenLogger.IsTyping || _focusedUiInputCount > 0)
            {
                return true;
            }

            EventSystem es = EventSystem.current;
            if (es == null || es.currentSelectedGameObject == null)
            {
                return false;
            }

            GameObject selected = es.currentSelectedGameObject;
            // Parents are checked too, so a selected child object inside an input field also
            // counts as typing.
            return selected.GetComponent<TMP_InputField>() != null
                || selected.GetComponentInParent<TMP_InputField>() != null
                || selected.GetComponent<UnityEngine.UI.InputField>() != null
                || selected.GetComponentInParent<UnityEngine.UI.InputField>() != null;
        }

        /// <summary>Register a dynamic TMP input (e.g. pause reason) for select/deselect tracking.</summary>
        public static void RegisterInputField(TMP_InputField input)
        {
            if (input == null)
            {
                return;
            }

            // Removing before adding keeps one listener per event, so registering the same field
            // twice does not count a single select twice.
            input.onSelect.RemoveListener(OnUiInputSelected);
            input.onDeselect.RemoveListener(OnUiInputDeselected);
            input.onSelect.AddListener(OnUiInputSelected);
            input.onDeselect.AddListener(OnUiInputDeselected);
        }

        private static void OnUiInputSelected(string _)
        {
            _focusedUiInputCount++;
        }

        private static void OnUiInputDeselected(string _)
        {
            // Clamped because ClearUiFocus can zero the count while a field is still selected, and
            // its later deselect would otherwise go negative.
            _focusedUiInputCount = Mathf.Max(0, _focusedUiInputCount - 1);
        }

        /// <summary>Clear UI focus when chat/composition ends so gameplay input resumes.</summary>
        public static void ClearUiFocus()
        {
            // The count is reset before the selection is cleared. Any deselect that follows is
            // absorbed by the clamp in OnUiInputDeselected.
            _focusedUiInputCount = 0;
            EventSystem es = EventSystem.current;
            if (es != null)
            {
                es.SetSelectedGameObject(null);
            }
        }
    }
}

/*
 * Lifts a login panel so that its focused text field stays above the on-screen keyboard, and puts
 * it back when focus leaves. Initialize records each panel's resting position and hooks select and
 * deselect on its fields. Selecting a field restores every panel, measures the field's bottom and
 * the panel's top at rest, and applies a lift. LateUpdate reapplies that lift each frame while
 * MobileWebDetector.ShouldAvoidSoftwareKeyboard is set, always from the resting measurements.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// Keeps the focused auth field above the mobile software keyboard.
    /// </summary>
    public class AuthMobileKeyboardAvoidance : MonoBehaviour
    {
        /// <summary>
        /// Ties a panel to the fields whose focus moves it; Initialize overwrites
        /// DefaultAnchoredPosition whenever Panel is set.
        /// </summary>
        public struct PanelBinding
        {
            public RectTransform Panel;
            public Vector2 DefaultAnchoredPosition;
            public TMP_InputField[] Inputs;
        }

        /// <summary>
        /// Screen-pixel gap kept below the field's bottom edge and above the panel's top edge.
        /// </summary>
        private const float VisiblePaddingPx = 56f;
        private const float KeyboardOpenRatio = 0.82f;

        private Canvas _canvas;
        private PanelBinding[] _panels;
        private TMP_InputField _focusedInput;
        private RectTransform _focusedPanel;
        /// <summary>
        /// Measured with the panel at rest and reused every frame, so lifting the panel never feeds
        /// back into the next lift.
        /// </summary>
        private float _defaultInputMinScreenY;
        private float _defaultPanelMaxScreenY;

        public void Initialize(Canvas canvas, PanelBinding[] panels)
        {
            _canvas = canvas;
            _panels = panels;

            if (_panels == null) return;

            for (int p = 0; p < _panels.Length; p++)
            {
                // PanelBinding is a struct, so this is a copy; only the write-back at the end of
                // the loop stores the recorded default position.
                var binding = _panels[p];
                if (binding.Panel != null)
                    binding.DefaultAnchoredPosition = binding.Panel.anchoredPosition;

                if (binding.Inputs == null) continue;

                for (int i = 0; i < binding.Inputs.Length; i++)
                {
                    var input = binding.Inputs[i];
                    if (input == null) continue;

                    // Copied per iteration so each listener keeps its own panel; input is likewise
                    // declared inside the loop.
                    var capturedPanel = binding.Panel;
                    input.onSelect.AddListener((_) => OnInputSelected(input, capturedPanel));
                    input.onDeselect.AddListener((_) => OnInputDeselected(input));
                }

                _panels[p] = binding;
            }
        }

        private void OnInputSelected(TMP_InputField input, RectTransform panel)
        {
            // Restoring first makes the bounds cached next come from the resting layout, even when
            // focus moves from a field on an already lifted panel.
            RestoreAllPanels();
            _focusedInput = input;
            _focusedPanel = panel;
            CacheDefaultScreenBounds();
            ApplyAvoidance();
        }

        private void OnInputDeselected(TMP_InputField input)
        {
            // A deselect from any field other than the focused one leaves the current lift alone.
            if (_focusedInput != input) return;

            _focusedInput = null;
            _focusedPanel = null;
            RestoreAllPanels();
        }

        private void LateUpdate()
        {
            // Per-frame upkeep depends on this flag; a selection still applies one lift on its
            // own.
            if (!UI.MobileWebDetector.ShouldAvoidSoftwareKeyboard) return;

            if (_focusedInput == null || _focusedPanel == null)
            {
                RestoreAllPanels();
                return;
            }

            ApplyAvoidance();
        }

        private void CacheDefaultScreenBounds()
        {
            _defaultInputMinScreenY = 0f;
            _defaultPanelMaxScreenY = Screen.height;

            if (_focusedInput == null || _focusedPanel == null) return;

            var inputRect = GetInputRect(_focusedInput);
            if (inputRect != null)
                GetScreenYBounds(inputRect, out _defaultInputMinScreenY, out _);

            GetScreenYBounds(_focusedPanel, out _, out _defaultPanelMaxScreenY);
        }

        private void ApplyAvoidance()
        {
            if (_focusedInput == null || _focusedPanel == null || _canvas == null) return;

            if (!TryGetVisibleBoundsScreenPx(out float visibleMinY, out float visibleMaxY))
            {
                RestorePanel(_focusedPanel);
                return;
            }

            float inputMinScreenY = _defaultInputMinScreenY;
            float safeBottom = visibleMinY + VisiblePaddingPx;

            // With Screen.height 2000 and a keyboard area of y 0, height 800, safeBottom is 856,
            // and a field bottom at 500 needs 356. A panel top at 1700 leaves 2000 - 56 - 1700 =
            // 244, so the lift is cut to 244.
            float deltaUp = Mathf.Max(0f, safeBottom - inputMinScreenY);

            // Do not lift the panel if its top edge would go past the visible area.
            float panelMaxBudget = visibleMaxY - VisiblePaddingPx - _defaultPanelMaxScreenY;
            if (panelMaxBudget < deltaUp)
                deltaUp = Mathf.Max(0f, panelMaxBudget);

            // A lift of one pixel or less counts as none.
            if (deltaUp <= 1f)
            {
                RestorePanel(_focusedPanel);
                return;
            }

            // Turns screen pixels into canvas units; with scaleFactor 2 a 244-pixel lift is 122
            // units. The 0.01 floor avoids dividing by zero, and adding to the resting position
            // keeps frames from accumulating.
            float canvasDeltaUp = deltaUp / Mathf.Max(0.01f, _canvas.scaleFactor);
            Vector2 basePos = GetDefaultPosition(_focusedPanel);
            _focusedPanel.anchoredPosition = basePos + new Vector2(0f, canvasDeltaUp);
        }

        private static RectTransform GetInputRect(TMP_InputField input)
        {
            if (input == null) return null;
            if (input.textComponent != null)
                return input.textComponent.rectTransform;
            return input.GetComponent<RectTransform>();
        }

        private static bool TryGetVisibleBoundsScreenPx(out float visibleMinY, out float visibleMaxY)
        {
            visibleMinY = 0f;
            visibleMaxY = Screen.height;

            // Only a visible keyboard on a mobile platform with nonzero area height counts; its
            // top edge becomes the lowest usable y.
            if (Application.isMobilePlatform && TouchScreenKeyboard.visible)
            {
                var area = TouchScreenKeyboard.area;
                if (area.height > 0f)
                {
                    visibleMinY = area.y + area.height;
                    visibleMaxY = Screen.height;
                    return true;
                }
            }

            return false;
        }

        private static void GetScreenYBounds(RectTransform rect, out float minY, out float maxY)
        {
            // Takes min and max over all four world corners, so a rotated rect still yields its
            // full height; the results are compared with Screen pixel values.
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);

            minY = maxY = corners[0].y;
            for (int i = 1; i < corners.Length; i++)
            {
                minY = Mathf.Min(minY, corners[i].y);
                maxY = Mathf.Max(maxY, corners[i].y);
            }
        }

        private Vector2 GetDefaultPosition(RectTransform panel)
        {
            if (_panels == null || panel == null)
                return panel != null ? panel.anchoredPosition : Vector2.zero;

            // Matches by reference; a panel outside the bindings falls back to its current
            // position.
            for (int i = 0; i < _panels.Length; i++)
            {
                if (_panels[i].Panel == panel)
                    return _panels[i].DefaultAnchoredPosition;
            }

            return panel.anchoredPosition;
        }

        private void RestorePanel(RectTransform panel)
        {
            if (panel == null) return;
            panel.anchoredPosition = GetDefaultPosition(panel);
        }

        private void RestoreAllPanels()
        {
            if (_panels == null) return;
            for (int i = 0; i < _panels.Length; i++)
            {
                if (_panels[i].Panel != null)
                    _panels[i].Panel.anchoredPosition = _panels[i].DefaultAnchoredPosition;
            }
        }
    }
}

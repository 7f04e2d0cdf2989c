/*
 * Builds a single settings window on demand and keeps it in step with GameSettings and
 * GameKeybinds. Show creates a persistent host object once, and Open builds the canvas the first
 * time. On every open, Open refreshes each General row through stored closures and rebuilds the
 * Controls rows from scratch. Build subscribes to both stores' Changed events and OnDestroy
 * removes them, so settings changed elsewhere show up while the window exists. Key capture works
 * as a small state machine: StartCapture sets the target action, Update polls Escape, gamepad
 * buttons or keys each frame, and EndCapture clears the target, stamps the frame and rebuilds the
 * rows.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Settings window. General: language, UI scale, window transparency, sound levels, touch
    /// controls, icon style, toolbox and tutorial switches (all kept by <see cref="GameSettings"/>).
    /// Controls: every bindable action from <see cref="GameKeybinds"/> with its key and gamepad
    /// button; clicking one waits for the next key / button (Escape cancels). While it waits,
    /// <see cref="IsKeybindConfigurationActive"/> keeps the pressed key from also firing its action.
    /// </summary>
    public class GameSettingsUI : MonoBehaviour
    {
        private const float WindowWidth = 620f;
        private const float WindowHeight = 600f;
        /// <summary>
        /// Also sets button height: AddRightButton makes buttons RowHeight - 6 = 28 pixels tall.
        /// </summary>
        private const float RowHeight = 34f;
        /// <summary>
        /// Cycled in this order by the Language row. If the current language is not listed, IndexOf
        /// gives -1 and the next press picks index 0.
        /// </summary>
        private static readonly string[] Languages = { "en", "es" };

        /// <summary>
        /// The one live window. Show sets it, and OnDestroy clears it only while it still points at
        /// that component.
        /// </summary>
        private static GameSettingsUI _instance;

        /// <summary>True while a binding waits for its key, and for the rest of the frame it was set in.</summary>
        public static bool IsKeybindConfigurationActive =>
            _instance != null && (_instance._capturing.HasValue || _instance._captureEndedFrame == Time.frameCount);

        /// <summary>
        /// Reads activeSelf, the canvas's own flag as set by Open and Hide.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvas != null && _instance._canvas.activeSelf;

        private GameObject _canvas;
        private GameObject _generalPage;
        private GameObject _controlsPage;
        private Transform _generalContent;
        private Transform _controlsContent;
        /// <summary>
        /// One closure per General row, each rewriting that row's value label from the current
        /// setting. RefreshAll runs them in the order the rows were added.
        /// </summary>
        private readonly List<Action> _refreshers = new List<Action>();
        /// <summary>
        /// Null when idle. Together with _capturingGamepad it decides which device Update polls.
        /// </summary>
        private GameKeybindAction? _capturing;
        private bool _capturingGamepad;
        /// <summary>
        /// Starts at -1 so no frame matches before the first capture. IsKeybindConfigurationActive
        /// compares it with Time.frameCount, so the press that finished a capture, still reported
        /// as pressed this frame, does not also trigger its action elsewhere.
        /// </summary>
        private int _captureEndedFrame = -1;
        private TextMeshProUGUI _captureHint;

        public static void Show()
        {
            // DontDestroyOnLoad keeps the host and its built canvas across scene loads, so later
            // calls only reopen it.
            if (_instance == null)
            {
                var go = new GameObject("GameSettingsUI");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<GameSettingsUI>();
            }
            _instance.Open();
        }

        public static void Hide()
        {
            if (_instance == null) return;
            // Runs before the visibility check, so a pending capture ends even when the canvas is
            // unbuilt or already hidden. NotifyWindowClosed only fires for a window that was
            // actually showing.
            _instance.CancelCapture();
            if (_instance._canvas == null || !_instance._canvas.activeSelf) return;
            _instance._canvas.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_instance._canvas);
        }

        private void OnDestroy()
        {
            // Removing handlers that were never added, because Build never ran, has no effect.
            GameSettings.Changed -= RefreshAll;
            GameKeybinds.Changed -= RebuildControls;
            if (_instance == this)
                _instance = null;
        }

        private void Open()
        {
            // The UI is built once. The refresh and rebuild below run on every open, so values
            // changed while hidden are shown.
            if (_canvas == null)
                Build();
            _canvas.SetActive(true);
            RefreshAll();
            RebuildControls();
            ServiceUIHelper.NotifyWindowOpened(_canvas);
        }

        private void Update()
        {
            // Only does work while a capture is pending.
            if (!_capturing.HasValue) return;
            GameKeybindAction action = _capturing.Value;

            var keyboard = Keyboard.current;
            // Checked before any device, so Escape can never be bound as a key, and it cancels in
            // gamepad mode too.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                CancelCapture();
                return;
            }

            if (_capturingGamepad)
            {
                if (GameKeybinds.TryCapturePressedGamepadButton(out int button))
                {
                    GameKeybinds.AssignGamepad(action, button);
                    EndCapture();
                }
                // In gamepad mode the keyboard is not polled for a binding.
                return;
            }

            if (GameKeybinds.TryCapturePressedKey(out Key key))
            {
                GameKeybinds.Assign(action, key);
                EndCapture();
            }
        }

        /// <summary>
        /// Starting a capture while another is pending just replaces the target, without stamping
        /// _captureEndedFrame. Example hint: Press a key for "Jump" (Escape cancels).
        /// </summary>
        private void StartCapture(GameKeybindAction action, bool gamepad)
        {
            _capturing = action;
            _capturingGamepad = gamepad;
            if (_captureHint != null)
                _captureHint.text = $"Press a {(gamepad ? "gamepad button" : "key")} for \"{GameKeybinds.GetActionLabel(action)}\" (Escape cancels)";
        }

        private void EndCapture()
        {
            // Clearing the target and then stamping the frame keeps IsKeybindConfigurationActive
            // true until this frame ends.
            _capturing = null;
            _captureEndedFrame = Time.frameCount;
            if (_captureHint != null)
                _captureHint.text = string.Empty;
            // Rebuilds the rows so the new binding label shows.
            RebuildControls();
        }

        private void CancelCapture()
        {
            // When idle this does nothing, so Hide and ShowPage can call it without rebuilding
            // rows or stamping a frame.
            if (!_capturing.HasValue) return;
            EndCapture();
        }

        private void Build()
        {
            ServiceUIHelper.EnsureEventSystem();
            _canvas = ServiceUIHelper.CreateCanvas("GameSettingsCanvas");
            // Parenting the canvas to this object gives it the same cross-scene lifetime as the
            // host.
            _canvas.transform.SetParent(transform, false);

            GameObject panel = ServiceUIHelper.CreatePanel(_canvas.transform, "GameSettingsPanel",
                new Vector2(WindowWidth, WindowHeight), ServiceUIHelper.PanelColor);
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            // The window's close button calls Hide, which also cancels any capture.
            ServiceUIHelper.CreateWindowChrome(panel, "SETTINGS", ServiceUIHelper.AccentColor, Hide);

            Win11TabBar tabs = Win11WindowChrome.BuildTabStrip(panel, out RectTransform content);
            _generalContent = CreatePage(content, "General", out _generalPage);
            _controlsContent = CreatePage(content, "Controls", out _controlsPage);
            tabs.AddTab("General", () => ShowPage(true));
            tabs.AddTab("Controls", () => ShowPage(false));
            // Opens on the General page.
            ShowPage(true);

            // Anchored to the bottom edge of the tab content, full width and 24 pixels tall. It
            // sits in the 26-pixel margin that CreatePage leaves below each page.
            _captureHint = ServiceUIHelper.CreateText(content, string.Empty, 13, new Color(1f, 0.8f, 0.45f, 1f));
            _captureHint.gameObject.name = "CaptureHint";
            RectTransform hintRect = _captureHint.rectTransform;
            hintRect.anchorMin = new Vector2(0f, 0f);
            hintRect.anchorMax = new Vector2(1f, 0f);
            hintRect.pivot = new Vector2(0.5f, 0f);
            hintRect.sizeDelta = new Vector2(0f, 24f);

            // Only the General rows are built here. Controls rows come from RebuildControls.
            BuildGeneral();
            // Subscribed last, after the rows and refreshers exist.
            GameSettings.Changed += RefreshAll;
            GameKeybinds.Changed += RebuildControls;
        }

        private static Transform CreatePage(RectTransform parent, string name, out GameObject page)
        {
            GameObject list = ServiceUIHelper.CreateScrollView(parent, name + "Page", Vector2.zero);
            // The page is the grandparent of the list object that CreateScrollView returns. It is
            // stretched over the parent, less a 26-pixel bottom strip kept for the capture hint.
            page = list.transform.parent.parent.gameObject;
            RectTransform pageRect = page.GetComponent<RectTransform>();
            pageRect.anchorMin = Vector2.zero;
            pageRect.anchorMax = Vector2.one;
            pageRect.offsetMin = new Vector2(0f, 26f);
            pageRect.offsetMax = Vector2.zero;

            // Rows take the full width and their preferred height (RowHeight via LayoutElement).
            // The fitter grows the list to fit its rows, so the view can scroll.
            VerticalLayoutGroup layout = list.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(8, 8, 8, 8);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = list.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return list.transform;
        }

        private void ShowPage(bool general)
        {
            // Switching tabs abandons a pending capture.
            CancelCapture();
            _generalPage.SetActive(general);
            _controlsPage.SetActive(!general);
        }

        private void BuildGeneral()
        {
            AddCycleRow("Language", () => GameSettings.Language.ToUpperInvariant(), () =>
            {
                int index = Array.IndexOf(Languages, GameSettings.Language);
                // Example: "en" is index 0, and (0 + 1) % 2 = 1 selects "es"; from "es", (1 + 1) %
                // 2 wraps back to "en".
                GameSettings.SetLanguage(Languages[(index + 1) % Languages.Length]);
                // Texts already on screen pick up the new strings after the reload.
                LocalizationManager.Reload();
            });
            AddStepperRow("UI scale", () => GameSettings.UIScalePercent + " %",
                step => GameSettings.SetUIScalePercent(GameSettings.UIScalePercent + step * 10));
            AddStepperRow("Window transparency", () => Mathf.RoundToInt(GameSettings.WindowBgTransparency * 100f) + " %",
                step => GameSettings.SetWindowBgTransparency(GameSettings.WindowBgTransparency + step * 0.1f));
            AddStepperRow("Sound effects", () => Mathf.RoundToInt(GameSettings.SfxLevel01 * 100f) + " %",
                step => GameSettings.SetSfxLevel01(GameSettings.SfxLevel01 + step * 0.1f));
            AddStepperRow("Music", () => Mathf.RoundToInt(GameSettings.MusicLevel01 * 100f) + " %",
                step => GameSettings.SetMusicLevel01(GameSettings.MusicLevel01 + step * 0.1f));
            // Each toggle row flips the current value on click.
            AddCycleRow("Touch controls", () => OnOff(GameSettings.TouchControlsEnabled),
                () => GameSettings.SetTouchControlsEnabled(!GameSettings.TouchControlsEnabled));
            AddCycleRow("Minimalistic icons", () => OnOff(GameSettings.MinimalisticIconsEnabled),
                () => GameSettings.SetMinimalisticIconsEnabled(!GameSettings.MinimalisticIconsEnabled));
            AddCycleRow("Open toolbox at services", () => OnOff(GameSettings.OpenToolboxOnServiceArea),
                () => GameSettings.SetOpenToolboxOnServiceArea(!GameSettings.OpenToolboxOnServiceArea));
            AddCycleRow("Play tutorial", () => OnOff(GameSettings.PlayTutorialEnabled),
                () => GameSettings.SetPlayTutorialEnabled(!GameSettings.PlayTutorialEnabled));
        }

        private static string OnOff(bool value) => value ? "On" : "Off";

        private GameObject CreateRow(Transform parent, string label)
        {
            var row = new GameObject("Row_" + label, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            // A faint white tint marks each row.
            row.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.04f);
            LayoutElement layout = row.GetComponent<LayoutElement>();
            layout.preferredHeight = RowHeight;
            layout.minHeight = RowHeight;

            TextMeshProUGUI text = ServiceUIHelper.CreateText(row.transform, label, 14, Color.white);
            text.rectTransform.offsetMin = new Vector2(10f, 0f);
            // The label stops 260 pixels short of the right edge, leaving that strip for the
            // buttons.
            text.rectTransform.offsetMax = new Vector2(-260f, 0f);
            return row;
        }

        private Button AddRightButton(GameObject row, string name, float right, float width, Action onClick)
        {
            // The button starts with empty text. Callers write its label afterwards.
            Button button = ServiceUIHelper.CreateButton(row.transform, name, string.Empty, new Vector2(width, RowHeight - 6f), onClick);
            RectTransform rect = button.GetComponent<RectTransform>();
            // Pins the button to the row's right edge, centred vertically. The right argument is
            // the gap between the row's edge and the button's right side.
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-right, 0f);
            return button;
        }

        private void AddCycleRow(string label, Func<string> value, Action onClick)
        {
            GameObject row = CreateRow(_generalContent, label);
            // A single 160-wide button shows the value as its own label. The label changes only
            // when RefreshAll runs, from Open or GameSettings.Changed.
            Button button = AddRightButton(row, "Value", 8f, 160f, onClick);
            TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>(true);
            _refreshers.Add(() => text.text = value());
        }

        private void AddStepperRow(string label, Func<string> value, Action<int> step)
        {
            GameObject row = CreateRow(_generalContent, label);
            // Layout measured from the right edge: plus covers 8–40, the value text covers 44–132
            // (pivot right, 88 wide), and minus covers 136–168. All of it fits inside the
            // 260-pixel strip.
            Button plus = AddRightButton(row, "Plus", 8f, 32f, () => step(1));
            plus.GetComponentInChildren<TextMeshProUGUI>(true).text = "+";
            TextMeshProUGUI valueText = ServiceUIHelper.CreateText(row.transform, string.Empty, 14, Color.white);
            valueText.alignment = TextAlignmentOptions.Center;
            RectTransform valueRect = valueText.rectTransform;
            valueRect.anchorMin = new Vector2(1f, 0f);
            valueRect.anchorMax = new Vector2(1f, 1f);
            valueRect.pivot = new Vector2(1f, 0.5f);
            valueRect.anchoredPosition = new Vector2(-44f, 0f);
            valueRect.sizeDelta = new Vector2(88f, 0f);
            Button minus = AddRightButton(row, "Minus", 136f, 32f, () => step(-1));
            minus.GetComponentInChildren<TextMeshProUGUI>(true).text = "−";
            _refreshers.Add(() => valueText.text = value());
        }

        private void RefreshAll()
        {
            for (int i = 0; i < _refreshers.Count; i++)
                _refreshers[i]();
        }

        private void RebuildControls()
        {
            // Skips the call before Build has created the Controls page.
            if (_controlsContent == null) return;
            // Destroy takes effect at the end of the frame, so the old rows are still children
            // while the new ones are added after them.
            for (int i = _controlsContent.childCount - 1; i >= 0; i--)
                Destroy(_controlsContent.GetChild(i).gameObject);

            foreach (GameKeybindAction action in GameKeybinds.SettingsActions())
            {
                GameKeybindAction captured = action;
                GameObject row = CreateRow(_controlsContent, GameKeybinds.GetActionLabel(action));

                // The gamepad button covers 8–118 from the right edge and the key button covers
                // 126–256. Both stay inside the reserved strip.
                Button pad = AddRightButton(row, "Gamepad", 8f, 110f, () => StartCapture(captured, true));
                pad.GetComponentInChildren<TextMeshProUGUI>(true).text = GameKeybinds.GetGamepadBindingLabel(action);
                // Stick axes are fixed and cannot be rebound.
                pad.interactable = !GameKeybinds.IsGamepadAxisAction(action);

                Button key = AddRightButton(row, "Key", 126f, 130f, () => StartCapture(captured, false));
                key.GetComponentInChildren<TextMeshProUGUI>(true).text = GameKeybinds.GetBindingLabel(action);
            }
        }
    }
}

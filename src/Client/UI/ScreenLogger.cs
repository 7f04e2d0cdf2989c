using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// In-game debug console, toggled with the <see cref="GameKeybindAction.DebugConsole"/> key:
    /// shows the latest log lines and sends typed commands to the server as
    /// <see cref="ConsoleCommandPacket"/>. While its input has focus, <see cref="IsTyping"/> keeps
    /// gameplay shortcuts and window focus changes from reacting to the keys.
    /// </summary>
    public class ScreenLogger : MonoBehaviour
    {
        private const int MaxLines = 200;
        private const int VisibleLines = 18;
        private const int SortingOrder = 990;

        private static ScreenLogger _instance;

        /// <summary>
        /// True while the console's command field has keyboard focus, and for the rest of the frame the
        /// console closed in, so the Escape that closes it does not also reach the game.
        /// </summary>
        public static bool IsTyping => _instance != null && _instance._input != null
            && (_instance._visible && _instance._input.isFocused || _instance._closedFrame == Time.frameCount);

        /// <summary>True while the console is shown (debug drawing follows it).</summary>
        public static bool IsVisible => _instance != null && _instance._visible;

        private readonly Queue<string> _lines = new Queue<string>();
        private GameObject _canvas;
        private TextMeshProUGUI _logText;
        private TMP_InputField _input;
        private bool _visible;
        private bool _dirty;
        private int _closedFrame = -1;

        /// <summary>Created once after the first scene loads and kept for the whole run.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (_instance != null) return;
            var go = new GameObject("ScreenLogger");
            DontDestroyOnLoad(go);
            go.AddComponent<ScreenLogger>();
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            Application.logMessageReceived += OnLogMessage;
        }

        private void OnDestroy()
        {
            if (_instance != this) return;
            Application.logMessageReceived -= OnLogMessage;
            if (_canvas != null)
                ServiceUIHelper.NotifyWindowClosed(_canvas);
            _instance = null;
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (_visible && keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                SetVisible(false);
                return;
            }

            // The console key types into any focused field (including this console's), so it only
            // toggles while nothing is being typed.
            if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.DebugConsole) && !UiInputBlocker.ShouldBlockGameplayShortcuts())
                SetVisible(!_visible);

            if (_visible && _dirty)
                RefreshText();
        }

        private void SetVisible(bool visible)
        {
            if (visible && _canvas == null)
                Build();
            _visible = visible;
            if (_canvas == null) return;

            _canvas.SetActive(visible);
            if (visible)
            {
                RefreshText();
                ServiceUIHelper.NotifyWindowOpened(_canvas);
                _input.text = string.Empty;
                _input.Select();
                _input.ActivateInputField();
            }
            else
            {
                _input.DeactivateInputField();
                _closedFrame = Time.frameCount;
                // The field stays selected otherwise, and a selected field blocks the shortcuts.
                UiInputBlocker.ClearUiFocus();
                ServiceUIHelper.NotifyWindowClosed(_canvas);
            }
        }

        private void Build()
        {
            ServiceUIHelper.EnsureEventSystem();
            _canvas = ServiceUIHelper.CreateCanvas("ScreenLoggerCanvas");
            _canvas.transform.SetParent(transform, false);
            _canvas.GetComponent<Canvas>().sortingOrder = SortingOrder;

            GameObject panel = ServiceUIHelper.CreatePanel(_canvas.transform, "ConsolePanel", Vector2.zero, new Color(0f, 0f, 0f, 0.78f));
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            // Top half of the screen, full width.
            panelRect.anchorMin = new Vector2(0f, 0.55f);
            panelRect.anchorMax = new Vector2(1f, 1f);
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;

            _logText = ServiceUIHelper.CreateText(panel.transform, string.Empty, 13, new Color(0.85f, 0.9f, 0.95f, 1f));
            _logText.alignment = TextAlignmentOptions.BottomLeft;
            _logText.textWrappingMode = TextWrappingModes.Normal;
            _logText.overflowMode = TextOverflowModes.Truncate;
            _logText.rectTransform.offsetMin = new Vector2(10f, 44f);
            _logText.rectTransform.offsetMax = new Vector2(-10f, -6f);

            GameObject inputGo = ServiceUIHelper.CreateInputField(panel.transform, "ConsoleInput", "Command…");
            RectTransform inputRect = inputGo.GetComponent<RectTransform>();
            inputRect.anchorMin = new Vector2(0f, 0f);
            inputRect.anchorMax = new Vector2(1f, 0f);
            inputRect.pivot = new Vector2(0.5f, 0f);
            inputRect.anchoredPosition = new Vector2(0f, 6f);
            inputRect.sizeDelta = new Vector2(-20f, 32f);
            _input = inputGo.GetComponent<TMP_InputField>();
            _input.onSubmit.AddListener(Submit);
        }

        private void Submit(string text)
        {
            string command = text != null ? text.Trim() : string.Empty;
            _input.text = string.Empty;
            // The field keeps focus so several commands can be typed in a row.
            _input.ActivateInputField();
            if (command.Length == 0) return;

            Debug.Log("[ScreenLogger] > " + command);
            NetClient net = NetClient.Instance;
            if (net == null || !net.IsConnected)
            {
                Debug.LogWarning("[ScreenLogger] Not connected; command not sent.");
                return;
            }
            net.Send(NetMsgId.ConsoleCommand, new ConsoleCommandPacket { Command = command });
        }

        private void OnLogMessage(string message, string stackTrace, LogType type)
        {
            // Tags inside a message are shown as written, not read as markup.
            string line = "<noparse>" + (message ?? string.Empty) + "</noparse>";
            switch (type)
            {
                case LogType.Warning:
                    line = "<color=#FFD25A>" + line + "</color>";
                    break;
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert:
                    line = "<color=#FF6A6A>" + line + "</color>";
                    break;
            }

            _lines.Enqueue(line);
            while (_lines.Count > MaxLines)
                _lines.Dequeue();
            _dirty = true;
        }

        private void RefreshText()
        {
            _dirty = false;
            if (_logText == null) return;

            var sb = new StringBuilder();
            int skip = Mathf.Max(0, _lines.Count - VisibleLines);
            int index = 0;
            foreach (string line in _lines)
            {
                if (index++ < skip) continue;
                sb.AppendLine(line);
            }
            _logText.text = sb.ToString();
        }
    }
}

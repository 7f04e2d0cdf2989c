/*
 * A feedback window built on first use and reused after that. Show activates it and reports it to
 * ServiceUIHelper as opened; Hide does the reverse, but only when the window is open. Send trims
 * both fields and refuses an empty message. It then raises a sending flag and disables the button
 * before handing topic, message and the log choice to FeedbackApiClient.Submit, with OnSubmitted
 * as the callback. OnSubmitted lowers the flag and re-enables Send. It then either clears both
 * fields or shows an error.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Networking;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Bug report / feedback window, opened from the game menu: a topic, a message and whether to
    /// attach the client log, sent with <see cref="FeedbackApiClient.Submit"/>.
    /// </summary>
    public class FeedbackUI : MonoBehaviour
    {
        private const float WindowWidth = 560f;
        private const float WindowHeight = 460f;

        private static FeedbackUI _instance;

        /// <summary>
        /// True only when the instance and its canvas both exist and the canvas is active.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvas != null && _instance._canvas.activeSelf;

        private GameObject _canvas;
        private TMP_InputField _topicInput;
        private TMP_InputField _messageInput;
        private Button _logButton;
        private Button _sendButton;
        private TextMeshProUGUI _statusText;
        private bool _includeLog = true;
        private bool _sending;

        /// <summary>
        /// Only the first call builds the window. Later calls reactivate the same canvas, so typed
        /// text and the last status stay. NotifyWindowOpened runs on every call.
        /// </summary>
        public static void Show()
        {
            if (_instance == null)
            {
                var go = new GameObject("FeedbackUI");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<FeedbackUI>();
                _instance.Build();
            }
            _instance._canvas.SetActive(true);
            ServiceUIHelper.NotifyWindowOpened(_instance._canvas);
        }

        public static void Hide()
        {
            // The IsOpen check means closing a window that is already hidden or was never built
            // does nothing and sends no close notice.
            if (!IsOpen) return;
            _instance._canvas.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_instance._canvas);
        }

        private void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        private void Build()
        {
            ServiceUIHelper.EnsureEventSystem();
            _canvas = ServiceUIHelper.CreateCanvas("FeedbackCanvas");
            _canvas.transform.SetParent(transform, false);
            GameObject panel = ServiceUIHelper.CreatePanel(_canvas.transform, "FeedbackPanel",
                new Vector2(WindowWidth, WindowHeight), ServiceUIHelper.PanelColor);
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            ServiceUIHelper.CreateWindowChrome(panel, "FEEDBACK", ServiceUIHelper.AccentColor, Hide);

            // Layout runs from the top. The topic field starts 14 below the title bar and is 34
            // tall. The message area starts 46 below the topic's top edge, a 12 gap, and stops 104
            // above the panel bottom. Its lower edge is 10 above the buttons, which reach 60 + 34
            // = 94.
            float top = ServiceUIHelper.TitleBarHeight + 14f;
            GameObject topic = ServiceUIHelper.CreateInputField(panel.transform, "TopicInput", "Topic");
            ServiceUIHelper.PlaceTop(topic.GetComponent<RectTransform>(), top, 34f, 16f);
            _topicInput = topic.GetComponent<TMP_InputField>();
            _topicInput.characterLimit = 120;

            GameObject message = ServiceUIHelper.CreateInputField(panel.transform, "MessageInput", "What happened? What did you expect?");
            RectTransform messageRect = message.GetComponent<RectTransform>();
            messageRect.anchorMin = Vector2.zero;
            messageRect.anchorMax = Vector2.one;
            messageRect.offsetMin = new Vector2(16f, 104f);
            messageRect.offsetMax = new Vector2(-16f, -(top + 46f));
            _messageInput = message.GetComponent<TMP_InputField>();
            // MultiLineNewline makes Enter insert a line break instead of ending the edit.
            _messageInput.lineType = TMP_InputField.LineType.MultiLineNewline;
            _messageInput.characterLimit = 4000;
            if (_messageInput.textComponent != null)
            {
                _messageInput.textComponent.alignment = TextAlignmentOptions.TopLeft;
                _messageInput.textComponent.textWrappingMode = TextWrappingModes.Normal;
            }
            // The pattern match skips this step when the placeholder is not a TextMeshPro label.
            if (_messageInput.placeholder is TextMeshProUGUI placeholder)
                placeholder.alignment = TextAlignmentOptions.TopLeft;

            // Each press flips the flag and redraws the label. The label is also set once after
            // creation, so it reads "On" from the start.
            _logButton = ServiceUIHelper.CreateButton(panel.transform, "IncludeLogButton", string.Empty, new Vector2(220f, 34f), () =>
            {
                _includeLog = !_includeLog;
                RefreshLogLabel();
            });
            // With anchor (0,0) and pivot x 0, the button's left edge sits 16 in and its bottom 60
            // up. Send uses anchor (1,0) and pivot x 1, so its right edge sits 16 from the panel's
            // right side.
            PlaceBottom(_logButton.GetComponent<RectTransform>(), new Vector2(0f, 0f), new Vector2(16f, 60f));
            RefreshLogLabel();

            _sendButton = ServiceUIHelper.CreateButton(panel.transform, "SendButton", "Send", new Vector2(140f, 34f), Send);
            PlaceBottom(_sendButton.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(-16f, 60f));
            // Multiplying by 0.7 darkens each RGB channel and keeps the accent's alpha; a channel
            // of 1.0 becomes 0.7.
            _sendButton.GetComponent<Image>().color = ServiceUIHelper.AccentColor * new Color(0.7f, 0.7f, 0.7f, 1f);

            _statusText = ServiceUIHelper.CreateText(panel.transform, string.Empty, 14, new Color(0.8f, 0.85f, 0.9f, 1f));
            _statusText.gameObject.name = "Status";
            _statusText.textWrappingMode = TextWrappingModes.Normal;
            RectTransform statusRect = _statusText.rectTransform;
            statusRect.anchorMin = new Vector2(0f, 0f);
            statusRect.anchorMax = new Vector2(1f, 0f);
            statusRect.pivot = new Vector2(0.5f, 0f);
            statusRect.anchoredPosition = new Vector2(0f, 12f);
            // The anchors stretch across the bottom edge, so width −32 leaves a 16 inset on each
            // side. The text is 40 tall and starts 12 above the bottom, below the buttons.
            statusRect.sizeDelta = new Vector2(-32f, 40f);

            _canvas.SetActive(false);
        }

        private void RefreshLogLabel()
        {
            // includeInactive is true, so the label is found even if its object is inactive.
            _logButton.GetComponentInChildren<TextMeshProUGUI>(true).text = "Attach client log: " + (_includeLog ? "On" : "Off");
        }

        private void Send()
        {
            // Ignores a press while a report is in flight, alongside the disabled button.
            if (_sending) return;
            string topic = _topicInput.text != null ? _topicInput.text.Trim() : string.Empty;
            string message = _messageInput.text != null ? _messageInput.text.Trim() : string.Empty;
            // Only the message is required; an empty topic is sent as an empty string.
            if (message.Length == 0)
            {
                _statusText.text = "Please describe the problem first.";
                return;
            }

            _sending = true;
            _sendButton.interactable = false;
            _statusText.text = "Sending…";
            FeedbackApiClient.Submit(topic, message, _includeLog, OnSubmitted);
        }

        private void OnSubmitted(FeedbackApiClient.Result result)
        {
            // Lowered before the checks below, so it also resets when the window is gone.
            _sending = false;
            // The window may have been destroyed while the report was in flight.
            if (this == null || _canvas == null) return;
            _sendButton.interactable = true;
            // A null result counts as a failure. Only success clears the inputs, so a failed
            // report can be sent again unchanged.
            if (result != null && result.Success)
            {
                _statusText.text = result.LogStored ? "Thank you! Your report and log were sent." : "Thank you! Your report was sent.";
                _topicInput.text = string.Empty;
                _messageInput.text = string.Empty;
                return;
            }
            // Shows the error text from the result when there is one, otherwise a generic line.
            _statusText.text = result != null && !string.IsNullOrEmpty(result.Error) ? result.Error : "The report could not be sent.";
        }

        /// <summary>
        /// Sets only anchors, pivot and position. The pivot's y is 0 and its x follows the anchor,
        /// so the rect grows away from that corner; the size set at creation is kept.
        /// </summary>
        private static void PlaceBottom(RectTransform rect, Vector2 anchor, Vector2 position)
        {
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(anchor.x, 0f);
            rect.anchoredPosition = position;
        }
    }
}

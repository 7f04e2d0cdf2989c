/*
 * Keeps at most one modal message on screen, stored in _current. Show first destroys any current
 * dialog, then builds a new canvas that persists across scene loads, with a backdrop, panel, body
 * text and OK button. Both the OK button and the window chrome's close control call Close, which
 * destroys the whole canvas, so nothing is reused between messages.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Modal message box: title, wrapped body text and an OK button. It draws above every window
    /// (a dimmed backdrop takes the clicks behind it); a new message replaces the one shown.
    /// </summary>
    public static class MessageDialog
    {
        /// <summary>Above UIWindowStack's managed band (150–950), so it is never hidden behind a window.</summary>
        private const int ModalSortingOrder = 1000;
        private const float PanelWidth = 460f;
        private const float PanelHeight = 220f;

        /// <summary>
        /// Root canvas of the dialog currently shown, or null when none is shown.
        /// </summary>
        private static GameObject _current;

        public static bool IsOpen => _current != null;

        public static void Show(string title, string body)
        {
            // Replaces rather than stacks: any earlier dialog is destroyed first.
            Close();
            ServiceUIHelper.EnsureEventSystem();

            GameObject canvas = ServiceUIHelper.CreateCanvas("MessageDialogCanvas");
            canvas.GetComponent<Canvas>().sortingOrder = ModalSortingOrder;
            // Survives a scene change so a message shown just before loading is still read.
            Object.DontDestroyOnLoad(canvas);
            _current = canvas;

            GameObject backdrop = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
            backdrop.transform.SetParent(canvas.transform, false);
            // Stretched to all four canvas edges with zero offsets, so it covers the whole screen
            // behind the panel.
            RectTransform backdropRect = backdrop.GetComponent<RectTransform>();
            backdropRect.anchorMin = Vector2.zero;
            backdropRect.anchorMax = Vector2.one;
            backdropRect.offsetMin = Vector2.zero;
            backdropRect.offsetMax = Vector2.zero;
            backdrop.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);

            GameObject panel = ServiceUIHelper.CreatePanel(canvas.transform, "MessagePanel",
                new Vector2(PanelWidth, PanelHeight), ServiceUIHelper.PanelColor);
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            ServiceUIHelper.CreateWindowChrome(panel, title, ServiceUIHelper.AccentColor, Close);

            TextMeshProUGUI bodyText = ServiceUIHelper.CreateText(panel.transform, body, 16, Color.white);
            bodyText.gameObject.name = "Body";
            bodyText.alignment = TextAlignmentOptions.Center;
            bodyText.textWrappingMode = TextWrappingModes.Normal;
            RectTransform bodyRect = bodyText.rectTransform;
            bodyRect.offsetMin = new Vector2(18f, 60f);
            // The body leaves 60 units at the bottom for the 36-high OK button placed 14 units up,
            // which ends at 50.
            bodyRect.offsetMax = new Vector2(-18f, -(ServiceUIHelper.TitleBarHeight + 10f));

            // The caption comes from the localization table; the title and body are shown as
            // given.
            Button ok = ServiceUIHelper.CreateButton(panel.transform, "OkButton", Loc.Get("common.accept"),
                new Vector2(140f, 36f), Close);
            RectTransform okRect = ok.GetComponent<RectTransform>();
            okRect.anchorMin = new Vector2(0.5f, 0f);
            okRect.anchorMax = new Vector2(0.5f, 0f);
            okRect.pivot = new Vector2(0.5f, 0f);
            okRect.anchoredPosition = new Vector2(0f, 14f);
            ok.GetComponent<Image>().color = ServiceUIHelper.AccentColor * new Color(0.7f, 0.7f, 0.7f, 1f);

            // Every message is also written to the Unity log.
            Debug.Log($"[MessageDialog] {title}: {body}");
        }

        public static void Close()
        {
            // Does nothing when no dialog is shown, which lets Show call it every time.
            if (_current == null) return;
            Object.Destroy(_current);
            // Cleared at once even though Unity destroys the object at the end of the frame, so
            // IsOpen turns false immediately.
            _current = null;
        }
    }
}

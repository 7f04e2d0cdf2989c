/*
 * Builds a single pause-menu canvas on first access to Instance and keeps it across scene loads,
 * hidden until asked for. Update toggles it with the OpenMenu key, and ShowCentered and Hide
 * report each open and close to ServiceUIHelper. Each button hides the menu before opening its
 * target, so the menu never stays open behind another window. The static properties only read the
 * instance: they return false or null until Instance has been read once.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Auth;
using VelteDor.Client.Core;
using VelteDor.Client.UI.Tutorial;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// In-game (pause) menu, opened from the toolbox's Menu item or the
    /// <see cref="GameKeybindAction.OpenMenu"/> key: Location Book, My Ship, Settings, Feedback,
    /// Restart tutorial, Log out and (on desktop) Quit. The tutorial flashes its Location Book button through
    /// <see cref="LocationBookFlashGraphic"/> / <see cref="LocationBookButtonRect"/>.
    /// </summary>
    public class GameMenuUI : MonoBehaviour
    {
        private const float PanelWidth = 300f;
        private const float ButtonHeight = 40f;
        private const float ButtonGap = 8f;

        /// <summary>
        /// Set only by the Instance getter and cleared in OnDestroy, so the next Instance read
        /// after destruction builds a fresh menu.
        /// </summary>
        private static GameMenuUI _instance;

        /// <summary>Reading it creates the menu (hidden) on first use.</summary>
        public static GameMenuUI Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("GameMenuUI");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<GameMenuUI>();
                    _instance.Build();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Unlike Instance, this never creates the menu, so polling it before first use just
        /// returns false.
        /// </summary>
        public static bool IsMenuOpen => _instance != null && _instance._canvas != null && _instance._canvas.activeSelf;

        /// <summary>The Location Book button's background, for the tutorial's flash.</summary>
        public static Graphic LocationBookFlashGraphic => _instance != null ? _instance._locationBookGraphic : null;

        public static RectTransform LocationBookButtonRect => _instance != null ? _instance._locationBookRect : null;

        private GameObject _canvas;
        private RectTransform _panelRect;
        private Graphic _locationBookGraphic;
        private RectTransform _locationBookRect;

        /// <summary>Opens the menu in the middle of the screen.</summary>
        public static void ShowCentered()
        {
            GameMenuUI menu = Instance;
            // Recentred on every show, so a panel moved during an earlier opening still reopens in
            // the middle.
            menu._panelRect.anchoredPosition = Vector2.zero;
            menu._canvas.SetActive(true);
            ServiceUIHelper.NotifyWindowOpened(menu._canvas);
        }

        public static void Hide()
        {
            // Returns early when the menu is absent or hidden, so Hide never creates the menu and
            // never reports a close for a window that was not open.
            if (!IsMenuOpen) return;
            _instance._canvas.SetActive(false);
            ServiceUIHelper.NotifyWindowClosed(_instance._canvas);
        }

        /// <summary>Closes the menu and puts it back in the middle for the next session.</summary>
        public static void ResetForSession()
        {
            Hide();
            if (_instance != null && _instance._panelRect != null)
                _instance._panelRect.anchoredPosition = Vector2.zero;
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static field, so destroying a stray extra
            // component leaves the live menu in place.
            if (_instance == this)
                _instance = null;
        }

        private void Update()
        {
            if (!GameKeybinds.WasPressedThisFrame(GameKeybindAction.OpenMenu)) return;
            // The key is ignored while gameplay shortcuts are blocked or outside an active
            // session, so the menu cannot open from the login screen.
            if (UiInputBlocker.ShouldBlockGameplayShortcuts() || !ShipHudVisibility.IsSessionActive()) return;

            if (IsMenuOpen)
                Hide();
            else
                ShowCentered();
        }

        private void Build()
        {
            ServiceUIHelper.EnsureEventSystem();
            _canvas = ServiceUIHelper.CreateCanvas("GameMenuCanvas");
            // Parented to the DontDestroyOnLoad object, so the canvas survives scene changes along
            // with it.
            _canvas.transform.SetParent(transform, false);

            bool showQuit = DesktopAppUtility.ShowQuitButton;
            // This count must match the AddButton calls below; with 7 buttons the panel is
            // TitleBarHeight + 16 + 7 × 48 + 8 = TitleBarHeight + 360 tall, and with 6 it is
            // TitleBarHeight + 312.
            int buttonCount = showQuit ? 7 : 6;
            float height = ServiceUIHelper.TitleBarHeight + 16f + buttonCount * (ButtonHeight + ButtonGap) + 8f;
            GameObject panel = ServiceUIHelper.CreatePanel(_canvas.transform, "GameMenuPanel",
                new Vector2(PanelWidth, height), ServiceUIHelper.PanelColor);
            _panelRect = panel.GetComponent<RectTransform>();
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            ServiceUIHelper.CreateWindowChrome(panel, "MENU", ServiceUIHelper.AccentColor, Hide);

            int index = 0;
            // index++ moves each button one slot down; Quit, being the last, uses index without
            // incrementing it.
            Button book = AddButton(panel.transform, index++, "LocationBookButton", "Location Book", OpenLocationBook);
            _locationBookGraphic = book.targetGraphic;
            _locationBookRect = book.GetComponent<RectTransform>();
            AddButton(panel.transform, index++, "MyShipButton", "My Ship", () => OpenWindow(MyShipUI.Show));
            AddButton(panel.transform, index++, "SettingsButton", "Settings", () => OpenWindow(GameSettingsUI.Show));
            AddButton(panel.transform, index++, "FeedbackButton", "Feedback", () => OpenWindow(FeedbackUI.Show));
            AddButton(panel.transform, index++, "RestartTutorialButton", "Restart tutorial", () => OpenWindow(TutorialRestart.StartFromBeginning));
            AddButton(panel.transform, index++, "LogoutButton", "Log out", () =>
            {
                Hide();
                GameSessionDisconnect.DisconnectToLogin();
            });
            if (showQuit)
                AddButton(panel.transform, index, "QuitButton", "Quit", GameSessionDisconnect.QuitToDesktop);

            // Built hidden, so reading Instance never shows the menu by itself.
            _canvas.SetActive(false);
        }

        private static Button AddButton(Transform panel, int index, string name, string label, Action onClick)
        {
            // Buttons are 268 wide, leaving a 16-pixel margin on each side of the 300-wide panel.
            Button button = ServiceUIHelper.CreateButton(panel, name, label, new Vector2(PanelWidth - 32f, ButtonHeight), onClick);
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // Anchored at top centre: slot 2 sits at −(TitleBarHeight + 16 + 96), with an 8-pixel
            // gap below each 40-pixel button.
            rect.anchoredPosition = new Vector2(0f, -(ServiceUIHelper.TitleBarHeight + 16f + index * (ButtonHeight + ButtonGap)));
            button.GetComponentInChildren<TextMeshProUGUI>(true).fontSize = 16;
            return button;
        }

        private static void OpenLocationBook()
        {
            Hide();
            LocationBook.Show();
            // The tutorial is told only after the book is shown, and only for this menu path.
            TutorialManager.NotifyLocationBookOpenedFromMenu();
        }

        private static void OpenWindow(Action show)
        {
            Hide();
            show();
        }
    }
}

using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// "My Ship" window, opened from the game menu. Only the window frame (title and close) is
    /// built here; nothing in the project yet says what it lists.
    /// </summary>
    public class MyShipUI : MonoBehaviour
    {
        private const float WindowWidth = 520f;
        private const float WindowHeight = 480f;

        private static MyShipUI _instance;

        public static bool IsOpen => _instance != null && _instance._canvas != null && _instance._canvas.activeSelf;

        private GameObject _canvas;

        public static void Show()
        {
            if (_instance == null)
            {
                var go = new GameObject("MyShipUI");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<MyShipUI>();
                _instance.Build();
            }
            _instance._canvas.SetActive(true);
            ServiceUIHelper.NotifyWindowOpened(_instance._canvas);
        }

        public static void Hide()
        {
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
            _canvas = ServiceUIHelper.CreateCanvas("MyShipCanvas");
            _canvas.transform.SetParent(transform, false);
            GameObject panel = ServiceUIHelper.CreatePanel(_canvas.transform, "MyShipPanel",
                new Vector2(WindowWidth, WindowHeight), ServiceUIHelper.PanelColor);
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = ServiceUIHelper.PanelOutline;
            outline.effectDistance = new Vector2(2f, -2f);
            ServiceUIHelper.CreateWindowChrome(panel, "MY SHIP", ServiceUIHelper.AccentColor, Hide);
            _canvas.SetActive(false);
        }
    }
}

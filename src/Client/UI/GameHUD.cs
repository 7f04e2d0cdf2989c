using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Core;
using VelteDor.Client.UI.Tutorial;
using UnityEngine.SceneManagement;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Main HUD that owns all in-game overlay UI: the toolbox button/panel and
    /// alert text. Architectural rule of thumb: «it lives over the game world, HUD
    /// owns it». The action bar lives here too — a sibling of the toolbox under
    /// the HUD canvas, intentionally not nested in it (ADR-013 RG-CL-14).
    /// </summary>
    public class GameHUD : MonoBehaviour
    {
        /// <summary>
        /// Filled by the Instance getter or by Awake; a second component destroys itself in Awake.
        /// </summary>
        private static GameHUD _instance;

        // Guards the one-time SceneManager subscription made at startup.
        private static bool _sceneHooked;

        [Header("Settings")]
        [SerializeField] private Color warningColor = new Color(1f, 0.2f, 0.2f, 1f);
        /// <summary>
        /// Multiplies Time.time inside the sine; abs(sin) repeats every π/blinkSpeed seconds, about
        /// 1.57 s at 2.
        /// </summary>
        [SerializeField] private float blinkSpeed = 2f;

        private Canvas _canvas;
        private TextMeshProUGUI _alertText;
        private bool _isAlertActive;

        public static GameHUD Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("GameHUD");
                    _instance = go.AddComponent<GameHUD>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        private static bool IsLoginScene(Scene scene)
        {
            // Any scene whose name contains "login", in any letter case, is treated as the login
            // screen.
            return scene.IsValid() && scene.name.IndexOf("Login", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void BootstrapSceneHooks()
        {
            if (_sceneHooked)
            {
                return;
            }
            _sceneHooked = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The sceneLoaded event may fire before this hook is in place, so the current scene is
            // applied directly as well.
            ApplyScene(SceneManager.GetActiveScene());
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ApplyScene(scene);
        }

        private static void ApplyScene(Scene scene)
        {
            // Does not create the HUD; until something calls Instance, scene changes are ignored.
            if (_instance == null) return;
            if (IsLoginScene(scene))
            {
                ToolboxMenuUI.DestroyInstance();
                _instance.SetHudCanvasVisible(false);
                _instance.HideAlert();
                return;
            }
            // In a non-login scene this still leaves the canvas hidden until a session is active.
            _instance.EnsureGameplayHud();
            _instance.ApplyUserHiddenVisibility(ShipHudVisibility.IsUserHidden);
        }

        private void Awake()
        {
            // Only the duplicate component is destroyed, not its GameObject.
            if (_instance != null && _instance != this) { Destroy(this); return; }
            _instance = this;
            ScriptManager.ReportInitialization("GameHUD", "1.0", "UI", "Heads-up display with alerts and toolbox");
            // Actual HUD canvas construction waits until a ship session exists (login vs
            // in-game scene), so login and gameplay never share fixed top-strip layout.
        }

        /// <summary>Create HUD canvas and all gameplay overlays once ship/session data exists.</summary>
        public void EnsureGameplayHud()
        {
            if (IsLoginScene(SceneManager.GetActiveScene()))
            {
                SetHudCanvasVisible(false);
                ToolboxMenuUI.DestroyInstance();
                return;
            }
            if (!ShipHudVisibility.IsSessionActive())
            {
                SetHudCanvasVisible(false);
                return;
            }
            // Called again on every EnsureGameplayHud call during a session, including from
            // ApplyUserHiddenVisibility.
            DesktopAppUtility.ResetForNewSession();
            BuildUI();
            ServiceUIHelper.EnsureEventSystem();
            SetHudCanvasVisible(true);
            // Built after BuildUI, so _canvas is set before the toolbox and action bar attach to
            // it.
            ToolboxMenuUI.CreateOnCanvas(_canvas.transform);
            ActionBarUI.EnsureExists(_canvas.transform);
            ActionBarUI.Instance?.ReloadFromStorage();
            TutorialManager.EnsureExists();
        }

        /// <summary>Legacy name: ensures full game HUD + toolbox after login/session.</summary>
        public void EnsureToolbox()
        {
            EnsureGameplayHud();
        }

        /// <summary>Return layout parent for secondary overlays during gameplay.</summary>
        public Transform GetHudCanvasTransform()
        {
            // Builds the canvas even outside a session; it still stays hidden until
            // SetHudCanvasVisible is called.
            BuildUI();
            return _canvas != null ? _canvas.transform : null;
        }

        /// <summary>Tear down gameplay overlays on logout and hide HUD backdrop (Slice-3).</summary>
        public static void HideForLogin()
        {
            ToolboxMenuUI.DestroyInstance();
            // Unlike ApplyScene, this also tears down the action bar and tutorial.
            ActionBarUI.DestroyInstance();
            TutorialManager.DestroyInstance();
            if (_instance != null)
            {
                _instance.SetHudCanvasVisible(false);
                _instance.HideAlert();
            }
        }

        /// <summary>Show action bar / quick bar only when eye HUD is open during gameplay.</summary>
        public void ApplyUserHiddenVisibility(bool userHidden)
        {
            if (IsLoginScene(SceneManager.GetActiveScene()))
            {
                return;
            }
            if (!ShipHudVisibility.IsSessionActive())
            {
                SetHudCanvasVisible(false);
                return;
            }
            EnsureGameplayHud();
            // EnsureGameplayHud above has just built _canvas, since a session is active here.
            ShipHudVisibility.ApplyRenderVisible(_canvas.gameObject, !userHidden);
            if (!userHidden)
            {
                ActionBarUI.Instance?.ReloadFromStorage();
            }
        }

        private void SetHudCanvasVisible(bool visible)
        {
            if (_canvas != null)
            {
                _canvas.gameObject.SetActive(visible);
            }
        }

        private void Update()
        {
            if (GameKeybinds.WasPressedThisFrame(GameKeybindAction.ToggleHideGui) && ShipHudVisibility.IsSessionActive())
                ShipHudVisibility.ToggleUserHidden();

            // Blink the alert with a sine wave (visible only while active).
            if (_isAlertActive && _alertText != null)
            {
                // Alpha stays between 0 and 1 and reaches 0 twice per period of sin.
                float alpha = Mathf.Abs(Mathf.Sin(Time.time * blinkSpeed));
                _alertText.color = new Color(warningColor.r, warningColor.g, warningColor.b, alpha);
            }
        }

        /// <summary>
        /// Build the HUD canvas (lazy, idempotent). The toolbox is added separately via
        /// <see cref="EnsureToolbox"/> only after the player logs in.
        /// </summary>
        private void BuildUI()
        {
            ServiceUIHelper.EnsureEventSystem();
            // The event system check runs before this early return, so it happens on every call.
            if (_canvas != null) return;

            var canvasGo = new GameObject("GameHUDCanvas");
            // Unlike SetParent(x, false) elsewhere, this keeps world values; a Screen Space
            // Overlay canvas overrides them anyway.
            canvasGo.transform.SetParent(transform);

            _canvas = canvasGo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 90;  // just below the chat (95), above most other UI

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            HudIconMetrics.ConfigureHudCanvasScaler(scaler, false);
            canvasGo.AddComponent<GraphicRaycaster>();

            // Alert text placed below the top-right system strip (which reserves y≈0..-82).
            var alertGo = new GameObject("AlertText");
            alertGo.transform.SetParent(canvasGo.transform, false);
            var alertRect = alertGo.AddComponent<RectTransform>();
            alertRect.anchorMin = new Vector2(0, 1);
            alertRect.anchorMax = new Vector2(1, 1);
            alertRect.pivot = new Vector2(0.5f, 1);
            // Its 100 px height starts 100 px below the top, clear of the strip that ends near
            // -82.
            alertRect.anchoredPosition = new Vector2(0, -100f);
            alertRect.sizeDelta = new Vector2(0, 100f);
            _alertText = alertGo.AddComponent<TextMeshProUGUI>();
            _alertText.font = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
            _alertText.alignment = TextAlignmentOptions.Center;
            _alertText.fontSize = 48;
            _alertText.color = warningColor;
            _alertText.text = "";
            _alertText.raycastTarget = false;
        }

        /// <summary>Display the active warning (blinking red).</summary>
        public void ShowAlert(string message)
        {
            // Alerts are dropped on the login screen, and do nothing before the canvas is built.
            if (IsLoginScene(SceneManager.GetActiveScene()))
            {
                return;
            }
            if (_alertText != null)
            {
                _alertText.text = message;
                _alertText.gameObject.SetActive(true);
                _isAlertActive = true;
            }
        }

        public void HideAlert()
        {
            if (_alertText != null)
            {
                _alertText.text = "";
                _alertText.gameObject.SetActive(false);
                _isAlertActive = false;
            }
        }
    }
}

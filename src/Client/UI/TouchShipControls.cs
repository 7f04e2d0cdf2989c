/*
 * Builds one persistent overlay with two virtual sticks and exposes their values through static
 * getters. A hook that runs before the first scene loads, plus a sceneLoaded subscription, sends
 * each scene to TryBootstrapForScene. Scenes whose names contain "Login" only refresh HUD
 * visibility. Other scenes run EnsureReady, which either creates this component (Awake builds the
 * UI) or rebuilds and re-shows the existing one. Each stick's TouchDragStick calls SetRoll or
 * SetSteering, which apply a deadzone and store the axes read by GetRollAxis and GetSteeringAxes.
 * ApplyVisibility runs on settings changes and on request; when the overlay is hidden it also
 * zeroes the stored axes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.EnhancedTouch;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Mobile-style ship input: left stick = roll (left/right), right stick = steering (left/right/up/down).
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class TouchShipControls : MonoBehaviour
    {
        public static TouchShipControls Instance { get; private set; }
        private void Awake()
        {
            // A duplicate is destroyed before it builds UI or subscribes, and its OnDestroy leaves
            // Instance alone because Instance is not that duplicate.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            // The flag is static, so EnhancedTouchSupport.Enable runs once per run even if the
            // instance is recreated.
            if (!_enhancedTouchEnabled)
            {
                _enhancedTouchEnabled = true;
                EnhancedTouchSupport.Enable();
            }

            ServiceUIHelper.EnsureEventSystem();
            // If the sprites fail to load, BuildUi returns early and _uiBuilt stays false, so
            // IsActive reports false until EnsureExists retries.
            BuildUi();
            // The subscription is removed in OnDestroy; otherwise the static event would keep
            // calling a destroyed instance.
            GameSettings.Changed += OnSettingsChanged;
            ApplyVisibility();
        }

        private void OnDestroy()
        {
            GameSettings.Changed -= OnSettingsChanged;
            if (Instance == this)
                Instance = null;
        }

        private void OnSettingsChanged()
        {
            ApplyVisibility();
        }

        #region API

        public static bool IsActive =>
            GameSettings.TouchControlsEnabled && Instance != null && Instance._uiBuilt;

        /// <summary>
        /// Reports zero whenever inactive, so callers can poll every frame without checking
        /// IsActive themselves.
        /// </summary>
        public static void GetRollAxis(out float horizontal)
        {
            horizontal = 0f;
            if (!IsActive)
                return;
            horizontal = Instance._rollH;
        }

        public static void GetSteeringAxes(out float horizontal, out float vertical)
        {
            horizontal = vertical = 0f;
            if (!IsActive)
                return;
            horizontal = Instance._steerH;
            vertical = Instance._steerV;
        }

        /// <summary>
        /// With the default deadzone of 0.12, stored values below 0.12 are already zero, and a
        /// value of exactly 0.12 passes the deadzone but still fails this strict greater-than test.
        /// </summary>
        public static bool HasDeflectedStickInput(float threshold = 0.12f)
        {
            if (!IsActive)
                return false;

            GetRollAxis(out float roll);
            GetSteeringAxes(out float steerH, out float steerV);
            return Mathf.Abs(roll) > threshold || Mathf.Abs(steerH) > threshold || Mathf.Abs(steerV) > threshold;
        }

        public static void RefreshVisibility()
        {
            Instance?.ApplyVisibility();
        }
        #endregion

        #region Bootstrap
        /// <summary>
        /// _sceneHooked prevents a second sceneLoaded subscription. The scene active at startup is
        /// also tried directly, and repeated calls only reuse Instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void BootstrapOnLoad()
        {
            if (!_sceneHooked)
            {
                _sceneHooked = true;
                SceneManager.sceneLoaded += OnSceneLoaded;
            }

            TryBootstrapForScene(SceneManager.GetActiveScene());
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryBootstrapForScene(scene);
        }

        private static bool IsGameplayScene(Scene scene)
        {
            // Any valid scene whose name lacks "Login" in any letter case counts as gameplay;
            // "LoginMenu" and "login" are both excluded.
            return scene.IsValid()
                && scene.name.IndexOf("Login", System.StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static void TryBootstrapForScene(Scene scene)
        {
            if (!IsGameplayScene(scene))
            {
                ShipHudVisibility.Refresh();
                return;
            }

            EnsureReady();
            ShipHudVisibility.Refresh();
        }

        public static void EnsureReady()
        {
            ServiceUIHelper.EnsureEventSystem();
            TouchThrustHud.EnsureExists();
            ShipSpeedHud.EnsureExists();
            EnsureExists();
        }

        public static void EnsureExists()
        {
            // Without sprites, nothing is created and an existing instance is neither rebuilt nor
            // re-shown.
            if (!TouchControlSprites.TryLoad())
                return;

            if (Instance != null)
            {
                if (!Instance._uiBuilt)
                    Instance.BuildUi();
                Instance.ApplyVisibility();
                return;
            }

            // AddComponent runs Awake immediately, so Instance and the UI are set before this
            // method returns.
            var go = new GameObject("TouchShipControls");
            go.AddComponent<TouchShipControls>();
            DontDestroyOnLoad(go);
        }
        #endregion

        #region UI

        private void BuildUi()
        {
            if (_uiBuilt)
                return;

            if (!TouchControlSprites.TryLoad())
                return;

            var outer = TouchControlSprites.Outer;
            var inner = TouchControlSprites.Inner;

            var canvasGo = new GameObject("TouchShipControlsCanvas");
            // Parenting the canvas to this object makes it survive scene loads and be destroyed
            // along with the object.
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = canvasSortOrder;
            canvas.overrideSorting = true;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scaling is relative to 1920x1080, blending width and height equally, so every size
            // below is in those reference units.
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            _canvasGroup = canvasGo.AddComponent<CanvasGroup>();

            // With the defaults, 36 + 200 × 0.5 = 136. The roll stick's pivot is its bottom-left
            // corner, so that corner sits at (136, 136) from the screen's bottom-left. The steer
            // stick mirrors this, with its bottom-right corner at (-136, 136) from the
            // bottom-right.
            float half = screenMargin + joystickSize * 0.5f;
            BuildJoystick(canvasGo.transform, "RollStick",
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(half, half),
                outer, inner, SetRoll);

            BuildJoystick(canvasGo.transform, "SteerStick",
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-half, half),
                outer, inner, SetSteering);

            // Set before ApplyVisibility so IsActive can become true once the canvas is shown.
            _uiBuilt = true;
            ApplyVisibility();
        }

        /// <summary>
        /// Although static, this reads layout fields through Instance, so it relies on Instance
        /// already being set, as it is when BuildUi runs.
        /// </summary>
        private static void BuildJoystick(
            Transform parent,
            string name,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
            Vector2 anchoredPosition,
            Sprite outerSprite,
            Sprite innerSprite,
            System.Action<float, float> onChanged)
        {
            var root = new GameObject(name, typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var rootRt = root.GetComponent<RectTransform>();
            rootRt.anchorMin = anchorMin;
            rootRt.anchorMax = anchorMax;
            rootRt.pivot = pivot;
            rootRt.anchoredPosition = anchoredPosition;
            rootRt.sizeDelta = new Vector2(Instance.joystickSize, Instance.joystickSize);

            // Visual base
            var bg = new GameObject("Background", typeof(RectTransform), typeof(Image));
            bg.transform.SetParent(root.transform, false);
            var bgRt = bg.GetComponent<RectTransform>();
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;
            var bgImage = bg.GetComponent<Image>();
            bgImage.sprite = outerSprite;
            bgImage.color = Color.white;
            // The background receives the pointer events; the knob below is not a raycast target,
            // so touches landing on the knob still reach the background.
            bgImage.raycastTarget = true;
            bgImage.preserveAspect = true;

            var knob = new GameObject("Knob", typeof(RectTransform), typeof(Image));
            knob.transform.SetParent(bg.transform, false);
            var knobRt = knob.GetComponent<RectTransform>();
            knobRt.anchorMin = new Vector2(0.5f, 0.5f);
            knobRt.anchorMax = new Vector2(0.5f, 0.5f);
            knobRt.pivot = new Vector2(0.5f, 0.5f);
            knobRt.sizeDelta = new Vector2(Instance.knobRadius * 2f, Instance.knobRadius * 2f);
            var knobImage = knob.GetComponent<Image>();
            knobImage.sprite = innerSprite;
            knobImage.color = Color.white;
            knobImage.raycastTarget = false;
            knobImage.preserveAspect = true;

            var stick = bg.AddComponent<TouchDragStick>();
            // The knob radius doubles as the maximum travel, so full deflection moves the knob's
            // center 72 units, and that distance reads as ±1.
            stick.Configure(bgRt, knobRt, Instance.knobRadius, onChanged);
        }
        #endregion

        #region State

        private void ApplyVisibility()
        {
            if (_canvasGroup == null)
                return;

            // Hiding for inspection applies only on a mobile platform or a mobile browser, and
            // only while the active ship camera is in inspection mode.
            bool hideForInspection = ShouldHideTouchControlsForInspection();
            bool show = GameSettings.TouchControlsEnabled
                        && !hideForInspection
                        && ShipHudVisibility.ShouldRender();

            _canvasGroup.alpha = show ? 1f : 0f;
            _canvasGroup.interactable = show;
            _canvasGroup.blocksRaycasts = show;

            // Zeroing here means no axis value lingers while the overlay is hidden and not
            // receiving input.
            if (!show)
                _rollH = _steerH = _steerV = 0f;
        }

        private static bool ShouldHideTouchControlsForInspection()
        {
            if (!Application.isMobilePlatform && !MobileWebDetector.IsMobileBrowser())
                return false;

            var ship = ShipCamera.Active;
            return ship != null && ship.IsInspectionMode;
        }

        private void SetRoll(float h, float v)
        {
            // Roll uses only the horizontal value; v is ignored.
            ApplyDeadzone(ref h);
            _rollH = Mathf.Clamp(h, -1f, 1f);
        }

        private void SetSteering(float h, float v)
        {
            ApplyDeadzone(ref h, ref v);
            _steerH = Mathf.Clamp(h, -1f, 1f);
            _steerV = Mathf.Clamp(v, -1f, 1f);
        }
        private void ApplyDeadzone(ref float h)
        {
            // The deadzone is in normalized units. With 0.12 and a 72-unit radius, displacements
            // under about 8.6 units read as zero. Values above it are not rescaled, so output
            // jumps from 0 to about 0.12.
            if (Mathf.Abs(h) < deadzone)
                h = 0f;
        }

        /// <summary>
        /// Each axis is tested on its own, so (0.05, 0.5) becomes (0, 0.5) rather than both axes
        /// being zeroed.
        /// </summary>
        private void ApplyDeadzone(ref float h, ref float v)
        {
            if (Mathf.Abs(h) < deadzone) h = 0f;
            if (Mathf.Abs(v) < deadzone) v = 0f;
        }
        #endregion

        #region Layout settings

        /// <summary>
        /// Sizes are in the canvas scaler's reference units.
        /// </summary>
        [SerializeField] private float joystickSize = 200f;
        [SerializeField] private float knobRadius = 72f;
        [SerializeField] private float screenMargin = 36f;
        [SerializeField] private float deadzone = 0.12f;
        [SerializeField] private int canvasSortOrder = 85;

        private float _rollH;
        private float _steerH;
        private float _steerV;
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// These flags are static, so they persist across instances for the whole run.
        /// </summary>
        private static bool _enhancedTouchEnabled;
        private bool _uiBuilt;
        private static bool _sceneHooked;
        #endregion
    }
}

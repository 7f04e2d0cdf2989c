/*
 * Start builds the whole sign-in screen in one pass: an AuthManager, an AuthUIController and a
 * screen-space canvas whose children are the background, four centred panels, the language bar,
 * the version label, the verification modal and the loading overlay, in that sibling order, so
 * later ones draw on top. The helpers below build each widget from RectTransforms placed relative
 * to the top centre of their parent. Helpers that take a key record it through Localize, and
 * OnLanguageLoaded replays those keys. The last step hands every built reference to the controller
 * through Assign, so each string there must match a private field name of AuthUIController.
 */
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// Builds the Login scene's UI in code: the AuthCanvas with its panels, the AuthManager and the
    /// AuthUIController, whose serialized fields it fills with what it built. AuthSceneSetup adds it
    /// and writes serverUrl by reflection right after AddComponent, so the build runs in Start,
    /// when that value is in place. Its own texts come from the localization files by key and are
    /// set again each time a language loads.
    /// </summary>
    public class AuthUIBuilder : MonoBehaviour
    {
        /// <summary>
        /// Sign-in address given by AuthSceneSetup. It is turned into the auth WebSocket address the
        /// way a typed server address is (http becomes ws, a missing path becomes /ws).
        /// </summary>
        [SerializeField] private string serverUrl = string.Empty;

        /// <summary>
        /// Shared palette. PanelColor's alpha of 0.92 lets a little of the background show through
        /// the panels.
        /// </summary>
        private static readonly Color BackgroundColor = new Color(0.02f, 0.05f, 0.09f, 1f);
        private static readonly Color PanelColor = new Color(0.04f, 0.10f, 0.16f, 0.92f);
        private static readonly Color FieldColor = new Color(0.07f, 0.09f, 0.12f, 1f);
        private static readonly Color AccentColor = new Color(0f, 0.74f, 0.83f, 1f);
        private static readonly Color SecondaryColor = new Color(0.18f, 0.24f, 0.30f, 1f);
        private static readonly Color ErrorColor = new Color(1f, 0.45f, 0.40f, 1f);
        private static readonly Color DimTextColor = new Color(1f, 1f, 1f, 0.65f);
        /// <summary>
        /// Rows are 440 wide inside 520-wide panels, which leaves a 40-pixel margin on each side:
        /// (520 - 440) / 2 = 40.
        /// </summary>
        private static readonly Vector2 PanelSize = new Vector2(520f, 560f);
        private static readonly Vector2 FieldSize = new Vector2(440f, 48f);

        /// <summary>Each built text with its localization key, set again whenever a language loads.</summary>
        private readonly List<KeyValuePair<TMP_Text, string>> _localizedTexts = new List<KeyValuePair<TMP_Text, string>>();

        private void Start()
        {
            // uGUI buttons and input fields only get pointer and keyboard input through an
            // EventSystem, so this runs before any widget exists.
            ServiceUIHelper.EnsureEventSystem();
            // Subscribed before the first Localize call. OnDestroy removes the handler again.
            LocalizationManager.LanguageLoaded += OnLanguageLoaded;

            var authManager = new GameObject("AuthManager").AddComponent<AuthManager>();
            // An empty serverUrl skips normalization entirely. A failed normalization only logs a
            // warning, and AuthManager's own serverUrl stays in place.
            if (!string.IsNullOrEmpty(serverUrl))
            {
                if (GameServerCatalog.TryNormalizeAddress(serverUrl, out string authUrl, out string error))
                    Assign(authManager, "serverUrl", authUrl);
                else
                    Debug.LogWarning($"[AuthUIBuilder] Server URL '{serverUrl}' is not usable ({error}); AuthManager keeps its own.");
            }
            // The controller gets its AuthManager reference before any UI exists. The UI
            // references are assigned at the end of Start.
            var controller = new GameObject("AuthUIController").AddComponent<AuthUIController>();
            Assign(controller, "authManager", authManager);

            var canvasGo = new GameObject("AuthCanvas", typeof(RectTransform));
            var canvas = canvasGo.AddComponent<Canvas>();
            // Overlay mode needs no camera. The canvas draws over everything the scene renders.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scaling blends width and height in log space. On a 3840x1080 screen the width factor
            // is 2 and the height factor is 1, and with a match of 0.5 the scale is 2^0.5 ≈ 1.41.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // Without the raycaster, clicks and taps never reach the buttons, toggles or inputs on
            // this canvas.
            canvasGo.AddComponent<GraphicRaycaster>();
            Transform root = canvasGo.transform;

            // Background stays first so everything else draws over it.
            Stretch(NewRect("Background", root)).gameObject.AddComponent<Image>().color = BackgroundColor;

            // Username panel with the saved-session cards.
            var usernamePanel = Panel("UsernamePanel", root, PanelSize);
            // y is the distance from the panel's top edge down to the widget's top edge, because
            // Row pivots widgets at their top centre.
            Label("Title", usernamePanel, 0f, 24f, new Vector2(440f, 40f), "auth.title", 30f, Color.white);
            var usernameInput = Input("UsernameInput", usernamePanel, 84f, "auth.username_placeholder", TMP_InputField.ContentType.Standard);
            // An empty key leaves this label to the controller. It is not recorded for
            // relocalization, so later language loads never overwrite the controller's error text.
            var usernameError = Label("UsernameError", usernamePanel, 0f, 136f, new Vector2(440f, 28f), string.Empty, 18f, ErrorColor);
            var continueButton = MakeButton("ContinueButton", usernamePanel, 0f, 168f, FieldSize, "auth.continue", AccentColor);
            Label("SavedPilotsLabel", usernamePanel, 0f, 236f, new Vector2(440f, 28f), "auth.saved_pilots", 18f, DimTextColor);
            // Three saved-session slots. Index i of each array belongs to the same card because
            // both are filled in the same loop pass.
            var quickLoginButtons = new Button[3];
            var removeSessionButtons = new Button[3];
            // Resources.Load returns null when no sprite exists at this path. In that case the
            // cards and the controller's default-avatar field get null.
            var avatar = Resources.Load<Sprite>("UI/default_profile_avatar");
            for (int i = 0; i < quickLoginButtons.Length; i++)
            {
                // The cards sit at y = 270, 340 and 410. Each card is 60 high, which leaves a
                // 10-pixel gap, and the last one ends at 470, inside the 560-high panel.
                float y = 270f + i * 70f;
                quickLoginButtons[i] = QuickLoginCard("QuickLoginCard" + i, usernamePanel, y, avatar);
                // The 48-pixel square button is centred 200 to the right, so it spans 176..224.
                // The card spans -220..160, so the gap between them is 16. The +6 centres it
                // vertically on the 60-high card: (60 - 48) / 2 = 6.
                removeSessionButtons[i] = MakeButton("RemoveSession" + i, usernamePanel, 200f, y + 6f, new Vector2(48f, 48f), "auth.remove_session", SecondaryColor);
            }

            // Login panel.
            var loginPanel = Panel("LoginPanel", root, PanelSize);
            // No key: the controller writes the chosen username here.
            var loginUsernameLabel = Label("LoginUsernameLabel", loginPanel, 0f, 24f, new Vector2(440f, 40f), string.Empty, 26f, Color.white);
            var passwordInput = Input("PasswordInput", loginPanel, 84f, "auth.password_placeholder", TMP_InputField.ContentType.Password);
            // MakeToggle starts the toggle switched on.
            var rememberMeToggle = MakeToggle("RememberMeToggle", loginPanel, 144f, "auth.remember_me");
            var loginError = Label("LoginError", loginPanel, 0f, 190f, new Vector2(440f, 28f), string.Empty, 18f, ErrorColor);
            var loginButton = MakeButton("LoginButton", loginPanel, 0f, 226f, FieldSize, "auth.sign_in", AccentColor);
            var backToUsernameButton = MakeButton("BackToUsernameButton", loginPanel, 0f, 286f, FieldSize, "auth.back", SecondaryColor);

            // Register panel.
            var registerPanel = Panel("RegisterPanel", root, PanelSize);
            // Like the login label, this one gets the username from the controller.
            var registerUsernameLabel = Label("RegisterUsernameLabel", registerPanel, 0f, 24f, new Vector2(440f, 40f), string.Empty, 26f, Color.white);
            // The register inputs sit 60 apart (84, 144, 204). Each is 48 high, which leaves 12
            // pixels between them.
            var emailInput = Input("EmailInput", registerPanel, 84f, "auth.email_placeholder", TMP_InputField.ContentType.EmailAddress);
            var newPasswordInput = Input("NewPasswordInput", registerPanel, 144f, "auth.new_password_placeholder", TMP_InputField.ContentType.Password);
            var confirmPasswordInput = Input("ConfirmPasswordInput", registerPanel, 204f, "auth.confirm_password_placeholder", TMP_InputField.ContentType.Password);
            var registerRememberMeToggle = MakeToggle("RegisterRememberMeToggle", registerPanel, 264f, "auth.remember_me");
            var registerError = Label("RegisterError", registerPanel, 0f, 310f, new Vector2(440f, 28f), string.Empty, 18f, ErrorColor);
            var registerButton = MakeButton("RegisterButton", registerPanel, 0f, 346f, FieldSize, "auth.create_account", AccentColor);
            var backFromRegisterButton = MakeButton("BackFromRegisterButton", registerPanel, 0f, 406f, FieldSize, "auth.back", SecondaryColor);

            // Mode select, shown after sign-in.
            var modeSelectPanel = Panel("ModeSelectPanel", root, PanelSize);
            Label("Title", modeSelectPanel, 0f, 24f, new Vector2(440f, 40f), "auth.mode_title", 30f, Color.white);
            // Mode buttons are 64 high and spaced 84 apart, so each gap is 20 pixels.
            var modeSize = new Vector2(440f, 64f);
            var localServerButton = MakeButton("LocalServerButton", modeSelectPanel, 0f, 96f, modeSize, "mode_select.local_server", AccentColor);
            var multiplayerButton = MakeButton("MultiplayerButton", modeSelectPanel, 0f, 180f, modeSize, "auth.multiplayer", AccentColor);
            var tutorialButton = MakeButton("TutorialButton", modeSelectPanel, 0f, 264f, modeSize, "auth.tutorial", AccentColor);

            // Language bar, top right.
            var langBar = NewRect("LanguageBar", root);
            // Anchor and pivot both at the top-right corner, so the -24 offsets keep the bar 24
            // pixels in from each screen edge at any resolution.
            langBar.anchorMin = langBar.anchorMax = langBar.pivot = new Vector2(1f, 1f);
            langBar.anchoredPosition = new Vector2(-24f, -24f);
            langBar.sizeDelta = new Vector2(140f, 40f);
            // x is measured from the bar's top centre. The two 64-wide buttons span -66..-2 and
            // 2..66, with a 4-pixel gap, and stay inside the bar's ±70.
            var enButton = MakeButton("LangEN", langBar, -34f, 0f, new Vector2(64f, 40f), "auth.lang_en", SecondaryColor);
            var esButton = MakeButton("LangES", langBar, 34f, 0f, new Vector2(64f, 40f), "auth.lang_es", SecondaryColor);
            // The bar gets its own component, which receives both language buttons.
            langBar.gameObject.AddComponent<AuthLangBar>().Init(enButton, esButton);

            // Build version, bottom right.
            var version = NewRect("BuildVersionLabel", root);
            // Anchored to the bottom-right corner, so the offsets read 16 pixels in from the right
            // and 12 up from the bottom.
            version.anchorMin = version.anchorMax = version.pivot = new Vector2(1f, 0f);
            version.anchoredPosition = new Vector2(-16f, 12f);
            version.sizeDelta = new Vector2(300f, 28f);
            var versionText = version.gameObject.AddComponent<TextMeshProUGUI>();
            // The version string is set directly and not through Localize, so it never changes
            // when a language loads.
            versionText.text = "v" + Application.version;
            versionText.fontSize = 16f;
            versionText.color = DimTextColor;
            versionText.alignment = TextAlignmentOptions.Right;

            // Verification modal: a dimming blocker over the register panel with the code window.
            var verificationModal = Stretch(NewRect("VerificationModal", root)).gameObject;
            verificationModal.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            var verificationWindow = Panel("VerificationWindow", verificationModal.transform, new Vector2(520f, 400f));
            // Panel builds its result inactive. The window is switched on here so that only the
            // modal root's active state, turned off below, decides whether it shows.
            verificationWindow.gameObject.SetActive(true);
            var verificationMessage = Label("VerificationMessage", verificationWindow, 0f, 24f, new Vector2(440f, 84f), string.Empty, 20f, Color.white);
            // Wrapping lets a long verification message break over several lines inside the
            // 84-high label.
            verificationMessage.textWrappingMode = TextWrappingModes.Normal;
            var verificationCodeInput = Input("VerificationCodeInput", verificationWindow, 120f, "auth.verification_code_placeholder", TMP_InputField.ContentType.Standard);
            var verificationTimer = Label("VerificationTimer", verificationWindow, 0f, 176f, new Vector2(440f, 28f), string.Empty, 18f, DimTextColor);
            var verificationError = Label("VerificationError", verificationWindow, 0f, 208f, new Vector2(440f, 28f), string.Empty, 18f, ErrorColor);
            var verificationConfirmButton = MakeButton("VerificationConfirmButton", verificationWindow, 0f, 248f, FieldSize, "auth.confirm", AccentColor);
            var verificationCancelButton = MakeButton("VerificationCancelButton", verificationWindow, 0f, 308f, FieldSize, "common.cancel", SecondaryColor);
            // Hidden until the controller activates it.
            verificationModal.SetActive(false);

            // Loading panel, last so it covers everything; AuthSceneSetup also reuses it while the
            // game connection starts.
            var loadingPanel = Stretch(NewRect("LoadingPanel", root)).gameObject;
            loadingPanel.AddComponent<Image>().color = BackgroundColor;
            var loadingText = Stretch(NewRect("LoadingText", loadingPanel.transform)).gameObject.AddComponent<TextMeshProUGUI>();
            // Set once with Loc.Get and not through Localize, so this text keeps the language that
            // was loaded when Start ran.
            loadingText.text = Loc.Get("connection_status.connecting");
            loadingText.fontSize = 32f;
            loadingText.color = Color.white;
            loadingText.alignment = TextAlignmentOptions.Center;
            loadingPanel.SetActive(false);

            var keyboardAvoidance = canvasGo.AddComponent<AuthMobileKeyboardAvoidance>();
            // Each binding pairs a panel with the input fields inside it. The register panel's
            // three fields share one binding.
            keyboardAvoidance.Initialize(canvas, new[]
            {
                Binding(usernamePanel, usernameInput),
                Binding(loginPanel, passwordInput),
                Binding(registerPanel, emailInput, newPasswordInput, confirmPasswordInput),
                Binding(verificationWindow, verificationCodeInput),
            });

            // A name with no matching field only logs a warning in Assign, and the controller
            // field stays unset. Panels are passed as GameObjects because that is what these
            // fields receive here.
            Assign(controller, "usernamePanel", usernamePanel.gameObject);
            Assign(controller, "loginPanel", loginPanel.gameObject);
            Assign(controller, "registerPanel", registerPanel.gameObject);
            Assign(controller, "loadingPanel", loadingPanel);
            Assign(controller, "usernameInput", usernameInput);
            Assign(controller, "continueButton", continueButton);
            Assign(controller, "usernameError", usernameError);
            // The arrays are passed whole, so the controller sees the same three slots and the
            // same index pairing as the loop above.
            Assign(controller, "quickLoginButtons", quickLoginButtons);
            Assign(controller, "removeSessionButtons", removeSessionButtons);
            Assign(controller, "defaultProfileAvatarSprite", avatar);
            Assign(controller, "loginUsernameLabel", loginUsernameLabel);
            Assign(controller, "passwordInput", passwordInput);
            Assign(controller, "loginButton", loginButton);
            Assign(controller, "backToUsernameButton", backToUsernameButton);
            Assign(controller, "loginError", loginError);
            Assign(controller, "rememberMeToggle", rememberMeToggle);
            Assign(controller, "registerUsernameLabel", registerUsernameLabel);
            Assign(controller, "emailInput", emailInput);
            Assign(controller, "newPasswordInput", newPasswordInput);
            Assign(controller, "confirmPasswordInput", confirmPasswordInput);
            Assign(controller, "registerButton", registerButton);
            Assign(controller, "backFromRegisterButton", backFromRegisterButton);
            Assign(controller, "registerError", registerError);
            Assign(controller, "registerRememberMeToggle", registerRememberMeToggle);
            Assign(controller, "modeSelectPanel", modeSelectPanel.gameObject);
            Assign(controller, "localServerButton", localServerButton);
            Assign(controller, "multiplayerButton", multiplayerButton);
            Assign(controller, "tutorialButton", tutorialButton);
            Assign(controller, "verificationModal", verificationModal);
            Assign(controller, "verificationMessage", verificationMessage);
            Assign(controller, "verificationCodeInput", verificationCodeInput);
            Assign(controller, "verificationError", verificationError);
            Assign(controller, "verificationTimer", verificationTimer);
            Assign(controller, "verificationConfirmButton", verificationConfirmButton);
            Assign(controller, "verificationCancelButton", verificationCancelButton);

            // This logs serverUrl as given, not the normalized address passed to AuthManager.
            Debug.Log($"[AuthUIBuilder] Auth UI built (auth server: {serverUrl})");
        }

        private void OnDestroy()
        {
            // LanguageLoaded is static, so without this it would keep calling a destroyed builder.
            LocalizationManager.LanguageLoaded -= OnLanguageLoaded;
        }

        private void OnLanguageLoaded()
        {
            // Unity's null check is also true for destroyed objects. Texts destroyed with their
            // objects are skipped here, but they stay in the list.
            foreach (var entry in _localizedTexts)
                if (entry.Key != null) entry.Key.text = Loc.Get(entry.Value);
        }

        /// <summary>
        /// Shows the text for a localization key and keeps the pair for OnLanguageLoaded; an empty
        /// key leaves the text to the controller.
        /// </summary>
        private void Localize(TMP_Text text, string key)
        {
            // Returning before the Add means an empty key is never recorded and never overwritten
            // later.
            if (string.IsNullOrEmpty(key)) return;
            _localizedTexts.Add(new KeyValuePair<TMP_Text, string>(text, key));
            // Set now as well, so the text is correct even if no language load follows.
            text.text = Loc.Get(key);
        }

        /// <summary>
        /// Writes a private serialized field, the part the inspector plays for scene-built objects.
        /// </summary>
        private static void Assign(object target, string field, object value)
        {
            // GetField with these flags only finds instance fields that are not public, and a
            // private field declared on a base class is not found this way. A value of the wrong
            // type makes SetValue throw, which ends Start at that call.
            var info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (info != null)
                info.SetValue(target, value);
            else
                Debug.LogWarning($"[AuthUIBuilder] {target.GetType().Name} has no field '{field}'");
        }

        private static AuthMobileKeyboardAvoidance.PanelBinding Binding(RectTransform panel, params TMP_InputField[] inputs)
        {
            // Inputs keeps the params array as passed.
            return new AuthMobileKeyboardAvoidance.PanelBinding { Panel = panel, Inputs = inputs };
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // false keeps the new rect's local values instead of adjusting them to preserve a
            // world position, so the layout numbers set afterwards mean what they say.
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        private static RectTransform Stretch(RectTransform rect)
        {
            // Anchors at the parent's corners and zero offsets make the rect match its parent
            // exactly. Callers may then inset individual edges.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// A child anchored to the top centre of its parent, x to the right of centre and y down from
        /// the top edge.
        /// </summary>
        private static RectTransform Row(string name, Transform parent, float x, float y, Vector2 size)
        {
            var rect = NewRect(name, parent);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 1f);
            // y is negated because anchoredPosition grows upward. For example, y = 84 puts the top
            // edge 84 pixels below the parent's top.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// A centred panel, built inactive; the controller shows one panel at a time.
        /// </summary>
        private static RectTransform Panel(string name, Transform parent, Vector2 size)
        {
            var rect = NewRect(name, parent);
            // NewRect leaves the anchors and pivot at the RectTransform defaults of the centre, so
            // sizeDelta alone makes a panel centred in its parent.
            rect.sizeDelta = size;
            rect.gameObject.AddComponent<Image>().color = PanelColor;
            rect.gameObject.SetActive(false);
            return rect;
        }

        private TextMeshProUGUI Label(string name, Transform parent, float x, float y, Vector2 size, string textKey, float fontSize, Color color)
        {
            var tmp = Row(name, parent, x, y, size).gameObject.AddComponent<TextMeshProUGUI>();
            Localize(tmp, textKey);
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Center;
            // Labels ignore raycasts so they never take clicks meant for controls beneath them.
            tmp.raycastTarget = false;
            return tmp;
        }

        private Button MakeButton(string name, Transform parent, float x, float y, Vector2 size, string labelKey, Color fill)
        {
            var rect = Row(name, parent, x, y, size);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = fill;
            var button = rect.gameObject.AddComponent<Button>();
            // The background image is the graphic the button tints for its hover and press states.
            button.targetGraphic = image;
            var text = Stretch(NewRect("Text", rect)).gameObject.AddComponent<TextMeshProUGUI>();
            Localize(text, labelKey);
            text.fontSize = 22f;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Center;
            // With the label ignoring raycasts, a click lands on the button's own Image.
            text.raycastTarget = false;
            return button;
        }

        /// <summary>
        /// A saved-session card: CardFrame (the card image), ProfileAvatar and Text, the children
        /// AuthUIController fills for each saved session. Cards start hidden.
        /// </summary>
        private static Button QuickLoginCard(string name, Transform parent, float y, Sprite avatar)
        {
            // Shifted 30 to the left so the card and its remove button fit side by side within the
            // 440-pixel column.
            var rect = Row(name, parent, -30f, y, new Vector2(380f, 60f));
            // The frame is a child. A click on it is handled by the Button on the card root,
            // because events go up the hierarchy to the nearest handler.
            var frame = Stretch(NewRect("CardFrame", rect)).gameObject.AddComponent<Image>();
            frame.color = SecondaryColor;
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = frame;
            var avatarRect = NewRect("ProfileAvatar", rect);
            avatarRect.anchorMin = avatarRect.anchorMax = avatarRect.pivot = new Vector2(0f, 0.5f);
            avatarRect.anchoredPosition = new Vector2(8f, 0f);
            avatarRect.sizeDelta = new Vector2(44f, 44f);
            var avatarImage = avatarRect.gameObject.AddComponent<Image>();
            avatarImage.sprite = avatar;
            avatarImage.preserveAspect = true;
            avatarImage.raycastTarget = false;
            var textRect = Stretch(NewRect("Text", rect));
            // A 64-pixel left inset clears the avatar: 8 offset + 44 width + 12 gap.
            textRect.offsetMin = new Vector2(64f, 0f);
            var text = textRect.gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = 22f;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.raycastTarget = false;
            // Hidden until the controller fills a card for a saved session.
            rect.gameObject.SetActive(false);
            return button;
        }

        private TMP_InputField Input(string name, Transform parent, float y, string placeholderKey, TMP_InputField.ContentType contentType)
        {
            var rect = Row(name, parent, 0f, y, FieldSize);
            rect.gameObject.AddComponent<Image>().color = FieldColor;

            var viewport = Stretch(NewRect("TextArea", rect));
            // 12 pixels of padding left and right and 6 top and bottom turn the 440x48 field into
            // a 416x36 text area.
            viewport.offsetMin = new Vector2(12f, 6f);
            viewport.offsetMax = new Vector2(-12f, -6f);
            // Clips text that scrolls past the text area's edges.
            viewport.gameObject.AddComponent<RectMask2D>();

            // Created before the Text child, so the typed text draws over the placeholder.
            var hint = Stretch(NewRect("Placeholder", viewport)).gameObject.AddComponent<TextMeshProUGUI>();
            Localize(hint, placeholderKey);
            hint.fontSize = 22f;
            hint.color = new Color(0.45f, 0.5f, 0.55f);
            hint.alignment = TextAlignmentOptions.MidlineLeft;
            hint.raycastTarget = false;

            // The input's text component starts empty. TMP_InputField writes what the user types
            // into it.
            var text = Stretch(NewRect("Text", viewport)).gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = 22f;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.raycastTarget = false;

            // Added after the children exist so the viewport, text and placeholder are assigned at
            // once.
            var field = rect.gameObject.AddComponent<TMP_InputField>();
            // The input's own background image tints on hover and selection.
            field.targetGraphic = rect.GetComponent<Image>();
            field.textViewport = viewport;
            field.textComponent = text;
            field.placeholder = hint;
            field.contentType = contentType;
            // Single line, so Enter ends editing instead of adding a line break.
            field.lineType = TMP_InputField.LineType.SingleLine;
            return field;
        }

        private Toggle MakeToggle(string name, Transform parent, float y, string labelKey)
        {
            var rect = Row(name, parent, 0f, y, new Vector2(440f, 36f));
            var boxRect = NewRect("Box", rect);
            // The box is pinned to the left edge and centred vertically on the 36-high row.
            boxRect.anchorMin = boxRect.anchorMax = boxRect.pivot = new Vector2(0f, 0.5f);
            boxRect.sizeDelta = new Vector2(28f, 28f);
            var box = boxRect.gameObject.AddComponent<Image>();
            box.color = FieldColor;
            var check = Stretch(NewRect("Checkmark", boxRect));
            // A 6-pixel inset on every side leaves a 16x16 checkmark inside the 28x28 box.
            check.offsetMin = new Vector2(6f, 6f);
            check.offsetMax = new Vector2(-6f, -6f);
            var checkImage = check.gameObject.AddComponent<Image>();
            checkImage.color = AccentColor;
            checkImage.raycastTarget = false;

            var textRect = Stretch(NewRect("Label", rect));
            // A 40-pixel inset clears the box: 28 width + 12 gap.
            textRect.offsetMin = new Vector2(40f, 0f);
            var text = textRect.gameObject.AddComponent<TextMeshProUGUI>();
            Localize(text, labelKey);
            text.fontSize = 20f;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.MidlineLeft;

            var toggle = rect.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = box;
            // The checkmark image is the graphic the toggle shows or hides with its state.
            toggle.graphic = checkImage;
            // Both remember-me toggles start switched on.
            toggle.isOn = true;
            return toggle;
        }
    }
}

/*
 * Drives the login screen and the server choice that follows it, moving one canvas through a
 * username step, a password or registration step, an email-code step, a mode menu and a server
 * picker. Button and submit listeners call AuthManager, and its events bring back the next panel
 * or an error. TokenStorage holds the live tokens and the saved quick-login sessions shown as
 * cards. A shared _isProcessing flag blocks repeat submits until a result, a panel change or a
 * 25-second timeout clears it, and once a server is picked ServerSelected fires with the chosen
 * entry.
 */
using MessagePack;
using System;
using System.Collections;
using System.Text;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Core;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// Scene references are wired in the Inspector and most are null-checked before use, so an
    /// unassigned panel or control usually just skips its step instead of throwing.
    /// </summary>
    public class AuthUIController : MonoBehaviour
    {
        [Header("Panels")]
        [SerializeField] private GameObject usernamePanel;
        [SerializeField] private GameObject loginPanel;
        [SerializeField] private GameObject registerPanel;
        [SerializeField] private GameObject loadingPanel;

        [Header("Username Panel")]
        [SerializeField] private TMP_InputField usernameInput;
        [SerializeField] private Button continueButton;
        [SerializeField] private TMP_Text usernameError;
        [SerializeField] private Button quickLoginButton;
        /// <summary>
        /// Index i of this array pairs with index i of removeSessionButtons and with saved session
        /// i in TokenStorage; there are three slots by default.
        /// </summary>
        [SerializeField] private Button[] quickLoginButtons = new Button[3];
        [SerializeField] private Button[] removeSessionButtons = new Button[3];
        [SerializeField] private Sprite idCardSprite;
        [SerializeField] private Sprite defaultProfileAvatarSprite;

        [Header("Login Panel")]
        [SerializeField] private TMP_Text loginUsernameLabel;
        [SerializeField] private TMP_InputField passwordInput;
        [SerializeField] private Button loginButton;
        [SerializeField] private Button backToUsernameButton;
        [SerializeField] private TMP_Text loginError;
        [SerializeField] private Toggle rememberMeToggle;

        [Header("Register Panel")]
        [SerializeField] private TMP_Text registerUsernameLabel;
        [SerializeField] private TMP_InputField emailInput;
        [SerializeField] private TMP_InputField newPasswordInput;
        [SerializeField] private TMP_InputField confirmPasswordInput;
        [SerializeField] private Button registerButton;
        [SerializeField] private Button backFromRegisterButton;
        [SerializeField] private TMP_Text registerError;
        [SerializeField] private Toggle registerRememberMeToggle;

        [Header("Mode Select")]
        [SerializeField] private GameObject modeSelectPanel;
        [SerializeField] private Button localServerButton;
        [SerializeField] private Button multiplayerButton;
        [SerializeField] private Button tutorialButton;
        /// <summary>
        /// Fill colors that SetModeAvailable paints on the mode buttons, since that method
        /// neutralizes the button's own disabled tint.
        /// </summary>
        [SerializeField] private Color modeEnabledFillColor = new Color(0f, 0.74f, 0.83f, 1f);
        [SerializeField] private Color modeDisabledFillColor = new Color(0.35f, 0.38f, 0.42f, 0.85f);

        /// <summary>
        /// Raised at most once for the life of this component: every path that invokes it first
        /// sets _serverSelected, and each join entry point returns early once that flag is set.
        /// </summary>
        public event Action<GameServerEntry> ServerSelected;

        /// <summary>
        /// True when a mode-select panel is assigned; OnAuthSuccess then opens it instead of
        /// deactivating this whole object.
        /// </summary>
        public bool HasModeSelect => modeSelectPanel != null;

        [Header("Server List")]
        [SerializeField] private GameObject serverListPanel;
        [SerializeField] private Button serverListBackButton;
        /// <summary>
        /// Rows are matched by index to GameServerCatalog.Servers in OnServerClicked and
        /// ApplyServerRows.
        /// </summary>
        [SerializeField] private Button[] serverButtons = new Button[0];

        [SerializeField] private GameObject customServerModal;
        [SerializeField] private TMP_InputField customServerInput;
        [SerializeField] private TMP_Text customServerError;
        [SerializeField] private Button customServerJoinButton;
        [SerializeField] private Button customServerCancelButton;

        [Header("Verification Modal")]
        [SerializeField] private GameObject verificationModal;
        [SerializeField] private TMP_Text verificationMessage;
        [SerializeField] private TMP_InputField verificationCodeInput;
        [SerializeField] private TMP_Text verificationError;
        [SerializeField] private TMP_Text verificationTimer;
        [SerializeField] private Button verificationConfirmButton;
        [SerializeField] private Button verificationCancelButton;

        [Header("Debug")]
        [SerializeField] private TMP_Text debugStatusText;

        [Header("References")]
        [SerializeField] private AuthManager authManager;

        [SerializeField] private GameObject desktopPauseMenu;
        
        /// <summary>
        /// Username the current step acts on. It is set by typing, by a quick-login card, or by
        /// pre-fill from the first saved session, and it is read by login, register and the failure
        /// handlers.
        /// </summary>
        private string _currentUsername;
        /// <summary>
        /// Index of the quick-login card last clicked, or -1 when there is none; ShowUsernamePanel
        /// resets it.
        /// </summary>
        private int _selectedSessionIndex = -1;
        
        /// <summary>
        /// Set when the typed username matches a saved session that can quick-login, so that
        /// ShowLoginPanel refreshes the tokens instead of asking for a password.
        /// </summary>
        private bool _skipPasswordForSavedUser;
        /// <summary>
        /// The remember-me toggle of the form that was submitted. OnAuthSuccess only checks whether
        /// it is null, which tells a form login apart from a quick login when it decides whether to
        /// drop a saved session.
        /// </summary>
        private Toggle _rememberMeSource;
        /// <summary>
        /// Guards against overlapping requests: it is set before each call into AuthManager and
        /// cleared by panel changes, auth results or the timeout.
        /// </summary>
        private bool _isProcessing;
        private Coroutine _verificationTimerCoroutine;
        /// <summary>
        /// Seconds left on the verification code, counted down once per second from 600, which is
        /// ten minutes.
        /// </summary>
        private int _verificationSecondsRemaining;
        private const int VerificationTimeoutSeconds = 600;
        
        // Logout cooldown fields
        public static bool WasConnectedBefore { get; set; } = false;
        /// <summary>
        /// Length of the input lockout that Start applies when the static WasConnectedBefore flag,
        /// set by OnAuthSuccess, is already true.
        /// </summary>
        private const float ReconnectCooldownSeconds = 10f;
        /// <summary>
        /// Absolute Time.time at which the cooldown ends; Update compares against it every frame.
        /// </summary>
        private float _cooldownEndTime;
        private bool _cooldownActive;
        /// <summary>
        /// Set after a failed token refresh so the next ShowLoginPanel shows the password form
        /// instead of refreshing again and failing in a loop.
        /// </summary>
        private bool _blockAutoQuickLogin = false;
        /// <summary>
        /// Set to true by the first server choice and never cleared in this class, so every later
        /// join path returns early.
        /// </summary>
        private bool _serverSelected = false;

        /// <summary>
        /// How long a request may stay pending before TimeoutCoroutine reports it as a failure.
        /// </summary>
        private const float OperationTimeoutSeconds = 25f;
        /// <summary>
        /// Keeps the server browser's events from being subscribed more than once when the list is
        /// reopened; a second subscription would run each handler twice per event.
        /// </summary>
        private bool _browserHooked;

        /// <summary>
        /// Flips the pause menu's visibility. Returns false only when no menu is assigned, and true
        /// after toggling.
        /// </summary>
        public bool ToggleDesktopPauseMenu()
        {
            if (desktopPauseMenu == null) return false;
            bool isOpen = !desktopPauseMenu.activeSelf;
            desktopPauseMenu.SetActive(isOpen);
            return true;
        }

        public bool IsDesktopPauseMenuOpen => desktopPauseMenu != null && desktopPauseMenu.activeSelf;

        /// <summary>
        /// Wires every control and AuthManager event, loads saved sessions, shows the username
        /// step, and applies the reconnect cooldown if a login already succeeded while the static
        /// flag was alive. Listeners are added only here, so a second call would double every
        /// handler.
        /// </summary>
        private void Start()
        {
            // Setup button listeners
            if (continueButton)
                continueButton.onClick.AddListener(OnContinueClicked);
            if (loginButton)
                loginButton.onClick.AddListener(OnLoginClicked);
            if (registerButton)
                registerButton.onClick.AddListener(OnRegisterClicked);
            if (backToUsernameButton)
                backToUsernameButton.onClick.AddListener(ShowUsernamePanel);
            if (backFromRegisterButton)
                backFromRegisterButton.onClick.AddListener(ShowUsernamePanel);
            
            if (quickLoginButton)
                quickLoginButton.onClick.AddListener(OnQuickLoginClicked);
            
            for (int i = 0; i < quickLoginButtons.Length; i++)
            {
                // Copy the loop variable so each lambda keeps its own index; capturing i directly
                // would give every button the value of i after the loop ends.
                int idx = i;
                if (quickLoginButtons[i] != null)
                    quickLoginButtons[i].onClick.AddListener(() => OnQuickLoginClickedForIndex(idx));
                // Remove buttons are optional and may be fewer than the cards; the length check
                // keeps the index in range.
                if (i < removeSessionButtons.Length && removeSessionButtons[i] != null)
                    removeSessionButtons[i].onClick.AddListener(() => OnRemoveSessionClicked(idx));
            }

            // Enter keys submit
            if (usernameInput)
                usernameInput.onSubmit.AddListener(_ => OnContinueClicked());
            if (passwordInput)
                passwordInput.onSubmit.AddListener(_ => OnLoginClicked());
            if (confirmPasswordInput)
                confirmPasswordInput.onSubmit.AddListener(_ => OnRegisterClicked());
            // Enter in the email and new-password fields moves focus to the next field instead of
            // submitting; only confirm-password submits the registration.
            if (emailInput)
                emailInput.onSubmit.AddListener(_ => { if (newPasswordInput) SelectInput(newPasswordInput); });
            if (newPasswordInput)
                newPasswordInput.onSubmit.AddListener(_ => { if (confirmPasswordInput) SelectInput(confirmPasswordInput); });

            // Mode select and server list listeners
            if (multiplayerButton)
                multiplayerButton.onClick.AddListener(ShowServerListPanel);
            if (localServerButton)
                localServerButton.onClick.AddListener(JoinLocalServer);
            if (serverListBackButton)
                serverListBackButton.onClick.AddListener(ShowModeSelectPanel);
            // Uses the same per-iteration index copy as the quick-login loop, binding each row to
            // its catalog slot.
            for (int i = 0; i < serverButtons.Length; i++)
            {
                int serverIdx = i;
                if (serverButtons[i] != null)
                    serverButtons[i].onClick.AddListener(() => OnServerClicked(serverIdx));
            }

            // Custom server address listeners
            if (customServerJoinButton)
                customServerJoinButton.onClick.AddListener(OnCustomServerJoinClicked);
            if (customServerCancelButton)
                customServerCancelButton.onClick.AddListener(HideCustomServerModal);

            // Verification modal listeners
            if (verificationConfirmButton)
                verificationConfirmButton.onClick.AddListener(OnVerificationConfirmClicked);
            if (verificationCancelButton)
                verificationCancelButton.onClick.AddListener(CloseVerificationModal);
            if (verificationCodeInput)
            {
                verificationCodeInput.onSubmit.AddListener(_ => OnVerificationConfirmClicked());
                verificationCodeInput.onValueChanged.AddListener(OnVerificationCodeChanged);
            }

            // Subscribe to auth events
            if (authManager != null)
            {
                // The next panel comes from these events rather than from the handlers that send
                // requests, so the submit handlers only show a loading state.
                authManager.OnNeedLogin.AddListener(ShowLoginPanel);
                authManager.OnNeedRegister.AddListener(ShowRegisterPanel);
                authManager.OnNeedVerificationCode.AddListener(ShowVerificationModal);
                authManager.OnAuthSuccess.AddListener(OnAuthSuccess);
                authManager.OnAuthFailed.AddListener(OnAuthFailed);
                authManager.OnUsernameChecked.AddListener(OnUsernameChecked);
            }

            // Load saved session data
            TokenStorage.Load();

            // Warns when the browser cannot keep saved data, or else when it is an in-app browser;
            // the first check wins, so only one message is written.
            if (!MobileWebDetector.CanUseLocalStorage())
            {
                if (usernameError)
                    usernameError.text = "This browser cannot save login data. Open the game in Chrome or Safari to stay signed in.";
            }
            else if (MobileWebDetector.IsInAppBrowser() && usernameError)
            {
                usernameError.text = "You are in an in-app browser. Open in Chrome or Safari if login fails or the page reloads.";
            }

            // Debug: Log saved sessions
            Debug.Log($"[AuthUI Debug] SavedSessions: {TokenStorage.SavedSessions.Count}");
            foreach (var session in TokenStorage.SavedSessions)
            {
                Debug.Log($"[AuthUI Debug]   - {session.Username} (valid={session.CanQuickLogin})");
            }

            // Runs after TokenStorage.Load so that the pre-filled name and the quick-login cards
            // reflect the saved sessions.
            ShowUsernamePanel();
            
            // Check if we just logged out and need a cooldown
            if (WasConnectedBefore)
            {
                // Starts after the panel is built; Update then overwrites usernameError every
                // frame with the remaining time until the cooldown ends.
                StartReconnectCooldown();
            }
            VelteDor.Client.Core.ScriptManager.ReportInitialization("AuthUIController", "1.0", "Auth", "Login/Register UI controller");
            VelteDor.Client.Core.ScriptManager.SetPhase("LoginScreen");
        }

        /// <summary>
        /// Runs the reconnect cooldown. Each frame it shows the whole seconds left, rounded up, and
        /// at zero it clears the message and re-enables the inputs. For example, 4.2 seconds left
        /// reads "Please wait 5s".
        /// </summary>
        private void Update()
        {
            // Handle cooldown timer
            if (_cooldownActive)
            {
                float remaining = _cooldownEndTime - Time.time;
                if (remaining <= 0)
                {
                    _cooldownActive = false;
                    if (usernameError) usernameError.text = "";
                    EnableLoginInputs(true);
                    Debug.Log("[AuthUI] Reconnect cooldown ended");
                }
                else if (usernameError)
                {
                    usernameError.text = $"Please wait {Mathf.CeilToInt(remaining)}s before switching accounts...";
                }
            }
        }

        /// <summary>
        /// Disables the username and quick-login controls for ten seconds; Update re-enables them
        /// once Time.time passes _cooldownEndTime.
        /// </summary>
        private void StartReconnectCooldown()
        {
            _cooldownActive = true;
            _cooldownEndTime = Time.time + ReconnectCooldownSeconds;
            EnableLoginInputs(false);
            Debug.Log("[AuthUI] Starting 10s reconnect cooldown");
        }

        /// <summary>
        /// Toggles only the username step's controls; the password, register and remove-session
        /// buttons are left as they are.
        /// </summary>
        private void EnableLoginInputs(bool enabled)
        {
            if (continueButton) continueButton.interactable = enabled;
            if (usernameInput) usernameInput.interactable = enabled;
            foreach (var qlb in quickLoginButtons)
            {
                if (qlb != null) qlb.interactable = enabled;
            }
            if (quickLoginButton) quickLoginButton.interactable = enabled;
        }

        /// <summary>
        /// Focuses the field and opens it for typing, so the user can type at once without
        /// clicking.
        /// </summary>
        private void SelectInput(TMP_InputField input)
        {
            input.Select();
            input.ActivateInputField();
        }

        #region Panel Management

        /// <summary>
        /// Resets to the first step. It clears the request and quick-login state, closes the
        /// verification modal, pre-fills the name and rebuilds the quick-login cards from the saved
        /// sessions. It is used as the back action and after a session is removed.
        /// </summary>
        private void ShowUsernamePanel()
        {
            _isProcessing = false;
            CloseVerificationModal();
            HideAll();
            
            if (usernamePanel) usernamePanel.SetActive(true);
            if (usernameError) usernameError.text = "";
            
            // Pre-fill with first available username if exists
            if (usernameInput)
            {
                // The first saved session takes priority over a name typed earlier and also
                // overwrites _currentUsername; with no saved sessions, the last name used is kept.
                if (TokenStorage.SavedSessions.Count > 0)
                {
                    usernameInput.text = TokenStorage.SavedSessions[0].Username;
                    _currentUsername = TokenStorage.SavedSessions[0].Username;
                }
                else if (!string.IsNullOrEmpty(_currentUsername))
                {
                    usernameInput.text = _currentUsername;
                }
                else
                {
                    usernameInput.text = "";
                }
                SelectInput(usernameInput);
            }
            
            _skipPasswordForSavedUser = false;
            _selectedSessionIndex = -1;
            _blockAutoQuickLogin = false;
            _rememberMeSource = null;

            // Card slot i shows saved session i only when that session can quick-login, and its
            // remove button follows the card. An unassigned card leaves hasSession false, which
            // also hides its remove button.
            for (int i = 0; i < quickLoginButtons.Length; i++)
            {
                bool hasSession = false;
                if (quickLoginButtons[i] != null)
                {
                    var session = TokenStorage.GetSavedSession(i);
                    if (session != null && session.CanQuickLogin)
                    {
                        hasSession = true;
                        quickLoginButtons[i].gameObject.SetActive(true);
                        
                        // The rendered card is the CardFrame child inside the button,
                        // falling back to the button's own Image.
                        Transform cardTransform = quickLoginButtons[i].transform.Find("CardFrame");
                        UnityEngine.UI.Image cardImage = cardTransform != null
                            ? cardTransform.GetComponent<UnityEngine.UI.Image>()
                            : quickLoginButtons[i].GetComponent<UnityEngine.UI.Image>();
                        if (cardImage != null && idCardSprite != null)
                        {
                            cardImage.sprite = idCardSprite;
                            cardImage.type = UnityEngine.UI.Image.Type.Simple;
                            cardImage.color = Color.white;
                        }
                        
                        // Set profile avatar
                        Transform profileTransform = quickLoginButtons[i].transform.Find("ProfileAvatar");
                        if (profileTransform != null && defaultProfileAvatarSprite != null)
                        {
                            UnityEngine.UI.Image profileImage = profileTransform.GetComponent<UnityEngine.UI.Image>();
                            if (profileImage != null)
                            {
                                profileImage.sprite = defaultProfileAvatarSprite;
                            }
                        }
                        
                        // Card children are looked up by name (CardFrame, ProfileAvatar, Text); a
                        // child that is not found leaves that part of the card unchanged.
                        Transform text = quickLoginButtons[i].transform.Find("Text");
                        if (text != null)
                        {
                            TMPro.TMP_Text tmp = text.GetComponent<TMPro.TMP_Text>();
                            if (tmp != null) tmp.text = session.Username;
                        }
                        Debug.Log($"[AuthUI] Quick Login card {i}: {session.Username}");
                    }
                    else
                    {
                        quickLoginButtons[i].gameObject.SetActive(false);
                    }
                }

                if (i < removeSessionButtons.Length && removeSessionButtons[i] != null)
                {
                    removeSessionButtons[i].gameObject.SetActive(hasSession);
                }
            }
            
            // Legacy fallback or mapping
            if (quickLoginButton != null)
            {
                // The single older quick-login button maps to saved session 0, the same session as
                // card 0.
                var session = TokenStorage.GetSavedSession(0);
                quickLoginButton.gameObject.SetActive(session != null && session.CanQuickLogin);
            }
        }

        /// <summary>
        /// Shows the password step for _currentUsername. When the typed name matched a usable saved
        /// session and auto quick login is not blocked, it goes straight to a token refresh
        /// instead. AuthManager.OnNeedLogin raises it, and the failure handlers reuse it.
        /// </summary>
        private void ShowLoginPanel()
        {
            _isProcessing = false;
            CloseVerificationModal();
            
            // Check if this is a saved user - skip password
            var savedSession = TokenStorage.GetSavedSessionByUsername(_currentUsername);
            
            // All four conditions are needed. _blockAutoQuickLogin stops a failed refresh from
            // retrying itself, because OnAuthFailed calls this method again.
            if (!_blockAutoQuickLogin && _skipPasswordForSavedUser && savedSession != null && savedSession.CanQuickLogin)
            {
                Debug.Log($"[AuthUI] Skipping password for saved user: {_currentUsername}");
                _isProcessing = true;
                ShowLoading("Signing in...");
                // A new timeout covers the refresh, because OnUsernameChecked has already stopped
                // the one started by OnContinueClicked.
                StartTimeout("QuickLogin");
                authManager?.TryRefresh();
                return;
            }
            
            HideAll();
            
            if (loginPanel) loginPanel.SetActive(true);
            if (loginUsernameLabel) loginUsernameLabel.text = $"Welcome back, {_currentUsername}";
            if (loginError) loginError.text = "";
            if (passwordInput)
            {
                passwordInput.text = "";
                SelectInput(passwordInput);
            }
            // Remember me defaults to on each time the panel opens, whatever the user chose the
            // last time.
            if (rememberMeToggle != null) rememberMeToggle.isOn = true;
        }

        /// <summary>
        /// AuthManager.OnNeedRegister raises this. All fields are cleared and focus goes to the
        /// email field.
        /// </summary>
        private void ShowRegisterPanel()
        {
            _isProcessing = false;
            CloseVerificationModal();
            HideAll();
            
            if (registerPanel) registerPanel.SetActive(true);
            if (registerUsernameLabel) registerUsernameLabel.text = $"Create pilot: {_currentUsername}";
            if (registerError) registerError.text = "";
            if (emailInput)
            {
                emailInput.text = "";
                SelectInput(emailInput);
            }
            if (newPasswordInput) newPasswordInput.text = "";
            if (confirmPasswordInput) confirmPasswordInput.text = "";
        }

        /// <summary>
        /// Replaces every panel with the loading panel and writes the message into its first child
        /// text, if there is one.
        /// </summary>
        private void ShowLoading(string message = "Connecting...")
        {
            CloseVerificationModal();
            HideAll();
            if (loadingPanel) loadingPanel.SetActive(true);
            
            var text = loadingPanel?.GetComponentInChildren<TMP_Text>();
            if (text != null) text.text = message;
        }

        /// <summary>
        /// Hides every panel, the custom server modal and the pause menu; CloseVerificationModal
        /// closes the verification modal separately.
        /// </summary>
        private void HideAll()
        {
            if (desktopPauseMenu != null) desktopPauseMenu.SetActive(false);
            if (usernamePanel) usernamePanel.SetActive(false);
            if (loginPanel) loginPanel.SetActive(false);
            if (registerPanel) registerPanel.SetActive(false);
            if (loadingPanel) loadingPanel.SetActive(false);
            if (modeSelectPanel) modeSelectPanel.SetActive(false);
            if (serverListPanel) serverListPanel.SetActive(false);
            if (customServerModal) customServerModal.SetActive(false);
        }

        /// <summary>
        /// AuthManager.OnNeedVerificationCode opens this. It clears the pending request and
        /// timeout, keeps the register panel visible under the modal and starts the ten-minute
        /// countdown. StopTimeout must run first, because it stops all coroutines on this component
        /// and would otherwise end the new countdown.
        /// </summary>
        private void ShowVerificationModal(string message)
        {
            _isProcessing = false;
            StopTimeout();

            if (registerPanel != null) registerPanel.SetActive(true);
            if (loadingPanel != null) loadingPanel.SetActive(false);
            if (registerError != null) registerError.text = string.Empty;

            if (verificationModal != null) verificationModal.SetActive(true);
            if (verificationMessage != null)
            {
                // An empty or whitespace-only message from AuthManager falls back to a default
                // prompt.
                verificationMessage.text = string.IsNullOrWhiteSpace(message)
                    ? "We sent a verification code to your email. Enter it below to finish creating your account."
                    : message;
            }

            if (verificationError != null) verificationError.text = string.Empty;
            if (verificationCodeInput != null)
            {
                verificationCodeInput.text = string.Empty;
                verificationCodeInput.interactable = true;
                SelectInput(verificationCodeInput);
            }
            if (verificationConfirmButton != null) verificationConfirmButton.interactable = true;

            StartVerificationTimer();
        }

        /// <summary>
        /// Stops the countdown and clears the modal. Every panel change calls this, so a countdown
        /// left running cannot later push the register panel over another step.
        /// </summary>
        private void CloseVerificationModal()
        {
            StopVerificationTimer();
            if (verificationModal != null)
            {
                verificationModal.SetActive(false);
            }

            if (verificationCodeInput != null)
            {
                verificationCodeInput.text = string.Empty;
            }
            if (verificationError != null)
            {
                verificationError.text = string.Empty;
            }
        }

        /// <summary>
        /// Any earlier countdown is stopped first so only one runs; the label shows 10:00 before
        /// the first tick.
        /// </summary>
        private void StartVerificationTimer()
        {
            StopVerificationTimer();
            _verificationSecondsRemaining = VerificationTimeoutSeconds;
            UpdateVerificationTimerLabel();
            _verificationTimerCoroutine = StartCoroutine(VerificationTimerCoroutine());
        }

        private void StopVerificationTimer()
        {
            if (_verificationTimerCoroutine != null)
            {
                StopCoroutine(_verificationTimerCoroutine);
                _verificationTimerCoroutine = null;
            }
        }

        /// <summary>
        /// Ticks once a second and, on reaching zero, sends the user back to a fresh register panel
        /// with an expiry notice. WaitForSeconds uses scaled time, so the countdown follows
        /// Time.timeScale.
        /// </summary>
        private IEnumerator VerificationTimerCoroutine()
        {
            while (_verificationSecondsRemaining > 0)
            {
                yield return new WaitForSeconds(1f);
                _verificationSecondsRemaining--;
                UpdateVerificationTimerLabel();
            }

            CloseVerificationModal();
            ShowRegisterPanel();
            if (registerError != null)
            {
                registerError.text = "Verification code expired. Please register again.";
            }
        }

        /// <summary>
        /// Formats the seconds as minutes and zero-padded seconds; for example, 600 gives 10:00 and
        /// 65 gives 1:05.
        /// </summary>
        private void UpdateVerificationTimerLabel()
        {
            if (verificationTimer == null) return;

            int minutes = _verificationSecondsRemaining / 60;
            int seconds = _verificationSecondsRemaining % 60;
            verificationTimer.text = $"Code expires in {minutes}:{seconds:00}";
        }

        /// <summary>
        /// Cleans the field as the user types or pastes and submits on its own once six characters
        /// remain. The text is written back without notify, so this handler is not called again by
        /// its own change.
        /// </summary>
        private void OnVerificationCodeChanged(string value)
        {
            if (verificationCodeInput == null) return;

            string normalized = NormalizeVerificationCode(value);
            if (normalized != value)
            {
                verificationCodeInput.SetTextWithoutNotify(normalized);
            }

            if (normalized.Length == 6)
            {
                OnVerificationConfirmClicked();
            }
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased, and stops at six characters. For example,
        /// "ab-12 c3x" becomes "AB12C3", and null or empty input gives an empty string.
        /// </summary>
        private static string NormalizeVerificationCode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(6);
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(char.ToUpperInvariant(ch));
                }

                if (sb.Length >= 6)
                {
                    break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The button, Enter and auto-submit all call this; _isProcessing stops a code from being
        /// sent twice. The inputs stay locked until OnAuthFailed re-enables them or the modal is
        /// opened again.
        /// </summary>
        private void OnVerificationConfirmClicked()
        {
            if (_isProcessing) return;

            string code = NormalizeVerificationCode(verificationCodeInput?.text ?? string.Empty);
            if (code.Length != 6)
            {
                if (verificationError != null)
                {
                    verificationError.text = "Enter the 6-digit code from your email.";
                }
                return;
            }

            _isProcessing = true;
            if (verificationError != null) verificationError.text = string.Empty;
            if (verificationConfirmButton != null) verificationConfirmButton.interactable = false;
            if (verificationCodeInput != null) verificationCodeInput.interactable = false;
            // StartTimeout stops all coroutines first, which also halts the verification countdown
            // while the code is checked.
            StartTimeout("ConfirmRegistration");
            authManager?.ConfirmRegistration(code);
        }

        #endregion

        #region Button Handlers

        /// <summary>
        /// Removes the session behind card index from storage and rebuilds the username step so the
        /// cards match the sessions that remain.
        /// </summary>
        private void OnRemoveSessionClicked(int index)
        {
            var session = TokenStorage.GetSavedSession(index);
            if (session != null)
            {
                Debug.Log($"[AuthUI] Remove session clicked for index {index} ({session.Username})");
                TokenStorage.RemoveSavedSession(session.Username);
                ShowUsernamePanel();
            }
        }

        private void OnQuickLoginClicked()
        {
            OnQuickLoginClickedForIndex(0);
        }

        /// <summary>
        /// Resumes saved session index: it copies that session's tokens into the active
        /// TokenStorage slot, then asks AuthManager to refresh them. The lifetime passed to Save is
        /// the number of seconds left until expiry; for example, expiry 1,000,600 with now
        /// 1,000,000 gives 600, and an already expired session gives a negative value.
        /// </summary>
        private void OnQuickLoginClickedForIndex(int index)
        {
            if (_isProcessing) return;
            
            var session = TokenStorage.GetSavedSession(index);
            if (session == null || !session.CanQuickLogin)
            {
                Debug.LogWarning($"[AuthUI] Quick login clicked but session at index {index} is invalid");
                return;
            }
            
            _isProcessing = true;
            _selectedSessionIndex = index;
            _currentUsername = session.Username;
            _blockAutoQuickLogin = false;
            
            Debug.Log($"[AuthUI] Quick login initiated for: {session.Username}");
            
            TokenStorage.Save(
                session.AccessToken,
                session.RefreshToken,
                session.AccountId,
                session.Username,
                (int)(session.ExpiresAtUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            );
            
            ShowLoading("Resuming session...");
            StartTimeout("QuickLogin");
            authManager?.TryRefresh();
        }

        /// <summary>
        /// Validates the typed name (trimmed, at least 3 characters) and asks AuthManager whether
        /// it exists. A name that matches a usable saved session has its tokens loaded now, so
        /// ShowLoginPanel can refresh them once AuthManager asks for a login.
        /// </summary>
        private void OnContinueClicked()
        {
            if (_isProcessing) return;
            
            string username = usernameInput?.text?.Trim() ?? "";
            if (string.IsNullOrEmpty(username))
            {
                if (usernameError) usernameError.text = "Please enter a username";
                return;
            }
            
            if (username.Length < 3)
            {
                if (usernameError) usernameError.text = "Username must be at least 3 characters";
                return;
            }

            _isProcessing = true;
            _currentUsername = username;
            _blockAutoQuickLogin = false;
            
            // Check if username matches a saved session - skip password
            var savedSession = TokenStorage.GetSavedSessionByUsername(username);
            if (savedSession != null && savedSession.CanQuickLogin)
            {
                Debug.Log($"[AuthUI] Username matches saved session: {username}");
                _skipPasswordForSavedUser = true;
                // Store tokens for quick refresh
                TokenStorage.Save(
                    savedSession.AccessToken, 
                    savedSession.RefreshToken, 
                    savedSession.AccountId, 
                    savedSession.Username,
                    (int)(savedSession.ExpiresAtUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                );
            }
            else
            {
                _skipPasswordForSavedUser = false;
            }
            
            ShowLoading("Checking username...");
            StartTimeout("CheckUsername");
            authManager?.CheckUsername(username);
        }

        /// <summary>
        /// Only checks that the password is not empty. It is sent with _currentUsername, and the
        /// login toggle is recorded for OnAuthSuccess.
        /// </summary>
        private void OnLoginClicked()
        {
            if (_isProcessing) return;
            
            string password = passwordInput?.text ?? "";
            if (string.IsNullOrEmpty(password))
            {
                if (loginError) loginError.text = "Please enter your password";
                return;
            }

            _isProcessing = true;
            _rememberMeSource = rememberMeToggle;
            ShowLoading("Signing in...");
            StartTimeout("Login");
            authManager?.Login(_currentUsername, password);
        }

        /// <summary>
        /// Checks, in order, for a non-empty email, a password of at least 8 characters and a
        /// matching confirmation, and shows only the first failure. The email format is not checked
        /// here.
        /// </summary>
        private void OnRegisterClicked()
        {
            if (_isProcessing) return;
            
            string email = emailInput?.text?.Trim() ?? "";
            string password = newPasswordInput?.text ?? "";
            string confirm = confirmPasswordInput?.text ?? "";
            
            if (string.IsNullOrEmpty(email))
            {
                if (registerError) registerError.text = "Please enter your email";
                return;
            }
            
            if (password.Length < 8)
            {
                if (registerError) registerError.text = "Password must be at least 8 characters";
                return;
            }
            
            if (password != confirm)
            {
                if (registerError) registerError.text = "Passwords do not match";
                return;
            }

            _isProcessing = true;
            _rememberMeSource = registerRememberMeToggle;
            ShowLoading("Creating account...");
            StartTimeout("Register");
            authManager?.Register(_currentUsername, email, password);
        }

        #endregion

        #region Auth Events

        /// <summary>
        /// Only ends the pending check; the next panel depends on whether AuthManager raises
        /// OnNeedLogin or OnNeedRegister.
        /// </summary>
        private void OnUsernameChecked(bool exists, string message)
        {
            Debug.Log($"[AuthUI] Username check result: exists={exists}, msg={message}");
            _isProcessing = false;
            StopTimeout();
        }

        #endregion

        #region Timeout Handling

        /// <summary>
        /// Only one timeout runs at a time: the previous one is stopped before the new one starts.
        /// </summary>
        private void StartTimeout(string operation)
        {
            StopTimeout();
            StartCoroutine(TimeoutCoroutine(operation));
        }

        /// <summary>
        /// StopAllCoroutines ends every coroutine on this component, not just the timeout. That
        /// includes the verification countdown and any local-probe or join-code routine in
        /// progress.
        /// </summary>
        private void StopTimeout()
        {
            StopAllCoroutines();
        }

        /// <summary>
        /// Calls OnAuthFailed after 25 seconds only if the request is still pending; a result that
        /// arrives first either stops this coroutine or clears _isProcessing.
        /// </summary>
        private IEnumerator TimeoutCoroutine(string operation)
        {
            yield return new WaitForSeconds(OperationTimeoutSeconds);
            
            if (_isProcessing)
            {
                Debug.LogError($"[AuthUI] Operation '{operation}' timed out");
                OnAuthFailed("Request timed out. Please try again.");
            }
        }

        #endregion

        #region Auth Result Handlers

        /// <summary>
        /// Clears the request state, sets the static reconnect flag, keeps or drops the saved
        /// session, then moves on to the mode menu, or hides this object when there is no menu.
        /// StopTimeout runs first so a late timeout cannot report a failure after the success.
        /// </summary>
        private void OnAuthSuccess()
        {
            StopTimeout();
            Debug.Log("[AuthUI] Auth successful!");
            _isProcessing = false;
            _blockAutoQuickLogin = false;
            CloseVerificationModal();
            WasConnectedBefore = true;
            
            // Check if remember me is checked
            bool rememberMe = false;
            // Both toggles are read whichever path led here, and remember me counts if either one
            // is on.
            if (rememberMeToggle != null && rememberMeToggle.isOn)
            {
                rememberMe = true;
            }
            if (registerRememberMeToggle != null && registerRememberMeToggle.isOn)
            {
                rememberMe = true;
            }
            
            if (rememberMe)
            {
                // The saved entry is built from the live values in TokenStorage, not from this
                // class's own fields.
                TokenStorage.AddSavedSession(
                    TokenStorage.Username, 
                    TokenStorage.AccessToken, 
                    TokenStorage.RefreshToken, 
                    TokenStorage.AccountId, 
                    TokenStorage.ExpiresAtUnix
                );
                Debug.Log($"[AuthUI] Saved session for: {_currentUsername}");
            }
            else if (_rememberMeSource != null)
            {
                // Reached only when a form was submitted with both toggles off. A quick login
                // started from the username step leaves _rememberMeSource null and so keeps the
                // existing saved session.
                TokenStorage.RemoveSavedSession(_currentUsername);
            }
            
            if (modeSelectPanel != null)
            {
                ShowModeSelectPanel();
            }
            else
            {
                HideAll();
                gameObject.SetActive(false);
            }
            
            VelteDor.Client.Core.ScriptManager.SetPhase("AfterLogin");
            VelteDor.Client.Core.ScriptManager.TriggerCheckpoint("LoginSuccess");
        }

        /// <summary>
        /// Shows the mode menu with local and multiplayer enabled and the tutorial shown but
        /// disabled.
        /// </summary>
        private void ShowModeSelectPanel()
        {
            _isProcessing = false;
            CloseVerificationModal();
            HideAll();
            if (modeSelectPanel) modeSelectPanel.SetActive(true);
            
            SetModeAvailable(localServerButton, true);
            SetModeAvailable(multiplayerButton, true);
            SetModeAvailable(tutorialButton, false);
        }

        /// <summary>
        /// Checks for a local server before joining; the early return skips the check once a server
        /// has already been chosen.
        /// </summary>
        private void JoinLocalServer()
        {
            if (_serverSelected)
            {
                return;
            }
            StartCoroutine(JoinLocalServerRoutine());
        }

        /// <summary>
        /// The button is disabled during the check so repeated taps cannot start checks side by
        /// side. _serverSelected is tested again after the wait because another path may have
        /// chosen a server in the meantime.
        /// </summary>
        private IEnumerator JoinLocalServerRoutine()
        {
            if (localServerButton) localServerButton.interactable = false;

            bool reachable = false;
            yield return LocalServerProbe.IsListening(result => reachable = result);

            if (localServerButton) localServerButton.interactable = true;

            if (!reachable)
            {
                Debug.Log($"[AuthUI] No local server is listening on {GameServerCatalog.LocalServerUrl}");
                MessageDialog.Show(
                    Loc.Get("mode_select.no_local_server_title"),
                    Loc.Get("mode_select.no_local_server"));
                yield break;
            }

            if (_serverSelected)
            {
                yield break;
            }
            _serverSelected = true;
            HideAll();

            ServerSelected?.Invoke(new GameServerEntry
            {
                NameKey = "mode_select.local_server",
                Url = GameServerCatalog.LocalServerUrl
            });
        }

        /// <summary>
        /// Opens the shared server browser on its search tab; its choice, cancel and typed-code
        /// events come back into this class.
        /// </summary>
        private void ShowServerListPanel()
        {
            _isProcessing = false;
            HideAll();

            var browser = ServerBrowserUI.EnsureExists();
            if (!_browserHooked)
            {
                browser.ServerChosen += OnBrowserServerChosen;
                browser.Cancelled += OnBrowserCancelled;
                browser.CodeSubmitted += OnBrowserCodeSubmitted;
                _browserHooked = true;
            }
            // Opens on the search tab.
            browser.Show(ServerBrowserUI.Tab.Search);
        }

        /// <summary>
        /// A server with a URL joins directly when its address is marked live or it has no code.
        /// Otherwise its code is resolved first, and the saved name and tags are passed along.
        /// </summary>
        private void OnBrowserServerChosen(RememberedServer server)
        {
            if (server == null || _serverSelected)
            {
                return;
            }

            if (!string.IsNullOrEmpty(server.Url) &&
                (server.AddressIsLive || string.IsNullOrEmpty(server.Code)))
            {
                ServerBrowserUI.Instance?.Hide();
                ServerBookmarks.MarkPlayed(server.Code, server.Name, server.Tags, server.Url);
                _serverSelected = true;
                HideAll();
                ServerSelected?.Invoke(new GameServerEntry { Name = server.Name, Url = server.Url });
                return;
            }
            if (!string.IsNullOrEmpty(server.Code))
            {
                // Saved rows carry their name and tags, so pass them along.
                JoinListedServer(server.Code, server.Name, server.Tags);
                return;
            }

            ServerBrowserUI.Instance?.Hide();
            _serverSelected = true;
            HideAll();
            ServerSelected?.Invoke(new GameServerEntry { Name = server.Name, Url = server.Url });
        }

        private void OnBrowserCancelled()
        {
            ShowModeSelectPanel();
        }

        /// <summary>
        /// Sets interactivity and paints the fill and label colors by hand. A white disabled tint
        /// keeps the button's color block from dimming the painted gray further, and the label
        /// drops to 45% opacity when the mode is unavailable.
        /// </summary>
        private void SetModeAvailable(Button button, bool available)
        {
            if (button == null) return;
            button.interactable = available;
            // Unity resets graphic colors when interaction toggles, so paint explicitly.
            var colors = button.colors;
            colors.disabledColor = Color.white;
            button.colors = colors;
            if (button.targetGraphic != null)
                button.targetGraphic.color = available ? modeEnabledFillColor : modeDisabledFillColor;
            var label = button.GetComponentInChildren<TMP_Text>();
            if (label != null)
                label.color = available ? Color.white : new Color(1f, 1f, 1f, 0.45f);
        }

        /// <summary>
        /// Routes a catalog row by kind. A row that asks for an address opens the custom modal, a
        /// published row resolves its join code, and any other row joins its entry as it is. An
        /// index out of range is logged and ignored.
        /// </summary>
        private void OnServerClicked(int index)
        {
            if (_serverSelected)
            {
                return;
            }

            var servers = GameServerCatalog.Servers;
            if (index < 0 || index >= servers.Count)
            {
                Debug.LogWarning($"[AuthUI] Server index {index} is out of range");
                return;
            }

            GameServerEntry entry = servers[index];

            if (entry.PromptForAddress)
            {
                ShowCustomServerModal();
                return;
            }
            if (entry.IsPublished)
            {
                // A public row carries a join code; resolve it.
                JoinListedServer(entry.JoinCode);
                return;
            }

            _serverSelected = true;
            Debug.Log($"[AuthUI] Server selected: {entry.Name ?? entry.NameKey}");
            HideAll();
            ServerSelected?.Invoke(entry);
        }

        /// <summary>
        /// Starts resolving the join code; knownName and knownTags come from a saved row and fill
        /// in what the resolver does not return.
        /// </summary>
        private void JoinListedServer(string joinCode, string knownName = null,
            string[] knownTags = null)
        {
            StartCoroutine(JoinByCodeRoutine(joinCode, knownName, knownTags));
        }

        /// <summary>
        /// Typed text is treated as a join code if GameServerCatalog recognizes it as one.
        /// Otherwise it is normalized as an address, remembered and joined, using its own text as
        /// the display name. If normalization fails, the browser shows the localized error key and
        /// stays open.
        /// </summary>
        private void OnBrowserCodeSubmitted(string typed)
        {
            if (_serverSelected || string.IsNullOrWhiteSpace(typed))
            {
                return;
            }

            if (GameServerCatalog.LooksLikeJoinCode(typed))
            {
                StartCoroutine(JoinByCodeRoutine(typed));
                return;
            }

            // Anything else typed is treated as a raw address.
            if (GameServerCatalog.TryNormalizeAddress(typed, out string normalized, out string error))
            {
                GameServerCatalog.RememberCustomAddress(normalized);
                ServerBrowserUI.Instance?.Hide();
                JoinResolvedServer(normalized, normalized);
            }
            else
            {
                ServerBrowserUI.Instance?.SetStatus(Loc.Get(error));
            }
        }

        /// <summary>
        /// Waits for the published list to refresh, then relabels the rows.
        /// </summary>
        private IEnumerator RefreshServerListRoutine()
        {
            yield return GameServerCatalog.RefreshPublished(null);
            ApplyServerRows();
        }

        /// <summary>
        /// Shows one row per catalog entry, up to the number of buttons, and hides the rest. Only
        /// published entries get their name and description rewritten; other rows keep the text set
        /// in the scene.
        /// </summary>
        private void ApplyServerRows()
        {
            if (serverButtons == null)
            {
                return;
            }

            var servers = GameServerCatalog.Servers;
            for (int i = 0; i < serverButtons.Length; i++)
            {
                var button = serverButtons[i];
                if (button == null)
                {
                    continue;
                }

                if (i >= servers.Count)
                {
                    button.gameObject.SetActive(false);
                    continue;
                }

                GameServerEntry entry = servers[i];
                button.gameObject.SetActive(true);

                if (entry.IsPublished)
                {
                    SetRowText(button.transform, "ServerName", entry.Name);
                    SetRowText(button.transform, "ServerDescription", entry.Description);
                }
            }
        }

        /// <summary>
        /// Writes value into the named child's text, using an empty string for null; a child or
        /// text component that is not found is skipped.
        /// </summary>
        private static void SetRowText(Transform row, string childName, string value)
        {
            Transform t = row.Find(childName);
            if (t == null)
            {
                return;
            }
            TMP_Text tmp = t.GetComponent<TMP_Text>();
            if (tmp != null)
            {
                tmp.text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Opens the address modal with the last address used and no old error. If no modal is
        /// assigned, clicking such a row does nothing.
        /// </summary>
        private void ShowCustomServerModal()
        {
            if (customServerModal == null)
            {
                return;
            }
            if (customServerError != null)
            {
                customServerError.text = string.Empty;
            }
            if (customServerInput != null)
            {
                // Pre-fill whatever was used last time so repeat joins are one tap.
                customServerInput.text = GameServerCatalog.LastCustomAddress;
                customServerInput.interactable = true;
                SelectInput(customServerInput);
            }
            customServerModal.SetActive(true);
        }

        /// <summary>
        /// Closing the modal also shows the server list panel again.
        /// </summary>
        private void HideCustomServerModal()
        {
            if (customServerModal != null)
            {
                customServerModal.SetActive(false);
            }
            if (serverListPanel != null)
            {
                serverListPanel.SetActive(true);
            }
        }

        /// <summary>
        /// Splits the input the same way as the browser's typed text: a join code is resolved, and
        /// anything else must normalize as an address. Errors from this path appear in the modal.
        /// </summary>
        private void OnCustomServerJoinClicked()
        {
            if (_serverSelected)
            {
                return;
            }

            string typed = customServerInput != null ? customServerInput.text : string.Empty;

            if (GameServerCatalog.LooksLikeJoinCode(typed))
            {
                StartCoroutine(JoinByCodeRoutine(typed));
                return;
            }

            if (!GameServerCatalog.TryNormalizeAddress(typed, out string normalized, out string error))
            {
                if (customServerError != null) customServerError.text = Loc.Get(error);
                return;
            }

            GameServerCatalog.RememberCustomAddress(normalized);
            JoinResolvedServer(normalized, normalized);
        }

        /// <summary>
        /// Resolves a join code while the browser and modal controls are locked, then unlocks them
        /// whatever the result. On failure, the resolver's error key, or a generic service key when
        /// it gave none, is shown in both places. On success, the code is remembered, bookmarked
        /// and joined; the name falls back to knownName for the bookmark and to the URL for the
        /// display name.
        /// </summary>
        private IEnumerator JoinByCodeRoutine(string typedCode, string knownName = null,
            string[] knownTags = null)
        {
            var browser = ServerBrowserUI.Instance;
            browser?.SetStatus(Loc.Get("server_list.joining"));
            browser?.SetBusy(true);
            if (customServerError != null)
            {
                customServerError.text = Loc.Get("server_list.joining");
            }
            if (customServerJoinButton != null)
            {
                customServerJoinButton.interactable = false;
            }
            if (customServerInput != null)
            {
                customServerInput.interactable = false;
            }

            JoinCodeResolver.Result result = null;
            yield return JoinCodeResolver.Resolve(typedCode, r => result = r);

            browser?.SetBusy(false);
            if (customServerJoinButton != null)
            {
                customServerJoinButton.interactable = true;
            }
            if (customServerInput != null)
            {
                customServerInput.interactable = true;
            }

            if (result == null || !result.Success)
            {
                string errorKey = result?.Error ?? "server_list.error_service";
                browser?.SetStatus(Loc.Get(errorKey));
                if (customServerError != null)
                {
                    customServerError.text = Loc.Get(errorKey);
                }
                Debug.LogWarning($"[AuthUI] Join code '{typedCode}' did not resolve: {errorKey}");
                yield break;
            }

            // The code worked. Only now does it become repeatable.
            browser?.Hide();
            // The bookmark stores no URL when the result says the client was introduced directly
            // to the host.
            GameServerCatalog.RememberCustomAddress(typedCode.Trim());
            ServerBookmarks.MarkPlayed(typedCode,
                !string.IsNullOrEmpty(result.ServerName) ? result.ServerName : knownName,
                knownTags, result.WasIntroduced ? null : result.Url);
            Debug.Log($"[AuthUI] Join code resolved to {result.Url}" +
                (result.WasIntroduced ? " (introduced directly to the host)" : ""));
            JoinResolvedServer(result.Url,
                string.IsNullOrEmpty(result.ServerName) ? result.Url : result.ServerName);
        }

        /// <summary>
        /// Final step of every address and code join; the _serverSelected check lets it fire
        /// ServerSelected at most once.
        /// </summary>
        private void JoinResolvedServer(string url, string displayName)
        {
            if (_serverSelected)
            {
                return;
            }

            _serverSelected = true;
            Debug.Log($"[AuthUI] Joining server: {url}");
            HideAll();

            ServerSelected?.Invoke(new GameServerEntry
            {
                Name = displayName,
                Url = url
            });
        }

        /// <summary>
        /// Sends a failure to where the user can act on it: into the verification modal if it is
        /// open, or else to a panel chosen from AuthManager's current state, with the error text
        /// shown there. StopTimeout runs first so a pending timeout cannot report the same failure
        /// again.
        /// </summary>
        private void OnAuthFailed(string error)
        {
            StopTimeout();
            Debug.Log($"[AuthUI] Auth failed: {error}");
            _isProcessing = false;

            // With the modal open, the user stays on it and can try again; the field is cleared
            // and enabled again.
            if (verificationModal != null && verificationModal.activeSelf)
            {
                if (verificationError != null) verificationError.text = error;
                if (verificationConfirmButton != null) verificationConfirmButton.interactable = true;
                if (verificationCodeInput != null)
                {
                    verificationCodeInput.interactable = true;
                    verificationCodeInput.text = string.Empty;
                    SelectInput(verificationCodeInput);
                }
                return;
            }

            // Check if this is a quick login failure - show login panel directly
            if (authManager?.CurrentState == AuthState.WaitingForLogin && 
                error.IndexOf("Session expired", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Blocking auto quick login makes the ShowLoginPanel call below show the password
                // form instead of starting another refresh.
                _skipPasswordForSavedUser = false;
                _blockAutoQuickLogin = true;
                ShowLoginPanel();
                if (loginError) loginError.text = error;
                return;
            }
            
            // A null authManager gives a null state, which matches no case and falls through to
            // the default username panel.
            switch (authManager?.CurrentState)
            {
                case AuthState.Idle:
                case AuthState.CheckingUsername:
                    ShowUsernamePanel();
                    if (usernameError) usernameError.text = error;
                    break;
                case AuthState.WaitingForLogin:
                case AuthState.LoggingIn:
                    ShowLoginPanel();
                    if (loginError) loginError.text = error;
                    break;
                case AuthState.WaitingForRegister:
                case AuthState.Registering:
                    ShowRegisterPanel();
                    if (registerError) registerError.text = error;
                    break;
                // A failed refresh deletes the saved session for this name so its card disappears,
                // then asks for the password with a fixed message instead of the error text.
                case AuthState.Refreshing:
                    // Quick login failed
                    _skipPasswordForSavedUser = false;
                    _blockAutoQuickLogin = true;
                    // Remove saved session if refresh failed
                    if (!string.IsNullOrEmpty(_currentUsername))
                    {
                        TokenStorage.RemoveSavedSession(_currentUsername);
                    }
                    ShowLoginPanel();
                    if (loginError) loginError.text = "Session expired, please sign in";
                    break;
                default:
                    ShowUsernamePanel();
                    if (usernameError) usernameError.text = error;
                    break;
            }
        }

        #endregion
    }
}

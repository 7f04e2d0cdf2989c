/*
 * Runs client-side sign-in, registration and session refresh over a message transport. Each public
 * entry point checks its input, records the pending username or email and the AuthState, and
 * starts ConnectAndSend. That coroutine creates one shared transport when none exists, waits for
 * it to connect and then sends the encoded request. Replies arrive through OnTransportMessage.
 * They are decoded and routed to handlers that update the state, persist tokens in TokenStorage
 * and raise the UnityEvents the UI listens to. Update pumps UnityMainThreadDispatcher every frame
 * and polls the WebGL transport. After a full AuthSuccess the connection is closed, so the next
 * request builds a fresh transport.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// Central authentication coordinator.
    /// Handles login/register flow and token management.
    /// </summary>
    public class AuthManager : MonoBehaviour
    {
        /// <summary>
        /// serverUrl is handed to Connect whenever the shared transport is not yet connected.
        /// </summary>
        [Header("Connection")]
        [SerializeField] private string serverUrl = "wss://game-server.example/ws";

        [Header("Events")]
        public UnityEvent<bool, string> OnUsernameChecked = new UnityEvent<bool, string>();
        public UnityEvent OnAuthSuccess = new UnityEvent();
        public UnityEvent<string> OnAuthFailed = new UnityEvent<string>();
        public UnityEvent OnNeedLogin = new UnityEvent();
        public UnityEvent OnNeedRegister = new UnityEvent();
        /// <summary>
        /// Carries the server's message, or a default prompt when the server sends none.
        /// </summary>
        public UnityEvent<string> OnNeedVerificationCode = new UnityEvent<string>();

        public AuthState CurrentState { get; private set; }
        public string LastError { get; private set; } = string.Empty;

        private ITransport _transport;
        /// <summary>
        /// Holds the trimmed name from CheckUsername and is read only by that request's send
        /// action.
        /// </summary>
        private string _pendingUsername;
        /// <summary>
        /// Holds the name from the latest Login or Register. It is saved with the tokens on
        /// AuthSuccess and restored after a failed refresh.
        /// </summary>
        private string _pendingAuthUsername;
        /// <summary>
        /// Set by Register, required by ConfirmRegistration and cleared on AuthSuccess. An empty
        /// value means no registration is awaiting confirmation.
        /// </summary>
        private string _pendingRegistrationEmail = string.Empty;

        private void Awake()
        {
            // Loaded in Awake, so the stored session is in TokenStorage before any method here
            // reads it.
            TokenStorage.Load();
        }

        /// <summary>
        /// Start the login/register flow by checking the username first.
        /// </summary>
        public void CheckUsername(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                OnAuthFailed?.Invoke("Username cannot be empty");
                return;
            }

            // The send action reads this field when it runs, which can be several frames later
            // after the connection wait, not at call time.
            _pendingUsername = username.Trim();
            CurrentState = AuthState.CheckingUsername;

            // The request goes out only after ConnectAndSend has a connected transport. If the
            // connection fails, nothing is sent and OnAuthFailed reports why.
            StartCoroutine(ConnectAndSend(() =>
            {
                var request = new CheckUsernameRequest { Username = _pendingUsername };
                var data = PacketCodec.Encode(NetMsgId.CheckUsernameRequest, request);
                _transport.Send(data);
                Debug.Log($"[AuthManager] Sent CheckUsernameRequest for: {_pendingUsername}");
            }));
        }

        /// <summary>
        /// Attempt login with existing account.
        /// </summary>
        public void Login(string username, string password)
        {
            // Only the password is checked. The username is trimmed directly, so it must not be
            // null.
            if (string.IsNullOrWhiteSpace(password))
            {
                OnAuthFailed?.Invoke("Password cannot be empty");
                return;
            }

            CurrentState = AuthState.LoggingIn;

            _pendingAuthUsername = username.Trim();
            StartCoroutine(ConnectAndSend(() =>
            {
                // The password is captured by the lambda and is never kept in a field.
                var request = new LoginRequest { Username = _pendingAuthUsername, Password = password };
                var data = PacketCodec.Encode(NetMsgId.LoginRequest, request);
                _transport.Send(data);
                Debug.Log($"[AuthManager] Sent LoginRequest for: {username}");
            }));
        }

        /// <summary>
        /// Register new account.
        /// </summary>
        public void Register(string username, string email, string password)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                OnAuthFailed?.Invoke("Email cannot be empty");
                return;
            }

            // Length counts UTF-16 characters, so a 7-character password such as "abcdefg" is
            // rejected before any connection. The password must not be null.
            if (password.Length < 8)
            {
                OnAuthFailed?.Invoke("Password must be at least 8 characters");
                return;
            }

            CurrentState = AuthState.Registering;

            _pendingAuthUsername = username.Trim();
            // The email is kept so ConfirmRegistration can reuse it after the server answers with
            // PendingVerification.
            _pendingRegistrationEmail = email.Trim();
            StartCoroutine(ConnectAndSend(() =>
            {
                var request = new RegisterRequest { Username = _pendingAuthUsername, Email = _pendingRegistrationEmail, Password = password };
                var data = PacketCodec.Encode(NetMsgId.RegisterRequest, request);
                _transport.Send(data);
                Debug.Log($"[AuthManager] Sent RegisterRequest for: {_pendingAuthUsername}");
            }));
        }

        public void ConfirmRegistration(string code)
        {
            // Null is treated as empty, and surrounding spaces are trimmed, so " 123456 " passes.
            // Only the length is checked, so any 6 characters are accepted.
            var normalizedCode = (code ?? string.Empty).Trim();
            if (normalizedCode.Length != 6)
            {
                OnAuthFailed?.Invoke("Enter the 6-digit verification code from your email.");
                return;
            }

            // The email is empty before any Register call and again after a successful
            // authentication, because HandleAuthSuccess clears it.
            if (string.IsNullOrWhiteSpace(_pendingRegistrationEmail))
            {
                OnAuthFailed?.Invoke("Registration session expired. Please register again.");
                return;
            }

            CurrentState = AuthState.ConfirmingRegistration;
            StartCoroutine(ConnectAndSend(() =>
            {
                var request = new RegisterConfirmRequest { Email = _pendingRegistrationEmail, Code = normalizedCode };
                var data = PacketCodec.Encode(NetMsgId.RegisterConfirmRequest, request);
                _transport.Send(data);
                Debug.Log($"[AuthManager] Sent RegisterConfirmRequest for: {_pendingRegistrationEmail}");
            }));
        }

        /// <summary>
        /// Try to refresh token using saved refresh token.
        /// </summary>
        public void TryRefresh()
        {
            // There are three outcomes: send a refresh request, resume with a stored unexpired
            // access token without touching the network, or report that no session exists.
            if (TokenStorage.HasRefreshToken)
            {
                CurrentState = AuthState.Refreshing;
                StartCoroutine(ConnectAndSend(() =>
                {
                    // The ! only silences the nullable warning. HasRefreshToken was checked before
                    // the coroutine started.
                    var request = new RefreshRequest { RefreshToken = TokenStorage.RefreshToken! };
                    var data = PacketCodec.Encode(NetMsgId.RefreshRequest, request);
                    _transport.Send(data);
                    Debug.Log($"[AuthManager] Sent RefreshRequest");
                }));
                return;
            }

            // No refresh token — can't establish a new session via refresh.
            // Fall back to a still-valid access token so the session can resume.
            if (TokenStorage.HasAccessToken && !TokenStorage.IsAccessTokenExpired)
            {
                Debug.Log("[AuthManager] Access token still valid (no refresh token), resuming session.");
                // Nothing is sent here. The state and OnAuthSuccess are set synchronously, so
                // listeners run inside the TryRefresh call.
                CurrentState = AuthState.Authenticated;
                OnAuthSuccess?.Invoke();
                return;
            }

            Debug.Log("[AuthManager] No refresh token available");
            OnAuthFailed?.Invoke("No saved session");
        }

        /// <summary>
        /// Clear all auth data and return to initial state.
        /// </summary>
        public void Logout()
        {
            // The state becomes Idle before the connection closes. A disconnect notice that
            // arrives while the handlers are still attached is therefore not reported as a
            // failure.
            TokenStorage.Clear();
            CurrentState = AuthState.Idle;
            Debug.Log("[AuthManager] Logged out");
            CloseConnection();
        }

        /// <summary>
        /// Close the connection to free up resources
        /// before transitioning to gameplay.
        /// </summary>
        public void CloseConnection()
        {
            // When no transport exists, only the dispatcher is cleared, so repeated calls do no
            // further work.
            if (_transport != null)
            {
                if (_transport.IsConnected)
                {
                    Debug.Log("[AuthManager] Closing connection to free up socket...");
                    _transport.Disconnect();
                }
                
                // Unsubscribe to stop processing any further messages
                _transport.OnConnected -= OnTransportConnected;
                _transport.OnDisconnected -= OnTransportDisconnected;
                _transport.OnMessage -= OnTransportMessage;
                
                // Setting the transport to null makes ConnectAndSend build a new one next time. It
                // also makes a coroutine that is still waiting stop at its null checks without
                // sending.
                _transport = null;
            }
            
            // Clear any actions queued to be invoked on the main thread
            // preventing stale token callbacks from firing
            UnityMainThreadDispatcher.Clear();
        }

        /// <summary>
        /// An already connected transport is reused, and the send action then runs in the
        /// coroutine's first step. Otherwise it connects and waits up to 20 seconds. On timeout or
        /// a transport error it sets Failed, stores LastError, raises OnAuthFailed and skips the
        /// send.
        /// </summary>
        private System.Collections.IEnumerator ConnectAndSend(Action sendAction)
        {
            // Reuse the existing transport when there is one
            if (_transport == null)
            {
                _transport = TransportFactory.CreateTransport();
                _transport.OnConnected += OnTransportConnected;
                _transport.OnDisconnected += OnTransportDisconnected;
                _transport.OnMessage += OnTransportMessage;
            }

            if (!_transport.IsConnected)
            {
                _transport.Connect(serverUrl);

                // Wait for connection with timeout
                float connectionTimeout = 20f;
                while (_transport != null && !_transport.IsConnected && connectionTimeout > 0)
                {
                    connectionTimeout -= Time.deltaTime;
                    // Pumping before the checks lets queued transport callbacks run first, and
                    // they may call CloseConnection. Only then are IsConnected and LastError read.
                    PumpTransport();

                    // The connection may have been closed while pumping
                    if (_transport == null)
                    {
                        yield break;
                    }

                    // Any non-empty transport error ends the wait at once instead of running out
                    // the timeout.
                    if (!string.IsNullOrEmpty(_transport.LastError))
                    {
                        CurrentState = AuthState.Failed;
                        LastError = _transport.LastError;
                        OnAuthFailed?.Invoke(LastError);
                        yield break;
                    }

                    yield return null;
                }

                if (_transport == null)
                {
                    yield break;
                }

                if (!_transport.IsConnected)
                {
                    CurrentState = AuthState.Failed;
                    LastError = "Connection timeout";
                    OnAuthFailed?.Invoke(LastError);
                    yield break;
                }
            }

            // This is reached only when the transport is connected.
            sendAction.Invoke();
        }

        private void Update()
        {
            PumpTransport();
        }

        /// <summary>
        /// The dispatcher runs the actions queued for the main thread. Only the WebGL transport
        /// also needs an explicit Poll.
        /// </summary>
        private void PumpTransport()
        {
            UnityMainThreadDispatcher.Update();
            if (_transport is WebGLWebSocketTransport webGlTransport)
            {
                webGlTransport.Poll();
            }
        }

        private void OnTransportConnected()
        {
            Debug.Log("[AuthManager] Transport connected");
        }

        private void OnTransportDisconnected(string error)
        {
            Debug.Log($"[AuthManager] Transport disconnected: {error}");
            // A disconnect while Authenticated, such as the one CloseConnection causes after
            // success, or while Idle after Logout, is only logged. In any other state it becomes a
            // failure carrying the transport's error text.
            if (CurrentState != AuthState.Authenticated && CurrentState != AuthState.Idle)
            {
                CurrentState = AuthState.Failed;
                LastError = error;
                OnAuthFailed?.Invoke(error);
            }
        }

        private void OnTransportMessage(byte[] data)
        {
            // Packets that cannot be decoded are logged and dropped, and the state does not
            // change.
            if (!PacketCodec.TryDecode(data, out var msgId, out var payload))
            {
                Debug.LogWarning("[AuthManager] Failed to decode message");
                return;
            }

            switch (msgId)
            {
                case NetMsgId.CheckUsernameResponse:
                    // Each cast assumes the decoded payload type matches msgId. A mismatch would
                    // throw InvalidCastException.
                    HandleCheckUsernameResponse((CheckUsernameResponse)payload);
                    break;

                case NetMsgId.AuthSuccess:
                    HandleAuthSuccess((AuthSuccess)payload);
                    break;

                case NetMsgId.AuthFailure:
                    HandleAuthFailure((AuthFailure)payload);
                    break;

                case NetMsgId.RefreshSuccess:
                    HandleRefreshSuccess((RefreshSuccess)payload);
                    break;

                default:
                    Debug.Log($"[AuthManager] Unhandled message: {msgId}");
                    break;
            }
        }

        private void HandleCheckUsernameResponse(CheckUsernameResponse response)
        {
            Debug.Log($"[AuthManager] CheckUsernameResponse: exists={response.Exists} canRegister={response.CanRegister}");
            
            OnUsernameChecked?.Invoke(response.Exists, response.Message ?? "");

            // Exists takes precedence over CanRegister. When neither is true the state becomes
            // Failed, with the server message or "Invalid username".
            if (response.Exists)
            {
                CurrentState = AuthState.WaitingForLogin;
                OnNeedLogin?.Invoke();
            }
            else if (response.CanRegister)
            {
                CurrentState = AuthState.WaitingForRegister;
                OnNeedRegister?.Invoke();
            }
            else
            {
                CurrentState = AuthState.Failed;
                LastError = response.Message ?? "Invalid username";
                OnAuthFailed?.Invoke(LastError);
            }
        }

        private void HandleAuthSuccess(AuthSuccess success)
        {
            Debug.Log($"[AuthManager] AuthSuccess: accountId={success.AccountId} TokenLen={success.AccessToken?.Length} RefreshLen={success.RefreshToken?.Length}");
            // An empty refresh token is only logged. The tokens are still saved and success still
            // proceeds.
            if (string.IsNullOrEmpty(success.RefreshToken))
                Debug.LogError("[AuthManager] RECEIVED EMPTY REFRESH TOKEN FROM SERVER!");
            // The stored username is used when neither Login nor Register set a pending name in
            // this session.
            var username = !string.IsNullOrEmpty(_pendingAuthUsername) ? _pendingAuthUsername : TokenStorage.Username;
            TokenStorage.Save(success.AccessToken, success.RefreshToken, success.AccountId.ToString(), username, success.ExpiresInSeconds);
            
            CurrentState = AuthState.Authenticated;
            _pendingRegistrationEmail = string.Empty;
            OnAuthSuccess?.Invoke();
            // Listeners of OnAuthSuccess run before the connection closes. Because the state is
            // already Authenticated, the resulting disconnect is not reported as a failure.
            CloseConnection();
        }

        private void HandleAuthFailure(AuthFailure failure)
        {
            Debug.Log($"[AuthManager] AuthFailure: {failure.ReasonCode} - {failure.Message}");
            // During registration the ordinal, case-sensitive reason "PendingVerification" means
            // the account needs the emailed code. It is not a failure, and
            // _pendingRegistrationEmail is kept for ConfirmRegistration.
            if (CurrentState == AuthState.Registering && string.Equals(failure.ReasonCode, "PendingVerification", StringComparison.Ordinal))
            {
                CurrentState = AuthState.WaitingForVerificationCode;
                OnNeedVerificationCode?.Invoke(failure.Message ?? "We sent a verification code to your email. Enter it to finish creating your account.");
                return;
            }

            if (CurrentState == AuthState.Refreshing)
            {
                Debug.LogWarning("[AuthManager] Refresh failed. Clearing tokens and requesting password.");
                
                // Capture username BEFORE clearing tokens so we can clean saved sessions
                string storedUsername = TokenStorage.Username;
                // When storage has no username, the name from the latest Login or Register is used
                // instead.
                if (string.IsNullOrEmpty(storedUsername)) storedUsername = _pendingAuthUsername;
                
                // Clear refresh token first so HasRefreshToken→false,
                // then remove the saved session so the session dropdown clears.
                TokenStorage.Clear();
                if (!string.IsNullOrEmpty(storedUsername))
                {
                    TokenStorage.RemoveSavedSession(storedUsername);
                    // The name is kept so a later AuthSuccess without a new Login still has a
                    // username to save.
                    _pendingAuthUsername = storedUsername;
                }
                
                // The state becomes WaitingForLogin rather than Failed, and LastError is left
                // unchanged, even though OnAuthFailed carries the message.
                CurrentState = AuthState.WaitingForLogin;
                OnAuthFailed?.Invoke("Session expired or revoked. Please log in again.");
                return;
            }

            CurrentState = AuthState.Failed;
            // LastError takes the server message as is, which may be null.
            LastError = failure.Message;
            OnAuthFailed?.Invoke(failure.Message);
        }

        private void HandleRefreshSuccess(RefreshSuccess success)
        {
            Debug.Log($"[AuthManager] RefreshSuccess");
            // Unlike AuthSuccess, the connection stays open here. The Authenticated state keeps a
            // later disconnect from counting as a failure.
            TokenStorage.UpdateAccessToken(success.AccessToken, success.RefreshToken, success.ExpiresInSeconds);
            
            CurrentState = AuthState.Authenticated;
            OnAuthSuccess?.Invoke();
        }

        private void OnDestroy()
        {
            // The handlers are detached before Disconnect, so no callback reaches this destroyed
            // component. Unlike CloseConnection, this neither checks IsConnected nor clears the
            // dispatcher.
            if (_transport != null)
            {
                _transport.OnConnected -= OnTransportConnected;
                _transport.OnDisconnected -= OnTransportDisconnected;
                _transport.OnMessage -= OnTransportMessage;
                _transport.Disconnect();
            }
        }
    }
}

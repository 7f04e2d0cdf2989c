/*
 * Carries the player from the login screen into the game. Awake adds the AuthUIBuilder, and one
 * frame later the AuthManager and AuthUIController are found and their sign-in success and server
 * choice are listened for. Sign-in success moves on directly only when there is no mode select;
 * otherwise a server choice starts the connection. BeginGameConnection turns the auth canvas into
 * a loading panel, closes the auth connection and runs a single connection routine that prepares
 * NetClient, connects, waits for the handshake and item sync under timeouts, and then loads the
 * target scene.
 */
using System.Collections;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using VelteDor.Client.Networking;

namespace VelteDor.Client.Auth
{
    // This component automatically sets up the Auth UI when the scene loads.
    public class AuthSceneSetup : MonoBehaviour
    {
        /// <summary>
        /// Scene loaded once the connection routine finishes; an empty value leaves the current
        /// scene in place.
        /// </summary>
        [Header("Scene Configuration")]
        [SerializeField] private string targetScene = "Sector1";

        /// <summary>
        /// Copied into the builder's private serverUrl field in Awake.
        /// </summary>
        [Header("Server Configuration")]
        [SerializeField] private string serverUrl = "http://localhost:8080";

        private AuthUIBuilder _builder;
        private AuthManager _authManager;
        private AuthUIController _uiController;
        /// <summary>
        /// Set by OnServerSelected and read by the connection routine; null leaves NetClient's own
        /// server URL unchanged.
        /// </summary>
        private GameServerEntry _selectedServer;
        /// <summary>
        /// True while a connection routine runs, so any further start returns at once instead of
        /// connecting twice.
        /// </summary>
        private bool _isConnecting;

        void Awake()
        {
            // Add and configure the builder
            _builder = gameObject.AddComponent<AuthUIBuilder>();

            // Pass the server URL to the builder
            var serverUrlField = typeof(AuthUIBuilder).GetField("serverUrl", BindingFlags.Instance | BindingFlags.NonPublic);
            if (serverUrlField != null)
                serverUrlField.SetValue(_builder, serverUrl);

            // Wait for auth manager to be created
            StartCoroutine(WaitForAuthManager());

        }

        /// <summary>
        /// Waits half a second, then starts the connection routine; if starting it throws, the
        /// builder is switched back on.
        /// </summary>
        IEnumerator AutoLoginRoutine()
        {
            yield return new WaitForSeconds(0.5f);
            Debug.Log("[AuthSceneSetup] Executing Auto-Login Scene Transition");
            try 
            {
                StartCoroutine(StartGameConnectionRoutine());
            } 
            catch(System.Exception e)
            {
                 Debug.LogError($"[AuthSceneSetup] Failed to load scene: {e}");
                 _builder.enabled = true;
            }
        }

        IEnumerator WaitForAuthManager()
        {
            // Give builder time to create the GameObject
            yield return null;

            // Without an AuthManager no success is heard, and only a server choice can start the
            // connection.
            _authManager = FindAnyObjectByType<AuthManager>();
            if (_authManager != null)
            {
                _authManager.OnAuthSuccess.AddListener(OnAuthSuccess);
            }
            else
            {
                Debug.LogError("[AuthSceneSetup] Failed to find AuthManager!");
            }

            _uiController = FindAnyObjectByType<AuthUIController>();
            if (_uiController != null)
                _uiController.ServerSelected += OnServerSelected;
        }

        void OnAuthSuccess()
        {
            Debug.Log("[AuthSceneSetup] Auth successful!");

            // When a mode select exists, the later server choice starts the connection, so success
            // alone stops here.
            if (_uiController != null && _uiController.HasModeSelect)
            {
                Debug.Log("[AuthSceneSetup] Waiting for mode/server selection before connecting.");
                return;
            }

            BeginGameConnection();
        }

        void OnServerSelected(GameServerEntry server)
        {
            _selectedServer = server;
            // The label falls back through Name, NameKey, Url, then "(unnamed)"; a null server
            // logs "(none)" and still starts a connection.
            string serverLabel = server != null ? (server.Name ?? server.NameKey ?? server.Url ?? "(unnamed)") : "(none)";
            Debug.Log($"[AuthSceneSetup] Server chosen: {serverLabel}");
            BeginGameConnection();
        }

        void BeginGameConnection()
        {
            if (_builder != null)
                _builder.enabled = false;

            ShowSectorLoading("Loading " + targetScene + "...");

            if (_authManager != null)
                _authManager.CloseConnection();

            StartCoroutine(StartGameConnectionRoutine());
        }

        /// <summary>
        /// Keeps the shared AuthCanvas visible while the game scene and network handshake finish.
        /// </summary>
        void ShowSectorLoading(string message)
        {
            // Found by name; without a canvas of that name no loading text is shown.
            var authCanvas = GameObject.Find("AuthCanvas");
            if (authCanvas == null) return;

            authCanvas.SetActive(true);
            for (int i = 0; i < authCanvas.transform.childCount; i++)
            {
                var child = authCanvas.transform.GetChild(i);
                if (child.name == "LoadingPanel")
                {
                    child.gameObject.SetActive(true);
                    var text = child.Find("LoadingText")?.GetComponent<TMP_Text>();
                    if (text != null) text.text = message;
                }
                else if (child.name != "Background" && child.name != "BuildVersionLabel")
                {
                    child.gameObject.SetActive(false);
                }
            }
        }

        IEnumerator StartGameConnectionRoutine()
        {
            // A second call while a run is active ends here without connecting again.
            if (_isConnecting) yield break;
            _isConnecting = true;

            yield return new WaitForSeconds(0.1f);

            Debug.Log($"[AuthSceneSetup] Transitioning to game scene: {targetScene}");

            // Ensure NetClient exists (it persists, so might already exist)
            if (NetClient.Instance == null)
            {
                Debug.Log("[AuthSceneSetup] Creating NetClient persistence object...");
                var netGo = new GameObject("NetClient");
                netGo.AddComponent<NetClient>();
            }

            // Connect network BEFORE loading scene.
            if (NetClient.Instance != null)
            {
                // Only a server with a non-empty Url overrides NetClient's endpoint.
                if (_selectedServer != null && !string.IsNullOrEmpty(_selectedServer.Url))
                {
                    Debug.Log($"[AuthSceneSetup] Using server endpoint: {_selectedServer.Url}");
                    NetClient.Instance.ServerUrl = _selectedServer.Url;
                }

                // The player name comes from stored sign-in data only when both an access token
                // and a username exist.
                if (TokenStorage.HasAccessToken && !string.IsNullOrEmpty(TokenStorage.Username))
                {
                    Debug.Log($"[AuthSceneSetup] Setting Identity: {TokenStorage.Username}");
                    NetClient.Instance.PlayerName = TokenStorage.Username;
                }

                // Only call Connect() if not already connected/connecting
                if (NetClient.Instance.State == NetClient.ConnectionState.Disconnected)
                {
                    Debug.Log("[AuthSceneSetup] Triggering NetClient Connection before scene load...");
                    NetClient.Instance.Connect();
                }
                else
                {
                    Debug.Log($"[AuthSceneSetup] NetClient already connected/connecting (State: {NetClient.Instance.State}). Skipping Connect().");
                }
            }

            // Wait for handshake before loading the sector
            if (NetClient.Instance != null)
            {
                ShowSectorLoading("Connecting...");
                Debug.Log("[AuthSceneSetup] Waiting for gameplay connection...");
                float connectTimeout = 30f;
                // Done means Connected with a nonzero PlayerId; the 30 seconds are counted down by
                // frame time, so at 60 frames per second the wait lasts about 1800 frames.
                while (NetClient.Instance != null && (NetClient.Instance.State != NetClient.ConnectionState.Connected || NetClient.Instance.PlayerId == 0) && connectTimeout > 0)
                {
                    connectTimeout -= Time.deltaTime;
                    yield return null;
                }

                // A failed connect destroys NetClient while the Login scene is still active; reload
                // Login so the player can choose again instead of waiting on a loading panel.
                if (NetClient.Instance == null)
                {
                    Debug.LogWarning("[AuthSceneSetup] The game connection failed. Back to login.");
                    _isConnecting = false;
                    SceneManager.LoadScene("Login");
                    yield break;
                }

                // A timeout only logs and the routine carries on; with PlayerId still 0 the
                // item-sync wait below is skipped.
                if (NetClient.Instance.State != NetClient.ConnectionState.Connected || NetClient.Instance.PlayerId == 0)
                {
                    Debug.LogWarning("[AuthSceneSetup] TIMEOUT waiting for ConnectAccept. Loading scene anyway.");
                }
            }

            // Wait for Item Synchronization before loading the sector
            if (NetClient.Instance != null && NetClient.Instance.PlayerId != 0)
            {
                ShowSectorLoading("Synchronizing items...");
                Debug.Log("[AuthSceneSetup] Waiting for Item Synchronization...");
                float syncTimeout = 10f;
                while (!NetClient.Instance.IsItemSyncComplete && syncTimeout > 0)
                {
                    syncTimeout -= Time.deltaTime;
                    yield return null;
                }

                if (syncTimeout <= 0)
                {
                    Debug.LogWarning("[AuthSceneSetup] TIMEOUT waiting for Item Sync. Loading scene anyway (UI might be broken).");
                }
                else
                {
                    Debug.Log("[AuthSceneSetup] Item Sync Complete. Proceeding to scene.");
                }
            }

            // Load the game scene AFTER connection is established
            if (!string.IsNullOrEmpty(targetScene))
            {
                ShowSectorLoading("Loading " + targetScene + "...");
                SceneManager.LoadScene(targetScene);
            }

            // Cleared even when targetScene is empty and nothing was loaded.
            _isConnecting = false;
        }

        /// <summary>
        /// Unsubscribes from both sources so neither calls back into a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            if (_authManager != null)
                _authManager.OnAuthSuccess.RemoveListener(OnAuthSuccess);

            if (_uiController != null)
                _uiController.ServerSelected -= OnServerSelected;
        }
    }
}

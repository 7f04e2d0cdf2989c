using UnityEngine;
using VelteDor.Client.Auth;
using VelteDor.Client.UI;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Handles automatic reconnection to the server if connection is lost.
    /// Attempts to reconnect periodically until successful or max attempts reached.
    /// </summary>
    public class ReConnect : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private float reconnectInterval = 3f; // Seconds between reconnection attempts
        [SerializeField] private int maxAttempts = 20;
        
        private float _lastAttemptTime;
        private int _wastedAttempts;
        private bool _gaveUp; // True after max attempts exhausted; stops repeated attempts
        private NetClient _netClient;

        // Set to true if the player was kicked/banned so we don't auto-reconnect
        public bool WasKicked { get; set; } = false;

        /// <summary>
        /// Empty on purpose: the client is looked up lazily in Update, because NetClient.Instance
        /// may not exist yet when this component starts.
        /// </summary>
        private void Start()
        {
        }

        private void Update()
        {
            if (_netClient == null)
            {
                _netClient = NetClient.Instance;
                if (_netClient == null) return;
            }

            // If we have no token at all, don't attempt — user isn't logged in yet
            if (!TokenStorage.HasAccessToken) return;

            if (_netClient.State == NetClient.ConnectionState.Disconnected)
            {
                // If kicked, don't attempt to reconnect
                if (WasKicked) return;
                
                // Since _lastAttemptTime starts at 0, the first attempt can fire as soon as
                // Time.time passes reconnectInterval. After that attempts are spaced by it, for
                // example at 3s, 6s and 9s with the default of 3.
                if (Time.time - _lastAttemptTime > reconnectInterval)
                {
                        // The give-up check runs before the attempt, so exactly maxAttempts
                        // Connect calls are made (20 by default), and the abort fires on the next
                        // interval after the last one.
                        if (_wastedAttempts >= maxAttempts)
                        {
                            // _gaveUp makes the notice and the return to login happen once. Every
                            // later frame while still disconnected just returns.
                            if (!_gaveUp)
                            {
                                _gaveUp = true;
                                Debug.LogError($"[ReConnect] Giving up after {_wastedAttempts} attempts.");
                                ConnectionNotice.Show("Could not reconnect to the server.");
                                _netClient.AbandonReconnectToLogin("Connection lost");
                            }
                            return;
                        }

                        _lastAttemptTime = Time.time;
                        AttemptReconnect();
                }
            }
            else if (_netClient.State == NetClient.ConnectionState.Connected)
            {
                // If we are connected, reset everything
                _wastedAttempts = 0;
                // Only a completed connection counts here, so a connection that is still in
                // progress leaves the counter and the give-up flag as they are.
                _gaveUp = false;
            }
        }

        private void AttemptReconnect()
        {
            // The property is read only for any side effect of the getter. Its value is thrown
            // away.
            _ = TokenStorage.IsAccessTokenExpired;

            Debug.Log($"[ReConnect] Connection lost. Attempting auto-reconnect ({_wastedAttempts + 1})...");

            // Show a user-facing banner every 5 attempts so it's clear what's happening
            // Don't spam — only show on the first attempt and then every 5th
            if (_netClient.SessionLostPendingReconnect && _wastedAttempts % 5 == 0)
                ConnectionNotice.Show("Connection to server lost — reconnecting…");

            _netClient.Connect();
            // Incremented after Connect, so the banner check above sees 0, 5, 10…, which means the
            // first attempt and every fifth attempt after it.
            _wastedAttempts++;
        }
    }
}

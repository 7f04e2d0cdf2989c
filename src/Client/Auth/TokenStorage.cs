using System;
using UnityEngine;
using VelteDor.Shared.Protocol;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// Persists access token + refresh token + account info across sessions using PlayerPrefs.
    /// Supports saving up to 3 accounts for quick login.
    /// </summary>
    public static class TokenStorage
    {
        /// <summary>
        /// Every key is written under a fixed name, so renaming any of these makes existing
        /// installs lose their stored session on the next Load.
        /// </summary>
        private const string AccessTokenKey = "bradazo_access_token";
        private const string RefreshTokenKey = "bradazo_refresh_token";
        private const string AccountIdKey = "bradazo_account_id";
        private const string UsernameKey = "bradazo_username";
        private const string ExpiresAtKey = "bradazo_token_expires";
        private const string SavedSessionsKey = "bradazo_saved_sessions";
        /// <summary>
        /// Enforced in AddSavedSession by trimming from the end of the list, so the oldest entries
        /// go first.
        /// </summary>
        private const int MaxSavedSessions = 3;

        public static string AccessToken { get; private set; } = string.Empty;
        public static string RefreshToken { get; private set; } = string.Empty;
        public static string AccountId { get; private set; } = string.Empty;
        public static string Username { get; private set; } = string.Empty;
        public static long ExpiresAtUnix { get; private set; }

        /// <summary>
        /// Raised before the active account changes (login/register/switch to another account, or logout).
        /// <para>Not raised when the same account saves again after login, or when refreshing an access token.</para>
        /// <para>Args: previous account id string (empty if none), new account id string (empty on logout).</para>
        /// </summary>
        public static event System.Action<string, string> ActiveAccountChanged;

        // Saved sessions for quick login
        public static System.Collections.Generic.List<SavedSession> SavedSessions { get; private set; } = new System.Collections.Generic.List<SavedSession>();
 
        /// <summary>
        /// An empty string counts as no token, which is also the state Clear and a failed Load
        /// leave behind.
        /// </summary>
        public static bool HasAccessToken => !string.IsNullOrEmpty(AccessToken);

        /// <summary>
        /// True when there is an access token, it has not expired, and we know the account (from login/register/refresh).
        /// </summary>
        public static bool HasActiveAccount =>
            HasAccessToken && !IsAccessTokenExpired && !string.IsNullOrEmpty(AccountId);

        /// <summary>
        /// True when a refresh token exists. This is available after login/register,
        /// even if PlayerPrefs.Save failed on WebGL. Use this for determining whether
        /// to attempt a token refresh.
        /// </summary>
        public static bool HasRefreshToken
        {
            get
            {
                // Refresh token is available if it's in memory (which it is after
                // login/register), regardless of whether it was persisted to storage.
                // On WebGL, PlayerPrefs.Save might fail, but the token is still
                // in memory and can be used for refresh until page reload.
                return !string.IsNullOrEmpty(RefreshToken);
            }
        }

        /// <summary>
        /// Server-confirmed role for the current session.
        /// Null until set.
        /// </summary>
        public static UserRole? SessionRole { get; private set; }

        /// <summary>Called when the server has confirmed the role.</summary>
        public static void SetSessionRole(UserRole role) => SessionRole = role;

        /// <summary>Called on logout to clear the confirmed role.</summary>
        public static void ClearSessionRole() => SessionRole = null;

        /// <summary>
        /// Best role for permission checks. Uses the server-confirmed SessionRole
        /// when available; otherwise falls back to parsing the access token.
        /// </summary>
        public static UserRole CurrentRole => SessionRole ?? JwtRoleParser.ParseRole(AccessToken);

        /// <summary>
        /// These checks compare enum order, so UserRole values must stay sorted from lowest to
        /// highest privilege.
        /// </summary>
        public static bool IsGameMasterOrAbove => CurrentRole >= UserRole.GameMaster;
        public static bool IsModeratorOrAbove  => CurrentRole >= UserRole.Moderator;
        public static bool IsDeveloper         => CurrentRole >= UserRole.Developer;

        /// <summary>
        /// With no access token this always reports expired, so HasActiveAccount is false whatever
        /// ExpiresAtUnix holds.
        /// </summary>
        public static bool IsAccessTokenExpired
        {
            get
            {
                // Example: a token expiring at 1000 counts as expired from 940 on, because of the
                // 60-second margin.
                if (!HasAccessToken) return true;
                // Add a 60-second buffer so we refresh slightly before actual expiry
                return DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= ExpiresAtUnix - 60;
            }
        }

        /// <summary>
        /// True if there are any saved sessions (for quick login).
        /// </summary>
        public static bool HasAnySavedSession => SavedSessions.Count > 0 && SavedSessions.Exists(s => s.CanQuickLogin);

        /// <summary>
        /// Reads the active session and the saved list; any storage exception resets everything to
        /// empty rather than leaving a half-loaded state.
        /// </summary>
        public static void Load()
        {
            try
            {
                AccessToken = PlayerPrefs.GetString(AccessTokenKey, string.Empty);
                RefreshToken = PlayerPrefs.GetString(RefreshTokenKey, string.Empty);
                AccountId = PlayerPrefs.GetString(AccountIdKey, string.Empty);
                Username = PlayerPrefs.GetString(UsernameKey, string.Empty);
                // A non-numeric stored value throws here and falls into the catch, which wipes all
                // fields, including ones already read.
                ExpiresAtUnix = long.Parse(PlayerPrefs.GetString(ExpiresAtKey, "0"));
                
                // Load saved sessions
                LoadSavedSessions();
            }
            catch (System.Exception ex)
            {
                // Browser storage can deny DOM access (e.g., private mode, restrictive policies)
                // Don't fail the app startup; use defaults instead
                Debug.LogWarning($"[TokenStorage] Load failed (restricted browser storage?): {ex.Message}");
                AccessToken = string.Empty;
                RefreshToken = string.Empty;
                AccountId = string.Empty;
                Username = string.Empty;
                ExpiresAtUnix = 0;
                SavedSessions = new System.Collections.Generic.List<SavedSession>();
            }
            Debug.Log($"[TokenStorage] Loaded: hasAccess={HasAccessToken} hasRefresh={HasRefreshToken} savedSessions={SavedSessions.Count}");
        }

        /// <summary>
        /// Only called from Load, whose outer catch also covers a failure to read the key itself.
        /// </summary>
        private static void LoadSavedSessions()
        {
            string json = PlayerPrefs.GetString(SavedSessionsKey, "");
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    // JsonUtility cannot serialize a bare List, so the sessions sit inside a
                    // SavedSessionList wrapper object.
                    var wrapper = JsonUtility.FromJson<SavedSessionList>(json);
                    SavedSessions = wrapper?.Sessions ?? new System.Collections.Generic.List<SavedSession>();
                    // Only keep sessions that can do quick login
                    SavedSessions.RemoveAll(s => !s.CanQuickLogin);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[TokenStorage] Failed to load saved sessions: {ex.Message}");
                    SavedSessions = new System.Collections.Generic.List<SavedSession>();
                }
            }
            else
            {
                SavedSessions = new System.Collections.Generic.List<SavedSession>();
            }
        }

        /// <summary>
        /// Writes the whole list each time; unlike Save, a PlayerPrefs.Save failure here is not
        /// caught and reaches the caller.
        /// </summary>
        private static void PersistSavedSessions()
        {
            var wrapper = new SavedSessionList { Sessions = SavedSessions };
            string json = JsonUtility.ToJson(wrapper);
            PlayerPrefs.SetString(SavedSessionsKey, json);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Changes the active account; expiry is computed from the local clock, so 3600 seconds at
        /// 1000 gives ExpiresAtUnix 4600.
        /// </summary>
        public static void Save(string accessToken, string refreshToken, string accountId, string username, int expiresInSeconds)
        {
            // Captured before the fields are overwritten so the event can report the account being
            // replaced.
            string previousAccountId = AccountId;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            AccountId = accountId;
            Username = username;
            ExpiresAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresInSeconds;

            // Set in memory first
            PlayerPrefs.SetString(AccessTokenKey, accessToken);
            PlayerPrefs.SetString(RefreshTokenKey, refreshToken);
            PlayerPrefs.SetString(AccountIdKey, accountId);
            PlayerPrefs.SetString(UsernameKey, username);
            PlayerPrefs.SetString(ExpiresAtKey, ExpiresAtUnix.ToString());
            
            // On WebGL, PlayerPrefs.Save() might fail due to security policies
            // Don't fail the auth flow if this happens — tokens are in PlayerPrefs memory
            try 
            {
                PlayerPrefs.Save();
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[TokenStorage] Save failed (restricted browser storage?): {ex.Message}");
                // Tokens are still in memory in PlayerPrefs, just not persisted to localStorage
            }

            // Ordinal comparison, so the event fires only when the id actually differs, not when
            // the same account logs in again.
            if (!string.Equals(previousAccountId, accountId, StringComparison.Ordinal))
            {
                // Raised after the fields and PlayerPrefs are updated, so handlers already see the
                // new account.
                ActiveAccountChanged?.Invoke(previousAccountId, accountId);
            }

            // Only the refresh token length is logged so its value never reaches the log.
            Debug.Log($"[TokenStorage] Saved: accountId={accountId} username={username} refreshLen={refreshToken?.Length ?? 0}");
        }

        /// <summary>
        /// Adds a session to the saved sessions list for quick login.
        /// The list is capped at 3 sessions, with the most recent added to the front.
        /// </summary>
        public static void AddSavedSession(string username, string accessToken, string refreshToken, string accountId, long expiresAtUnix)
        {
            // Remove existing session if it exists (will be re-added at the front)
            SavedSessions.RemoveAll(s => s.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

            // Add new session at the front
            var newSession = new SavedSession
            {
                Username = username,
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                AccountId = accountId,
                ExpiresAtUnix = expiresAtUnix
            };
            // Index 0 is the most recent, which GetSavedSession relies on.
            SavedSessions.Insert(0, newSession);

            // Cap at max sessions
            while (SavedSessions.Count > MaxSavedSessions)
            {
                // Drops from the end, so the oldest session is evicted when a fourth is added.
                SavedSessions.RemoveAt(SavedSessions.Count - 1);
            }

            PersistSavedSessions();
            Debug.Log($"[TokenStorage] Added saved session for '{username}'. Total: {SavedSessions.Count}");
        }

        /// <summary>
        /// Removes a saved session by username (when it becomes unusable).
        /// </summary>
        public static void RemoveSavedSession(string username)
        {
            // Matches usernames case-insensitively, the same rule AddSavedSession uses, so both
            // always agree on duplicates.
            int removed = SavedSessions.RemoveAll(s => s.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            if (removed > 0)
            {
                PersistSavedSessions();
                Debug.Log($"[TokenStorage] Removed saved session for '{username}'");
            }
        }

        /// <summary>
        /// Gets a saved session by index (0 = most recent).
        /// </summary>
        public static SavedSession GetSavedSession(int index)
        {
            // Out-of-range indexes return null instead of throwing, so callers must check the
            // result.
            if (index >= 0 && index < SavedSessions.Count)
                return SavedSessions[index];
            return null;
        }

        /// <summary>
        /// Gets a saved session by username.
        /// </summary>
        public static SavedSession GetSavedSessionByUsername(string username)
        {
            return SavedSessions.Find(s => s.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Clears only the active session; saved quick-login sessions are left in place. Pass false
        /// to skip the account-changed event.
        /// </summary>
        public static void Clear(bool notifyAccountChanged = true)
        {
            string previousAccountId = AccountId;
            AccessToken = string.Empty;
            RefreshToken = string.Empty;
            AccountId = string.Empty;
            Username = string.Empty;
            ExpiresAtUnix = 0;
            PlayerPrefs.DeleteKey(AccessTokenKey);
            PlayerPrefs.DeleteKey(RefreshTokenKey);
            PlayerPrefs.DeleteKey(AccountIdKey);
            PlayerPrefs.DeleteKey(UsernameKey);
            PlayerPrefs.DeleteKey(ExpiresAtKey);
            PlayerPrefs.Save();

            // No event when nobody was logged in, so a second Clear in a row stays silent.
            if (notifyAccountChanged && !string.IsNullOrEmpty(previousAccountId))
            {
                ActiveAccountChanged?.Invoke(previousAccountId, string.Empty);
            }

            Debug.Log("[TokenStorage] Cleared active tokens (preserved saved sessions)");
        }

        /// <summary>
        /// Token refresh keeps the same account, so ActiveAccountChanged is never raised here and
        /// AccountId and Username stay unchanged.
        /// </summary>
        public static void UpdateAccessToken(string accessToken, string newRefreshToken, int expiresInSeconds)
        {
            AccessToken = accessToken;
            RefreshToken = newRefreshToken;
            ExpiresAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresInSeconds;

            PlayerPrefs.SetString(AccessTokenKey, accessToken);
            PlayerPrefs.SetString(RefreshTokenKey, newRefreshToken);
            PlayerPrefs.SetString(ExpiresAtKey, ExpiresAtUnix.ToString());
            PlayerPrefs.Save();

            // Also update the saved session for this username
            var savedSession = GetSavedSessionByUsername(Username);
            // The saved copy is kept in step so quick login later does not pick up the old,
            // possibly rotated, refresh token.
            if (savedSession != null)
            {
                savedSession.AccessToken = accessToken;
                savedSession.RefreshToken = newRefreshToken;
                savedSession.ExpiresAtUnix = ExpiresAtUnix;
                PersistSavedSessions();
            }

            Debug.Log($"[TokenStorage] Updated access token, expiresIn={expiresInSeconds}s");
        }
    }
}

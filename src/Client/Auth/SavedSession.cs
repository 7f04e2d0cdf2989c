using System;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// One remembered account for quick login, stored by TokenStorage as JSON in PlayerPrefs.
    /// </summary>
    [Serializable]
    public class SavedSession
    {
        public string Username;
        public string AccessToken;
        public string RefreshToken;
        public string AccountId;
        public long ExpiresAtUnix;

        /// <summary>
        /// True when AuthManager.TryRefresh could resume this account without a password: it has a
        /// refresh token, or an access token that is still valid with the same 60-second margin as
        /// TokenStorage.IsAccessTokenExpired. A session without a username never qualifies.
        /// </summary>
        public bool CanQuickLogin =>
            !string.IsNullOrEmpty(Username)
            && (!string.IsNullOrEmpty(RefreshToken)
                || (!string.IsNullOrEmpty(AccessToken) && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < ExpiresAtUnix - 60));
    }
}

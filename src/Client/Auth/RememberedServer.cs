using System;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// A server the player has joined before, stored with the join code that reaches it and the
    /// address it last resolved to.
    ///
    /// When the original host has taken their game down the code quietly stops working, which
    /// is the intended outcome rather than an error case to engineer around.
    /// </summary>
    [Serializable]
    public class RememberedServer
    {
        public string Code;
        public string Name;
        public string[] Tags;

        /// <summary>Ticks rather than <see cref="System.DateTime"/>, which <see cref="UnityEngine.JsonUtility"/> cannot write.</summary>
        public long LastPlayedUtcTicks;

        /// <summary>
        /// The address the code last resolved to. When the code has not resolved — because the host
        /// is away — it is still the best answer there is.
        /// </summary>
        public string Url;

        /// <summary>Live numbers for what is listed now, refreshed each time the servers screen opens. Never saved: they belong to a moment, not to the world.</summary>
        [NonSerialized] public int Players;
        [NonSerialized] public int MaxPlayers;

        /// <summary>True when the last address this row was caught at still answered. Never saved — it is about the moment the screen was open.</summary>
        [NonSerialized] public bool AddressIsLive;

        /// <summary>True marks the custom address-entry row, which is always shown and never stored.</summary>
        [NonSerialized] public bool PromptForAddress;

        [NonSerialized] public bool IsCatalogRow;

        public bool IsFull => MaxPlayers > 0 && Players >= MaxPlayers;

        /// <summary>"12 / 50", or empty when the world has not said, so that a row that knows nothing shows nothing rather than a 0.</summary>
        public string PopulationLabel
        {
            get
            {
                // A capped world with nobody on reads "0 / 50"; only when both are zero or less is
                // it blank.
                if (Players <= 0 && MaxPlayers <= 0) return string.Empty;
                return MaxPlayers > 0 ? $"{Players} / {MaxPlayers}" : $"{Players}";
            }
        }

        public DateTime LastPlayedUtc => LastPlayedUtcTicks > 0 ? new DateTime(LastPlayedUtcTicks, DateTimeKind.Utc) : DateTime.MinValue;

        /// <summary>Whole days since last played, or -1 when there is no record of it.</summary>
        public int DaysAgo
        {
            get
            {
                if (LastPlayedUtcTicks <= 0) return -1;
                double days = (DateTime.UtcNow - LastPlayedUtc).TotalDays;
                // A clock set backwards makes the time negative, which is shown as today rather
                // than a negative count.
                return days < 0 ? 0 : (int)days;
            }
        }

        /// <summary>"Today", "Yesterday" or "17 days ago".</summary>
        public string PlayedWhen
        {
            get
            {
                int days = DaysAgo;
                if (days < 0) return string.Empty;
                if (days == 0) return Loc.Get("server_browser.today");
                if (days == 1) return Loc.Get("server_browser.yesterday");
                return string.Format(Loc.Get("server_browser.days_ago"), days);
            }
        }
    }
}

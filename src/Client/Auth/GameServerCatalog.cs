using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using VelteDor.Client.Core;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Crafting;
using VelteDor.Client.Services.Hangar;
using VelteDor.Client.Services.Store;
using VelteDor.Client.Services.Trading;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Tutorial;

namespace VelteDor.Client.Auth
{
    /// <summary>One pre-listed world.</summary>
    public class GameServerEntry
    {
        // Pre-filled labels are translation keys; the hosted beta entry uses a literal name.
        public string Name;
        public string NameKey;
        public string Url;
        public string Description;
        public string DescriptionKey;
        /// <summary>True for the custom "type an address" row, which shows an inline address box.</summary>
        public bool PromptForAddress;

        // Phase B. A row that a server has published keeps the invite code it was published under,
        // so joining it means resolving that code. Built-in rows leave this empty, and their address
        // is the whole answer.
        public string JoinCode;

        /// <summary>Category labels of the rooms the server offers, e.g. "Beta". Used for search and shown on the row.</summary>
        public string[] Tags;

        /// <summary>Who is flying there now. Both zero for rows that are not published entries, which hides the counter.</summary>
        public int Players;

        public int MaxPlayers;

        /// <summary>Full when it has published a cap and is at it. An uncapped world is never full.</summary>
        public bool IsFull => MaxPlayers > 0 && Players >= MaxPlayers;

        /// <summary>True when the join code alone is enough to get in, leaving no room for a dead address.</summary>
        public bool IsPublished => !string.IsNullOrEmpty(JoinCode);
    }

    /// <summary>
    /// The Choose a Server catalogue: the built-in entries plus whatever the federation says people
    /// are publishing right now (Phase B).
    ///
    /// A player who has hosted their own game should never have to copy an address: they publish it
    /// under a code and every client picks it up from the list.
    ///
    /// "Localhost" is deliberately NOT a static row: it only exists to find a server run on this machine,
    /// so it is planted at the top of the list by <see cref="VelteDor.Client.UI.ServerBrowserUI"/>
    /// exactly when that server turns out to be listening, and carries <see cref="LocalServerUrl"/>.
    /// </summary>
    public static class GameServerCatalog
    {
        public const string LastCustomAddressKey = "BradaZo.LastCustomServerUrl";
        public const int DefaultGatewayPort = 8081;

        /// <summary>
        /// Built empty, so BaseServerCount is zero and every row in the list is a published one
        /// unless something else adds built-ins before the first refresh.
        /// </summary>
        private static readonly List<GameServerEntry> _servers = BuildServers();

        /// <summary>
        /// The number of built-in rows, which never change at runtime. Published entries are appended
        /// after them, so that refreshing the list can replace them without disturbing the built-in rows.
        /// </summary>
        public static readonly int BaseServerCount = _servers.Count;

        /// <summary>The highest number of published rows the list keeps, so that it never grows without bound as people host and go away.</summary>
        public const int MaxPublishedRows = 8;

        /// <summary>How many rows the list can hold when every built-in is turned on. "Localhost" can make this one more while it is listening.</summary>
        public static int MaxRows => BaseServerCount + MaxPublishedRows;

        /// <summary>This machine, for a server running on it. Nothing else is ever reached this way.</summary>
        public static string LocalServerUrl => "ws://localhost:" + DefaultGatewayPort + "/ws";

        public static IReadOnlyList<GameServerEntry> Servers => _servers;

        /// <summary>The hosted beta, as a row. Address resolution uses it as the last resort.</summary>
        public static GameServerEntry HostedFallback => new GameServerEntry
        {
            Name = "BradaZo Nova - Beta Test",
            Url = string.Empty,
            Description = "Beta",
        };

        /// <summary>
        /// Must run before BaseServerCount is initialised; static field initialisers run in textual
        /// order, so _servers has to stay declared above it.
        /// </summary>
        private static List<GameServerEntry> BuildServers() => new List<GameServerEntry>();

        /// <summary>
        /// Asks the federation what is currently around (<c>client=desktop</c> limits the answer to rows
        /// this client can act on), so that the player can join by code without ever being told an address.
        /// </summary>
        public static IEnumerator RefreshPublished(System.Action<int> done = null)
        {
            // TrimEnd keeps a trailing slash in BaseUrl from producing a double slash before /api.
            string url = JoinCodeResolver.BaseUrl.TrimEnd('/') + "/api/servers?client=desktop";

            using (var request = UnityWebRequest.Get(url))
            {
                // Seconds. A list fetch that stalls gives up after eight, leaving the previous
                // published rows in place.
                request.timeout = 8;
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log($"[ServerList] Could not read the public list ({request.error}).");
                    // -1 tells the caller the fetch failed, as distinct from 0, which means the
                    // federation answered with no published rows.
                    done?.Invoke(-1);
                    yield break;
                }

                int count = 0;
                try
                {
                    // JsonUtility returns null or default fields for a body that is not the
                    // expected shape, so ApplyPublished has to cope with a null payload as well as
                    // a thrown exception.
                    count = ApplyPublished(JsonUtility.FromJson<PublishedListResponse>(request.downloadHandler.text));
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[ServerList] The public list could not be read: {e.Message}");
                    // A reply that cannot be read drops every published row rather than keeping
                    // stale ones, while the built-in rows stay.
                    ReplacePublished(null);
                    count = -1;
                }

                done?.Invoke(count);
            }
        }

        private static int ApplyPublished(PublishedListResponse payload)
        {
            var entries = new List<GameServerEntry>();

            if (payload?.servers != null)
            {
                foreach (var s in payload.servers)
                {
                    // A row without a code cannot be joined, so it is skipped and does not count
                    // toward the cap.
                    if (s == null || string.IsNullOrEmpty(s.code)) continue;

                    entries.Add(new GameServerEntry
                    {
                        Name = string.IsNullOrEmpty(s.name) ? s.code : s.name,
                        JoinCode = s.code,
                        Tags = s.tags,
                        Description = FormatTags(s.tags),
                        Players = s.players,
                        MaxPlayers = s.maxPlayers,
                        Url = s.url,
                    });

                    // Caps the published rows at MaxPublishedRows; with 12 usable rows in the
                    // reply, only the first 8 are kept.
                    if (entries.Count == MaxPublishedRows) break;
                }
            }

            ReplacePublished(entries);
            return entries.Count;
        }

        /// <summary>
        /// A null list only clears the published rows; an empty list does the same, and anything
        /// else replaces them wholesale.
        /// </summary>
        private static void ReplacePublished(List<GameServerEntry> entries)
        {
            // Everything from BaseServerCount on is published, so removing that range never
            // touches a built-in row.
            if (_servers.Count > BaseServerCount)
            {
                _servers.RemoveRange(BaseServerCount, _servers.Count - BaseServerCount);
            }

            if (entries != null) _servers.AddRange(entries);
        }

        /// <summary>How a server's categories read on its row and when searching, alongside its name and description.</summary>
        public static string FormatTags(string[] tags)
        {
            if (tags == null || tags.Length == 0) return string.Empty;

            var sb = new StringBuilder();
            for (int i = 0; i < tags.Length; i++)
            {
                // Empty tags are dropped without leaving a gap; { "Beta", "", "PvP" } reads "#Beta
                // #PvP".
                if (string.IsNullOrEmpty(tags[i])) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append('#').Append(tags[i]);
            }
            return sb.ToString();
        }

        /// <summary>The last address the player typed into the prompt row, so it can be prefilled next time.</summary>
        public static string LastCustomAddress => PlayerPrefs.GetString(LastCustomAddressKey, string.Empty);

        public static void RememberCustomAddress(string url)
        {
            // A null address is stored as empty, so LastCustomAddress never returns null.
            PlayerPrefs.SetString(LastCustomAddressKey, url ?? string.Empty);
            // Written to disk at once, so the address survives a crash or a forced quit.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// True when what was typed reads as a join code rather than an address: six or ten letters or
        /// digits, ignoring dashes, spaces and underscores. Dots, colons and slashes can never be part of
        /// one, so those stay with the address path.
        /// </summary>
        public static bool LooksLikeJoinCode(string typed)
        {
            string text = (typed ?? string.Empty).Trim();
            if (text.Length == 0) return false;

            // A dot, a colon or a slash speaks for itself, and none occurs in either code format.
            if (text.IndexOf('.') >= 0 || text.IndexOf(':') >= 0 || text.IndexOf('/') >= 0) return false;

            int count = 0;
            foreach (char raw in text)
            {
                // Upper-casing changes nothing about which characters count; the test below is
                // letters and digits only.
                char c = char.ToUpperInvariant(raw);
                if (c == '-' || c == ' ' || c == '_') continue;

                // Any other symbol, such as @ or !, rules out a code, so the text goes down the
                // address path.
                if (!char.IsLetterOrDigit(c)) return false;
                count++;
            }

            // "ABC-123" counts 6 and passes; "ABC-1234" counts 7 and does not.
            return count == 6 || count == 10;
        }

        /// <summary>
        /// Turns whatever the player typed into a usable WebSocket address, supplying the defaults a
        /// player never has to know by heart: <c>ws://</c> when they leave the scheme off, port 8081 when
        /// they leave the port off. An explicit port or path is kept exactly as typed.
        /// </summary>
        public static bool TryNormalizeAddress(string typed, out string url, out string error)
        {
            url = string.Empty;
            error = string.Empty;

            string text = (typed ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                error = "server_list.error_empty";
                return false;
            }

            // http(s) are WebSocket schemes as far as a person is concerned.
            if (text.StartsWith("http://")) text = "ws://" + text.Substring(7);
            else if (text.StartsWith("https://")) text = "wss://" + text.Substring(8);

            bool hasScheme = text.StartsWith("ws://") || text.StartsWith("wss://");
            string scheme = hasScheme ? text.Substring(0, text.IndexOf("://") + 3) : "ws://";
            string rest = hasScheme ? text.Substring(scheme.Length) : text;

            if (rest.Length == 0)
            {
                error = "server_list.error_empty";
                return false;
            }

            // The path, when there is one, comes after the first slash — and then belongs to the gateway
            // rather than to the host.
            string path = string.Empty;
            int slash = rest.IndexOf('/');
            if (slash >= 0)
            {
                path = rest.Substring(slash);
                rest = rest.Substring(0, slash);
            }

            if (rest.Length == 0)
            {
                error = "server_list.error_empty";
                return false;
            }

            // Bracketed IPv6: a port follows the closing bracket only when there is one.
            bool hasPort = rest.StartsWith("[") ? rest.LastIndexOf(':') > rest.IndexOf(']') : rest.Contains(":");
            if (!hasPort)
            {
                rest += ":" + DefaultGatewayPort;
            }

            if (string.IsNullOrEmpty(path) || path == "/")
            {
                path = "/ws";
            }

            url = scheme + rest + path;

            // Whatever comes out has to be a real WebSocket address, or the connection would fail in a way
            // that says nothing about what the player typed wrongly.
            if (!System.Uri.IsWellFormedUriString(url, System.UriKind.Absolute))
            {
                url = string.Empty;
                error = "server_list.error_invalid";
                return false;
            }

            return true;
        }

        /// <summary>The shape of the federation's <c>/api/servers</c> reply.</summary>
        [System.Serializable]
        private sealed class PublishedListResponse
        {
            public int count;
            public PublishedServer[] servers;
        }

        /// <summary>One row of <c>/api/servers</c>.</summary>
        [System.Serializable]
        private sealed class PublishedServer
        {
            public string code;
            public string name;
            public string[] tags;
            public string method;
            public int players;
            public int maxPlayers;
            public string url;
        }
    }

    /// <summary>
    /// Puts a logout back in the state of a fresh launch: closes every window that belonged to the
    /// session, and gives both the world and the network layer a clean slate — so that whoever logs in
    /// next is built from a server rebuild rather than from what the previous player left behind.
    /// </summary>
    public static class GameSessionCleanup
    {
        /// <summary>
        /// Called when a new connection is about to be accepted — on a first login and again on every
        /// reconnect — and on logout.
        /// </summary>
        public static void PrepareForConnectAccept(int previousPlayerId = 0)
        {
            VelteDor.Client.Core.DesktopAppUtility.ResetForNewSession();
            VelteDor.Client.Services.Hangar.HangarUI.NotifySessionReset();

            // Anything still registered by its PlayerID would be mistaken for one of the new session's
            // own ships and drift off unattended.
            DestroyUntrackedPlayerShips();

            LootBoxUI.ResetForSession();

            var tracker = NetClient.Instance != null
                ? NetClient.Instance.GetComponent<PlayerTracker>()
                : Object.FindAnyObjectByType<PlayerTracker>(FindObjectsInactive.Include);

            if (tracker != null)
            {
                tracker.PrepareForSessionReconnect(previousPlayerId);
            }

            PlayerSpawner.ResetForReconnect();
            AsteroidSpawner.ResetForReconnect();
        }

        public static void ClearForLogout(bool disconnectNetwork = true, bool loadLoginScene = true)
        {
            // Marks shutdown first so that later steps, and the AuthManager branch below, can see
            // it.
            DesktopAppUtility.BeginShutdown();

            // Close windows and scene objects BEFORE any async logout/disconnect so that no in-flight
            // send can land after the player has moved to login.
            ResetGameplayUiSession();

            ShipProfileService.ClearForLogout();

            VelteDor.Client.Gameplay.InventoryManager.Instance?.ClearLocalState();

            // Passes the departing player's id, so the tracker can drop what belonged to that
            // player before the data is cleared below.
            PrepareForConnectAccept(NetClient.Instance != null ? NetClient.Instance.PlayerId : 0);

            var net = NetClient.Instance;
            if (net != null)
            {
                net.ClearLocalSessionData();
                // Both flags are set before Disconnect, so the reconnect logic sees a deliberate
                // logout rather than a dropped link.
                net.UserInitiatedLogout = true;

                var reConnect = net.GetComponent<ReConnect>();
                if (reConnect != null)
                {
                    reConnect.WasKicked = true;
                }

                if (disconnectNetwork)
                {
                    net.Disconnect();
                }
            }

            var authManager = Object.FindAnyObjectByType<AuthManager>();
            if (authManager != null)
            {
                // Desktop X quits the process; closing the socket is enough — no REST logout retries.
                if (DesktopAppUtility.IsShuttingDown && !loadLoginScene)
                {
                    authManager.CloseConnection();
                }
                else
                {
                    authManager.Logout();
                }
            }

            // Skipping the reload when Login is already active avoids reloading the scene the
            // player is already on.
            if (loadLoginScene && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Login")
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene("Login");
            }
        }
        public static void ResetGameplayUiSession()
        {
            CloseGameplayWindows();

            GameMenuUI.ResetForSession();

            LocationBook.Hide();
            // Hidden first, then the position is saved, as the book is closed with the rest of the
            // session's windows.
            LocationBook.SavePanelPosition();

            TutorialAsteroidSpawner.PrepareForShutdown();
            UiIndicator.DestroyInstance();
            TutorialManager.DestroyInstance();
            ToolboxMenuUI.DestroyInstance();
            ActionBarUI.DestroyInstance();
            UIWindowStack.ResetForSession();
            // Unfreezes movement in case logout happened mid-tutorial, so the next session does
            // not start frozen.
            GameSettings.SetTutorialMovementFrozen(false);
            ShipHudVisibility.ResetUserHidden();

            GameHUD.HideForLogin();
            ShipHudVisibility.Refresh();
        }

        /// <summary>
        /// Destroy every GameObject tagged as a player ship, rather than trusting that they will be
        /// accounted for through <see cref="VelteDor.Client.Networking.PlayerTracker"/>'s own
        /// dictionary.
        /// </summary>
        private static void DestroyUntrackedPlayerShips()
        {
            try
            {
                var ships = GameObject.FindGameObjectsWithTag("Player");
                for (int i = 0; i < ships.Length; i++)
                {
                    var ship = ships[i];
                    // Destroy is deferred to the end of the frame, so the ships still exist for
                    // the rest of this call.
                    if (ship != null) Object.Destroy(ship);
                }
            }
            catch (UnityEngine.UnityException)
            {
                // The tag is not defined in this project, in which case no ship could be tagged in the
                // first place.
            }
        }

        private static void CloseGameplayWindows()
        {
            GameMenuUI.Hide();
            GameSettingsUI.Hide();
            HangarUI.Hide();
            StorageUI.Hide();
            StoreUI.Hide();
            MyShipUI.Hide();
            FeedbackUI.Hide();
            CraftingUI.Hide();
            TradingUI.Hide();
            LootBoxUI.ResetForSession();
        }
    }
}

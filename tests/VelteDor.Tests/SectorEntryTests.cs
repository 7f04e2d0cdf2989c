/*
 * Drives login, server choice and sector entry through the client UI against a local server that
 * Game.Server controls. The tests also check the address, join-code, bookmark and reliable-UDP
 * helpers directly. UI tests sign in with a new account, reach the server browser, and join by
 * row, code, address or the local server button. InSector then checks connection state, item sync,
 * scene and ship together. Dispose runs after each test, unsilences the server and disconnects
 * back to Login. Two port helpers supply addresses known to have no listener, and RunToEnd steps
 * client coroutines frame by frame outside the engine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.Protocol.Transport;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Choosing a server after login and entering the sector: the local server button, the server
    /// browser's rows, join codes (with the UDP introduction), typed addresses; the connection,
    /// item sync, Sector1 and the ship; keep-alive, reconnect and the server's disconnect notice.
    /// Each test leaves the game as the pause menu's disconnect does.
    /// </summary>
    public class SectorEntryTests : IDisposable
    {
        /// <summary>
        /// The same password is used to register and to sign in each new account.
        /// </summary>
        private const string Password = "secret12";

        public void Dispose()
        {
            // Restored first, so a test that silenced the server cannot stall the disconnect
            // below.
            Game.Server.World.Silent = false;
            MessageDialog.Close();
            if (NetClient.Instance != null)
            {
                // Runs only while a client exists, then waits up to 5 s for the Login scene and
                // for NetClient to go away.
                GameSessionDisconnect.DisconnectToLogin();
                Game.WaitFor(() => NetClient.Instance == null && SceneManager.GetActiveScene().name == "Login", 5f);
            }
        }

        // ───────────────────────── helpers ─────────────────────────

        /// <summary>Signs in with a new account through the login screen; the mode select is shown after.</summary>
        private static string SignIn()
        {
            Game.FreshLogin();
            // "s" plus the first 12 hex digits of a GUID gives a 13-character name that differs
            // per run.
            string name = "s" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // BeginRegistration returns null on success and hands out the confirmation code that
            // the next call uses.
            Assert.Null(Game.Server.Accounts.BeginRegistration(name, name + "@example.com", Password, out string code));
            Assert.NotNull(Game.Server.Accounts.ConfirmRegistration(name + "@example.com", code, out _));
            // Login takes two screens: the username and Continue, then the password on LoginPanel.
            Game.Do("type UsernameInput " + name, "click ContinueButton");
            Game.Shown("LoginPanel");
            Game.Do("type PasswordInput " + Password, "click LoginButton");
            Game.Shown("ModeSelectPanel");
            return name;
        }

        /// <summary>Multiplayer: the server browser, once its list has been fetched.</summary>
        private static void OpenBrowser()
        {
            // Called before the click; the wait on the Velte Local row confirms the fetched list
            // is shown.
            Game.Server.World.ListAtStart();
            Game.Do("click MultiplayerButton");
            Game.Shown("Server_Velte Local");
        }

        /// <summary>Types a code or address into the browser's entry (replacing what was there) and presses Join.</summary>
        private static void Join(string typed)
        {
            // Cleared directly so the typed text replaces, rather than extends, an earlier entry.
            Game.Active("CodeInput").GetComponent<TMPro.TMP_InputField>().text = string.Empty;
            Game.Do("type CodeInput " + typed, "click JoinButton");
        }

        /// <summary>Connected with a player id, items synced, Sector1 loaded and the local ship built from its DNA.</summary>
        private static GameObject InSector(string name)
        {
            // Up to 20 s for Sector1 to be active and the local player to exist.
            Assert.True(Game.WaitFor(() => SceneManager.GetActiveScene().name == "Sector1" && PlayerTracker.Instance != null
                && PlayerTracker.Instance.LocalPlayer != null, 20f), "the ship was not spawned in Sector1");
            NetClient net = NetClient.Instance;
            Assert.Equal(NetClient.ConnectionState.Connected, net.State);
            Assert.NotEqual(0, net.PlayerId);
            Assert.True(net.IsItemSyncComplete);
            GameObject ship = PlayerTracker.Instance.LocalPlayer;
            Assert.Equal(name, ship.name);
            Assert.Equal("Player", ship.tag);
            // The ship was built from the DNA the client received.
            Assert.Equal(net.PendingShipDNA, ship.GetComponent<ShipController>().CurrentDNA);
            Game.Shown("ToolboxMenu");
            return ship;
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS pick an unused loopback port; stopping the listener
            // releases it, so the port can serve as one with no listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool PortIsFree(int port)
        {
            try
            {
                // Returns true only if the port can be bound and released; a SocketException means
                // something already holds it.
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Runs a coroutine of the client's to its end on the engine loop.</summary>
        private static void RunToEnd(IEnumerator routine)
        {
            // Emulates nested coroutines: when the current step yields another IEnumerator, that
            // one is pushed and run to its end first. Any other yielded value advances one engine
            // frame.
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                // A finished enumerator is popped, and its parent resumes on the next pass.
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
                else Game.Player.RunFrame();
            }
        }

        // ───────────────────────── jobs ─────────────────────────

        [Fact]
        public void TypedAddress_ConnectsSyncsItemsAndSpawnsTheShipInSector1()
        {
            string name = SignIn();
            OpenBrowser();
            // A bare host and port; the client supplies scheme and path.
            Join("localhost:" + Game.Server.GamePort);
            GameObject ship = InSector(name);
            // Targeting and the radar read the ship's one EntityInfo, which carries its id and radar icon.
            EntityInfo info = Assert.Single(ship.GetComponents<EntityInfo>());
            Assert.Equal(NetClient.Instance.PlayerId, info.NetworkEntityId);
            Assert.Equal("ui.radar.ship", info.RadarIconKey);
            Assert.Equal(Game.Server.GameUrl, NetClient.Instance.ServerUrl);
            // A typed address is remembered as the last custom address in its normalized URL form.
            Assert.Equal(Game.Server.GameUrl, GameServerCatalog.LastCustomAddress);
        }

        [Fact]
        public void BrowserRow_JoinsTheListedServerAndRemembersIt()
        {
            string name = SignIn();
            OpenBrowser();
            // The same server is also listed as a separate UDP row.
            Assert.NotNull(Game.Active("Server_Velte Local (UDP)"));
            Game.Do("click \"Server_Velte Local\"");
            InSector(name);
            Assert.Equal(Game.Server.GameUrl, NetClient.Instance.ServerUrl);
            // Joining from a row records exactly one recent server, under its join code.
            RememberedServer recent = Assert.Single(ServerBookmarks.GetRecent());
            Assert.Equal(Game.Server.World.Settings.JoinCode, recent.Code);
        }

        [Fact]
        public void JoinCode_WithOnlyAPunchCode_IsIntroducedAndPlaysOverUdp()
        {
            string name = SignIn();
            OpenBrowser();
            // Lower case still resolves, so codes are matched without regard to case.
            Join(Game.Server.World.Settings.UdpJoinCode.ToLowerInvariant());
            InSector(name);
            Assert.Equal("udp://127.0.0.1:" + Game.Server.GamePort, NetClient.Instance.ServerUrl);
            // Snapshots keep coming over the reliable UDP link.
            int seen = NetClient.Instance.SnapshotsReceived;
            // More than five further snapshots within 5 s show the link keeps delivering.
            Assert.True(Game.WaitFor(() => NetClient.Instance.SnapshotsReceived > seen + 5, 5f));
        }

        [Fact]
        public void LocalServer_WithNothingListening_SaysSoAndStaysOnModeSelect()
        {
            // The button always probes this machine's port 8081; the branch can be seen only while it is free.
            if (!PortIsFree(GameServerCatalog.DefaultGatewayPort)) return;
            SignIn();
            Game.Do("click LocalServerButton");
            Assert.True(Game.WaitFor(() => MessageDialog.IsOpen, 5f), "no dialog");
            Assert.True(Game.Shows("No game server is running on this machine."));
            Assert.NotNull(Game.Active("ModeSelectPanel"));
            Assert.Null(NetClient.Instance);
        }

        [Fact]
        public void KeepAlive_SilentServerIsDroppedByTheWatchdogAndRejoinedWhenItAnswers()
        {
            string name = SignIn();
            OpenBrowser();
            Join("localhost:" + Game.Server.GamePort);
            InSector(name);
            int firstId = NetClient.Instance.PlayerId;

            // Pings are answered, so the link holds past the heartbeat.
            Game.Do("wait 1.5");
            Assert.Equal(NetClient.ConnectionState.Connected, NetClient.Instance.State);

            Game.Server.World.Silent = true;
            // The watchdog has up to 15 s to drop the silent link.
            Assert.True(Game.WaitFor(() => NetClient.Instance.State != NetClient.ConnectionState.Connected, 15f), "the watchdog kept a silent link");
            Game.Server.World.Silent = false;

            // A rejoin gets a new, nonzero player id, different from the first.
            Assert.True(Game.WaitFor(() => NetClient.Instance.State == NetClient.ConnectionState.Connected
                && NetClient.Instance.PlayerId != 0 && NetClient.Instance.PlayerId != firstId, 15f), "ReConnect did not rejoin");
            Assert.True(Game.WaitFor(() => PlayerTracker.Instance.LocalPlayer != null, 10f), "the ship was not spawned again");
            Assert.Equal("Sector1", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void Reconnect_RestartedGameServerIsRejoined_AndGivingUpReturnsToLogin()
        {
            string name = SignIn();
            OpenBrowser();
            Join("localhost:" + Game.Server.GamePort);
            InSector(name);
            int firstId = NetClient.Instance.PlayerId;
            try
            {
                Game.Server.StopGame();
                Assert.True(Game.WaitFor(() => NetClient.Instance.State == NetClient.ConnectionState.Disconnected, 5f), "the dropped link was not noticed");
                // While the server is down, the client stays disconnected through this wait.
                Game.Do("wait 3.5");
                Assert.Equal(NetClient.ConnectionState.Disconnected, NetClient.Instance.State);
                Game.Server.StartGame();
                Assert.True(Game.WaitFor(() => NetClient.Instance.State == NetClient.ConnectionState.Connected
                    && NetClient.Instance.PlayerId != firstId && PlayerTracker.Instance.LocalPlayer != null, 10f), "the restarted server was not rejoined");

                // With the server gone for good, ReConnect stops at its limit (set low here, as a scene would) and goes back to Login.
                typeof(ReConnect).GetField("maxAttempts", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(NetClient.Instance.GetComponent<ReConnect>(), 1);
                Game.Server.StopGame();
                Assert.True(Game.WaitFor(() => SceneManager.GetActiveScene().name == "Login" && NetClient.Instance == null
                    && Game.Active("UsernameInput") != null, 12f), "ReConnect did not give up");
            }
            finally
            {
                // The game server is always restarted for the tests that follow.
                Game.Server.StartGame();
            }
        }

        [Fact]
        public void ServerFull_DisconnectNotifyReturnsToLoginWithItsMessage()
        {
            SignIn();
            var settings = Game.Server.World.Settings;
            int cap = settings.MaxPlayers;
            using var occupant = new ClientWebSocket();
            var errors = new System.IO.StringWriter();
            // The original error writer is kept and restored in finally.
            System.IO.TextWriter stderr = Console.Error;
            // Wrapped with TextWriter.Synchronized, so writes into the StringWriter and the reads
            // below are serialized.
            Console.SetError(System.IO.TextWriter.Synchronized(errors));
            try
            {
                occupant.ConnectAsync(new Uri(Game.Server.GameUrl), CancellationToken.None).Wait(5000);
                // A raw WebSocket sends an encoded ConnectHello, occupying one session without a
                // client UI.
                byte[] hello = PacketCodec.Encode(NetMsgId.ConnectHello, new ConnectHello { PlayerName = "Occupant", ClientId = Guid.NewGuid().ToString("N") });
                occupant.SendAsync(new ArraySegment<byte>(hello), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(5000);
                Assert.True(Game.WaitFor(() => Game.Server.World.SessionCount > 0, 5f));
                // With one seat already taken, the join below exceeds the limit.
                settings.MaxPlayers = 1;

                OpenBrowser();
                Join("localhost:" + Game.Server.GamePort);
                // The reason NetClient reports as it goes back to the login scene (an error line of its log).
                Assert.True(Game.WaitFor(() => errors.ToString().Contains("Reason: The server is full"), 10f), "no server-full return");
                Assert.True(Game.WaitFor(() => SceneManager.GetActiveScene().name == "Login" && NetClient.Instance == null
                    && Game.Active("UsernameInput") != null, 10f), "not back at the login screen");
                Assert.Null(Game.Active("LoadingPanel"));
            }
            finally
            {
                // The cap and stderr are restored even when an assertion fails.
                settings.MaxPlayers = cap;
                Console.SetError(stderr);
            }
        }

        // ───────────────────────── rules and error paths ─────────────────────────

        [Fact]
        public void BadCode_AndUnreachableServices_ShowTheResolversErrors()
        {
            SignIn();
            OpenBrowser();
            // Shaped like a join code, so it goes to the resolver, which knows no server with it.
            Join("ZZZ-999");
            Assert.True(Game.WaitFor(() => Game.Shows("No server uses that join code"), 5f));

            string services = JoinCodeResolver.BaseUrl;
            try
            {
                // Pointed at a port with no listener, so the resolver's request fails; the
                // original URL is restored in finally.
                JoinCodeResolver.BaseUrl = "http://localhost:" + FreePort();
                Join("ZZZ-998");
                Assert.True(Game.WaitFor(() => Game.Shows("The server list service failed"), 5f));
            }
            finally
            {
                JoinCodeResolver.BaseUrl = services;
            }

            // Neither a code nor a valid address, so it is refused before any lookup.
            Join("bad host name");
            Assert.True(Game.WaitFor(() => Game.Shows("That join code or address is not valid"), 5f));
            Assert.Equal("Login", SceneManager.GetActiveScene().name);
            // A refused entry leaves the last custom address empty.
            Assert.Equal(string.Empty, GameServerCatalog.LastCustomAddress);
        }

        [Fact]
        public void UnreachableAddress_FailedConnectGoesBackToLogin()
        {
            SignIn();
            OpenBrowser();
            // A valid address with no listener: the loading panel shows, then the failed connect
            // returns to the login screen.
            Join("localhost:" + FreePort());
            Game.Shown("LoadingPanel");
            Assert.True(Game.WaitFor(() => NetClient.Instance == null && Game.Active("LoadingPanel") == null
                && Game.Active("UsernameInput") != null, 10f), "the login scene stayed on its loading panel");
        }

        [Fact]
        public void LocalServerProbe_AnswersWhetherAPortListens()
        {
            // Nullable, so "never answered" stays distinct from a false answer.
            bool? answer = null;
            RunToEnd(LocalServerProbe.IsListening("127.0.0.1", FreePort(), r => answer = r));
            Assert.False(answer);
            RunToEnd(LocalServerProbe.IsListening("127.0.0.1", Game.Server.GamePort, r => answer = r));
            Assert.True(answer);
        }

        [Theory]
        [InlineData("localhost", "ws://localhost:8081/ws")]
        [InlineData("  10.0.0.5:9000 ", "ws://10.0.0.5:9000/ws")]
        [InlineData("http://example.test/game", "ws://example.test:8081/game")]
        [InlineData("https://example.test:443/", "wss://example.test:443/ws")]
        [InlineData("[::1]", "ws://[::1]:8081/ws")]
        [InlineData("[::1]:7000/x", "ws://[::1]:7000/x")]
        public void TryNormalizeAddress_SuppliesSchemePortAndPath(string typed, string expected)
        {
            Assert.True(GameServerCatalog.TryNormalizeAddress(typed, out string url, out string error), error);
            Assert.Equal(expected, url);
        }

        /// <summary>
        /// A missing host, even after a scheme, gives the empty-entry key; a space inside the host
        /// gives the invalid key. The URL is always empty on failure.
        /// </summary>
        [Theory]
        [InlineData("", "server_list.error_empty")]
        [InlineData("ws://", "server_list.error_empty")]
        [InlineData("ws:///path", "server_list.error_empty")]
        [InlineData("bad host", "server_list.error_invalid")]
        public void TryNormalizeAddress_RefusesWhatIsNoAddress(string typed, string errorKey)
        {
            Assert.False(GameServerCatalog.TryNormalizeAddress(typed, out string url, out string error));
            Assert.Equal(errorKey, error);
            Assert.Equal(string.Empty, url);
        }

        [Fact]
        public void LooksLikeJoinCode_SixOrTenLettersOrDigits()
        {
            // Spaces, dashes and underscores are ignored, and the rest must be six or ten letters
            // or digits. "ABC-1234" has seven and "localhost" nine, so both fail; a dot or "!"
            // fails outright.
            Assert.True(GameServerCatalog.LooksLikeJoinCode("ABC-123"));
            Assert.True(GameServerCatalog.LooksLikeJoinCode(" ab c_12 3 "));
            Assert.True(GameServerCatalog.LooksLikeJoinCode("ABCDE-12345"));
            Assert.False(GameServerCatalog.LooksLikeJoinCode("ABC-1234"));
            Assert.False(GameServerCatalog.LooksLikeJoinCode("localhost"));
            Assert.False(GameServerCatalog.LooksLikeJoinCode("abc.de"));
            Assert.False(GameServerCatalog.LooksLikeJoinCode("ABC!23"));
            Assert.False(GameServerCatalog.LooksLikeJoinCode("   "));
        }

        [Fact]
        public void ServerBookmarks_MergeByCodeOrAddress_AndKeepTheSavedRowInStep()
        {
            Game.FreshLogin();
            // Entries merge when their codes match ignoring case and dashes ("ABC-123" and
            // "abc123"), or when their URLs match ignoring case. A null name or tags keeps the
            // stored value; given values replace it, as the assertions below show.
            ServerBookmarks.MarkPlayed("ABC-123", "Alpha", new[] { "pvp" }, "ws://alpha.test:9000/ws");
            ServerBookmarks.MarkPlayed("abc123", null, null);
            ServerBookmarks.MarkPlayed(null, "Alpha Prime", null, "WS://ALPHA.TEST:9000/other");
            RememberedServer row = Assert.Single(ServerBookmarks.GetRecent());
            Assert.Equal("Alpha Prime", row.Name);
            Assert.Equal(new[] { "pvp" }, row.Tags);
            Assert.Equal("abc123", row.Code);
            Assert.Equal("WS://ALPHA.TEST:9000/other", row.Url);

            ServerBookmarks.MarkPlayed("XYZ789", "Other", null, "ws://other.test/ws");
            // Recent servers are listed newest first.
            Assert.Equal(new[] { "XYZ789", "abc123" }, ServerBookmarks.GetRecent().Select(s => s.Code));

            // ToggleSaved returns true when it adds a saved entry and false when it removes one.
            Assert.True(ServerBookmarks.ToggleSaved("ABC123", "Alpha Prime", null));
            // The prefixed code forms here still match the saved ABC123 entry, and playing under
            // one renames it.
            Assert.True(ServerBookmarks.IsSaved("nova-abc-123"));
            ServerBookmarks.MarkPlayed("NOVA-ABC123", "Renamed", null);
            Assert.Equal("Renamed", Assert.Single(ServerBookmarks.GetSaved()).Name);
            Assert.False(ServerBookmarks.ToggleSaved("abc-123", null, null));
            Assert.Empty(ServerBookmarks.GetSaved());
        }

        [Fact]
        public void ReliableUdpPeer_DeliversInOrderOnceThroughLossAndRetransmission()
        {
            var sender = new ReliableUdpPeer();
            var receiver = new ReliableUdpPeer();
            // Three one-byte payloads 1, 2 and 3 are framed on the reliable ordered channel.
            byte[][] sent = Enumerable.Range(1, 3).Select(i => sender.Frame(new[] { (byte)i }, UdpChannel.ReliableOrdered)).ToArray();

            // The second datagram is lost: the third waits behind it.
            Assert.True(receiver.TryUnframe(sent[0], sent[0].Length, out var delivered, out var acks));
            Assert.Equal(new byte[] { 1 }, Assert.Single(delivered));
            Assert.True(sender.TryUnframe(acks[0], acks[0].Length, out _, out _));
            // Frame 3 arrives before the lost frame 2, so it is acknowledged but held back.
            Assert.True(receiver.TryUnframe(sent[2], sent[2].Length, out delivered, out acks));
            Assert.Empty(delivered);
            Assert.True(sender.TryUnframe(acks[0], acks[0].Length, out _, out _));

            // Only the unacknowledged one is resent, and not before the interval.
            Assert.Empty(sender.CollectRetransmissions());
            Thread.Sleep(TimeSpan.FromSeconds(ReliableUdpPeer.RetransmitIntervalSeconds + 0.05));
            // After the interval, only the unacknowledged frame 2 is resent, byte for byte.
            byte[] again = Assert.Single(sender.CollectRetransmissions());
            Assert.Equal(sent[1], again);
            Assert.True(receiver.TryUnframe(again, again.Length, out delivered, out acks));
            // Frame 2's arrival releases 2 and then the held 3, in order, with one ack.
            Assert.Equal(new[] { 2, 3 }, delivered.Select(d => (int)d[0]));
            Assert.Single(acks);

            // A duplicate is acknowledged again but not delivered twice.
            Assert.True(receiver.TryUnframe(again, again.Length, out delivered, out acks));
            // A duplicate is acknowledged again but not delivered twice.
            Assert.Empty(delivered);
            Assert.Single(acks);

            // Unreliable data needs no ack and is never resent; unframed bytes are refused.
            byte[] ping = sender.Frame(new byte[] { 9 }, UdpChannel.Unreliable);
            Assert.True(receiver.TryUnframe(ping, ping.Length, out delivered, out acks));
            Assert.Equal(new byte[] { 9 }, Assert.Single(delivered));
            // Unreliable frames are delivered with no ack.
            Assert.Empty(acks);
            // Seven arbitrary bytes are not a valid frame and are refused.
            Assert.False(receiver.TryUnframe(new byte[] { 1, 2, 3, 4, 5, 6, 7 }, 7, out _, out _));
            // Ping travels unreliably, while ConnectHello needs the reliable ordered channel.
            Assert.Equal(UdpChannel.Unreliable, ReliableUdpPeer.ChannelFor(NetMsgId.Ping));
            Assert.Equal(UdpChannel.ReliableOrdered, ReliableUdpPeer.ChannelFor(NetMsgId.ConnectHello));
        }
    }
}

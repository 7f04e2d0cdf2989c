// Stand-in for the game's servers: the host that opens the loopback ports and routes requests.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VelteDor.Stubs.GameServer
{
    /// <summary>Start options; port 0 picks a free loopback port (read back from the host after Start).</summary>
    public sealed class GameServerOptions
    {
        /// <summary>Sign-in WebSocket and the web services (HTTP), and the UDP punch port.</summary>
        public int WebPort { get; set; } = 8080;
        /// <summary>Game server WebSocket (ws://localhost:PORT/ws).</summary>
        public int GamePort { get; set; } = 8081;
        /// <summary>The data file; default: data.json beside the program.</summary>
        public string DataPath { get; set; }
        /// <summary>Account roles: username (or account id) to role number.</summary>
        public Dictionary<string, int> Roles { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>World snapshots per second.</summary>
        public int SnapshotRateHz { get; set; } = 15;
        /// <summary>Only warnings and verification codes on the console.</summary>
        public bool Quiet { get; set; }

        /// <summary>Reads --web-port, --game-port, --data, --role account=N, --snapshot-hz, --quiet.</summary>
        public static GameServerOptions Parse(string[] args)
        {
            var o = new GameServerOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("Missing value after " + a);
                switch (a)
                {
                    case "--web-port": case "--port": o.WebPort = int.Parse(Next()); break;
                    case "--game-port": o.GamePort = int.Parse(Next()); break;
                    case "--data": o.DataPath = Next(); break;
                    case "--snapshot-hz": o.SnapshotRateHz = Math.Max(1, int.Parse(Next())); break;
                    case "--quiet": o.Quiet = true; break;
                    case "--role":
                    {
                        string v = Next();
                        int eq = v.LastIndexOf('=');
                        if (eq <= 0) throw new ArgumentException("--role wants account=N");
                        o.Roles[v.Substring(0, eq)] = int.Parse(v.Substring(eq + 1));
                        break;
                    }
                    case "--help": case "-h":
                        throw new ArgumentException("usage");
                    default:
                        throw new ArgumentException("Unknown option " + a);
                }
            }
            return o;
        }

        public const string Usage =
            "GameServer (stand-in for the game's servers)\n" +
            "  --web-port N     sign-in WebSocket, /api/* web services and UDP punch (default 8080; 0 = free port)\n" +
            "  --game-port N    game WebSocket at ws://localhost:N/ws (default 8081; 0 = free port)\n" +
            "  --data FILE      item definitions and sector contents (default data.json beside the program)\n" +
            "  --role account=N set an account's role (moderator 10, game master 11, admin 12, developer 13)\n" +
            "  --snapshot-hz N  world snapshots per second (default 15)\n" +
            "  --quiet          only warnings and verification codes";
    }

    /// <summary>Runs every service of the stand-in in the current process.</summary>
    public sealed class GameServerHost : IDisposable
    {
        private WebApplication _app;
        private CancellationTokenSource _stopping;
        private UdpPunchService _udp;
        private UdpGameService _udpGame;

        public GameServerOptions Options { get; private set; }
        public GameData Data { get; private set; }
        public Accounts Accounts { get; private set; }
        public AuthService Auth { get; private set; }
        public GameWorld World { get; private set; }
        public WebServices Web { get; private set; }
        public int WebPort { get; private set; }
        public int GamePort { get; private set; }
        public string AuthUrl => $"ws://localhost:{WebPort}/auth";
        public string GameUrl => $"ws://localhost:{GamePort}/ws";
        /// <summary>The same game server over UDP (the player-hosted path).</summary>
        public string GameUdpUrl => $"udp://127.0.0.1:{GamePort}";
        public string WebBaseUrl => $"http://localhost:{WebPort}";

        /// <summary>Most recent verification code per e-mail (what the console prints).</summary>
        public Dictionary<string, string> VerificationCodes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Start(GameServerOptions options)
        {
            Options = options ?? new GameServerOptions();
            Log.Quiet = Options.Quiet;
            Wire.Initialize();

            Data = GameData.Load(Options.DataPath ?? GameData.DefaultPath());
            Accounts = new Accounts();
            Accounts.VerificationCodeIssued += (email, code) => { lock (VerificationCodes) VerificationCodes[email] = code; };
            foreach (var kv in Options.Roles) Accounts.SetRole(kv.Key, kv.Value);
            Auth = new AuthService(Accounts);

            WebPort = Options.WebPort == 0 ? FreePort() : Options.WebPort;
            GamePort = Options.GamePort == 0 ? FreePort() : Options.GamePort;
            _stopping = new CancellationTokenSource();

            World = new GameWorld(Data, Accounts, Options.SnapshotRateHz, GameUrl, WebPort);
            Web = new WebServices(this);

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // The host never takes over the process's signals: a test runner keeps its own, and the
            // console program stops the host itself.
            builder.Services.AddSingleton<IHostLifetime>(new QuietLifetime());
            builder.WebHost.ConfigureKestrel(k =>
            {
                foreach (int port in new[] { WebPort, GamePort })
                {
                    k.Listen(IPAddress.Loopback, port);
                    if (Socket.OSSupportsIPv6) k.Listen(IPAddress.IPv6Loopback, port);
                }
            });
            _app = builder.Build();
            _app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
            _app.Run(HandleAsync);
            _app.StartAsync().GetAwaiter().GetResult();

            StartUdpGame();
            _udp = new UdpPunchService(WebPort, Web);
            _udp.Start();
            World.Start();
            World.ListAtStart();
            Log.Info("GameServer", $"Sign-in {AuthUrl}, web {WebBaseUrl}/api, game {GameUrl} and {GameUdpUrl}, UDP punch {WebPort}, join codes {World.Settings.JoinCode} (WebSocket) and {World.Settings.UdpJoinCode} (UDP), data {Options.DataPath ?? GameData.DefaultPath()}");
        }

        /// <summary>True while the game server alone is down (its port refuses; sign-in and web services stay up).</summary>
        public bool GameStopped { get; private set; }

        /// <summary>Takes the game server down as a restart would: every session ends, the game port refuses.</summary>
        public void StopGame()
        {
            if (GameStopped) return;
            GameStopped = true;
            World.Stop();
            _udpGame?.Stop();
            Web.UdpHostEndpoint = null;
            Log.Info("GameServer", "Game server stopped");
        }

        /// <summary>Brings the game server back on the same ports, with the world as it was.</summary>
        public void StartGame()
        {
            if (!GameStopped) return;
            World.Start();
            StartUdpGame();
            GameStopped = false;
            Log.Info("GameServer", "Game server started again");
        }

        /// <summary>The game over UDP on the game port; the web services list its address while it runs.</summary>
        private void StartUdpGame()
        {
            _udpGame = new UdpGameService(GamePort, World);
            if (_udpGame.Start()) Web.UdpHostEndpoint = "127.0.0.1:" + GamePort;
        }

        public void Stop()
        {
            if (_app == null) return;
            _stopping.Cancel();
            World?.Stop();
            _udp?.Stop();
            _udpGame?.Stop();
            try { _app.StopAsync().Wait(TimeSpan.FromSeconds(5)); } catch { }
            try { ((IDisposable)_app).Dispose(); } catch { }
            _app = null;
        }

        public void Dispose() => Stop();

        private async Task HandleAsync(HttpContext ctx)
        {
            int port = ctx.Connection.LocalPort;
            if (port == GamePort && GameStopped)
            {
                ctx.Response.StatusCode = 503;
                return;
            }
            if (ctx.WebSockets.IsWebSocketRequest)
            {
                using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
                var peer = new WebSocketPeer(socket, ctx.Connection.RemoteIpAddress + ":" + ctx.Connection.RemotePort);
                if (port == GamePort)
                {
                    World.OnOpen(peer);
                    try { await peer.RunAsync(data => World.OnPacket(peer, data), _stopping.Token); }
                    finally { World.OnClose(peer); }
                }
                else
                {
                    Log.Info("Auth", $"Sign-in socket opened from {peer.Remote}");
                    await peer.RunAsync(data => Auth.OnPacket(peer, data), _stopping.Token);
                }
                return;
            }

            if (port == WebPort)
            {
                await Web.HandleAsync(ctx);
                return;
            }
            ctx.Response.StatusCode = 426;
            await ctx.Response.WriteAsync("The game server speaks WebSocket at /ws");
        }

        private sealed class QuietLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}

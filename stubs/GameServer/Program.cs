// Stand-in for the game's servers: the console entry point.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace VelteDor.Stubs.GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            GameServerOptions options;
            try
            {
                options = GameServerOptions.Parse(args);
            }
            catch (Exception ex)
            {
                if (ex.Message != "usage") Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(GameServerOptions.Usage);
                return ex.Message == "usage" ? 0 : 2;
            }

            var host = new GameServerHost();
            try
            {
                host.Start(options);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[GameServer] Could not start: {ex.GetBaseException().Message}");
                host.Stop();
                return 1;
            }
            Console.WriteLine($"[GameServer] Running. Sign-in {host.AuthUrl}, game {host.GameUrl}. Ctrl+C to stop.");

            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; done.Set(); });
            done.Wait();
            host.Stop();
            return 0;
        }
    }
}

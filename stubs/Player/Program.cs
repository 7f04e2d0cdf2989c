// The start: stands in for the engine's player. Boots the client's scripts, runs frames and reads commands.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace VelteDor.Player
{
    public static class Program
    {
        /// <summary>
        /// Options: --data DIR, --script FILE, --auth URL (sign-in service), --services URL (web services).
        /// Commands come from the script, else from standard input; the program ends at quit or end of input.
        /// </summary>
        public static int Main(string[] args)
        {
            var options = PlayerOptions.Parse(args);
            var host = new PlayerHost(options, Console.Out);
            host.Boot();

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                TextReader input = options.ScriptPath != null ? File.OpenText(options.ScriptPath) : Console.In;
                string line;
                while ((line = input.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            while (host.IsRunning)
            {
                if (lines.TryTake(out string line, 0))
                    host.Execute(line);
                else if (lines.IsCompleted)
                    break;
                else
                    host.RunFrame();
            }
            host.Shutdown();
            return 0;
        }
    }
}

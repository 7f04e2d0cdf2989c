// The start: its command-line options (the addresses default to the server stand-in's loopback ports).
using System;

namespace VelteDor.Player
{
    public sealed class PlayerOptions
    {
        /// <summary>Persistent data folder (PlayerPrefs, saved sessions); null keeps the engine's default.</summary>
        public string DataPath;
        public string ScriptPath;
        /// <summary>The sign-in service the login scene's AuthSceneSetup points at.</summary>
        public string AuthUrl = "http://localhost:8080";
        /// <summary>The web services: server list and join codes, bug reports, the design feed.</summary>
        public string ServicesUrl = "http://localhost:8080";
        public float FramesPerSecond = 60f;

        public static PlayerOptions Parse(string[] args)
        {
            var options = new PlayerOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--data": options.DataPath = value; i++; break;
                    case "--script": options.ScriptPath = value; i++; break;
                    case "--auth": options.AuthUrl = value; i++; break;
                    case "--services": options.ServicesUrl = value; i++; break;
                    case "--fps": options.FramesPerSecond = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture); i++; break;
                    default: throw new ArgumentException("Unknown option " + args[i] + " (use --data, --script, --auth, --services, --fps)");
                }
            }
            return options;
        }
    }
}

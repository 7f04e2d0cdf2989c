using UnityEngine;

namespace VelteDor.Client.Core
{
    /// <summary>
    /// Desktop application lifetime: whether the build offers its own Quit button, and the
    /// shutdown flag that lets logout steps and OnApplicationQuit handlers skip saving and
    /// reconnect work while the process is going away.
    /// </summary>
    public static class DesktopAppUtility
    {
        static bool _shuttingDown;

        /// <summary>Set by <see cref="BeginShutdown"/>; cleared when a new session starts.</summary>
        public static bool IsShuttingDown => _shuttingDown;

        /// <summary>
        /// Only desktop players can quit themselves; the browser and mobile builds have no quit
        /// button (the page or the OS closes them).
        /// </summary>
        public static bool ShowQuitButton =>
            !Application.isMobilePlatform && Application.platform != RuntimePlatform.WebGLPlayer;

        /// <summary>Called on every connect accept and HUD build, so a logout that did not quit is undone.</summary>
        public static void ResetForNewSession()
        {
            _shuttingDown = false;
        }

        public static void BeginShutdown()
        {
            _shuttingDown = true;
        }

        /// <summary>Marks shutdown, writes pending logs and quits the player.</summary>
        public static void ExitProcess()
        {
            BeginShutdown();
            Debug.Log("[DesktopAppUtility] Exiting process.");
            DesktopFileLogger.Flush();
            Application.Quit();
        }
    }
}

/*
 * Two pause-menu exits, both built on GameSessionCleanup.ClearForLogout. Disconnecting clears the
 * stored tokens, cleans up and loads the Login scene. Quitting cleans up without loading a scene,
 * then clears the tokens and ends the process.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using VelteDor.Client.UI;
using VelteDor.Client.Networking;
using VelteDor.Client.Core;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// Shared disconnect path from in-game pause menu.
    /// </summary>
    public static class GameSessionDisconnect
    {
        public static void DisconnectToLogin()
        {
            Debug.Log("[GameSessionDisconnect] Disconnecting — clearing session data and loading Login.");
            AuthUIController.WasConnectedBefore = true;
            TokenStorage.Clear(notifyAccountChanged: true);
            GameSessionCleanup.ClearForLogout(disconnectNetwork: true, loadLoginScene: true);
            // The flush comes last, so the log lines written during cleanup are included.
            DesktopFileLogger.Flush();
        }

        public static void QuitToDesktop()
        {
            if (!DesktopAppUtility.ShowQuitButton)
            {
                return;
            }

            // Returns early once a shutdown is under way, so a repeated quit request does not run
            // the cleanup and exit a second time.
            if (DesktopAppUtility.IsShuttingDown)
            {
                return;
            }

            Debug.Log("[GameSessionDisconnect] Quitting desktop application.");
            // With a shutdown under way, passing loadLoginScene false makes ClearForLogout close
            // the auth connection instead of calling Logout.
            GameSessionCleanup.ClearForLogout(disconnectNetwork: true, loadLoginScene: false);
            TokenStorage.Clear(notifyAccountChanged: false);
            DesktopAppUtility.ExitProcess();
        }
    }

}

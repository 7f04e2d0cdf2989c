using System;
using System.Collections;
using System.Net.Sockets;
using UnityEngine;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// Checks whether a server's network gateway is already listening on this machine — so that the
    /// logon screen's default can be the local server when a developer has one running, and the hosted
    /// beta everywhere else.
    ///
    /// This probes the gateway END POINT itself rather than looking for a process, because the end point
    /// is what the client is about to connect to: a server left running but waiting for its dependencies
    /// is not listening yet, and defaulting to it would fail.
    ///
    /// "Listening" here means the TCP level only. A listener that is not yet a WebSocket gateway would
    /// pass this and still fail the handshake itself.
    /// </summary>
    public static class LocalServerProbe
    {
        /// <summary>Long enough for a server on the same machine to answer, short enough that the logon screen does not sit waiting.</summary>
        private const float TimeoutSeconds = 1.5f;

        /// <summary>
        /// Whether anything on this machine is listening at the gateway's address. <paramref name="done"/>
        /// is called once, on the main thread, with the answer.
        /// </summary>
        public static IEnumerator IsListening(Action<bool> done)
        {
            return IsListening("127.0.0.1", GameServerCatalog.DefaultGatewayPort, done);
        }

        public static IEnumerator IsListening(string host, int port, Action<bool> done)
        {
            TcpClient client = null;
            bool connected = false;
            IAsyncResult pending = null;

            try
            {
                client = new TcpClient();
                pending = client.BeginConnect(host, port, null, null);
            }
            catch (Exception e)
            {
                // Unexpected, but it cannot be ruled out (e.g. a host that refuses loopback entirely).
                // Either way the answer is "not listening", so the login screen keeps its default.
                Debug.Log($"[LocalServerProbe] Could not start the check: {e.Message}");
            }

            if (pending == null)
            {
                Cleanup(client);
                done?.Invoke(false);
                yield break;
            }

            float deadline = Time.realtimeSinceStartup + TimeoutSeconds;
            while (!pending.IsCompleted && Time.realtimeSinceStartup < deadline)
            {
                // Polling at frame rate costs at most one frame and keeps everything on the main thread.
                yield return null;
            }

            // When the deadline passes first, connected stays false and the pending connect is
            // abandoned by closing the client.
            if (pending.IsCompleted)
            {
                try
                {
                    client.EndConnect(pending);
                    // Connected only says the handshake completed; a server that immediately resets will
                    // show here and then fail properly at the WebSocket level, which is the right answer.
                    connected = client.Connected;
                }
                catch (Exception)
                {
                    connected = false;
                }
            }

            Cleanup(client);
            done?.Invoke(connected);
        }

        private static void Cleanup(TcpClient client)
        {
            // Each step swallows its own exception, so a failed close never stops the dispose or
            // the done callback.
            try { client?.Close(); } catch { }
            try { (client as IDisposable)?.Dispose(); } catch { }
        }
    }
}

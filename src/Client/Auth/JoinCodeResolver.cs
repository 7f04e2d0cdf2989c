using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using VelteDor.Client.Networking;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// Turns the invite code a person was told into the address of the server wearing it
    /// (Phase B) — used by both the login screen and Choose a Server.
    ///
    /// One request to the federation answers three cases at once, because the fallback is
    /// evidence too: an address it was given means the server was reachable at publish
    /// time, a quote means it asked to be introduced, and neither means it is unreachable.
    /// </summary>
    public static class JoinCodeResolver
    {
        public const string ClientKind = "desktop";

        // Beta-only defaults (no runtime flag).
        public static string BaseUrl = "https://rendezvous.example";
        public static int UdpPort = 25010;

        public sealed class Result
        {
            /// <summary>Something NetClient's ResolveGameUrl can take as its address.</summary>
            public string Url;
            public string ServerName;
            public bool WasIntroduced;

            /// <summary>
            /// A phrase key rather than text, so that the page it lands on shows it in the player's
            /// own language. Empty on success.
            /// </summary>
            public string Error;

            public bool Success => string.IsNullOrEmpty(Error) && !string.IsNullOrEmpty(Url);
        }

        public static IEnumerator Resolve(string typedCode, Action<Result> done)
        {
            var result = new Result();

            string code = (typedCode ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                result.Error = "server_list.error_empty";
                done(result);
                yield break;
            }

            // The code is escaped because it is typed text and may hold spaces or symbols.
            string url = BaseUrl.TrimEnd('/') + "/api/resolve?code=" + UnityWebRequest.EscapeURL(code)
                                              + "&client=" + ClientKind;

            using (var request = UnityWebRequest.Get(url))
            {
                // Longer than the list fetch, since the lookup is what the player is waiting on
                // directly.
                request.timeout = 15;
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    // 404 is a real answer (unknown or lapsed code); anything else is the
                    // rendezvous service being unreachable, which is not the player's fault.
                    result.Error = request.responseCode == 404
                        ? "server_list.error_no_server"
                        : "server_list.error_service";
                    Debug.LogWarning($"[JoinCode] Lookup failed: {request.error} ({request.responseCode})");
                    done(result);
                    yield break;
                }

                ResolveResponse reply;
                try
                {
                    reply = JsonUtility.FromJson<ResolveResponse>(request.downloadHandler.text);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[JoinCode] Could not read the reply: {e.Message}");
                    result.Error = "server_list.error_service";
                    done(result);
                    yield break;
                }

                if (reply == null)
                {
                    result.Error = "server_list.error_service";
                    done(result);
                    yield break;
                }

                if (!string.IsNullOrEmpty(reply.error))
                {
                    // The name is kept even on failure, so the message can say which server
                    // refused.
                    result.ServerName = reply.name;
                    result.Error = reply.error == "desktop-only"
                        ? "server_list.error_desktop_only"
                        : "server_list.error_no_server";
                    done(result);
                    yield break;
                }

                result.ServerName = reply.name;

                // A direct address wins; introduction is tried only when there is none.
                if (!string.IsNullOrEmpty(reply.url))
                {
                    result.Url = reply.url;
                    done(result);
                    yield break;
                }

                if (string.IsNullOrEmpty(reply.punchCode))
                {
                    result.Error = "server_list.error_unreachable";
                    done(result);
                    yield break;
                }

                yield return Introduce(reply.punchCode, result);
                done(result);
            }
        }

        private static IEnumerator Introduce(string punchCode, Result result)
        {
            var punch = new UdpPunchClient();
            string relay = BaseUrl;
            // The UDP relay needs a bare host, so the scheme and path are dropped when BaseUrl
            // parses; otherwise it is passed as is.
            if (Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri))
            {
                relay = uri.Host;
            }

            if (!punch.Begin(relay, UdpPort, punchCode, out var error))
            {
                Debug.LogWarning($"[JoinCode] Could not start the introduction: {error}");
                result.Error = "server_list.error_service";
                yield break;
            }

            // Until the host has heard from us it will not answer, so the quote is not the
            // whole of it — the agreed endpoint is, and it has to arrive before anything
            // goes over UDP. The punch client owns the cadence; this only waits.
            float deadline = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < deadline && !punch.HasHostEndpoint)
            {
                yield return null;
            }

            if (!punch.HasHostEndpoint)
            {
                punch.Dispose();
                result.Error = "server_list.error_unreachable";
                yield break;
            }

            // Read before Dispose, since the endpoint belongs to the punch client.
            result.Url = "udp://" + punch.HostEndpoint;
            result.WasIntroduced = true;

            // Hold onto the socket, in case UdpTransport is the one connecting it, which
            // requires handing the socket over.
            var socket = punch.Socket;
            var endpoint = punch.HostEndpoint;
            punch.Dispose();

            UdpTransport.HandOverIntroducedSocket(socket, endpoint);
        }

        /// <summary>The shape of the federation's <c>/api/resolve</c> reply.</summary>
        [Serializable]
        private sealed class ResolveResponse
        {
            public string name;
            public string method;
            public string url;
            public string punchCode;
            public bool gameSocketBound;
            public string error;
        }
    }
}

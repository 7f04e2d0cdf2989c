using System;
using System.Collections;
using MessagePack;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Sends <see cref="NetMsgId.GmServerSettingsRequest"/> and surfaces the replies.
    ///
    /// Read and apply are both the same request/response pair: apply just sets the
    /// editable fields first.
    ///
    /// When no reply arrives in time, a timeout response is raised instead, so the
    /// dialog can still close against a server built before this feature existed.
    /// </summary>
    public static class GmServerSettingsClient
    {
        /// <summary>Seconds to wait for a reply before reporting a timeout.</summary>
        const float ResponseTimeoutSec = 15f;

        /// <summary>Fires once per response, or once on timeout.</summary>
        public static event Action<GmServerSettingsResponse> ResponseReceived;

        /// <summary>
        /// The NetClient the handler is on; a replaced NetClient (after a return to login) gets it
        /// registered again.
        /// </summary>
        static NetClient _handlerClient;
        static Runner _runner;

        public static void EnsureHandler()
        {
            if (_handlerClient == NetClient.Instance || NetClient.Instance == null)
                return;
            // Registered on first use rather than at startup, because NetClient may not exist yet.
            NetClient.Instance.RegisterHandler(NetMsgId.GmServerSettingsResponse, OnResponsePayload);
            _handlerClient = NetClient.Instance;
        }

        /// <summary>Asks for the live settings snapshot. Opens the dialog.</summary>
        public static bool TryRequest()
        {
            return Send(new GmServerSettingsRequest());
        }

        /// <summary>Sends edited settings for the server to apply.</summary>
        public static bool TryApply(string name, string tags, bool published, bool register, string publicUrl, bool gatesOpen, int maxPlayers = -1)
        {
            return Send(new GmServerSettingsRequest
            {
                Apply = true,
                Name = name ?? string.Empty,
                Tags = tags ?? string.Empty,
                Published = published,
                Register = register,
                PublicUrl = publicUrl ?? string.Empty,
                GatesOpen = gatesOpen,
                MaxPlayers = maxPlayers,
            });
        }

        /// <summary>
        /// Read and apply share this path, so a second request restarts the timeout and both
        /// replies raise ResponseReceived.
        /// </summary>
        static bool Send(GmServerSettingsRequest request)
        {
            EnsureHandler();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                // Raised on the event so the dialog handles a disconnect like any other failed
                // reply.
                ResponseReceived?.Invoke(new GmServerSettingsResponse
                {
                    Denied = true,
                    Error = "Not connected to a server.",
                });
                return false;
            }

            // Started before sending so that even an immediate reply finds a timeout to cancel.
            EnsureRunner().StartTimeout(ResponseTimeoutSec, OnResponseTimeout);
            NetClient.Instance.Send(NetMsgId.GmServerSettingsRequest, request);
            return true;
        }

        static void OnResponseTimeout()
        {
            ResponseReceived?.Invoke(new GmServerSettingsResponse
            {
                Denied = true,
                Error = "The server did not answer. It may be running a build from before this tab existed.",
            });
        }

        /// <summary>
        /// Cancels the pending timeout first, so a reply that arrives in time stops the timeout
        /// response.
        /// </summary>
        public static void OnResponsePayload(byte[] payload)
        {
            // Creates the runner if needed; with no timeout running the cancel does nothing.
            EnsureRunner().CancelTimeout();
            ResponseReceived?.Invoke(Decode(payload));
        }

        static GmServerSettingsResponse Decode(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return new GmServerSettingsResponse
                {
                    Denied = true,
                    Error = "The server sent an empty settings response.",
                };
            }

            try
            {
                // Any decode error becomes a Denied response instead of an exception in the
                // network handler.
                return MessagePackSerializer.Deserialize<GmServerSettingsResponse>((ReadOnlyMemory<byte>)payload, PacketCodec.Options);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmServerSettingsClient] Decode failed: {ex.Message}");
                return new GmServerSettingsResponse
                {
                    Denied = true,
                    Error = "Could not read the server's settings response.",
                };
            }
        }

        /// <summary>
        /// The runner is created lazily on first use and kept across scene loads so a scene change
        /// does not stop a pending timeout.
        /// </summary>
        static Runner EnsureRunner()
        {
            if (_runner != null)
                return _runner;
            var go = new GameObject("GmServerSettingsClientRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
            return _runner;
        }

        sealed class Runner : MonoBehaviour
        {
            Coroutine _timeout;

            /// <summary>
            /// Only one timeout runs at a time; starting a new one stops the previous one.
            /// </summary>
            public void StartTimeout(float seconds, Action onTimeout)
            {
                CancelTimeout();
                _timeout = StartCoroutine(TimeoutRoutine(seconds, onTimeout));
            }

            public void CancelTimeout()
            {
                if (_timeout != null)
                {
                    StopCoroutine(_timeout);
                    _timeout = null;
                }
            }

            static IEnumerator TimeoutRoutine(float seconds, Action onTimeout)
            {
                yield return new WaitForSeconds(seconds);
                onTimeout?.Invoke();
            }
        }
    }
}

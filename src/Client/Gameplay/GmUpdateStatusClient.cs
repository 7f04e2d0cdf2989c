/*
 * Asks the server for an update-status snapshot and publishes the outcome through the
 * ResponseReceived event rather than a per-call callback. Each sent request starts a 15-second
 * timeout coroutine on a hidden runner object that survives scene loads; a reply cancels it,
 * otherwise the timeout raises a denied response. No connection, timeout and an empty or
 * undecodable payload each yield a response with Denied set and an Error message, so subscribers
 * handle one shape. The response handler is registered once per NetClient instance.
 */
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
    /// Sends <see cref="NetMsgId.GmUpdateStatusRequest"/> and surfaces the replies.
    ///
    /// When no reply arrives in time, a timeout response is raised instead, so the
    /// window can still close against a server built before this tab existed.
    /// </summary>
    public static class GmUpdateStatusClient
    {
        /// <summary>Seconds to wait for a reply before reporting a timeout.</summary>
        const float ResponseTimeoutSec = 15f;

        /// <summary>Fires once per response, or once on timeout.</summary>
        public static event Action<GmUpdateStatusResponse> ResponseReceived;

        /// <summary>The NetClient the handler is on; a new one is made after a return to login.</summary>
        static NetClient _handlerClient;
        /// <summary>
        /// Created lazily by EnsureRunner; it owns the timeout coroutine.
        /// </summary>
        static Runner _runner;

        public static void EnsureHandler()
        {
            // Returns early when the handler is already on the current instance or there is no
            // instance; a replaced NetClient gets the handler registered again.
            if (_handlerClient == NetClient.Instance || NetClient.Instance == null)
                return;
            NetClient.Instance.RegisterHandler(NetMsgId.GmUpdateStatusResponse, OnResponsePayload);
            _handlerClient = NetClient.Instance;
        }

        public static bool TryRequest()
        {
            EnsureHandler();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                // Reported synchronously through the event, and no timeout is started.
                ResponseReceived?.Invoke(new GmUpdateStatusResponse
                {
                    Denied = true,
                    Error = "Not connected to a server.",
                });
                return false;
            }

            // The timer starts before the send, and StartTimeout cancels any earlier timer, so
            // overlapping requests share one timeout measured from the latest.
            EnsureRunner().StartTimeout(ResponseTimeoutSec, OnResponseTimeout);
            NetClient.Instance.Send(NetMsgId.GmUpdateStatusRequest, new GmUpdateStatusRequest());
            return true;
        }

        static void OnResponseTimeout()
        {
            ResponseReceived?.Invoke(new GmUpdateStatusResponse
            {
                Denied = true,
                Error = "The server did not answer. It may be running a build from before this tab existed.",
            });
        }

        public static void OnResponsePayload(byte[] payload)
        {
            // Cancelling first stops a pending timeout; a reply that arrives after the timeout has
            // fired still raises the event, so subscribers can see two results for one request.
            EnsureRunner().CancelTimeout();
            ResponseReceived?.Invoke(Decode(payload));
        }

        static GmUpdateStatusResponse Decode(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return new GmUpdateStatusResponse
                {
                    Denied = true,
                    Error = "The server sent an empty update-status response.",
                };
            }

            try
            {
                // The cast selects the ReadOnlyMemory<byte> overload of Deserialize.
                return MessagePackSerializer.Deserialize<GmUpdateStatusResponse>((ReadOnlyMemory<byte>)payload, PacketCodec.Options);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmUpdateStatusClient] Decode failed: {ex.Message}");
                return new GmUpdateStatusResponse
                {
                    Denied = true,
                    Error = "Could not read the server's update-status response.",
                };
            }
        }

        static Runner EnsureRunner()
        {
            // If the runner GameObject has been destroyed, Unity's null check treats _runner as
            // null and a new runner is created.
            if (_runner != null)
                return _runner;
            var go = new GameObject("GmUpdateStatusClientRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
            return _runner;
        }

        /// <summary>Runs one timeout at a time.</summary>
        sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Handle of the running timeout, or null when none is running.
            /// </summary>
            Coroutine _timeout;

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

            /// <summary>
            /// Static, so it reads no runner state; WaitForSeconds uses scaled time, so a time
            /// scale of 0 holds the timeout.
            /// </summary>
            static IEnumerator TimeoutRoutine(float seconds, Action onTimeout)
            {
                yield return new WaitForSeconds(seconds);
                onTimeout?.Invoke();
            }
        }
    }
}

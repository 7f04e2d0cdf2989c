/*
 * Sends cheat get and set requests through NetClient and reports every outcome as a
 * GmCheatsResponse through ResponseReceived: a decoded server reply, a timeout or a missing
 * connection. Only one request is tracked at a time. BeginPending stores the optional callback and
 * starts an eight-second coroutine on a hidden runner object, and whichever comes first, the reply
 * or the timeout, clears that shared state. Accepted replies are applied to GmCheatsState before
 * listeners are notified, and replies that fail the resolver-based decode are re-read as a raw
 * MessagePack array.
 */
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
    /// Sends GM cheat get/set requests and reports the server's responses, with a response timeout.
    /// </summary>
    public static class GmCheatsClient
    {
        /// <summary>
        /// Seconds BeginPending waits before reporting a timeout; each new request restarts this
        /// window.
        /// </summary>
        private const float ResponseTimeoutSec = 8f;

        /// <summary>
        /// Stays false until a NetClient instance exists, so registration is retried on every
        /// request until it succeeds, and it happens only once after that.
        /// </summary>
        private static bool _handlerRegistered;
        /// <summary>
        /// A single slot: a second request sent before the first completes replaces this callback,
        /// and only the latest one runs on timeout.
        /// </summary>
        private static System.Action<GmCheatsResponse> _pendingTimeoutCallback;
        private static bool _requestPending;
        private static GmCheatsClientRunner _runner;

        /// <summary>Invoked when a server response, a timeout or a missing connection is reported.</summary>
        public static event System.Action<GmCheatsResponse> ResponseReceived;

        public static void EnsureHandler()
        {
            if (_handlerRegistered || NetClient.Instance == null)
                return;

            NetClient.Instance.RegisterHandler(NetMsgId.GmCheatsResponse, OnResponsePayload);
            _handlerRegistered = true;
            Debug.Log("[GmCheatsClient] Handler registered for GmCheatsResponse.");
        }

        public static bool TryGet(GmCheatsGetRequest request, System.Action<GmCheatsResponse> onTimeout = null)
        {
            EnsureHandler();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                var disconnected = new GmCheatsResponse
                {
                    Denied = true,
                    Error = "Not connected to server."
                };
                // A disconnect is reported synchronously through both the event and the callback,
                // and no timer is started, so nothing fires for this request later.
                ResponseReceived?.Invoke(disconnected);
                onTimeout?.Invoke(disconnected);
                return false;
            }

            BeginPending(onTimeout);
            // A null request is replaced with an empty get request before sending.
            NetClient.Instance.Send(NetMsgId.GmCheatsGetRequest, request ?? new GmCheatsGetRequest());
            return true;
        }

        public static bool TrySet(GmCheatsSetRequest request, System.Action<GmCheatsResponse> onTimeout = null)
        {
            EnsureHandler();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                var disconnected = new GmCheatsResponse
                {
                    Denied = true,
                    Error = "Not connected to server."
                };
                ResponseReceived?.Invoke(disconnected);
                onTimeout?.Invoke(disconnected);
                return false;
            }

            BeginPending(onTimeout);
            NetClient.Instance.Send(NetMsgId.GmCheatsSetRequest, request);
            return true;
        }

        private static void BeginPending(System.Action<GmCheatsResponse> onTimeout)
        {
            _pendingTimeoutCallback = onTimeout;
            _requestPending = true;
            // StartTimeout cancels any running timer first, so only the newest request can time
            // out.
            EnsureRunner().StartTimeout(ResponseTimeoutSec, OnResponseTimeout);
        }

        private static void OnResponseTimeout()
        {
            // A response that arrives first clears the pending state, so a timer that still fires
            // afterwards does nothing.
            if (!_requestPending)
                return;

            // The callback and flag are cleared before anything is invoked, so a handler that
            // starts a new request is not wiped by this cleanup.
            var callback = _pendingTimeoutCallback;
            _pendingTimeoutCallback = null;
            _requestPending = false;

            var timeout = new GmCheatsResponse
            {
                Denied = true,
                Error = "No response from server (deploy server build or re-login as Game Master)."
            };
            ResponseReceived?.Invoke(timeout);
            callback?.Invoke(timeout);
        }

        /// <summary>
        /// Any reply clears the pending state, even one that fails to decode. Only ResponseReceived
        /// hears a real reply; the per-request callback is dropped, because it serves timeouts and
        /// disconnects.
        /// </summary>
        public static void OnResponsePayload(byte[] payload)
        {
            EnsureRunner().CancelTimeout();
            _pendingTimeoutCallback = null;
            _requestPending = false;
            var response = DecodeResponse(payload);
            Debug.Log($"[GmCheatsClient] Response flags={response.EnabledFlags} denied={response.Denied} error={response.Error}");
            // Denied replies, including empty or undecodable payloads, leave GmCheatsState
            // unchanged.
            if (!response.Denied) GmCheatsState.Apply(response.EnabledFlags);
            ResponseReceived?.Invoke(response);
        }

        /// <summary>
        /// Tries the resolver-based deserializer first. If that fails, it re-reads the payload as
        /// an array of flags, denied and error in that order, reading only as many fields as the
        /// header declares; a one-element array therefore sets only EnabledFlags.
        /// </summary>
        private static GmCheatsResponse DecodeResponse(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return new GmCheatsResponse
                {
                    Denied = true,
                    Error = "Empty cheats response payload."
                };
            }

            try
            {
                return MessagePackSerializer.Deserialize<GmCheatsResponse>(payload, PacketCodec.Options);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[GmCheatsClient] Resolver decode failed ({ex.Message}); using array fallback.");
            }

            try
            {
                var reader = new MessagePackReader(payload);
                int arrayLength = reader.ReadArrayHeader();
                var response = new GmCheatsResponse();
                if (arrayLength > 0)
                    response.EnabledFlags = (GmCheatFlags)reader.ReadInt32();
                if (arrayLength > 1)
                    response.Denied = reader.ReadBoolean();
                if (arrayLength > 2)
                    response.Error = reader.ReadString() ?? string.Empty;
                return response;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[GmCheatsClient] Array fallback decode failed: {ex.Message}");
                return new GmCheatsResponse
                {
                    Denied = true,
                    Error = "Failed to decode cheats response."
                };
            }
        }

        /// <summary>
        /// Created on first use and kept across scene loads, so a running timeout coroutine
        /// survives scene changes; later calls reuse the same runner.
        /// </summary>
        private static GmCheatsClientRunner EnsureRunner()
        {
            if (_runner != null)
                return _runner;

            var go = new GameObject("GmCheatsClientRunner");
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<GmCheatsClientRunner>();
            return _runner;
        }

        private sealed class GmCheatsClientRunner : MonoBehaviour
        {
            private Coroutine _timeoutRoutine;

            public void StartTimeout(float seconds, System.Action onTimeout)
            {
                CancelTimeout();
                _timeoutRoutine = StartCoroutine(TimeoutRoutine(seconds, onTimeout));
            }

            public void CancelTimeout()
            {
                if (_timeoutRoutine != null)
                {
                    StopCoroutine(_timeoutRoutine);
                    _timeoutRoutine = null;
                }
            }

            /// <summary>
            /// Stopping this coroutine through CancelTimeout before the wait ends means onTimeout
            /// is never called.
            /// </summary>
            private static IEnumerator TimeoutRoutine(float seconds, System.Action onTimeout)
            {
                yield return new WaitForSeconds(seconds);
                onTimeout?.Invoke();
            }
        }
    }
}

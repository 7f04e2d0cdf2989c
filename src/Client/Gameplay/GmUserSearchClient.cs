/*
 * Sends Game Master user search and user action requests over the shared network client and hands
 * each reply to a one-shot callback. A send stores the caller's callback in a static slot, starts
 * a timeout coroutine on a lazily created runner, then sends the request. The response handler
 * cancels that timeout, clears the slot and invokes the callback with the decoded reply, while the
 * timeout clears the slot and replies with an error instead. Only one search and one action can be
 * outstanding at once, because a new call replaces the stored callback and restarts its timeout.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Gameplay
{
    /// <summary>Game Master user search and grant requests.</summary>
    public static class GmUserSearchClient
    {
        /// <summary>
        /// Waited out with WaitForSeconds, so it counts scaled game time; searches and actions
        /// share it.
        /// </summary>
        private const float ResponseTimeoutSec = 10f;

        private static bool _handlersRegistered;
        /// <summary>
        /// The client the handlers were registered on; when NetClient.Instance becomes a different
        /// object, EnsureHandlers registers again on the new one.
        /// </summary>
        private static NetClient _handlersNetClient;
        /// <summary>
        /// One-shot callbacks, set on send and nulled by whichever of response or timeout comes
        /// first, so each stored callback runs at most once.
        /// </summary>
        private static Action<GmUserSearchResponse> _pendingSearch;
        private static Action<GmUserActionResponse> _pendingAction;
        private static GmUserSearchClientRunner _runner;

        /// <summary>
        /// Does nothing while there is no client yet; sends made then fail through IsConnected
        /// instead.
        /// </summary>
        public static void EnsureHandlers()
        {
            if (NetClient.Instance == null) return;
            if (_handlersRegistered && _handlersNetClient == NetClient.Instance) return;

            _handlersNetClient = NetClient.Instance;
            NetClient.Instance.RegisterHandler(NetMsgId.GmUserSearchResponse, OnSearchPayload);
            NetClient.Instance.RegisterHandler(NetMsgId.GmUserActionResponse, OnActionPayload);
            _handlersRegistered = true;
        }

        /// <summary>Fallback when net routes arrive before client handlers attach.</summary>
        public static bool TryDispatchResponse(NetMsgId msgId, byte[] payload)
        {
            EnsureHandlers();
            // Any other message id returns false without touching the pending callbacks, so the
            // caller can route it elsewhere.
            switch (msgId)
            {
                case NetMsgId.GmUserSearchResponse:
                    OnSearchPayload(payload);
                    return true;
                case NetMsgId.GmUserActionResponse:
                    OnActionPayload(payload);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// With no connection, onComplete runs immediately with Denied set and the method returns
        /// false; otherwise it returns true and the callback comes later from a response or the
        /// timeout. A null query is sent as an empty string.
        /// </summary>
        public static bool TrySearch(string query, Action<GmUserSearchResponse> onComplete)
        {
            EnsureHandlers();
            if (!IsConnected(out string error))
            {
                onComplete?.Invoke(new GmUserSearchResponse { Denied = true, Error = error });
                return false;
            }

            // Overwrites any earlier pending search callback, which is then never invoked.
            _pendingSearch = onComplete;
            EnsureRunner().StartSearchTimeout(ResponseTimeoutSec, OnSearchTimeout);
            NetClient.Instance.Send(NetMsgId.GmUserSearchRequest, new GmUserSearchRequest
            {
                Query = query ?? string.Empty
            });
            return true;
        }

        /// <summary>
        /// Same contract as TrySearch; the request object is sent as given.
        /// </summary>
        public static bool TryAction(GmUserActionRequest request, Action<GmUserActionResponse> onComplete)
        {
            EnsureHandlers();
            if (!IsConnected(out string error))
            {
                onComplete?.Invoke(new GmUserActionResponse { Denied = true, Error = error });
                return false;
            }

            _pendingAction = onComplete;
            EnsureRunner().StartActionTimeout(ResponseTimeoutSec, OnActionTimeout);
            NetClient.Instance.Send(NetMsgId.GmUserActionRequest, request);
            return true;
        }

        /// <summary>
        /// Acts only if no response has already cleared the callback; this reply leaves Denied
        /// false, which tells it apart from a send refused for lack of a connection.
        /// </summary>
        private static void OnSearchTimeout()
        {
            if (_pendingSearch == null) return;
            Action<GmUserSearchResponse> callback = _pendingSearch;
            _pendingSearch = null;
            callback(new GmUserSearchResponse
            {
                Error = "Search timed out (deploy server or re-login as Game Master)."
            });
        }

        private static void OnActionTimeout()
        {
            if (_pendingAction == null) return;
            Action<GmUserActionResponse> callback = _pendingAction;
            _pendingAction = null;
            callback(new GmUserActionResponse { Error = "Action timed out." });
        }

        private static bool IsConnected(out string error)
        {
            error = string.Empty;
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                error = "Not connected to server.";
                return false;
            }
            return true;
        }

        private static void OnSearchPayload(byte[] payload)
        {
            // The runner may still be null when a response arrives before any send, hence the
            // null-conditional cancel.
            Dispatch(payload, ref _pendingSearch, DecodeSearchResponse, () => _runner?.CancelSearchTimeout());
        }

        private static void OnActionPayload(byte[] payload)
        {
            Dispatch(payload, ref _pendingAction, DecodeActionResponse, () => _runner?.CancelActionTimeout());
        }

        /// <summary>
        /// The slot is cleared before invoking so the callback can start a new request of the same
        /// kind. With no pending callback, as after a timeout, the payload is dropped undecoded,
        /// because a null-conditional call skips evaluating its argument.
        /// </summary>
        private static void Dispatch<T>(byte[] payload, ref Action<T> pending, Func<byte[], T> decode, Action cancelTimeout)
        {
            cancelTimeout?.Invoke();
            Action<T> callback = pending;
            pending = null;
            callback?.Invoke(decode(payload));
        }

        /// <summary>
        /// Tries regular deserialization first and, if that throws, reads a positional array of
        /// results, error and denied flag; every failure still returns a response with an error
        /// string instead of throwing.
        /// </summary>
        private static GmUserSearchResponse DecodeSearchResponse(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
                return new GmUserSearchResponse { Error = "Empty search response." };

            try
            {
                return MessagePackSerializer.Deserialize<GmUserSearchResponse>(payload, PacketCodec.Options);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmUserSearchClient] Search decode failed ({ex.Message}); using array fallback.");
            }

            try
            {
                MessagePackReader reader = new MessagePackReader(payload);
                reader.ReadArrayHeader();
                return new GmUserSearchResponse
                {
                    Results = GmUserSearchResultsCodecFallback.Read(ref reader),
                    Error = reader.ReadString() ?? string.Empty,
                    Denied = reader.ReadBoolean()
                };
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmUserSearchClient] Search array fallback failed: {ex.Message}");
                return new GmUserSearchResponse { Error = "Failed to decode search response." };
            }
        }

        /// <summary>
        /// The array fallback reads only as many fields as the header declares, in the order
        /// success, error, denied, message; a two-element array, for example, fills Success and
        /// Error and leaves the rest at their defaults.
        /// </summary>
        private static GmUserActionResponse DecodeActionResponse(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
                return new GmUserActionResponse { Error = "Empty action response." };

            try
            {
                return MessagePackSerializer.Deserialize<GmUserActionResponse>(payload, PacketCodec.Options);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmUserSearchClient] Action decode failed ({ex.Message}); using array fallback.");
            }

            try
            {
                MessagePackReader reader = new MessagePackReader(payload);
                int fields = reader.ReadArrayHeader();
                GmUserActionResponse msg = new GmUserActionResponse();
                if (fields > 0) msg.Success = reader.ReadBoolean();
                if (fields > 1) msg.Error = reader.ReadString() ?? string.Empty;
                if (fields > 2) msg.Denied = reader.ReadBoolean();
                if (fields > 3) msg.Message = reader.ReadString() ?? string.Empty;
                return msg;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmUserSearchClient] Action array fallback failed: {ex.Message}");
                return new GmUserActionResponse { Error = "Failed to decode action response." };
            }
        }

        /// <summary>
        /// Kept across scene loads so running timeout coroutines survive a scene change.
        /// </summary>
        private static GmUserSearchClientRunner EnsureRunner()
        {
            if (_runner != null) return _runner;

            GameObject holder = new GameObject("GmUserSearchClientRunner");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _runner = holder.AddComponent<GmUserSearchClientRunner>();
            return _runner;
        }

        private static class GmUserSearchResultsCodecFallback
        {
            /// <summary>
            /// A nil reads as an empty list; otherwise each element must be an array of id,
            /// username, display name, role, status, online flag and role expiry in Unix
            /// milliseconds, in that order.
            /// </summary>
            public static List<GmUserSearchResultDto> Read(ref MessagePackReader r)
            {
                if (r.TryReadNil())
                    return new List<GmUserSearchResultDto>();

                int arrayLen = r.ReadArrayHeader();
                List<GmUserSearchResultDto> items = new List<GmUserSearchResultDto>(arrayLen);
                for (int i = 0; i < arrayLen; i++)
                {
                    r.ReadArrayHeader();
                    items.Add(new GmUserSearchResultDto
                    {
                        AccountId = ReadGuid(ref r),
                        Username = r.ReadString(),
                        DisplayName = r.ReadString(),
                        Role = r.ReadInt32(),
                        Status = r.ReadInt32(),
                        IsOnline = r.ReadBoolean(),
                        RoleExpiresAtUnixMs = r.ReadInt64()
                    });
                }
                return items;
            }

            /// <summary>
            /// If the configured Guid formatter throws, the value is read as a string; text that
            /// does not parse gives Guid.Empty.
            /// </summary>
            private static Guid ReadGuid(ref MessagePackReader r)
            {
                try
                {
                    return PacketCodec.Options.Resolver.GetFormatterWithVerify<Guid>().Deserialize(ref r, PacketCodec.Options);
                }
                catch
                {
                    string s = r.ReadString();
                    return Guid.TryParse(s, out Guid id) ? id : Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Holds one coroutine slot per request kind, so search and action timeouts run
        /// independently.
        /// </summary>
        private sealed class GmUserSearchClientRunner : MonoBehaviour
        {
            private Coroutine _searchTimeoutRoutine;
            private Coroutine _actionTimeoutRoutine;

            public void StartSearchTimeout(float seconds, Action onTimeout)
            {
                // Stopping the old coroutine first means only the newest search can time out.
                CancelSearchTimeout();
                _searchTimeoutRoutine = StartCoroutine(TimeoutRoutine(seconds, onTimeout));
            }

            public void CancelSearchTimeout()
            {
                if (_searchTimeoutRoutine != null)
                {
                    StopCoroutine(_searchTimeoutRoutine);
                    _searchTimeoutRoutine = null;
                }
            }

            public void StartActionTimeout(float seconds, Action onTimeout)
            {
                CancelActionTimeout();
                _actionTimeoutRoutine = StartCoroutine(TimeoutRoutine(seconds, onTimeout));
            }

            public void CancelActionTimeout()
            {
                if (_actionTimeoutRoutine != null)
                {
                    StopCoroutine(_actionTimeoutRoutine);
                    _actionTimeoutRoutine = null;
                }
            }

            private static System.Collections.IEnumerator TimeoutRoutine(float seconds, Action onTimeout)
            {
                yield return new WaitForSeconds(seconds);
                // Runs once after the delay unless the coroutine was stopped first.
                onTimeout?.Invoke();
            }
        }
    }
}

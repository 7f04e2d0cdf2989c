/*
 * Sends game-master requests to read, save and delete drop tables and entity templates, and routes
 * each server reply back to the caller's callback. Each request method first registers network
 * handlers if needed. When offline it answers at once with an error response; otherwise it stores
 * its callback in a one-slot pending field for its kind and sends the request. Incoming payloads
 * are decoded first as a positional MessagePack array and, if that throws, with the MessagePack
 * serializer. The result goes to the pending callback, which is cleared first. Only the entity
 * template list request has a timeout, run as a coroutine on a persistent hidden GameObject.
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
    /// GM client for drop tables and entity templates. Entity template sync uses immediate
    /// send + coroutine timeout.
    /// </summary>
    public static class GmDropDestructionClient
    {
        /// <summary>
        /// Used only by RequestEntityTemplates. The other five requests have no timeout, so their
        /// callbacks wait until a matching response arrives or a newer request of the same kind
        /// replaces them.
        /// </summary>
        private const float ResponseTimeoutSec = 12f;

        /// <summary>
        /// Together with _handlersNetClient, records which NetClient the handlers were last
        /// registered on. A replaced NetClient.Instance then gets fresh registrations, while repeat
        /// calls on the same instance do nothing.
        /// </summary>
        private static bool _handlersRegistered;
        private static NetClient _handlersNetClient;
        /// <summary>
        /// Created lazily by EnsureRunner and needed only to host the templates timeout coroutine,
        /// since a static class cannot start coroutines itself.
        /// </summary>
        private static GmDropDestructionClientRunner _runner;
        /// <summary>
        /// One slot per request kind. A second request of the same kind sent before the reply
        /// overwrites the earlier callback, which is then never called. The next response of that
        /// kind goes to whichever callback is stored when it arrives.
        /// </summary>
        private static Action<GmDropTablesGetResponse> _pendingDropTablesGet;
        private static Action<GmDropTableSaveResponse> _pendingDropTableSave;
        private static Action<GmDropTableDeleteResponse> _pendingDropTableDelete;
        private static Action<GmEntityTemplatesGetResponse> _pendingTemplatesGet;
        private static Action<GmEntityTemplateSaveResponse> _pendingTemplateSave;
        private static Action<GmEntityTemplateDeleteResponse> _pendingTemplateDelete;

        /// <summary>Fires for any entity templates response (including timeout).</summary>
        public static event Action<GmEntityTemplatesGetResponse> EntityTemplatesResponseReceived;

        /// <summary>
        /// Called at the start of every public method, so callers need not register handlers
        /// themselves. When no NetClient exists it returns without registering anything, and the
        /// request methods then report "Not connected" through TryConnected.
        /// </summary>
        public static void EnsureHandlers()
        {
            if (NetClient.Instance == null)
                return;

            if (_handlersRegistered && _handlersNetClient == NetClient.Instance)
                return;

            _handlersNetClient = NetClient.Instance;
            NetClient.Instance.RegisterHandler(NetMsgId.GmDropTablesGetResponse, OnDropTablesGet);
            NetClient.Instance.RegisterHandler(NetMsgId.GmDropTableSaveResponse, OnDropTableSave);
            NetClient.Instance.RegisterHandler(NetMsgId.GmDropTableDeleteResponse, OnDropTableDelete);
            NetClient.Instance.RegisterHandler(NetMsgId.GmEntityTemplatesGetResponse, OnTemplatesGet);
            NetClient.Instance.RegisterHandler(NetMsgId.GmEntityTemplateSaveResponse, OnTemplateSave);
            NetClient.Instance.RegisterHandler(NetMsgId.GmEntityTemplateDeleteResponse, OnTemplateDelete);
            _handlersRegistered = true;
            Debug.Log("[GmDropDestructionClient] Handlers registered.");
        }

        /// <summary>
        /// Dispatch GM drop/template responses when handlers were lost but the message still reached the client.
        /// </summary>
        public static bool TryDispatchResponse(NetMsgId msgId, byte[] payload)
        {
            EnsureHandlers();
            switch (msgId)
            {
                case NetMsgId.GmDropTablesGetResponse:
                    OnDropTablesGet(payload);
                    return true;
                case NetMsgId.GmDropTableSaveResponse:
                    OnDropTableSave(payload);
                    return true;
                case NetMsgId.GmDropTableDeleteResponse:
                    OnDropTableDelete(payload);
                    return true;
                case NetMsgId.GmEntityTemplatesGetResponse:
                    OnTemplatesGet(payload);
                    return true;
                case NetMsgId.GmEntityTemplateSaveResponse:
                    OnTemplateSave(payload);
                    return true;
                case NetMsgId.GmEntityTemplateDeleteResponse:
                    OnTemplateDelete(payload);
                    return true;
                default:
                    return false;
            }
        }

        public static bool RequestDropTables(Action<GmDropTablesGetResponse> onComplete)
        {
            EnsureHandlers();
            // If offline, TryConnected invokes onComplete with this error response before
            // returning false. The caller gets the error through the callback as well as through
            // the return value, and no pending slot is touched.
            if (!TryConnected(onComplete, new GmDropTablesGetResponse
                {
                    Error = "Not connected to server."
                }))
                return false;

            // Stored before sending so that a reply handled at any point after Send finds this
            // callback.
            _pendingDropTablesGet = onComplete;
            NetClient.Instance.Send(NetMsgId.GmDropTablesGetRequest, new GmDropTablesGetRequest());
            return true;
        }

        public static bool SaveDropTable(DropTableDto table, Action<GmDropTableSaveResponse> onComplete)
        {
            EnsureHandlers();
            if (!TryConnected(onComplete, new GmDropTableSaveResponse
                {
                    Error = "Not connected to server."
                }))
                return false;

            _pendingDropTableSave = onComplete;
            NetClient.Instance.Send(NetMsgId.GmDropTableSaveRequest, new GmDropTableSaveRequest
            {
                Table = table
            });
            return true;
        }

        public static bool DeleteDropTable(string dropTableId, Action<GmDropTableDeleteResponse> onComplete)
        {
            EnsureHandlers();
            if (!TryConnected(onComplete, new GmDropTableDeleteResponse
                {
                    Error = "Not connected to server."
                }))
                return false;

            _pendingDropTableDelete = onComplete;
            NetClient.Instance.Send(NetMsgId.GmDropTableDeleteRequest, new GmDropTableDeleteRequest
            {
                DropTableId = dropTableId
            });
            return true;
        }

        public static bool RequestEntityTemplates(Action<GmEntityTemplatesGetResponse> onComplete)
        {
            EnsureHandlers();
            if (!TryConnected(onComplete, new GmEntityTemplatesGetResponse
                {
                    Error = "Not connected to server."
                }))
                return false;

            // The callback is stored before the timer starts, so OnTemplatesGetTimeout can find
            // it. Starting the timer again restarts the 12-second window for a repeated request.
            _pendingTemplatesGet = onComplete;
            EnsureRunner().StartTemplatesTimeout(ResponseTimeoutSec, OnTemplatesGetTimeout);
            NetClient.Instance.Send(NetMsgId.GmEntityTemplatesGetRequest, new GmEntityTemplatesGetRequest());
            Debug.Log("[GmDropDestructionClient] Sent GmEntityTemplatesGetRequest.");
            return true;
        }

        public static bool SaveEntityTemplate(EntityTemplateDto template, Action<GmEntityTemplateSaveResponse> onComplete)
        {
            EnsureHandlers();
            if (!TryConnected(onComplete, new GmEntityTemplateSaveResponse
                {
                    Error = "Not connected to server."
                }))
                return false;

            _pendingTemplateSave = onComplete;
            NetClient.Instance.Send(NetMsgId.GmEntityTemplateSaveRequest, new GmEntityTemplateSaveRequest
            {
                Template = template
            });
            return true;
        }

        public static bool DeleteEntityTemplate(string entityId, Action<GmEntityTemplateDeleteResponse> onComplete)
        {
            EnsureHandlers();
            if (!TryConnected(onComplete, new GmEntityTemplateDeleteResponse
                {
                    Error = "Not connected to server."
                }))
                return false;

            _pendingTemplateDelete = onComplete;
            NetClient.Instance.Send(NetMsgId.GmEntityTemplateDeleteRequest, new GmEntityTemplateDeleteRequest
            {
                EntityId = entityId
            });
            return true;
        }

        /// <summary>
        /// Connected means both a non-null NetClient.Instance and IsConnected. A null onComplete is
        /// allowed; the false result alone then reports the failure.
        /// </summary>
        private static bool TryConnected<T>(Action<T> onComplete, T offlineResponse)
        {
            if (NetClient.Instance != null && NetClient.Instance.IsConnected)
                return true;

            onComplete?.Invoke(offlineResponse);
            return false;
        }

        private static void OnDropTablesGet(byte[] payload)
        {
            Dispatch(payload, ref _pendingDropTablesGet, DecodeDropTablesGet);
        }

        private static void OnDropTableSave(byte[] payload)
        {
            Dispatch(payload, ref _pendingDropTableSave, DecodeDropTableSave);
        }

        private static void OnDropTableDelete(byte[] payload)
        {
            Dispatch(payload, ref _pendingDropTableDelete, DecodeDropTableDelete);
        }

        private static void OnTemplateSave(byte[] payload)
        {
            Dispatch(payload, ref _pendingTemplateSave, DecodeEntityTemplateSave);
        }

        private static void OnTemplateDelete(byte[] payload)
        {
            Dispatch(payload, ref _pendingTemplateDelete, DecodeEntityTemplateDelete);
        }

        /// <summary>
        /// The timeout is cancelled first so that a later timeout cannot deliver a second, error
        /// result for the same request. The event is raised for every decoded response, even one
        /// with no pending callback, and always before the callback runs.
        /// </summary>
        private static void OnTemplatesGet(byte[] payload)
        {
            EnsureRunner().CancelTemplatesTimeout();
            var response = DecodeEntityTemplatesGet(payload);
            EntityTemplatesResponseReceived?.Invoke(response);

            var cb = _pendingTemplatesGet;
            _pendingTemplatesGet = null;
            if (cb != null)
            {
                cb(response);
                return;
            }

            Debug.LogWarning("[GmDropDestructionClient] Entity templates response with no pending callback.");
        }

        /// <summary>
        /// A null slot means the response already arrived or the slot was cleared, so nothing is
        /// reported. Otherwise the slot is cleared before the event and the callback run. A real
        /// response arriving later then finds no callback and only raises the event and logs a
        /// warning.
        /// </summary>
        private static void OnTemplatesGetTimeout()
        {
            if (_pendingTemplatesGet == null)
                return;

            var cb = _pendingTemplatesGet;
            _pendingTemplatesGet = null;
            var timeoutResponse = new GmEntityTemplatesGetResponse
            {
                Error = "Entity templates request timed out — redeploy the game server."
            };
            EntityTemplatesResponseReceived?.Invoke(timeoutResponse);
            cb(timeoutResponse);
        }

        /// <summary>
        /// The slot is cleared before invoking so the callback can start a new request of the same
        /// kind without that new callback being wiped afterwards. With no pending callback the
        /// payload is not decoded at all. The decoders passed here return an error response instead
        /// of throwing.
        /// </summary>
        private static void Dispatch<T>(byte[] payload, ref Action<T> callback, Func<byte[], T> decode)
        {
            var cb = callback;
            callback = null;
            if (cb == null)
                return;

            cb(decode(payload));
        }

        /// <summary>
        /// Expects a positional array holding the tables, an error string and a denied flag; a null
        /// error string becomes empty. If any read throws, a warning is logged and the serializer
        /// reads the whole payload again from the start. If that also fails, the caller gets a
        /// response carrying only an error message.
        /// </summary>
        private static GmDropTablesGetResponse DecodeDropTablesGet(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return new GmDropTablesGetResponse { Error = "Empty drop tables response." };
            }

            try
            {
                var reader = new MessagePackReader(payload);
                // The header is consumed only to move the reader onto the first field; its element
                // count is not checked.
                reader.ReadArrayHeader();
                return new GmDropTablesGetResponse
                {
                    Tables = GmDropTableCodec.Read(ref reader, PacketCodec.Options),
                    Error = reader.ReadString() ?? string.Empty,
                    Denied = reader.ReadBoolean()
                };
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmDropDestructionClient] Drop tables array decode failed ({ex.Message}); trying serializer.");
            }

            try
            {
                return MessagePackSerializer.Deserialize<GmDropTablesGetResponse>(payload, PacketCodec.Options);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmDropDestructionClient] Drop tables serializer failed: {ex.Message}");
                return new GmDropTablesGetResponse { Error = "Failed to decode drop tables response." };
            }
        }

        /// <summary>
        /// Uses the same two-stage decode as DecodeDropTablesGet, and logs each successful result
        /// with the name of the path that produced it.
        /// </summary>
        private static GmEntityTemplatesGetResponse DecodeEntityTemplatesGet(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return new GmEntityTemplatesGetResponse { Error = "Empty entity templates response." };
            }

            try
            {
                var reader = new MessagePackReader(payload);
                reader.ReadArrayHeader();
                var response = new GmEntityTemplatesGetResponse
                {
                    Templates = GmEntityTemplateCodec.Read(ref reader, PacketCodec.Options),
                    Error = reader.ReadString() ?? string.Empty,
                    Denied = reader.ReadBoolean()
                };
                LogEntityTemplatesResponse(response, "array");
                return response;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmDropDestructionClient] Entity templates array decode failed ({ex.Message}); trying serializer.");
            }

            try
            {
                var response = MessagePackSerializer.Deserialize<GmEntityTemplatesGetResponse>(payload, PacketCodec.Options);
                LogEntityTemplatesResponse(response, "serializer");
                return response;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmDropDestructionClient] Entity templates serializer failed: {ex.Message}");
                return new GmEntityTemplatesGetResponse { Error = "Failed to decode entity templates response." };
            }
        }

        private static void LogEntityTemplatesResponse(GmEntityTemplatesGetResponse response, string via)
        {
            // Templates is treated as possibly null, so the count falls back to 0, and only a
            // non-empty list has its first entry logged.
            var count = response.Templates?.Count ?? 0;
            Debug.Log($"[GmDropDestructionClient] Entity templates ({via}): count={count} denied={response.Denied} error={response.Error}");
            if (count <= 0)
                return;

            var first = response.Templates[0];
            Debug.Log($"[GmDropDestructionClient] First template: {first.EntityId} | {first.Name} drop={first.DropTableId}");
        }

        private static GmDropTableSaveResponse DecodeDropTableSave(byte[] payload)
        {
            return DecodeOrError(payload, DecodeDropTableSaveInner,
                "Failed to decode drop table save response.");
        }

        private static GmDropTableDeleteResponse DecodeDropTableDelete(byte[] payload)
        {
            return DecodeOrError(payload, DecodeDropTableDeleteInner,
                "Failed to decode drop table delete response.");
        }

        private static GmEntityTemplateSaveResponse DecodeEntityTemplateSave(byte[] payload)
        {
            return DecodeOrError(payload, DecodeEntityTemplateSaveInner,
                "Failed to decode entity template save response.");
        }

        private static GmEntityTemplateDeleteResponse DecodeEntityTemplateDelete(byte[] payload)
        {
            return DecodeOrError(payload, DecodeEntityTemplateDeleteInner,
                "Failed to decode entity template delete response.");
        }

        /// <summary>
        /// Turns an exception from decode into a response instead of letting it reach Dispatch.
        /// Exceptions arrive here when the serializer fallback inside DecodeSaveDeleteInner throws.
        /// The four save/delete response types get Success = false and the given message.
        /// </summary>
        private static T DecodeOrError<T>(byte[] payload, Func<byte[], T> decode, string errorMessage)
            where T : new()
        {
            try
            {
                return decode(payload);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmDropDestructionClient] {typeof(T).Name} decode failed: {ex.Message}");
                if (typeof(T) == typeof(GmDropTableSaveResponse))
                    return (T)(object)new GmDropTableSaveResponse { Success = false, Error = errorMessage };
                if (typeof(T) == typeof(GmDropTableDeleteResponse))
                    return (T)(object)new GmDropTableDeleteResponse { Success = false, Error = errorMessage };
                if (typeof(T) == typeof(GmEntityTemplateSaveResponse))
                    return (T)(object)new GmEntityTemplateSaveResponse { Success = false, Error = errorMessage };
                if (typeof(T) == typeof(GmEntityTemplateDeleteResponse))
                    return (T)(object)new GmEntityTemplateDeleteResponse { Success = false, Error = errorMessage };
                // Reached only for a T other than the four listed types; the new() constraint
                // allows a default instance with no error text.
                return new T();
            }
        }

        /// <summary>
        /// Save and delete responses use the positional layout success flag, error string, denied
        /// flag, then a list of tables (or templates for the template variants). A null error
        /// string becomes empty.
        /// </summary>
        private static GmDropTableSaveResponse DecodeDropTableSaveInner(byte[] payload)
        {
            return DecodeSaveDeleteInner(payload,
                () => MessagePackSerializer.Deserialize<GmDropTableSaveResponse>(payload, PacketCodec.Options),
                (ref MessagePackReader r) => new GmDropTableSaveResponse
                {
                    Success = r.ReadBoolean(),
                    Error = r.ReadString() ?? string.Empty,
                    Denied = r.ReadBoolean(),
                    Tables = GmDropTableCodec.Read(ref r, PacketCodec.Options)
                },
                () => new GmDropTableSaveResponse { Success = false, Error = "Empty response." });
        }

        private static GmDropTableDeleteResponse DecodeDropTableDeleteInner(byte[] payload)
        {
            return DecodeSaveDeleteInner(payload,
                () => MessagePackSerializer.Deserialize<GmDropTableDeleteResponse>(payload, PacketCodec.Options),
                (ref MessagePackReader r) => new GmDropTableDeleteResponse
                {
                    Success = r.ReadBoolean(),
                    Error = r.ReadString() ?? string.Empty,
                    Denied = r.ReadBoolean(),
                    Tables = GmDropTableCodec.Read(ref r, PacketCodec.Options)
                },
                () => new GmDropTableDeleteResponse { Success = false, Error = "Empty response." });
        }

        private static GmEntityTemplateSaveResponse DecodeEntityTemplateSaveInner(byte[] payload)
        {
            return DecodeSaveDeleteInner(payload,
                () => MessagePackSerializer.Deserialize<GmEntityTemplateSaveResponse>(payload, PacketCodec.Options),
                (ref MessagePackReader r) => new GmEntityTemplateSaveResponse
                {
                    Success = r.ReadBoolean(),
                    Error = r.ReadString() ?? string.Empty,
                    Denied = r.ReadBoolean(),
                    Templates = GmEntityTemplateCodec.Read(ref r, PacketCodec.Options)
                },
                () => new GmEntityTemplateSaveResponse { Success = false, Error = "Empty response." });
        }

        private static GmEntityTemplateDeleteResponse DecodeEntityTemplateDeleteInner(byte[] payload)
        {
            return DecodeSaveDeleteInner(payload,
                () => MessagePackSerializer.Deserialize<GmEntityTemplateDeleteResponse>(payload, PacketCodec.Options),
                (ref MessagePackReader r) => new GmEntityTemplateDeleteResponse
                {
                    Success = r.ReadBoolean(),
                    Error = r.ReadString() ?? string.Empty,
                    Denied = r.ReadBoolean(),
                    Templates = GmEntityTemplateCodec.Read(ref r, PacketCodec.Options)
                },
                () => new GmEntityTemplateDeleteResponse { Success = false, Error = "Empty response." });
        }

        /// <summary>
        /// A null or empty payload yields the empty response without throwing. A failure in the
        /// positional read is swallowed without logging, and the serializer is tried on the
        /// original payload. A serializer failure is not caught here and goes up to DecodeOrError.
        /// Example: a payload encoded as a map rather than an array makes ReadArrayHeader throw, so
        /// only the serializer path can decode it.
        /// </summary>
        private static T DecodeSaveDeleteInner<T>(
            byte[] payload,
            Func<T> serializer,
            SaveDeleteArrayDecoder<T> array,
            Func<T> empty)
        {
            if (payload == null || payload.Length == 0)
                return empty();

            try
            {
                var reader = new MessagePackReader(payload);
                // As in the list decoders, the element count is ignored, so any extra trailing
                // fields are left unread.
                reader.ReadArrayHeader();
                return array(ref reader);
            }
            catch
            {
                return serializer();
            }
        }

        /// <summary>
        /// MessagePackReader is a ref struct passed by reference so each field read advances it,
        /// which Func cannot express; hence this delegate type.
        /// </summary>
        private delegate T SaveDeleteArrayDecoder<T>(ref MessagePackReader reader);

        /// <summary>
        /// The null check uses Unity's overloaded comparison, so a runner whose GameObject was
        /// destroyed counts as missing and a new one is built. DontDestroyOnLoad keeps the runner,
        /// and any running timeout, alive across scene loads.
        /// </summary>
        private static GmDropDestructionClientRunner EnsureRunner()
        {
            if (_runner != null)
                return _runner;

            var go = new GameObject("GmDropDestructionClientRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<GmDropDestructionClientRunner>();
            return _runner;
        }

        private sealed class GmDropDestructionClientRunner : MonoBehaviour
        {
            private Coroutine _templatesTimeoutRoutine;

            /// <summary>
            /// Any earlier timer is cancelled first, so at most one templates timeout runs at a
            /// time.
            /// </summary>
            public void StartTemplatesTimeout(float seconds, Action onTimeout)
            {
                CancelTemplatesTimeout();
                _templatesTimeoutRoutine = StartCoroutine(TimeoutRoutine(seconds, onTimeout));
            }

            /// <summary>
            /// Does nothing when no timer has been started. Clearing the field after stopping lets
            /// a later call see that no timer is pending.
            /// </summary>
            public void CancelTemplatesTimeout()
            {
                if (_templatesTimeoutRoutine == null)
                    return;

                StopCoroutine(_templatesTimeoutRoutine);
                _templatesTimeoutRoutine = null;
            }

            /// <summary>
            /// WaitForSeconds counts scaled game time, so the wait stretches or shrinks with
            /// Time.timeScale. onTimeout then runs on the main thread as part of the coroutine.
            /// </summary>
            private static IEnumerator TimeoutRoutine(float seconds, Action onTimeout)
            {
                yield return new WaitForSeconds(seconds);
                onTimeout?.Invoke();
            }
        }
    }
}

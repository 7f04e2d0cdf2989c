/*
 * Sends a GM entity spawn request over the shared NetClient and routes the single reply to a
 * callback stored when the request was sent. EnsureHandler registers the response handler once per
 * NetClient instance, and registers it again when the instance is replaced. The pending callback
 * is a single slot: a second TrySend before a reply overwrites the first callback, and the reply
 * clears the slot before invoking it. Decoding tries normal MessagePack deserialization, then a
 * manual array read, and otherwise builds a failed response, so the callback gets a response
 * object even when decoding fails.
 */
using MessagePack;
using System;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>Sends <see cref="NetMsgId.GmEntitySpawnRequest"/> from the GM panel.</summary>
    public static class GmEntitySpawnClient
    {
        private static bool _handlerRegistered;
        /// <summary>
        /// Compared by identity with NetClient.Instance, so a replaced instance gets the handler
        /// registered again even though _handlerRegistered is already true.
        /// </summary>
        private static NetClient _handlersNetClient;
        private static Action<GmEntitySpawnResponse> _pendingSpawnCallback;

        public static void EnsureHandler()
        {
            if (NetClient.Instance == null) return;
            if (_handlerRegistered && _handlersNetClient == NetClient.Instance) return;
            _handlersNetClient = NetClient.Instance;
            NetClient.Instance.RegisterHandler(NetMsgId.GmEntitySpawnResponse, OnSpawnResponsePayload);
            _handlerRegistered = true;
        }

        /// <summary>Hands a spawn response payload straight to the pending callback.</summary>
        public static bool TryDispatchResponse(byte[] payload)
        {
            // Calls the handler directly, so the pending callback fires and is cleared just as if
            // the reply had come through NetClient; returns true even when no callback was pending
            // or decoding failed.
            EnsureHandler();
            OnSpawnResponsePayload(payload);
            return true;
        }

        public static bool TrySend(GmEntitySpawnRequest request, Action<GmEntitySpawnResponse> onComplete)
        {
            EnsureHandler();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                // The failure is reported through the callback synchronously before returning
                // false, and no callback is stored.
                onComplete?.Invoke(new GmEntitySpawnResponse
                {
                    Success = false,
                    Error = "Not connected to server."
                });
                return false;
            }

            // Single slot: this overwrites any callback still waiting, so only the latest caller
            // hears the next reply.
            _pendingSpawnCallback = onComplete;
            NetClient.Instance.Send(NetMsgId.GmEntitySpawnRequest, request);
            return true;
        }

        private static void OnSpawnResponsePayload(byte[] payload)
        {
            // Taking and clearing the slot before invoking means a callback that starts another
            // TrySend keeps its new callback instead of having it wiped afterwards.
            var cb = _pendingSpawnCallback;
            _pendingSpawnCallback = null;
            cb?.Invoke(DecodeSpawnResponse(payload));
        }

        private static GmEntitySpawnResponse DecodeSpawnResponse(byte[] payload)
        {
            // Null or empty payloads become a failed response rather than reaching the
            // deserializer.
            if (payload == null || payload.Length == 0)
            {
                return new GmEntitySpawnResponse { Success = false, Error = "Empty spawn response." };
            }

            try
            {
                return MessagePackSerializer.Deserialize<GmEntitySpawnResponse>(payload, PacketCodec.Options);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GmEntitySpawnClient] Spawn decode failed ({ex.Message}); using array fallback.");
            }

            try
            {
                // Reads the payload as a plain MessagePack array in the field order Success,
                // EntityId, Error, Denied; the header count is ignored, and a payload with a
                // different order or fewer elements throws into the catch below.
                var reader = new MessagePackReader(payload);
                reader.ReadArrayHeader();
                return new GmEntitySpawnResponse
                {
                    Success = reader.ReadBoolean(),
                    EntityId = reader.ReadInt32(),
                    Error = reader.ReadString() ?? string.Empty,
                    Denied = reader.ReadBoolean(),
                };
            }
            catch (Exception ex)
            {
                Debug.LogError($"[GmEntitySpawnClient] Spawn array fallback failed: {ex.Message}");
                return new GmEntitySpawnResponse { Success = false, Error = "Invalid server response." };
            }
        }
    }
}

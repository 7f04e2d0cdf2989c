/*
 * Sends loot-box contents and loot requests to the server and routes each reply to the callback
 * given with its request. Replies arrive through handlers registered on NetClient or through
 * TryDispatchResponse, and both paths end in Dispatch, which decodes the MessagePack payload and
 * calls the stored callback once. Each message kind has a single pending slot, so a second request
 * before the first reply replaces the earlier callback. requestId is sent but not checked when a
 * reply arrives. ResetForSession drops pending callbacks but keeps handler registration.
 */
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Gameplay
{
    public static class LootBoxInteractClient
    {
        private static bool _handlersRegistered;

        private static System.Action<LootBoxInteractResponse> _pendingLootCallback;

        private static System.Action<LootBoxContentsGetResponse> _pendingContentsCallback;
        public static void EnsureHandlers()
        {
            // Registration is skipped while NetClient does not exist; every public entry point
            // calls this, so a later call registers once the client appears. Nothing in this class
            // clears the flag.
            if (_handlersRegistered || NetClient.Instance == null)
                return;

            NetClient.Instance.RegisterHandler(
                NetMsgId.LootBoxInteractResponse,
                OnLootResponsePayload);
            NetClient.Instance.RegisterHandler(
                NetMsgId.LootBoxContentsGetResponse,
                OnContentsResponsePayload);
            _handlersRegistered = true;
        }

        public static void ResetForSession()
        {
            _pendingLootCallback = null;
            _pendingContentsCallback = null;
        }

        public static bool RequestContents(
            int lootBoxEntityId,
            uint requestId,
            System.Action<LootBoxContentsGetResponse> onComplete)
        {
            EnsureHandlers();
            // A failure is reported both through onComplete, called synchronously, and by
            // returning false; no request is sent.
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                if (onComplete != null)
                {
                    onComplete(new LootBoxContentsGetResponse
                    {
                        Success = false, Error = "Not connected to server."
                    });
                }

                return false;
            }

            // Entity ids of zero or below are rejected before anything is sent.
            if (lootBoxEntityId <= 0)
            {
                if (onComplete != null)
                {
                    onComplete(new LootBoxContentsGetResponse
                    {
                        Success = false, Error = "Invalid loot box."
                    });
                }

                return false;
            }

            // Overwrites any callback still waiting for an earlier contents reply.
            _pendingContentsCallback = onComplete;
            NetClient.Instance.Send(NetMsgId.LootBoxContentsGetRequest, new LootBoxContentsGetRequest
            {
                RequestId = requestId,
                LootBoxEntityId = lootBoxEntityId
            });
            return true;
        }

        public static bool TryLoot(
            int lootBoxEntityId,
            bool lootAll,
            int stackIndex,
            uint requestId,
            System.Action<LootBoxInteractResponse> onComplete)
        {
            EnsureHandlers();
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                if (onComplete != null)
                    onComplete(new LootBoxInteractResponse { Success = false, Error = "Not connected to server." });
                return false;
            }

            if (lootBoxEntityId <= 0)
            {
                if (onComplete != null)
                    onComplete(new LootBoxInteractResponse { Success = false, Error = "Invalid loot box." });
                return false;
            }

            // Overwrites any callback still waiting for an earlier loot reply.
            _pendingLootCallback = onComplete;
            NetClient.Instance.Send(NetMsgId.LootBoxInteractRequest, new LootBoxInteractRequest
            {
                RequestId = requestId,
                LootBoxEntityId = lootBoxEntityId,
                LootAll = lootAll,
                StackIndex = stackIndex
            });
            return true;
        }

        /// <summary>
        /// For callers that read raw messages themselves: returns true once one of the two loot-box
        /// replies is handled, false for any other id so the caller can route it elsewhere.
        /// </summary>
        public static bool TryDispatchResponse(NetMsgId msgId, byte[] payload)
        {
            if (msgId == NetMsgId.LootBoxContentsGetResponse)
            {
                EnsureHandlers();
                OnContentsResponsePayload(payload);
                return true;
            }

            if (msgId == NetMsgId.LootBoxInteractResponse)
            {
                EnsureHandlers();
                OnLootResponsePayload(payload);
                return true;
            }

            return false;
        }

        private static void OnLootResponsePayload(byte[] payload)
        {
            Dispatch(payload, ref _pendingLootCallback);
        }

        private static void OnContentsResponsePayload(byte[] payload)
        {
            Dispatch(payload, ref _pendingContentsCallback);
        }

        /// <summary>
        /// Takes the slot by ref and clears it before invoking, so each callback fires at most
        /// once, a reply with nothing pending is dropped without decoding, and a callback may start
        /// a new request without it being wiped.
        /// </summary>
        private static void Dispatch<T>(byte[] payload, ref System.Action<T> callback)
        {
            var pending = callback;
            callback = null;
            if (pending == null)
                return;

            try
            {
                // PacketCodec.Options supplies the serializer settings; default is the
                // cancellation token.
                var response = MessagePack.MessagePackSerializer.Deserialize<T>(
                    payload,
                    VelteDor.Shared.Protocol.Serialization.PacketCodec.Options,
                    default);
                pending(response);
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError("[LootBoxInteractClient] Response decode failed: " + ex.Message);
                // T is tested against each response type because the generic method cannot build a
                // failure T itself. Exceptions thrown by the callback also land here, so it can be
                // invoked a second time with the failure response.
                if (typeof(T) == typeof(LootBoxContentsGetResponse))
                {
                    (pending as System.Action<LootBoxContentsGetResponse>)?.Invoke(new LootBoxContentsGetResponse
                    {
                        Success = false, Error = "Could not read loot box data from server."
                    });
                }
                else if (typeof(T) == typeof(LootBoxInteractResponse))
                {
                    (pending as System.Action<LootBoxInteractResponse>)?.Invoke(new LootBoxInteractResponse
                    {
                        Success = false, Error = "Could not read loot response from server."
                    });
                }
            }
        }
    }
}

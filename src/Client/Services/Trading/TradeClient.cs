/*
 * Provides one persistent Unity component that sends trade requests to the server and turns the
 * server's trade messages into C# events. Each public send method first calls EnsureHandlers,
 * which registers the four inbound handlers on the current network client. If no network client
 * exists, the request is dropped without error. Inbound payloads are decoded with MessagePack
 * using the shared codec options and handed to event subscribers; failures are logged instead of
 * thrown. The instance is created on the first read of Instance and survives scene loads, but
 * reads return null once the application has begun quitting.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Services.Trading
{
    public class TradeClient : MonoBehaviour
    {
        private static TradeClient _instance;
        public static TradeClient Instance
        {
            get
            {
                // After OnApplicationQuit sets the flag, this returns null instead of spawning a
                // new GameObject during shutdown, so callers must null-check the result.
                if (_quitting)
                {
                    return null;
                }

                // Unity's overloaded equality treats a destroyed component as null, so a destroyed
                // instance is replaced by a fresh one on the next read.
                if (_instance == null)
                {
                    // AddComponent runs Awake at once, which already stores the new component in
                    // _instance before the assignment below.
                    var go = new GameObject("TradeClient");
                    _instance = go.AddComponent<TradeClient>();
                    DontDestroyOnLoad(go);
                }

                return _instance;
            }
        }

        /// <summary>
        /// Static and set only on quit; nothing shown ever clears it.
        /// </summary>
        private static bool _quitting;
        /// <summary>
        /// The stored network client is compared by reference, so a newly created network client
        /// causes the handlers to be registered again.
        /// </summary>
        private NetClient _handlersRegisteredOn;

        /// <summary>
        /// The list is never null, because a missing list is replaced with an empty one. The string
        /// is the server's error field, forwarded unchanged.
        /// </summary>
        public event Action<List<TradePlayerDto>, string> OnNearbyPlayersReceived;
        public event Action<TradeInviteNotify> OnInviteReceived;
        public event Action<TradeInviteDeniedNotify> OnInviteDenied;
        public event Action<TradeSessionStatePacket> OnSessionState;

        private void OnApplicationQuit()
        {
            _quitting = true;
        }

        private void Awake()
        {
            // A second TradeClient, for example one placed in a scene, destroys its own GameObject
            // so the existing instance keeps receiving events.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
        }

        public void EnsureHandlers()
        {
            // Handlers register once per network client; the one made after a return to login
            // gets them again. If the network client does not exist yet, nothing is recorded, so
            // a later call retries.
            if (NetClient.Instance == null || _handlersRegisteredOn == NetClient.Instance)
            {
                return;
            }

            var net = NetClient.Instance;
            net.RegisterHandler(NetMsgId.TradeNearbyPlayersResponse, OnNearbyPlayersPayload);
            net.RegisterHandler(NetMsgId.TradeInviteNotify, OnInvitePayload);
            net.RegisterHandler(NetMsgId.TradeInviteDeniedNotify, OnInviteDeniedPayload);
            net.RegisterHandler(NetMsgId.TradeSessionState, OnSessionStatePayload);
            _handlersRegisteredOn = net;
        }

        public void RequestNearbyPlayers(string serviceProviderId)
        {
            EnsureHandlers();
            // A null or empty provider id sends nothing and raises no event, so a listener waiting
            // for nearby players hears nothing back.
            if (NetClient.Instance == null || string.IsNullOrEmpty(serviceProviderId))
            {
                return;
            }

            NetClient.Instance.Send(NetMsgId.TradeNearbyPlayersRequest, new TradeNearbyPlayersRequest
            {
                ServiceProviderId = serviceProviderId
            });
        }

        public void SendTradeInvite(string serviceProviderId, int targetPlayerId)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                return;
            }

            NetClient.Instance.Send(NetMsgId.TradeInviteRequest, new TradeInviteRequest
            {
                ServiceProviderId = serviceProviderId ?? string.Empty,
                TargetPlayerId = targetPlayerId,
                RequestId = Guid.NewGuid()
            });
        }

        public void SendPlayerTradeInvite(int targetPlayerId)
        {
            SendTradeInvite(string.Empty, targetPlayerId);
        }

        public void ReplyToInvite(Guid inviteId, bool accept)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                return;
            }

            NetClient.Instance.Send(NetMsgId.TradeInviteReply, new TradeInviteReply
            {
                InviteId = inviteId,
                Accept = accept
            });
        }

        public void UpdateOffer(Guid sessionId, string stackId, bool add)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                return;
            }

            // The stack id is sent as given, null included. The Add flag selects between the two
            // offer changes carried by this one message.
            NetClient.Instance.Send(NetMsgId.TradeOfferUpdate, new TradeOfferUpdatePacket
            {
                SessionId = sessionId,
                StackId = stackId,
                Add = add,
                RequestId = Guid.NewGuid()
            });
        }

        public void SetLocked(Guid sessionId, bool locked)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                return;
            }

            // Unlike offer updates and confirmations, this message carries no RequestId.
            NetClient.Instance.Send(NetMsgId.TradeLockToggle, new TradeLockTogglePacket
            {
                SessionId = sessionId,
                Locked = locked
            });
        }

        public void ConfirmTrade(Guid sessionId)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                return;
            }

            NetClient.Instance.Send(NetMsgId.TradeConfirm, new TradeConfirmPacket
            {
                SessionId = sessionId,
                RequestId = Guid.NewGuid()
            });
        }

        public void CancelTrade(Guid sessionId)
        {
            EnsureHandlers();
            if (NetClient.Instance == null)
            {
                return;
            }

            NetClient.Instance.Send(NetMsgId.TradeCancel, new TradeCancelPacket
            {
                SessionId = sessionId
            });
        }

        private void OnNearbyPlayersPayload(byte[] data)
        {
            // Subscribers are invoked inside the try, so an exception thrown by a listener is
            // caught and logged as a decode error. The same holds for the three handlers below.
            try
            {
                var message = MessagePackSerializer.Deserialize<TradeNearbyPlayersResponse>(data, PacketCodec.Options);
                // Replacing a missing list with an empty one lets subscribers iterate without a
                // null check.
                OnNearbyPlayersReceived?.Invoke(message.Players ?? new List<TradePlayerDto>(), message.Error);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[TradeClient] Nearby players decode error: {ex.Message}");
            }
        }

        private void OnInvitePayload(byte[] data)
        {
            try
            {
                var message = MessagePackSerializer.Deserialize<TradeInviteNotify>(data, PacketCodec.Options);
                OnInviteReceived?.Invoke(message);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[TradeClient] Invite decode error: {ex.Message}");
            }
        }

        private void OnInviteDeniedPayload(byte[] data)
        {
            try
            {
                var message = MessagePackSerializer.Deserialize<TradeInviteDeniedNotify>(data, PacketCodec.Options);
                OnInviteDenied?.Invoke(message);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[TradeClient] Invite denied decode error: {ex.Message}");
            }
        }

        private void OnSessionStatePayload(byte[] data)
        {
            try
            {
                var message = MessagePackSerializer.Deserialize<TradeSessionStatePacket>(data, PacketCodec.Options);
                OnSessionState?.Invoke(message);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[TradeClient] Session state decode error: {ex.Message}");
            }
        }
    }
}

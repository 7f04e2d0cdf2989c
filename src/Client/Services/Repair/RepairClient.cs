using System;
using MessagePack;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Client.Services.Repair
{
    /// <summary>
    /// Client-side handler for RepairResponse messages.
    /// Registers the response handler and exposes events.
    /// </summary>
    public static class RepairClient
    {
        /// <summary>
        /// Raised once per decoded response, on whatever thread NetClient invokes its handlers
        /// from; every open popup listens to the same event.
        /// </summary>
        public static event Action<RepairResponsePacket> OnResponse;

        private static NetClient _subscribedClient;

        public static void EnsureSubscribed()
        {
            if (_subscribedClient == NetClient.Instance)
                return;
            // Set before registering so a nested call cannot register the handler twice; a new
            // NetClient (the old one destroys itself at the login scene) is registered with again.
            _subscribedClient = NetClient.Instance;
            NetClient.Instance.RegisterHandler(NetMsgId.RepairResponse, OnRepairResponse);
        }

        public static void SendRepairRequest(string serviceProviderId)
        {
            EnsureSubscribed();
            var pkt = new RepairRequestPacket
            {
                ServiceProviderId = serviceProviderId
            };
            NetClient.Instance.Send<RepairRequestPacket>(NetMsgId.RepairRequest, pkt);
        }

        private static void OnRepairResponse(byte[] data)
        {
            try
            {
                var response = MessagePackSerializer.Deserialize<RepairResponsePacket>(
                    data, PacketCodec.Options);
                OnResponse?.Invoke(response);
            }
            catch (Exception e)
            {
                // Malformed payloads are logged and dropped, so listeners never hear back and must
                // not rely on a reply arriving.
                Debug.LogError($"[RepairClient] Failed to decode RepairResponse: {e.Message}");
            }
        }
    }
}

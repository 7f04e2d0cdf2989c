using System;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>A second pilot on a bare game socket, as another client joins: a guest with the starter ship.</summary>
    internal sealed class Wingman : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly string _name;

        public Wingman(string name)
        {
            _name = name;
            Assert.True(_socket.ConnectAsync(new Uri(Game.Server.GameUrl), CancellationToken.None).Wait(5000));
            Send(NetMsgId.ConnectHello, new ConnectHello { ProtocolVersion = 1, ClientId = Guid.NewGuid().ToString("N"), PlayerName = name });
            Task.Run(Drain);
            Assert.True(Game.WaitFor(() => PlayerId != 0), name + " did not show in the world snapshot");
        }

        /// <summary>The pilot's id, as the local client's latest world snapshot names it.</summary>
        public int PlayerId =>
            NetClient.Instance?.LatestSnapshot?.Entities?.FirstOrDefault(e => e.EntityType == EntityTypes.Player && e.PlayerDisplayName == _name)?.EntityId ?? 0;

        public void Fire(int targetId, int shots) => Send(NetMsgId.ShipActionRequest, new ShipActionRequest
        {
            PlayerId = PlayerId, RequestId = 1, Action = ShipActionType.WeaponFire, ModuleName = "Basic Blaster", TargetEntityId = targetId, ClusterCount = shots
        });

        private void Send<T>(NetMsgId id, T body) =>
            Assert.True(_socket.SendAsync(PacketCodec.Encode(id, body), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(5000));

        private async Task Drain()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (_socket.State == WebSocketState.Open)
                    await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            try { _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(2000); }
            catch (Exception) { }
            _socket.Dispose();
        }
    }
}

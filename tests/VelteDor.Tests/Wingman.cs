/*
 * Connects a second client over a WebSocket to the test game server and speaks its binary protocol
 * through Wire. The constructor connects, sends ConnectHello and starts Drain on a background
 * task. It then waits for ConnectAccept and for the new player to appear in the main client's
 * snapshot. Drain must already be running at that point, since it is the only code that fills
 * _received. Drain decodes a few message types into that shared list, and Next and Inventory take
 * from it under the same lock. Send and Fire write requests, and Dispose closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using VelteDor.Client.Networking;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Stubs.GameServer;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// A second pilot on a bare game socket, as another client joins: a guest with the starter ship and items,
    /// reading and writing through the project's codec.
    /// </summary>
    internal sealed class Wingman : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        /// <summary>
        /// Written by Drain's task and read on the test thread, so every access locks it.
        /// </summary>
        private readonly List<object> _received = new List<object>();

        public string Name { get; }
        public int PlayerId { get; private set; }

        /// <param name="name">The pilot's name; a new one when none is given.</param>
        public Wingman(string name = null)
        {
            // Without a given name, the pilot is named tp followed by eight hex digits of a new
            // GUID.
            Name = name ?? "tp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The connect and every send are limited to 5 s; a timeout fails the assert.
            Assert.True(_socket.ConnectAsync(new Uri(Game.Server.GameUrl), CancellationToken.None).Wait(5000));
            Send(NetMsgId.ConnectHello, new ConnectHello { ProtocolVersion = 1, ClientId = Guid.NewGuid().ToString("N"), PlayerName = Name });
            Task.Run(Drain);
            PlayerId = Next<ConnectAccept>().PlayerId;
            // The guest only counts as joined once the main client's latest snapshot holds its
            // player id.
            Assert.True(Game.WaitFor(() => NetClient.Instance.LatestSnapshot?.Entities?.Any(e => e.EntityId == PlayerId) == true), Name + " is not in the world");
        }

        public void Send<T>(NetMsgId id, T body) =>
            Assert.True(_socket.SendAsync(Wire.Encode(id, body), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(5000));

        /// <summary>Takes the first received message of the type that matches, stepping the engine while it waits.</summary>
        public T Next<T>(Func<T, bool> match = null) where T : class
        {
            T found = null;
            // Take runs on every poll of Game.WaitFor until a match is found. Example: with
            // [Inventory A, TradeInviteNotify, Inventory B] and a match for B, at is 2, so A and B
            // are removed and the trade notice stays.
            bool Take()
            {
                if (found != null) return true;
                lock (_received)
                {
                    // The match and every earlier message of its type are taken.
                    int at = _received.FindIndex(m => m is T t && (match == null || match(t)));
                    if (at < 0) return false;
                    found = (T)_received[at];
                    foreach (object m in _received.Take(at + 1).Where(m => m is T).ToList()) _received.Remove(m);
                }
                return found != null;
            }
            Assert.True(Game.WaitFor(Take), Name + " got no " + typeof(T).Name);
            return found;
        }

        public InventoryPacket Inventory()
        {
            // Older inventory packets are dropped first, so the packet returned answers this
            // request.
            lock (_received) _received.RemoveAll(m => m is InventoryPacket);
            Send(NetMsgId.RequestInventory, new RequestInventoryPacket { RequestId = Guid.NewGuid() });
            return Next<InventoryPacket>();
        }

        /// <summary>
        /// ClusterCount carries the number of shots, and RequestId is 1 on every call.
        /// </summary>
        public void Fire(int targetId, int shots) => Send(NetMsgId.ShipActionRequest, new ShipActionRequest
        {
            PlayerId = PlayerId, RequestId = 1, Action = ShipActionType.WeaponFire, ModuleName = "Basic Blaster", TargetEntityId = targetId, ClusterCount = shots
        });

        private async Task Drain()
        {
            // A message may arrive in several frames. Each frame is appended at offset n in a 1
            // MiB buffer until EndOfMessage.
            var buffer = new byte[1 << 20];
            // Any exception, such as a receive failing while the socket closes, ends the loop
            // without surfacing.
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    int n = 0;
                    WebSocketReceiveResult r;
                    do { r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer, n, buffer.Length - n), CancellationToken.None); n += r.Count; }
                    while (!r.EndOfMessage);
                    var packet = buffer.Take(n).ToArray();
                    // Packets whose header does not parse are skipped.
                    if (!Wire.TryHeader(packet, out var id)) continue;
                    // Only these four message types are kept; any other id maps to null and is
                    // dropped.
                    object message = id switch
                    {
                        NetMsgId.ConnectAccept => Wire.Body<ConnectAccept>(packet),
                        NetMsgId.Inventory => Wire.Body<InventoryPacket>(packet),
                        NetMsgId.TradeInviteNotify => Wire.Body<TradeInviteNotify>(packet),
                        NetMsgId.TradeSessionState => Wire.Body<TradeSessionStatePacket>(packet),
                        _ => null
                    };
                    if (message != null) lock (_received) _received.Add(message);
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Closing waits at most 2 s and its failures are ignored, so the socket's own Dispose
            // is always reached.
            try { _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(2000); }
            catch (Exception) { }
            _socket.Dispose();
        }
    }
}

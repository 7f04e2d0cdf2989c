// Stand-in for the game's servers: the game over UDP (a player-hosted server's way in), framed by the
// project's own ReliableUdpPeer, and the knocks of a UDP introduction answered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Transport;

namespace VelteDor.Stubs.GameServer
{
    /// <summary>
    /// One UDP socket on the game port's number. Each client endpoint gets a link with its own
    /// reliability state and a <see cref="Peer"/> the game world talks to as it does to a WebSocket.
    /// </summary>
    public sealed class UdpGameService
    {
        private const string PunchKnock = "ZGPUNCH";
        /// <summary>A client that has sent nothing for this long (it pings every second) is dropped.</summary>
        private const int SilenceTimeoutMs = 15000;

        private sealed class Link
        {
            public readonly object Gate = new object();
            public readonly ReliableUdpPeer Reliability = new ReliableUdpPeer();
            public IPEndPoint Remote;
            public Peer Peer;
            public long LastHeardMs;
            public volatile bool Closed;
        }

        private readonly int _port;
        private readonly GameWorld _world;
        private readonly Dictionary<IPEndPoint, Link> _links = new Dictionary<IPEndPoint, Link>();
        private UdpClient _socket;
        private Thread _receiver;
        private Thread _pump;
        private volatile bool _running;

        public UdpGameService(int port, GameWorld world)
        {
            _port = port;
            _world = world;
        }

        /// <summary>"127.0.0.1:port" once listening, else null.</summary>
        public string Endpoint { get; private set; }

        public void Start()
        {
            try
            {
                _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, _port));
            }
            catch (SocketException ex)
            {
                Log.Warn("UdpGame", $"UDP port {_port} unavailable: {ex.Message}");
                return;
            }
            _running = true;
            Endpoint = "127.0.0.1:" + _port;
            _receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = "UdpGame" };
            _receiver.Start();
            _pump = new Thread(PumpLoop) { IsBackground = true, Name = "UdpGamePump" };
            _pump.Start();
        }

        public void Stop()
        {
            _running = false;
            try { _socket?.Close(); } catch { }
            List<Link> links;
            lock (_links) { links = _links.Values.ToList(); _links.Clear(); }
            foreach (var link in links) _world.OnClose(link.Peer);
        }

        private void ReceiveLoop()
        {
            while (_running)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram;
                try { datagram = _socket.Receive(ref from); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                catch { if (!_running) return; continue; }
                if (datagram == null || datagram.Length == 0) continue;

                if (datagram.Length <= 64 && Encoding.ASCII.GetString(datagram).Trim() == PunchKnock)
                {
                    // A joiner introduced by the rendezvous knocks; the answer opens its path.
                    byte[] knock = Encoding.ASCII.GetBytes(PunchKnock);
                    try { _socket.Send(knock, knock.Length, from); } catch { }
                    continue;
                }
                if (!ReliableUdpPeer.IsFramed(datagram, datagram.Length)) continue;

                Link link = LinkFor(from);
                List<byte[]> delivered, acks;
                lock (link.Gate)
                {
                    if (!link.Reliability.TryUnframe(datagram, datagram.Length, out delivered, out acks)) continue;
                    link.LastHeardMs = Wire.NowMs();
                }
                foreach (var ack in acks)
                {
                    try { _socket.Send(ack, ack.Length, link.Remote); } catch { }
                }
                foreach (var message in delivered)
                    _world.OnPacket(link.Peer, message);
            }
        }

        private Link LinkFor(IPEndPoint from)
        {
            lock (_links)
            {
                if (_links.TryGetValue(from, out var link) && !link.Closed) return link;
                link = new Link { Remote = new IPEndPoint(from.Address, from.Port), LastHeardMs = Wire.NowMs() };
                var made = link;
                link.Peer = new Peer("udp:" + from, packet => SendFramed(made, packet), () => made.Closed = true);
                _links[link.Remote] = link;
                _world.OnOpen(link.Peer);
                return link;
            }
        }

        private void SendFramed(Link link, byte[] packet)
        {
            if (link.Closed || !_running) return;
            byte[] framed;
            UdpChannel channel = packet.Length < 3
                ? UdpChannel.ReliableOrdered
                : ReliableUdpPeer.ChannelFor((NetMsgId)(ushort)(packet[1] | (packet[2] << 8)));
            lock (link.Gate) framed = link.Reliability.Frame(packet, channel);
            try { _socket.Send(framed, framed.Length, link.Remote); } catch { }
        }

        /// <summary>Resends unacknowledged segments and drops links that closed, went silent or stopped acknowledging.</summary>
        private void PumpLoop()
        {
            while (_running)
            {
                Thread.Sleep(100);
                List<Link> links;
                lock (_links) links = _links.Values.ToList();
                long now = Wire.NowMs();
                foreach (var link in links)
                {
                    List<byte[]> due;
                    bool gone;
                    lock (link.Gate)
                    {
                        due = link.Closed ? new List<byte[]>() : link.Reliability.CollectRetransmissions();
                        gone = link.Closed || link.Reliability.PeerIsGone || now - link.LastHeardMs > SilenceTimeoutMs;
                    }
                    foreach (var segment in due)
                    {
                        try { _socket.Send(segment, segment.Length, link.Remote); } catch { }
                    }
                    if (!gone) continue;
                    lock (_links)
                    {
                        if (_links.TryGetValue(link.Remote, out var current) && current == link) _links.Remove(link.Remote);
                    }
                    link.Closed = true;
                    _world.OnClose(link.Peer);
                    Log.Info("UdpGame", $"Link {link.Remote} closed");
                }
            }
        }
    }
}

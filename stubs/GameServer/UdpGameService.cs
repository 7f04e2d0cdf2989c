// Stand-in for the game's servers: the game server over UDP (the player-hosted path), using the
// project's own ReliableUdpPeer framing on the game port's UDP twin.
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
    /// <summary>Carries game packets to and from UDP clients; each remote endpoint is one peer.</summary>
    public sealed class UdpGameService
    {
        private const string Knock = "ZGPUNCH";
        private const double IdleSeconds = 30;
        private readonly int _port;
        private readonly GameWorld _world;
        private readonly object _gate = new object();
        private readonly Dictionary<IPEndPoint, UdpPeer> _peers = new Dictionary<IPEndPoint, UdpPeer>();
        private UdpClient _socket;
        private Thread _receive, _pump;
        private volatile bool _running;

        public UdpGameService(int port, GameWorld world)
        {
            _port = port;
            _world = world;
        }

        public bool Start()
        {
            try
            {
                _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, _port));
            }
            catch (SocketException ex)
            {
                Log.Warn("UdpGame", $"UDP port {_port} unavailable: {ex.Message}");
                return false;
            }
            _running = true;
            _receive = new Thread(ReceiveLoop) { IsBackground = true, Name = "UdpGame" };
            _pump = new Thread(PumpLoop) { IsBackground = true, Name = "UdpGamePump" };
            _receive.Start();
            _pump.Start();
            return true;
        }

        public void Stop()
        {
            _running = false;
            List<UdpPeer> all;
            lock (_gate) all = _peers.Values.ToList();
            foreach (var p in all) Drop(p);
            try { _socket?.Close(); } catch { }
        }

        internal void SendRaw(byte[] datagram, IPEndPoint to)
        {
            try { _socket?.Send(datagram, datagram.Length, to); } catch { }
        }

        private void ReceiveLoop()
        {
            while (_running)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = _socket.Receive(ref from); }
                catch (SocketException) { if (!_running) return; continue; }
                catch (ObjectDisposedException) { return; }
                if (data.Length == 0) continue;

                if (!ReliableUdpPeer.IsFramed(data, data.Length))
                {
                    // A client knocks before it sends; knocking back tells it the path is open.
                    if (data.Length <= 64 && Encoding.ASCII.GetString(data).Trim() == Knock)
                        SendRaw(Encoding.ASCII.GetBytes(Knock), from);
                    continue;
                }

                UdpPeer peer;
                bool isNew = false;
                lock (_gate)
                {
                    if (!_peers.TryGetValue(from, out peer))
                    {
                        peer = new UdpPeer(this, new IPEndPoint(from.Address, from.Port));
                        _peers[peer.EndPoint] = peer;
                        isNew = true;
                    }
                }
                if (isNew) _world.OnOpen(peer);

                List<byte[]> delivered, acks;
                lock (peer.Gate)
                {
                    peer.LastHeardUtc = DateTime.UtcNow;
                    if (!peer.Reliability.TryUnframe(data, data.Length, out delivered, out acks)) continue;
                }
                foreach (var ack in acks) SendRaw(ack, peer.EndPoint);
                foreach (var message in delivered) _world.OnPacket(peer, message);
            }
        }

        private void PumpLoop()
        {
            while (_running)
            {
                Thread.Sleep(100);
                List<UdpPeer> all;
                lock (_gate) all = _peers.Values.ToList();
                foreach (var p in all)
                {
                    List<byte[]> again;
                    bool gone;
                    lock (p.Gate)
                    {
                        again = p.Reliability.CollectRetransmissions();
                        gone = p.Reliability.PeerIsGone || (DateTime.UtcNow - p.LastHeardUtc).TotalSeconds > IdleSeconds;
                    }
                    foreach (var seg in again) SendRaw(seg, p.EndPoint);
                    if (gone || p.Closed) Drop(p);
                }
            }
        }

        internal void Drop(UdpPeer p)
        {
            bool removed;
            lock (_gate) removed = _peers.Remove(p.EndPoint);
            if (removed)
            {
                p.Closed = true;
                _world.OnClose(p);
                Log.Info("UdpGame", $"{p.Remote} dropped");
            }
        }
    }

    /// <summary>One UDP client: its reliability state and endpoint.</summary>
    public sealed class UdpPeer : Peer
    {
        private readonly UdpGameService _service;
        internal readonly object Gate = new object();
        internal readonly ReliableUdpPeer Reliability = new ReliableUdpPeer();
        internal readonly IPEndPoint EndPoint;
        internal DateTime LastHeardUtc = DateTime.UtcNow;
        internal volatile bool Closed;

        public UdpPeer(UdpGameService service, IPEndPoint endPoint)
        {
            _service = service;
            EndPoint = endPoint;
            Remote = "udp:" + endPoint;
        }

        public override void Send(byte[] packet)
        {
            if (Closed || packet == null || packet.Length == 0) return;
            var channel = packet.Length < 3 ? UdpChannel.ReliableOrdered : ReliableUdpPeer.ChannelFor((NetMsgId)(ushort)(packet[1] | (packet[2] << 8)));
            byte[] framed;
            lock (Gate) framed = Reliability.Frame(packet, channel);
            _service.SendRaw(framed, EndPoint);
        }

        public override void Close()
        {
            // What is queued has already left (each Send goes straight out); the pump drops the peer.
            Closed = true;
        }
    }
}

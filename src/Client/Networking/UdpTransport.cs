/*
 * Carries client messages to one server over UDP, with a ReliableUdpPeer adding framing,
 * acknowledgements and retransmission. Connect resolves the address, opens or adopts a socket,
 * starts a background receive thread and sends a burst of knock datagrams. The receive thread
 * unframes server traffic and queues what it delivers, and Poll raises those messages as OnMessage
 * on the caller's thread. Poll must run regularly, because it also drives retransmission and
 * notices when the server stops acknowledging. The reliability state and the inbound queue are
 * shared between the two threads, each behind its own lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using VelteDor.Shared.Protocol;

using VelteDor.Shared.Protocol.Transport;
namespace VelteDor.Client.Networking
{

    public class UdpTransport : ITransport
    {

        const string PunchKnock = "ZGPUNCH";
        readonly ReliableUdpPeer _reliability = new ReliableUdpPeer();
        readonly object _reliabilityGate = new object();
        readonly Queue<byte[]> _inbound = new Queue<byte[]>();
        readonly object _inboundGate = new object();
        UdpClient _socket;
        IPEndPoint _server;
        Thread _receiveThread;
        volatile bool _running;
        /// <summary>
        /// Unscaled time at which Poll next runs its retransmission pass, so that pass runs at most
        /// once every 0.1 seconds.
        /// </summary>
        float _nextPumpAt;
        /// <summary>
        /// Set only after Connect has raised OnConnected, so Disconnect raises OnDisconnected once
        /// per successful Connect and never after a failed one.
        /// </summary>
        bool _connectedRaised;

        public event Action<byte[]> OnMessage;
        public event Action OnConnected;
        public event Action<string> OnDisconnected;

        public bool IsConnected { get { return _running && _socket != null; } }
        public string LastError { get; private set; } = string.Empty;
        public IPEndPoint PunchTarget { get; set; }

        /// <summary>
        /// Stores a socket already set up towards a host, so the next Connect to that same endpoint
        /// reuses it instead of binding a new one. The slots are static, so the next Connect on any
        /// instance consumes them.
        /// </summary>
        public static void HandOverIntroducedSocket(UdpClient socket, IPEndPoint host)
        {
            _introducedSocket = socket;
            _introducedHost = host;
        }
        static UdpClient _introducedSocket;
        static IPEndPoint _introducedHost;

        public void Connect(string url)
        {
            try
            {
                _server = ParseEndpoint(url);
            }
            catch (Exception ex)
            {
                LastError = "That is not a usable server address: " + ex.Message;
                OnDisconnected?.Invoke(LastError);
                return;
            }

            try
            {
                // Reuse needs an exact endpoint match; otherwise the handed-over socket is closed
                // and a new one is bound to an ephemeral port. In both cases the static slots are
                // cleared, so each handed-over socket is used at most once.
                if (_introducedSocket != null && _introducedHost != null
                    && _introducedHost.Equals(_server))
                {
                    _socket = _introducedSocket;
                    Debug.Log("[UdpTransport] Reusing the socket that was introduced to " + _server);
                }
                else
                {
                    if (_introducedSocket != null)
                    {
                        try { _introducedSocket.Close(); } catch { }
                    }
                    _socket = new UdpClient(0);
                }
                _introducedSocket = null;
                _introducedHost = null;
                // The 500 ms receive timeout makes the receive thread wake up regularly and see
                // _running turn false.
                _socket.Client.ReceiveTimeout = 500;

                lock (_reliabilityGate) _reliability.Reset();
                _running = true;
                _receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "UdpTransport" };
                _receiveThread.Start();

                Knock();

                Debug.Log($"[UdpTransport] Connecting straight to {_server}");
                // OnConnected fires right after the knocks without waiting for a reply. A server
                // that never answers shows up later through PeerIsGone in Poll.
                _connectedRaised = true;
                OnConnected?.Invoke();
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Debug.LogError("[UdpTransport] Could not open a socket: " + ex.Message);
                OnDisconnected?.Invoke(LastError);
            }
        }

        public void Disconnect()
        {
            _running = false;
            try { _socket?.Close(); } catch { }
            _socket = null;
            lock (_reliabilityGate) _reliability.Reset();
            if (_connectedRaised)
            {
                _connectedRaised = false;
                OnDisconnected?.Invoke(string.Empty);
            }
        }
        public void Send(byte[] data)
        {
            if (!IsConnected || data == null || data.Length == 0) return;
            try
            {
                byte[] framed;
                // Framing happens under the lock because the receive thread updates the same peer
                // state. A send error is logged and stored in LastError but does not disconnect.
                lock (_reliabilityGate) { framed = _reliability.Frame(data, ChannelFor(data)); }
                _socket.Send(framed, framed.Length, _server);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Debug.LogWarning("[UdpTransport] Send failed: " + ex.Message);
            }
        }

        public void Poll()
        {
            if (!_running) return;

            // The lock is released before each OnMessage call, so handlers run without holding
            // _inboundGate and the receive thread can keep enqueueing.
            while (true)
            {
                byte[] message;
                lock (_inboundGate)
                {
                    if (_inbound.Count == 0) break;
                    message = _inbound.Dequeue();
                }
                OnMessage?.Invoke(message);
            }

            if (Time.unscaledTime < _nextPumpAt) return;
            _nextPumpAt = Time.unscaledTime + 0.1f;

            List<byte[]> retransmits;
            bool peerGone;
            lock (_reliabilityGate)
            {
                retransmits = _reliability.CollectRetransmissions();
                peerGone = _reliability.PeerIsGone;
            }
            foreach (var seg in retransmits)
            {
                try { _socket?.Send(seg, seg.Length, _server); }
                catch { }
            }
            if (peerGone)
            {
                LastError = "The server stopped acknowledging messages.";
                Debug.LogWarning("[UdpTransport] " + LastError);
                Disconnect();
            }
        }

        void ReceiveLoop()
        {
            var anyone = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                byte[] datagram;
                try { datagram = _socket.Receive(ref anyone); }
                catch (SocketException ex)
                {

                    // Timeouts are the normal wake-up from the 500 ms limit, and ConnectionReset
                    // is skipped too rather than ending the loop. Any other error stops the thread
                    // and is recorded only if the transport is still meant to be running.
                    if (ex.SocketErrorCode == SocketError.TimedOut
                        || ex.SocketErrorCode == SocketError.ConnectionReset)
                        continue;
                    if (_running)
                    {
                        LastError = ex.Message;
                        Debug.LogWarning("[UdpTransport] Receive failed: " + ex.Message);
                    }
                    break;
                }
                catch (ObjectDisposedException) { break; }

                if (datagram == null || datagram.Length == 0) continue;

                // Short printable datagrams are handled as control text before the framing check,
                // so a knock reply is recognised from any sender.
                if (IsAsciiControl(datagram))
                {
                    HandleControl(Encoding.ASCII.GetString(datagram).Trim(), anyone);
                    continue;
                }

                if (!ReliableUdpPeer.IsFramed(datagram, datagram.Length)) continue;
                // Framed traffic is accepted only from the server endpoint.
                if (!anyone.Equals(_server)) continue;

                List<byte[]> delivered;
                List<byte[]> acks;
                lock (_reliabilityGate)
                {
                    if (!_reliability.TryUnframe(datagram, datagram.Length, out delivered, out acks))
                        continue;
                }
                foreach (var ack in acks)
                {
                    try { _socket.Send(ack, ack.Length, _server); } catch { }
                }
                if (delivered.Count == 0) continue;
                lock (_inboundGate)
                {
                    foreach (var message in delivered) _inbound.Enqueue(message);
                }
            }
        }

        void HandleControl(string text, IPEndPoint from)
        {

            if (text == PunchKnock)
            {
                Debug.Log($"[UdpTransport] {from} answered the knock - the path is open");
            }
        }
        /// <summary>
        /// Sends five copies of the knock to PunchTarget, or to the server when PunchTarget is
        /// unset, and ignores each individual send error.
        /// </summary>
        void Knock()
        {
            IPEndPoint target = PunchTarget ?? _server;
            byte[] knock = Encoding.ASCII.GetBytes(PunchKnock);
            for (int i = 0; i < 5; i++)
            {
                try { _socket.Send(knock, knock.Length, target); } catch { }
            }
        }
        /// <summary>
        /// The message id is read little-endian from bytes 1 and 2, so bytes 0x34 then 0x12 give id
        /// 0x1234, and ReliableUdpPeer picks that id's channel. A packet shorter than three bytes
        /// goes on ReliableOrdered.
        /// </summary>
        static UdpChannel ChannelFor(byte[] packet)
        {
            if (packet.Length < 3) return UdpChannel.ReliableOrdered;
            return ReliableUdpPeer.ChannelFor((NetMsgId)(ushort)(packet[1] | (packet[2] << 8)));
        }
        static bool IsAsciiControl(byte[] datagram)
        {
            if (datagram.Length == 0 || datagram.Length > 64) return false;
            foreach (byte b in datagram)
                if (b < 0x20 || b > 0x7E) return false;
            return true;
        }
        public static IPEndPoint ParseEndpoint(string url)
        {
            string raw = (url ?? string.Empty).Trim();
            if (raw.StartsWith("udp://", StringComparison.OrdinalIgnoreCase)) raw = raw.Substring(6);
            int slash = raw.IndexOf('/');
            if (slash >= 0) raw = raw.Substring(0, slash);

            int colon = raw.LastIndexOf(':');
            if (colon <= 0) throw new FormatException("A port is required, as host:port.");
            string host = raw.Substring(0, colon);
            string portText = raw.Substring(colon + 1);
            if (!int.TryParse(portText, out int port) || port <= 0 || port > 65535)
                throw new FormatException($"'{portText}' is not a port number.");

            if (IPAddress.TryParse(host, out var literal))
                return new IPEndPoint(literal, port);

            // A host name resolves to its first IPv4 address, and a lookup that returns only IPv6
            // addresses throws. Lookup errors raised by Dns propagate to the catch in Connect.
            foreach (var found in Dns.GetHostAddresses(host))
            {
                if (found.AddressFamily == AddressFamily.InterNetwork)
                    return new IPEndPoint(found, port);
            }
            throw new FormatException($"Could not look up '{host}'.");
        }
    }
}

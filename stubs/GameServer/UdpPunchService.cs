// Stand-in for the game's servers: the rendezvous UDP port ("JOIN code" answered with "PUNCH host:port").
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VelteDor.Stubs.GameServer
{
    /// <summary>Answers join-code introductions on the web port's UDP twin.</summary>
    public sealed class UdpPunchService
    {
        private readonly int _port;
        private readonly WebServices _web;
        private UdpClient _socket;
        private Thread _thread;
        private volatile bool _running;

        public UdpPunchService(int port, WebServices web)
        {
            _port = port;
            _web = web;
        }

        public void Start()
        {
            try
            {
                _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, _port));
            }
            catch (SocketException ex)
            {
                Log.Warn("UdpPunch", $"UDP port {_port} unavailable: {ex.Message}");
                return;
            }
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "UdpPunch" };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            try { _socket?.Close(); } catch { }
        }

        private void Loop()
        {
            while (_running)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = _socket.Receive(ref from); }
                catch { if (!_running) return; continue; }
                string text = Encoding.ASCII.GetString(data).Trim();
                if (!text.StartsWith("JOIN ", StringComparison.Ordinal)) continue;
                string code = text.Substring(5).Trim();
                string reply;
                var pub = _web.PublishedUdp();
                string host = _web.UdpHostEndpoint;
                if (pub == null || !string.Equals(Clean(pub.Value.code), Clean(code), StringComparison.OrdinalIgnoreCase))
                    reply = "ERR unknown code";
                else if (string.IsNullOrEmpty(host))
                    reply = "ERR host has no UDP endpoint";
                else
                    reply = "PUNCH " + host;
                byte[] bytes = Encoding.ASCII.GetBytes(reply);
                try { _socket.Send(bytes, bytes.Length, from); } catch { }
                Log.Info("UdpPunch", $"{from} JOIN {code} -> {reply}");
            }
        }

        private static string Clean(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "") if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }
    }
}

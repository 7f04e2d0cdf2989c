using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// A player joining a player-hosted server - opening a UDP socket and doing
    /// the rendezvous dance:
    /// 
    ///   - We send "JOIN CODE" to the rendezvous service, which looks the code up
    ///     and sends us the host's address (PUNCH) - everyone's router usually
    ///     refuses connections nobody asked for, so the very same socket we send
    ///     JOIN from is the one that listens out for the host's reply.
    ///   - We keep knocking at the host until it answers (ZGPUNCH) - the first
    ///     answer is the address to connect to.
    /// 
    /// The socket is handed on once the host has answered.
    /// </summary>
    public sealed class UdpPunchClient : IDisposable
    {
        private const string PunchKnock = "ZGPUNCH";

        // The service announces the host's addresses and we answer on all of
        // them straight away. Three seconds is how long we give the addresses
        // the chance to confirm themselves before settling on the first one:
        // every reply we send to an address that can't hear us may draw an ICMP
        // "port unreachable" back at the socket, which surfaces in the very
        // Receive() the waiting happens in - that must not kill the connect.
        private static readonly TimeSpan ConfirmationGrace = TimeSpan.FromSeconds(3.0);

        private UdpClient _socket;
        private readonly List<IPEndPoint> _candidates = new List<IPEndPoint>();
        private DateTime _candidatesAtUtc = DateTime.MinValue;
        private Thread _thread;
        private volatile bool _running;

        /// <summary>Where the host is - set once it has answered (or the grace period has run out).</summary>
        public IPEndPoint HostEndpoint { get; private set; }

        public bool HasHostEndpoint => HostEndpoint != null;

        /// <summary>The socket, ready to be handed on.</summary>
        public UdpClient Socket => _socket;

        /// <summary>
        /// Registers with the rendezvous service and starts looking for the host.
        /// False means the rendezvous service was never reached at all (give up on
        /// the whole thing); true means JOIN is on its way and HostEndpoint may
        /// well show up shortly - re-check later then.
        /// </summary>
        public bool Begin(string rendezvousHost, int rendezvousPort, string code, out string error)
        {
            error = string.Empty;
            try
            {
                IPAddress service = IPAddress.TryParse(rendezvousHost, out IPAddress literal)
                    ? literal
                    : ResolveFirstIpv4(rendezvousHost);
                if (service == null)
                {
                    error = $"Could not look up {rendezvousHost}";
                    return false;
                }
                var serviceEndpoint = new IPEndPoint(service, rendezvousPort);

                // Port 0 lets the OS pick a free local port; the same socket sends JOIN and
                // receives PUNCH, which keeps the router mapping that the host's reply must come
                // through.
                _socket = new UdpClient(0);
                // A 500 ms timeout wakes Listen regularly so it can re-knock, check the grace
                // period and notice _running going false.
                _socket.Client.ReceiveTimeout = 500;

                // The listener must run before the first JOIN goes out, so a fast PUNCH reply is
                // not missed.
                _running = true;
                _thread = new Thread(() => Listen(serviceEndpoint)) { IsBackground = true, Name = "UdpPunch" };
                _thread.Start();

                // A few JOINs, just in case the first one gets lost on the way out.
                byte[] join = Encoding.ASCII.GetBytes("JOIN " + code);
                for (int i = 0; i < 3; i++)
                {
                    _socket.Send(join, join.Length, serviceEndpoint);
                    Thread.Sleep(30);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // Clears the half-built socket; HostEndpoint is still null here, so Dispose closes
                // it.
                Dispose();
                return false;
            }
        }

        private void Listen(IPEndPoint serviceEndpoint)
        {
            var any = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                byte[] data;
                try
                {
                    // Receive overwrites any with the sender's address, which the PUNCH and knock
                    // checks below compare against.
                    data = _socket.Receive(ref any);
                }
                catch (SocketException ex)
                {
                    // A timeout, or an ICMP "port unreachable" bubbling back up
                    // (from a knock sent to an address that couldn't hear it):
                    // neither is a reason to give up on the introductions.
                    if (ex.SocketErrorCode == SocketError.TimedOut ||
                        ex.SocketErrorCode == SocketError.ConnectionReset) { RetryOrSettle(); continue; }
                    break; // the socket went away (we shut down)
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                // Every expected message is short, so anything empty or over 64 bytes is dropped
                // unparsed.
                if (data == null || data.Length == 0 || data.Length > 64) continue;
                string text;
                try { text = Encoding.ASCII.GetString(data).Trim(); }
                catch { continue; }

                if (text.StartsWith("PUNCH ", StringComparison.Ordinal))
                {
                    // Introductions only count when they come from the rendezvous service.
                    if (!serviceEndpoint.Equals(any)) continue;
                    string[] tokens = text.Substring(6).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A new introduction replaces earlier candidates and restarts the grace clock
                    // below.
                    _candidates.Clear();
                    foreach (string token in tokens)
                    {
                        if (TryParseEndpoint(token, out IPEndPoint host)) _candidates.Add(host);
                    }
                    if (_candidates.Count > 0)
                    {
                        _candidatesAtUtc = DateTime.UtcNow;
                        Debug.Log("[UdpPunch] Introduced to the host at " +
                            string.Join(" or ", _candidates.ConvertAll(c => c.ToString()).ToArray()));
                        // Start knocking at every candidate straight away.
                        foreach (IPEndPoint candidate in _candidates) Knock(candidate);
                    }
                }
                else if (text == PunchKnock)
                {
                    // A datagram from the host: lock its address in - but only
                    // from an address the rendezvous service introduced.
                    if (!IsCandidateAddress(any.Address)) continue;
                    // A later knock from a different port on a candidate address replaces the
                    // endpoint, so the most recent answer wins.
                    if (HostEndpoint == null || !HostEndpoint.Equals(any))
                    {
                        HostEndpoint = new IPEndPoint(any.Address, any.Port);
                        Debug.Log("[UdpPunch] The host answered from " + HostEndpoint
                            + " - using that");
                    }
                }
                else if (text.StartsWith("ERR", StringComparison.Ordinal))
                {
                    Debug.LogWarning("[UdpPunch] The rendezvous said: " + text);
                }
            }
        }

        /// <summary>
        /// A receive with no host in sight: knock again at every candidate, and
        /// once the grace period has passed, go with the first candidate anyway.
        /// </summary>
        private void RetryOrSettle()
        {
            // Nothing to do once a host is known or before any introduction has arrived.
            if (HostEndpoint != null || _candidates.Count == 0) return;
            foreach (IPEndPoint candidate in _candidates) Knock(candidate);
            if (DateTime.UtcNow - _candidatesAtUtc < ConfirmationGrace) return;
            // After the grace period the first announced candidate is used unconfirmed, so the
            // service's order decides the fallback.
            HostEndpoint = _candidates[0];
            Debug.LogWarning("[UdpPunch] No candidate answered in time; trying " + HostEndpoint
                + " anyway. If this is a server on your own network, join it from \"My Own Server\" instead.");
        }

        private bool IsCandidateAddress(IPAddress address)
        {
            foreach (IPEndPoint candidate in _candidates)
            {
                // Only the address is matched, not the port, since the host may answer from a
                // different port than the one announced.
                if (candidate.Address.Equals(address)) return true;
            }
            return false;
        }

        private void Knock(IPEndPoint host)
        {
            byte[] knock = Encoding.ASCII.GetBytes(PunchKnock);
            // Five copies per call cover loss; send failures such as unreachable addresses are
            // ignored so one bad candidate cannot stop the others.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    _socket.Send(knock, knock.Length, host);
                }
                catch
                {
                }
            }
        }

        private static IPAddress ResolveFirstIpv4(string host)
        {
            foreach (IPAddress address in Dns.GetHostAddresses(host))
            {
                // Only IPv4 is taken because the socket is created for IPv4; a host with only IPv6
                // addresses gives null.
                if (address.AddressFamily == AddressFamily.InterNetwork) return address;
            }
            return null;
        }

        private static bool TryParseEndpoint(string text, out IPEndPoint endpoint)
        {
            endpoint = null;
            // LastIndexOf splits at the final colon, so the address part must parse on its own; a
            // token without a colon, or one starting with it, is rejected.
            int colon = text.LastIndexOf(':');
            if (colon <= 0) return false;
            if (!IPAddress.TryParse(text.Substring(0, colon), out IPAddress address)) return false;
            // Port 0 and anything above 65535 are rejected, as is any non-numeric port.
            if (!int.TryParse(text.Substring(colon + 1), out int port) || port <= 0 || port > 65535) return false;
            endpoint = new IPEndPoint(address, port);
            return true;
        }

        public void Dispose()
        {
            // Stopping the loop first ensures the listener exits on its next timeout even when the
            // socket stays open.
            _running = false;
            // Without a host the socket is of no further use: close it.
            if (HostEndpoint == null)
            {
                try { _socket?.Close(); } catch { }
                _socket = null;
                return;
            }
            // Once the host has answered the socket is handed on and must stay
            // open; just give the listener a moment to notice it should stop.
            try { _thread?.Join(1500); } catch { }
        }
    }
}

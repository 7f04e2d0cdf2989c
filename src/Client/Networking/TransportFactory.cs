using System;
using UnityEngine;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Factory for creating network transports.
    /// Uses DotNetWebSocketTransport for WebSocket addresses, UdpTransport for
    /// direct player-hosted servers, and StubTransport when no network activity is wanted.
    /// </summary>
    public static class TransportFactory
    {
        /// <summary>
        /// Creates the WebSocket transport.
        /// </summary>
        /// <returns>A WebSocket transport instance.</returns>
        public static ITransport CreateTransport()
        {
            Debug.Log("[TransportFactory] Creating DotNetWebSocketTransport for Editor/Standalone");
            return new DotNetWebSocketTransport();
        }

        /// <summary>
        /// The transport a connection should use for its address: a direct
        /// player-hosted server ("udp://...") is reached over UDP, anything
        /// else keeps the WebSocket path.
        /// </summary>
        public static ITransport CreateTransport(string url)
        {
            if (!string.IsNullOrEmpty(url)
                && url.StartsWith("udp://", StringComparison.OrdinalIgnoreCase))
            {
                Debug.Log("[TransportFactory] Creating UdpTransport for a direct player-hosted server");
                return new UdpTransport();
            }
            return CreateTransport();
        }

        /// <summary>
        /// Creates a stub transport that does NOTHING to prevent any network operations.
        /// </summary>
        /// <returns>A stub transport instance that performs no network operations.</returns>
        public static ITransport CreateStubTransport()
        {
            // Meant for when network activity is unwanted; connects never succeed and sends are
            // dropped.
            Debug.LogWarning("[TransportFactory] Creating StubTransport - no network connectivity");
            return new StubTransport();
        }
    }
}

/*
 * Implements the transport interface with members that never open a connection or send anything:
 * each call only logs a warning, and the three events are declared but never raised here, so
 * subscribers receive no callbacks.
 */
using System;
using UnityEngine;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Stub transport that does NOTHING to prevent any network operations.
    /// </summary>
    public class StubTransport : ITransport
    {
        public event Action<byte[]> OnMessage;
        public event Action OnConnected;
        public event Action<string> OnDisconnected;

        /// <summary>
        /// Constant false, so any caller that checks connection state before sending sees this
        /// transport as permanently offline.
        /// </summary>
        public bool IsConnected => false;
        public string LastError => "Stub transport - no network connectivity";

        public void Connect(string url)
        {
            Debug.LogWarning($"[StubTransport] Connect called with URL: {url} - doing nothing");
        }

        public void Disconnect()
        {
            Debug.LogWarning("[StubTransport] Disconnect called - doing nothing");
        }

        public void Send(byte[] data)
        {
            Debug.LogWarning($"[StubTransport] Send called with {data.Length} bytes - doing nothing");
        }
    }
}

/*
 * Implements ITransport with WebSocket-named members, but nothing in the code here opens a
 * connection. Connect only logs, including an error saying the transport works only in WebGL
 * builds, so IsConnected stays false.
 */
using System;
using UnityEngine;

namespace VelteDor.Client.Networking
{

    public class WebGLWebSocketTransport : ITransport
    {

        bool _wasConnected = false;
        bool _connectFailureReported = false;
        public bool IsConnected { get; private set; } = false;
        public string LastError { get; private set; } = string.Empty;

        public event System.Action<byte[]> OnMessage;
        public event System.Action OnConnected;
        public event System.Action<string> OnDisconnected;

        byte[] _receiveBuffer = new byte[65536];  // 64KB max message
        const int MaxStreamMessagesPerPoll = 48;

        public void Connect(string url)
        {
            if (IsConnected)
            {
                Debug.LogWarning("[WebGLWebSocketTransport] Already connected");
                return;
            }

            Debug.Log("[WebGLWebSocketTransport] Connecting to " + url + "...");
            LastError = string.Empty;
            Debug.LogError("[WebGLWebSocketTransport] This transport only works in WebGL builds!");
        }

        /// <summary>
        /// OnDisconnected is raised only when IsConnected was true, so repeated calls report once.
        /// </summary>
        public void Disconnect()
        {
            if (!IsConnected)
                return;

            Debug.Log("[WebGLWebSocketTransport] Disconnecting...");
            IsConnected = false;
            OnDisconnected?.Invoke(string.Empty);
        }

        public void Send(byte[] data)
        {
            // Data sent while disconnected is dropped with a warning, not queued.
            if (!IsConnected)
            {
                Debug.LogWarning("[WebGLWebSocketTransport] Cannot send - not connected");
                return;
            }
        }

        public void Poll()
        {

        }
    }
}

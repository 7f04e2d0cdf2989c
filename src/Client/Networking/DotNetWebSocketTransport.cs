using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// WebSocket transport for Editor/Standalone over System.Net.WebSockets.ClientWebSocket.
    /// Connecting, receiving and sending run on background tasks; every event they cause is queued
    /// on UnityMainThreadDispatcher, which AuthManager and NetClient pump each frame, so handlers
    /// always run on the main thread.
    /// </summary>
    public class DotNetWebSocketTransport : ITransport
    {
        const int ReceiveBufferSize = 64 * 1024;
        const int CloseTimeoutMs = 2000;

        ClientWebSocket _socket;
        /// <summary>
        /// One source per Connect. It also marks the current session: callbacks from a socket whose
        /// source is no longer current are dropped, so a stale socket cannot reach the handlers.
        /// </summary>
        volatile CancellationTokenSource _cts;
        /// <summary>
        /// ClientWebSocket allows one send at a time, so sends are chained in call order.
        /// </summary>
        Task _sendChain = Task.CompletedTask;
        readonly object _sendGate = new object();
        volatile bool _connected;
        long _lastSocketReceiveTicks = DateTime.MinValue.Ticks;

        public event Action<byte[]> OnMessage;
        public event Action OnConnected;
        public event Action<string> OnDisconnected;

        public bool IsConnected => _connected;
        public string LastError { get; private set; } = string.Empty;

        /// <summary>
        /// UTC time of the last frame read from the socket, stamped on the receive thread before the
        /// message waits in the main-thread queue.
        /// </summary>
        public DateTime LastSocketReceiveUtc => new DateTime(Interlocked.Read(ref _lastSocketReceiveTicks), DateTimeKind.Utc);

        public void Connect(string url)
        {
            if (_socket != null && (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.Connecting))
            {
                Debug.LogWarning("[DotNetWebSocketTransport] Already connected");
                return;
            }
            DropSocket();

            Debug.Log("[DotNetWebSocketTransport] Connecting to " + url + "...");
            LastError = string.Empty;
            Uri uri;
            try
            {
                uri = new Uri(url);
            }
            catch (Exception ex)
            {
                Fail(null, "That is not a usable server address: " + ex.Message);
                return;
            }

            var socket = new ClientWebSocket();
            var cts = new CancellationTokenSource();
            _socket = socket;
            _cts = cts;
            lock (_sendGate) _sendChain = Task.CompletedTask;
            Task.Run(() => RunAsync(socket, uri, cts));
        }

        public void Disconnect()
        {
            var socket = _socket;
            var cts = _cts;
            bool wasConnected = _connected;
            _socket = null;
            _cts = null;
            _connected = false;
            if (socket == null) return;

            Debug.Log("[DotNetWebSocketTransport] Disconnecting...");
            // The close handshake runs in the background; the token is cancelled afterwards, which
            // also ends a connect or receive still in flight.
            Task.Run(async () =>
            {
                try
                {
                    if (socket.State == WebSocketState.Open)
                    {
                        using (var timeout = new CancellationTokenSource(CloseTimeoutMs))
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token);
                    }
                }
                catch { }
                cts.Cancel();
                socket.Dispose();
            });

            // Called on the main thread, so the event is raised here, once, and only after a
            // connection was reported.
            if (wasConnected)
                OnDisconnected?.Invoke(string.Empty);
        }

        public void Send(byte[] data)
        {
            var socket = _socket;
            var cts = _cts;
            if (!_connected || socket == null || cts == null)
            {
                Debug.LogWarning("[DotNetWebSocketTransport] Cannot send - not connected");
                return;
            }
            lock (_sendGate)
            {
                _sendChain = _sendChain.ContinueWith(async _ =>
                {
                    try
                    {
                        await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, cts.Token);
                    }
                    catch (Exception ex)
                    {
                        if (cts.IsCancellationRequested) return;
                        LastError = ex.Message;
                        Debug.LogWarning("[DotNetWebSocketTransport] Send failed: " + ex.Message);
                    }
                }, TaskScheduler.Default).Unwrap();
            }
        }

        async Task RunAsync(ClientWebSocket socket, Uri uri, CancellationTokenSource cts)
        {
            try
            {
                await socket.ConnectAsync(uri, cts.Token);
            }
            catch (Exception ex)
            {
                if (!cts.IsCancellationRequested)
                    Fail(cts, ex.InnerException != null ? ex.Message + " (" + ex.InnerException.Message + ")" : ex.Message);
                return;
            }
            if (cts != _cts) return;

            _connected = true;
            UnityMainThreadDispatcher.Enqueue(() =>
            {
                if (cts != _cts) return;
                Debug.Log("[DotNetWebSocketTransport] Connected to " + uri);
                OnConnected?.Invoke();
            });

            var buffer = new byte[ReceiveBufferSize];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                    Stamp();
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (cts != _cts) return;
                        string reason = string.IsNullOrEmpty(socket.CloseStatusDescription)
                            ? "Connection closed by server (" + socket.CloseStatus + ")"
                            : socket.CloseStatusDescription;
                        Fail(cts, reason);
                        try
                        {
                            using (var timeout = new CancellationTokenSource(CloseTimeoutMs))
                                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token);
                        }
                        catch { }
                        return;
                    }

                    // A message may arrive in several frames; it is passed on only once whole.
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;

                    byte[] data = message.ToArray();
                    message.SetLength(0);
                    if (result.MessageType != WebSocketMessageType.Binary)
                    {
                        Debug.LogWarning($"[DotNetWebSocketTransport] Ignoring a {data.Length}-byte text message");
                        continue;
                    }
                    UnityMainThreadDispatcher.Enqueue(() =>
                    {
                        if (cts == _cts) OnMessage?.Invoke(data);
                    });
                }
            }
            catch (Exception ex)
            {
                if (!cts.IsCancellationRequested)
                    Fail(cts, ex.Message);
            }
        }

        /// <summary>
        /// Records a failure of the current session and queues OnDisconnected with its text. A null
        /// session means the failure happened before any socket was made.
        /// </summary>
        void Fail(CancellationTokenSource cts, string error)
        {
            if (cts != null && cts != _cts) return;
            _connected = false;
            LastError = error;
            Debug.LogWarning("[DotNetWebSocketTransport] " + error);
            UnityMainThreadDispatcher.Enqueue(() =>
            {
                if (cts == _cts) OnDisconnected?.Invoke(error);
            });
        }

        /// <summary>
        /// Ends an earlier socket that is no longer open (it failed or the server closed it) before a
        /// new Connect replaces it.
        /// </summary>
        void DropSocket()
        {
            var socket = _socket;
            var cts = _cts;
            _socket = null;
            _cts = null;
            _connected = false;
            cts?.Cancel();
            socket?.Dispose();
        }

        void Stamp()
        {
            Interlocked.Exchange(ref _lastSocketReceiveTicks, DateTime.UtcNow.Ticks);
        }
    }
}

// Stand-in for the game's servers: one connected client socket with an ordered send queue.
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace VelteDor.Stubs.GameServer
{
    /// <summary>One connected client, whatever carries its packets; Send may be called from any thread.</summary>
    public abstract class Peer
    {
        private static int _nextId;

        public int Id { get; } = Interlocked.Increment(ref _nextId);
        public string Remote { get; protected set; }

        /// <summary>Whatever the owning service attaches (the game session).</summary>
        public object Tag { get; set; }

        /// <summary>Queues one packet; packets leave in the order they were queued.</summary>
        public abstract void Send(byte[] packet);

        /// <summary>Ends the connection once what is queued has left.</summary>
        public abstract void Close();
    }

    /// <summary>A WebSocket client: binary messages, one packet each.</summary>
    public sealed class WebSocketPeer : Peer
    {
        private readonly WebSocket _socket;
        private readonly Channel<byte[]> _outbox = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public bool IsOpen => _socket.State == WebSocketState.Open && !_cts.IsCancellationRequested;

        public WebSocketPeer(WebSocket socket, string remote)
        {
            _socket = socket;
            Remote = remote;
        }

        public override void Send(byte[] packet)
        {
            if (packet != null && !_cts.IsCancellationRequested)
                _outbox.Writer.TryWrite(packet);
        }

        public override void Close()
        {
            _outbox.Writer.TryComplete();
        }

        /// <summary>Runs the receive and send loops until the socket closes; onPacket gets each binary message.</summary>
        public async Task RunAsync(Action<byte[]> onPacket, CancellationToken stopping)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping, _cts.Token);
            var sender = Task.Run(() => SendLoop(linked.Token));
            var buffer = new byte[64 * 1024];
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    using var ms = new System.IO.MemoryStream();
                    WebSocketReceiveResult res;
                    do
                    {
                        res = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), linked.Token);
                        if (res.MessageType == WebSocketMessageType.Close) break;
                        ms.Write(buffer, 0, res.Count);
                    } while (!res.EndOfMessage);
                    if (res.MessageType == WebSocketMessageType.Close) break;
                    if (res.MessageType != WebSocketMessageType.Binary) continue;
                    try { onPacket(ms.ToArray()); }
                    catch (Exception ex) { Log.Warn("Peer", $"#{Id} handler failed: {ex}"); }
                }
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
            finally
            {
                _outbox.Writer.TryComplete();
                try { await sender; } catch { }
                _cts.Cancel();
                try
                {
                    if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                }
                catch { }
            }
        }

        private async Task SendLoop(CancellationToken token)
        {
            try
            {
                while (await _outbox.Reader.WaitToReadAsync(token))
                {
                    while (_outbox.Reader.TryRead(out var packet))
                    {
                        if (_socket.State != WebSocketState.Open) return;
                        await _socket.SendAsync(new ArraySegment<byte>(packet), WebSocketMessageType.Binary, true, token);
                    }
                }
                // The outbox was completed by Close(): end the socket once everything queued has left.
                if (_socket.State == WebSocketState.Open)
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by server", CancellationToken.None);
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
        }
    }
}

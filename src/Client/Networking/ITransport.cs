/*
 * Contract for a byte-message connection: connect to a URL, send raw bytes, and receive messages
 * plus connect and disconnect events.
 */
namespace VelteDor.Client.Networking
{
    public interface ITransport
    {
        void Connect(string url);
        void Disconnect();
        void Send(byte[] data);
        event System.Action<byte[]> OnMessage;
        event System.Action OnConnected;
        event System.Action<string> OnDisconnected;
        bool IsConnected { get; }
        string LastError { get; }
    }
}

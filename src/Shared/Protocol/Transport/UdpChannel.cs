/*
 * Numbers the two UDP delivery channels: unreliable and reliable ordered.
 */
using System.Net.Sockets;

namespace VelteDor.Shared.Protocol.Transport
{
    public enum UdpChannel : int
    {
        Unreliable = 0,
        ReliableOrdered = 1
    }
}

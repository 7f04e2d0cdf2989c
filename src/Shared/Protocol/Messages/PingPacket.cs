/*
 * A single long timestamp is the whole ping body.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class PingPacket
    {
        [Key(0)]
        public long Timestamp { get; set; }
    }
}

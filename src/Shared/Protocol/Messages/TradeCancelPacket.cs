/*
 * Wire message naming the trade session to cancel.
 */
using System;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class TradeCancelPacket
    {
        [Key(0)]
        public Guid SessionId { get; set; }
    }
}

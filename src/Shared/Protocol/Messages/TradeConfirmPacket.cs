/*
 * Wire message confirming a trade session, carrying a request id alongside the session id.
 */
using System;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class TradeConfirmPacket
    {
        [Key(0)]
        public Guid SessionId { get; set; }

        [Key(1)]
        public Guid RequestId { get; set; }
    }
}

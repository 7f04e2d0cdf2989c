/*
 * Wire message that adds or removes one item stack, named by StackId, in a trade session's offer,
 * with Add choosing which.
 */
using System;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class TradeOfferUpdatePacket
    {
        [Key(0)]
        public Guid SessionId { get; set; }

        [Key(1)]
        public string StackId { get; set; } = string.Empty;

        [Key(2)]
        public bool Add { get; set; }

        [Key(3)]
        public Guid RequestId { get; set; }
    }
}

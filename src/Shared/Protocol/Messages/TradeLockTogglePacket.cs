/*
 * Carries the wanted lock state for a trade session as an explicit value rather than a flip.
 */
using System;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class TradeLockTogglePacket
    {
        [Key(0)]
        public Guid SessionId { get; set; }

        [Key(1)]
        public bool Locked { get; set; }
    }
}

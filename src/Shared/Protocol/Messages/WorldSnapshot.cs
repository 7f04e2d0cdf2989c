/*
 * Wire message carrying the server tick, server time in milliseconds, a sequence number and entity
 * states, plus projectile display settings.
 */
using System;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class WorldSnapshot
    {
        [Key(0)]
        public int ServerTick { get; set; }

        [Key(1)]
        public long ServerTimeMsUtc { get; set; }

        /// <summary>
        /// Defaults to an empty array rather than null.
        /// </summary>
        [Key(2)]
        public EntityState[] Entities { get; set; } = Array.Empty<EntityState>();

        [Key(3)]
        public int SequenceNumber { get; set; }

        [Key(4)]
        public bool LiteProjectiles { get; set; }

        /// <summary>
        /// The defaults of 1 here and 200 below apply when the sender constructs the object.
        /// </summary>
        [Key(5)]
        public byte LiteMaxShots { get; set; } = 1;

        [Key(6)]
        public ushort VisibleBoltCap { get; set; } = 200;
    }
}

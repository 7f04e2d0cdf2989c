/*
 * Defines one fixed-layout MessagePack record for a server event: a Type tag, the server tick and
 * player id, plus two ints, a vector and a string as payload.
 */
using System;
using MessagePack;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>Server-authored discrete fact delivered reliably.</summary>
    [MessagePackObject]
    public class ReliableEvent
    {
        [Key(0)] public ReliableEventType Type { get; set; }
        [Key(1)] public int ServerTick { get; set; }
        [Key(2)] public int PlayerId { get; set; }
        [Key(3)] public int IntA { get; set; }
        [Key(4)] public int IntB { get; set; }
        [Key(5)] public Vec3f VecA { get; set; }
        /// <summary>
        /// StrA has no initializer, unlike most strings in these messages, so a newly built event
        /// holds null here until it is set.
        /// </summary>
        [Key(6)] public string StrA { get; set; }
    }
}

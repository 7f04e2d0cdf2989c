/*
 * Defines an inventory request carrying only a Guid id, and an empty rocket-magazine request with
 * no fields.
 */
using System;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class RequestInventoryPacket
    {
        [Key(0)] public Guid RequestId { get; set; }
    }

    [MessagePackObject]
    public class RequestRocketMagazines { }
}

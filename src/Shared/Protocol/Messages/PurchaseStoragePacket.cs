/*
 * Carries a request to buy a storage box under a chosen BoxName at a service provider, with a Guid
 * RequestId that lets the sender tell its requests apart.
 */
using System;
using MessagePack;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Inventory;
using VelteDor.Shared.Protocol;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class PurchaseStoragePacket
    {
        [Key(0)] public string BoxName { get; set; } = string.Empty;
        [Key(1)] public Guid RequestId { get; set; }
        [Key(2)] public string ServiceProviderId { get; set; } = string.Empty;
    }
}

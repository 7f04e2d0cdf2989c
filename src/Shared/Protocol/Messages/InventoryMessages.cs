using System;
using System.Collections.Generic;
using MessagePack;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Server → client: the player's whole inventory, with each storage's name, provider, capacity
    /// and used volume, and which storage is the active ship's cargo.
    /// </summary>
    [MessagePackObject]
    public class InventoryPacket
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public List<ItemInstance> Items { get; set; } = new List<ItemInstance>();
        [Key(2)] public long ServerTimeMsUtc { get; set; }
        [Key(3)] public Dictionary<string, string> StorageNames { get; set; }
        [Key(4)] public Dictionary<string, string> StorageProviders { get; set; }
        [Key(5)] public string DefaultStorageId { get; set; }
        [Key(6)] public Dictionary<string, float> StorageCapacities { get; set; }
        [Key(7)] public Dictionary<string, float> StorageUsedVolumes { get; set; }
        [Key(8)] public int ActiveShipSlotId { get; set; }
        [Key(9)] public string ActiveShipCargoStorageId { get; set; }
        [Key(10)] public Dictionary<string, int> StorageShipSlotIds { get; set; }
    }

    /// <summary>
    /// Client → server request for the storage id of a ship slot.
    /// </summary>
    [MessagePackObject]
    public class RequestStorageId
    {
        [Key(0)] public int SlotIndex { get; set; }
        [Key(1)] public long ClientTimeMsUtc { get; set; }
    }

    /// <summary>
    /// Server → client answer to RequestStorageId.
    /// </summary>
    [MessagePackObject]
    public class StorageIdAssigned
    {
        [Key(0)] public int SlotIndex { get; set; }
        [Key(1)] public string StorageId { get; set; }
        [Key(2)] public long ServerTimeMsUtc { get; set; }
    }

    /// <summary>
    /// Client → server: move an item (or Units of its stack) to another storage.
    /// </summary>
    [MessagePackObject]
    public class InventoryMovePacket
    {
        [Key(0)] public string ItemInstanceId { get; set; }
        [Key(1)] public string TargetStorageId { get; set; }
        [Key(2)] public string SourceStorageId { get; set; }
        [Key(3)] public Guid RequestId { get; set; }
        [Key(4)] public int Units { get; set; }
    }
}

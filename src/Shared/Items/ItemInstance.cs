using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Items
{
    /// <summary>
    /// One stack of an item in a storage. CustomData carries per-instance values (e.g. blueprint DNA).
    /// </summary>
    [MessagePackObject]
    public class ItemInstance
    {
        [Key(0)] public string InstanceId { get; set; }
        [Key(1)] public int DefinitionId { get; set; }
        [Key(2)] public int Quantity { get; set; }
        [Key(3)] public Dictionary<string, string> CustomData { get; set; } = new Dictionary<string, string>();
        [Key(4)] public string StorageId { get; set; }
        [Key(5)] public int SlotIndex { get; set; }
        [Key(6)] public string MetaTag { get; set; }
    }
}

/*
 * Defines the MessagePack request and response pairs for reading a loot box's contents and for
 * taking items from it. Each pair is tied by a uint RequestId and the box's entity id. The stack
 * arrays in the responses have no initializer, so they are null unless the sender fills them.
 */
using MessagePack;
using VelteDor.Shared.DropDestruction;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Client → server: take everything (LootAll) or one stack (DefinitionId at StackIndex) from a loot box.
    /// </summary>
    [MessagePackObject]
    public class LootBoxInteractRequest
    {
        [Key(0)] public uint RequestId { get; set; }
        [Key(1)] public int LootBoxEntityId { get; set; }
        [Key(2)] public bool LootAll { get; set; }
        [Key(3)] public int DefinitionId { get; set; }
        /// <summary>
        /// DefinitionId and StackIndex are serialized even when LootAll is true; they then carry
        /// whatever values, zero by default, the client left in them.
        /// </summary>
        [Key(4)] public int StackIndex { get; set; }
    }

    [MessagePackObject]
    public class LootBoxInteractResponse
    {
        [Key(0)] public uint RequestId { get; set; }
        [Key(1)] public bool Success { get; set; }
        [Key(2)] public string Error { get; set; }
        [Key(3)] public int LootBoxEntityId { get; set; }
        /// <summary>
        /// LootedStacks and RemainingStacks are separate arrays, so one response holds both what
        /// was taken and what stays in the box.
        /// </summary>
        [Key(4)] public LootItemStack[] LootedStacks { get; set; }
        [Key(5)] public LootItemStack[] RemainingStacks { get; set; }
    }

    [MessagePackObject]
    public class LootBoxContentsGetRequest
    {
        [Key(0)] public uint RequestId { get; set; }
        [Key(1)] public int LootBoxEntityId { get; set; }
    }

    [MessagePackObject]
    public class LootBoxContentsGetResponse
    {
        [Key(0)] public uint RequestId { get; set; }
        [Key(1)] public bool Success { get; set; }
        [Key(2)] public string Error { get; set; }
        [Key(3)] public int LootBoxEntityId { get; set; }
        [Key(4)] public LootItemStack[] Contents { get; set; }
    }
}

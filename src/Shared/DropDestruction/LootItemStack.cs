using MessagePack;

namespace VelteDor.Shared.DropDestruction
{
    /// <summary>
    /// One stack of items. <see cref="DefinitionId"/> references the item catalog row.
    /// <see cref="Units"/> is the quantity of that item.
    /// </summary>
    [MessagePackObject]
    public class LootItemStack
    {
        /// <summary>
        /// MessagePack keys are positional; changing or reusing a key number breaks compatibility
        /// with already serialized stacks.
        /// </summary>
        [Key(0)]
        public int DefinitionId { get; set; }

        [Key(1)]
        public int Units { get; set; }

        /// <summary>
        /// Per-instance freeform attribute tag carried with the stack. Empty by default.
        /// </summary>
        [Key(2)]
        public string MetaTag { get; set; } = string.Empty;

        /// <summary>
        /// Optional custom payload carried with the stack. Empty by default.
        /// </summary>
        [Key(3)]
        public string CustomData { get; set; } = string.Empty;
    }
}

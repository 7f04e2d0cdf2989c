using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Implemented by containers that want to accept items dropped into them
    /// (e.g. storage box modules).
    /// </summary>
    public interface IItemDropTarget
    {
        /// <summary>The storage_id this container accepts items into.</summary>
        string StorageId { get; }

        /// <summary>Returns whether this container would accept `item` right now.</summary>
        bool CanAcceptItem(ItemInstance item);

        /// <summary>Called when an item is dropped onto this container.</summary>
        void OnItemDropped(ItemInstance item);
    }
}

/*
 * Defines a request to rename a storage, identified by its StorageId string, to NewName.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class StorageRenameRequestPacket
    {
        [Key(0)] public string StorageId { get; set; } = string.Empty;
        [Key(1)] public string NewName { get; set; } = string.Empty;
    }
}

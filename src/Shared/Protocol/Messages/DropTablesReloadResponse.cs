using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Server → client answer to DropTablesReloadRequest, matched by RequestId.
    /// </summary>
    [MessagePackObject]
    public class DropTablesReloadResponse
    {
        [Key(0)] public uint RequestId { get; set; }
        [Key(1)] public bool Success { get; set; }
        [Key(2)] public string Error { get; set; }
    }
}

using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// GM-only request to re-read all drop-table JSON files from disk without restarting the server.
    /// </summary>
    [MessagePackObject]
    public class DropTablesReloadRequest
    {
        /// <summary>
        /// This RequestId is a uint, unlike the string RequestIds in other requests.
        /// </summary>
        [Key(0)] public uint RequestId { get; set; }
    }
}

using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>Client → server: restore current structure to max.</summary>
    [MessagePackObject]
    public class RepairRequestPacket
    {
        /// <summary>Service provider id used for server-side validation.</summary>
        [Key(0)] public string ServiceProviderId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Server → client reply to RepairRequestPacket.
    /// </summary>
    [MessagePackObject]
    public class RepairResponsePacket
    {
        [Key(0)] public bool Success { get; set; }
        /// <summary>
        /// Defaults to empty, so callers cannot tell success from the text alone; check Success.
        /// </summary>
        [Key(1)] public string Error { get; set; } = string.Empty;
    }
}

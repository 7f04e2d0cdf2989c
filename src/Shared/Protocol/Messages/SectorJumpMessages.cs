using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Client → server. Player wants to jump to another sector through a Gateway.
    /// </summary>
    [MessagePackObject]
    public class SectorJumpRequest
    {
        /// <summary>
        /// Sent by the client, so it names the requester but does not prove its identity.
        /// </summary>
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public int TargetSectorId { get; set; }
        /// <summary>
        /// Client clock in Unix milliseconds, which may differ from the server clock.
        /// </summary>
        [Key(2)] public long ClientTimeMsUtc { get; set; }
    }

    /// <summary>
    /// Server → client. Jump confirmed, with the destination sector and the spawn pose.
    /// </summary>
    [MessagePackObject]
    public class SectorJumpAck
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public int NewSectorId { get; set; }
        /// <summary>
        /// Seed for the destination sector's generated content, so both sides build the same
        /// layout.
        /// </summary>
        [Key(2)] public int NewSectorSeed { get; set; }
        [Key(3)] public Vec3f SpawnPosition { get; set; }
        [Key(4)] public Quatf SpawnRotation { get; set; }
        /// <summary>
        /// Together with ServerTick, lets the client align its clock and tick counter at arrival.
        /// </summary>
        [Key(5)] public long ServerTimeMsUtc { get; set; }
        [Key(6)] public int ServerTick { get; set; }
    }
}

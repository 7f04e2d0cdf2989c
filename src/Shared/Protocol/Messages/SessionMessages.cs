using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Client → server keep-alive; the server echoes Seq and ClientTimeMsUtc in a Pong.
    /// </summary>
    [MessagePackObject]
    public class Ping
    {
        [Key(0)] public int Seq { get; set; }
        [Key(1)] public long ClientTimeMsUtc { get; set; }
    }

    /// <summary>
    /// Server → client answer to a Ping, with the server clock added.
    /// </summary>
    [MessagePackObject]
    public class Pong
    {
        [Key(0)] public int Seq { get; set; }
        [Key(1)] public long ClientTimeMsUtc { get; set; }
        [Key(2)] public long ServerTimeMsUtc { get; set; }
    }

    /// <summary>
    /// One player input command: movement axes, look angles, buttons and the predicted pose.
    /// </summary>
    [MessagePackObject]
    public class InputCmd
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public int CmdId { get; set; }
        [Key(2)] public int ClientTick { get; set; }
        [Key(3)] public float MoveX { get; set; }
        [Key(4)] public float MoveY { get; set; }
        [Key(5)] public float Yaw { get; set; }
        [Key(6)] public float Pitch { get; set; }
        [Key(7)] public InputButtons Buttons { get; set; }
        [Key(8)] public Vec3f Position { get; set; }
        [Key(9)] public Quatf Rotation { get; set; }
    }

    /// <summary>
    /// Server → client result of a console command.
    /// </summary>
    [MessagePackObject]
    public class ConsoleResponsePacket
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string Message { get; set; }
    }

    /// <summary>
    /// Client → server request for the item definitions; ClientHash names the client's cached set.
    /// </summary>
    [MessagePackObject]
    public class RequestItemDefinitions
    {
        [Key(0)] public string ClientHash { get; set; }
    }

    /// <summary>
    /// Server → client: the player's ship was destroyed; it can be rebuilt at the named station.
    /// </summary>
    [MessagePackObject]
    public class PlayerDestructionEvent
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public string StationName { get; set; }
        [Key(2)] public string ServiceProviderId { get; set; }
    }

    /// <summary>
    /// Client → server request to rebuild the destroyed ship.
    /// </summary>
    [MessagePackObject]
    public class PlayerReconstructRequest
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public uint RequestId { get; set; }
    }

    /// <summary>
    /// Server → client: the ship was rebuilt at a station, with its spawn pose and fresh vitals.
    /// </summary>
    [MessagePackObject]
    public class PlayerReconstructAck
    {
        [Key(0)] public int PlayerId { get; set; }
        [Key(1)] public uint RequestId { get; set; }
        [Key(2)] public int SectorId { get; set; }
        [Key(3)] public Vec3f SpawnPosition { get; set; }
        [Key(4)] public Quatf SpawnRotation { get; set; }
        [Key(5)] public string StationName { get; set; }
        [Key(6)] public string ServiceProviderId { get; set; }
        [Key(7)] public float StructureCurrent { get; set; }
        [Key(8)] public float StructureMax { get; set; }
        [Key(9)] public float ShieldCurrent { get; set; }
        [Key(10)] public float ShieldMax { get; set; }
        [Key(11)] public float EnergyCurrentMj { get; set; }
        [Key(12)] public float EnergyCapacityMj { get; set; }
    }
}

using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Fields use integer MessagePack keys. Key 10 is not used here, so a new field must not reuse
    /// a number a peer may still read with another type.
    /// </summary>
    [MessagePackObject]
    public class ConnectAccept
    {
        /// <summary>
        /// Both sides must agree on key numbers and types. The version is sent so a mismatch can be
        /// caught before other fields are read.
        /// </summary>
        [Key(0)] public int ProtocolVersion { get; set; }
        [Key(1)] public int PlayerId { get; set; }
        /// <summary>
        /// These defaults apply only when the sender leaves the values unset. A server at 30 Hz
        /// ticks that snapshots at 15 Hz sends one snapshot every two ticks.
        /// </summary>
        [Key(2)] public int ServerTickRateHz { get; set; } = 30;
        [Key(3)] public int SnapshotRateHz { get; set; } = 15;
        [Key(4)] public int SectorId { get; set; }
        [Key(5)] public int SectorSeed { get; set; }
        [Key(6)] public long ServerTimeMsUtc { get; set; }
        [Key(7)] public int ServerTickAtSend { get; set; }
        [Key(8)] public Vec3f SpawnPosition { get; set; }
        [Key(9)] public Quatf SpawnRotation { get; set; }
        /// <summary>CasperDNA payload (same v1 text as on-disk ships.cargo_data).</summary>
        [Key(11)] public string ShipVisualDNA { get; set; } = string.Empty;
        /// <summary>Fitted-ship mass and thrust for predict/reconcile (client uses for builtin on gDNA path too).</summary>
        [Key(12)] public ShipStatsSnapshot ShipStats { get; set; }
        /// <summary>
        /// 0 = normal: sectors stream as usual, no network suppression.
        /// 1 = LiveDesigner / shipyard: no NPC or player ships from the server for this connection;
        /// asteroids/resources/stations still OK. No combat or ammo UI.
        /// </summary>
        [Key(13)] public int SessionRole { get; set; }
    }
}

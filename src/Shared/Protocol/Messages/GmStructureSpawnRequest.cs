using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Client -> server: GM (or cheat) asks to spawn an authored structure (station prefab).
    /// Optional resistances/timers match the Structure inspector fields.
    /// DropTableId wires loot through the server's DropTableRegistry (validated);
    /// empty is back-compatible with older packets.
    /// </summary>
    [MessagePackObject]
    public class GmStructureSpawnRequest
    {
        /// <summary>
        /// PrefabName picks which authored structure to spawn. All other fields tune that instance.
        /// </summary>
        [Key(0)] public string PrefabName { get; set; } = string.Empty;
        [Key(1)] public Vec3f Position { get; set; }
        [Key(2)] public float StructureHp { get; set; }
        [Key(3)] public float ShieldHp { get; set; }
        [Key(4)] public float ResistancePem { get; set; }
        [Key(5)] public float ResistanceKinetic { get; set; }
        [Key(6)] public float ResistanceHeat { get; set; }
        /// <summary>
        /// Despawn and respawn delays are in seconds, unlike the millisecond timestamps used in
        /// other messages.
        /// </summary>
        [Key(7)] public float DespawnTimeSeconds { get; set; }
        [Key(8)] public bool RespawnOnDestroy { get; set; }
        [Key(9)] public float RespawnDelaySeconds { get; set; }
        /// <summary>
        /// An empty string is the default, so older senders that leave this field out still
        /// deserialize.
        /// </summary>
        [Key(10)] public string DropTableId { get; set; } = string.Empty;
    }
}

/*
 * Defines a spawn-trigger request carrying the trigger id and the player's position. It also
 * defines a response that carries a trigger id, a success flag or error text, an active-until time
 * in UTC milliseconds and a spawned entity id.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>Client → Server on player collider enter (debug region).</summary>
    [MessagePackObject]
    public class SpawnTriggerFiredRequest
    {
        [Key(0)] public string TriggerId { get; set; } = string.Empty;
        /// <summary>Player world position.</summary>
        [Key(1)] public Vec3f PlayerPosition { get; set; }
    }

    /// <summary>Server → Client acknowledgment.</summary>
    [MessagePackObject]
    public class SpawnTriggerFiredResponse
    {
        [Key(0)] public bool Success { get; set; }
        [Key(1)] public string TriggerId { get; set; } = string.Empty;
        [Key(2)] public string Error { get; set; } = string.Empty;
        [Key(3)] public long ActiveUntilUtcMs { get; set; }
        /// <summary>
        /// An int with no default, so it stays 0 when nothing is set.
        /// </summary>
        [Key(4)] public int SpawnedEntityId { get; set; }
    }
}

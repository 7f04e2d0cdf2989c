/*
 * Holds two messages: one announces a spawned asteroid with its expiry time, the other removes an
 * asteroid by id.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class DynamicAsteroidSpawned
    {
        [Key(0)] public AsteroidData Asteroid { get; set; }
        [Key(1)] public long ExpiresUtcMs { get; set; }
    }

    [MessagePackObject]
    public class DynamicAsteroidRemoved
    {
        [Key(0)] public int AsteroidId { get; set; }
    }
}

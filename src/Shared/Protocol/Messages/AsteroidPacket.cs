/*
 * Describes a field of asteroids sent as one list with a server time. Each AsteroidData is a
 * struct holding an id, position, rotation, scale and type.
 */
using System.Collections.Generic;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class AsteroidField
    {
        /// <summary>
        /// Empty by default, so a new field has no asteroids rather than a null list.
        /// </summary>
        [Key(0)]
        public List<AsteroidData> Asteroids { get; set; } = new List<AsteroidData>();
        
        [Key(1)]
        public long ServerTimeMsUtc { get; set; }
    }

    [MessagePackObject]
    public struct AsteroidData
    {
        [Key(0)]
        public int Id { get; set; }
        
        [Key(1)]
        public Vec3f Position { get; set; }
        
        [Key(2)]
        public Quatf Rotation { get; set; }
        
        [Key(3)]
        public float Scale { get; set; }
        
        [Key(4)]
        public int TypeId { get; set; }
    }
}

/*
 * Asks to consume an item definition, with quantity, target position and rotation, source storage
 * and module size, serialized as a MessagePack keyed array.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class ConsumeItemPacket
    {
        [Key(0)] public int DefinitionId { get; set; }
        [Key(1)] public int Quantity { get; set; } = 1;
        /// <summary>
        /// Keys 2 and 6 are unused; MessagePack writes nil at those indices, so the existing key
        /// numbers must not shift.
        /// </summary>
        [Key(3)] public Vec3f TargetPosition { get; set; }
        [Key(4)] public string RequestId { get; set; } = string.Empty;
        [Key(5)] public Vec3f TargetRotation { get; set; }
        [Key(7)] public string SourceStorageId { get; set; } = string.Empty;
        [Key(8)] public int ModuleSize { get; set; }
    }
}

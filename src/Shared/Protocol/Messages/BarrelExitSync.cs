/*
 * Per-player sync of module indices and offsets from the ship. Both arrays start as empty arrays
 * rather than null on a new instance.
 */
using System;
using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class BarrelExitSync
    {
        [Key(0)]
        public int PlayerId { get; set; }

        [Key(1)]
        public byte[] DnaModuleIndices { get; set; } = System.Array.Empty<byte>();

        [Key(2)]
        public float[] OffsetsFromShip { get; set; } = System.Array.Empty<float>();
    }
}

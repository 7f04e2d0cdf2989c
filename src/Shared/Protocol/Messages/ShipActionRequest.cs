using MessagePack;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Client → server ship command; the server answers with ShipActionResult carrying the same
    /// RequestId.
    /// </summary>
    [MessagePackObject]
    public class ShipActionRequest
    {
        [Key(0)] public int PlayerId { get; set; }
        /// <summary>
        /// Echoed in ShipActionResult.RequestId; a uint, so it wraps after 4,294,967,295.
        /// </summary>
        [Key(1)] public uint RequestId { get; set; }
        [Key(2)] public ShipActionType Action { get; set; }
        /// <summary>
        /// A byte, so slot indices run from 0 to 255.
        /// </summary>
        [Key(3)] public byte SlotIndex { get; set; }
        [Key(4)] public string ModuleName { get; set; } = string.Empty;
        [Key(5)] public int TargetEntityId { get; set; }
        /// <summary>
        /// Defaults to 1, so a request that omits it acts as a single-cluster action.
        /// </summary>
        [Key(6)] public int ClusterCount { get; set; } = 1;
        /// <summary>
        /// Separate from ModuleName, so ordnance can be chosen per shot.
        /// </summary>
        [Key(7)] public int AmmoDefinitionId { get; set; }

        /// <summary>Ballistic tracer origin (world firing-slot position).</summary>
        [Key(8)] public float AimOriginX { get; set; }
        /// <summary>
        /// Origin is sent as three floats; together with X it forms one world point.
        /// </summary>
        [Key(9)] public float AimOriginY { get; set; }
        [Key(10)] public float AimOriginZ { get; set; }
        /// <summary>Unit direction from the firing slot toward the locked target.</summary>
        [Key(11)] public float AimForwardX { get; set; }
        /// <summary>
        /// Forward is expected to be unit length; callers must normalize before sending.
        /// </summary>
        [Key(12)] public float AimForwardY { get; set; }
        /// <summary>
        /// The aim direction is three floats rather than a Vec3f.
        /// </summary>
        [Key(13)] public float AimForwardZ { get; set; }

        /// <summary>
        /// Primary weapon-cluster arc: all DNA slot indices of cluster 0 (topology sort).
        /// When &gt; 1 entries, <see cref="SlotIndex"/> points at the first index, and every listed
        /// index must be an unguarded primary weapon with no tractor tie. Ignored for secondary ordnance.
        /// </summary>
        [Key(14)] public byte[] DnaModuleIndices { get; set; } = System.Array.Empty<byte>();

        /// <summary>
        /// Per-volley-position firing-node world positions, flattened [pos0.x,pos0.y,pos0.z,pos1.x,...].
        /// Node count = Length / 3. When non-empty, projectile origins are these positions instead of
        /// collapsing every burst round to one aim point.
        /// </summary>
        [Key(15)] public float[] MuzzleOrigins { get; set; } = System.Array.Empty<float>();
    }
}

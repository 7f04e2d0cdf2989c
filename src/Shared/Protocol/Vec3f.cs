using MessagePack;

namespace VelteDor.Shared.Protocol
{
    /// <summary>
    /// Engine-free 3D vector on the wire: keys X, Y, Z. A struct, so it is never nil.
    /// </summary>
    [MessagePackObject]
    public struct Vec3f
    {
        [Key(0)] public float X;
        [Key(1)] public float Y;
        [Key(2)] public float Z;

        public Vec3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}

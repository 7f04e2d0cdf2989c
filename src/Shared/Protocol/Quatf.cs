using MessagePack;

namespace VelteDor.Shared.Protocol
{
    /// <summary>
    /// Engine-free rotation on the wire: keys X, Y, Z, W.
    /// </summary>
    [MessagePackObject]
    public struct Quatf
    {
        [Key(0)] public float X;
        [Key(1)] public float Y;
        [Key(2)] public float Z;
        [Key(3)] public float W;

        public Quatf(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
    }
}

/*
 * Encodes a RocketDetonate message and decodes it back by array position, handing the position
 * vector to RocketVec3fCodec in both directions so both sides share one vector layout.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Explicit formatter so <see cref="RocketDetonate"/> wire layout stays stable
    /// (array of rocket id, position via <see cref="RocketVec3fCodec"/>, blast radius, reason).
    /// </summary>
    internal sealed class RocketDetonateFormatter : IMessagePackFormatter<RocketDetonate>
    {
        public static readonly RocketDetonateFormatter Instance = new RocketDetonateFormatter();

        private const int FieldCount = 4;

        public void Serialize(
            ref MessagePackWriter w,
            RocketDetonate? v,
            MessagePackSerializerOptions o)
        {
            if (v is null) w.WriteNil();
            else
            {
                w.WriteArrayHeader(FieldCount);
                w.Write(v.RocketId);
                RocketVec3fCodec.Write(ref w, v.Position, o);
                w.Write(v.BlastRadius);
                w.Write(v.Reason);
            }
        }

        public RocketDetonate? Deserialize(
            ref MessagePackReader r,
            MessagePackSerializerOptions o)
        {
            if (r.TryReadNil()) return null;
            // DepthStep raises the reader's nesting depth and throws once the configured maximum
            // is passed; the decrement before returning restores the count for the caller.
            o.Security.DepthStep(ref r);
            int n = r.ReadArrayHeader();
            var v = new RocketDetonate();
            // The loop runs only for the count the header announces: a shorter array leaves later
            // fields at their defaults, and entries past index 3 are skipped so the reader stays
            // aligned.
            for (int i = 0; i < n; i++)
            {
                switch (i)
                {
                    case 0: v.RocketId = r.ReadInt32(); break;
                    case 1: v.Position = RocketVec3fCodec.Read(ref r, o); break;
                    case 2: v.BlastRadius = r.ReadSingle(); break;
                    case 3: v.Reason = r.ReadByte(); break;
                    default: r.Skip(); break;
                }
            }
            r.Depth--;
            return v;
        }
    }
}

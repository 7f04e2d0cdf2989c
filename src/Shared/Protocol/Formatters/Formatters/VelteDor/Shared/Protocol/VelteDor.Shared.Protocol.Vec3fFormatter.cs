/*
 * Encodes a Vec3f as a three-element MessagePack array ordered X, Y, Z and decodes it into a new
 * Vec3f built through its three-argument constructor once the loop ends. As a value type it is
 * never written as nil, and reading nil throws.
 */
#pragma warning disable 219
#pragma warning disable 162
using System;
using System.Linq;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol
{
    public sealed class Vec3fFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Vec3f>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Vec3f value, MessagePackSerializerOptions options)
        {

            writer.WriteArrayHeader(3);
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
        }

        public global::VelteDor.Shared.Protocol.Vec3f Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // A nil token cannot become a struct, so it raises InvalidOperationException rather
            // than yielding a zero vector.
            if (reader.TryReadNil())
            {
                throw new global::System.InvalidOperationException("typecode is null, struct not supported");
            }

            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            // Locals start at 0, so a two-element array produces Z = 0, and elements past index 2
            // are skipped by the default branch.
            var __X__ = default(float);
            var __Y__ = default(float);
            var __Z__ = default(float);

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __X__ = reader.ReadSingle();
                        break;
                    case 1:
                        __Y__ = reader.ReadSingle();
                        break;
                    case 2:
                        __Z__ = reader.ReadSingle();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            var __result = new global::VelteDor.Shared.Protocol.Vec3f(__X__, __Y__, __Z__);
            reader.Depth--;
            return __result;
        }
    }
}

/*
 * Encodes a Quatf as a four-element MessagePack array ordered X, Y, Z, W and decodes it into a new
 * Quatf. Deserialize gathers the components in locals and calls the four-argument constructor only
 * after the loop, so the value is created once all present components are known. The type is a
 * value type: Serialize writes no nil, and Deserialize throws on nil.
 */
#pragma warning disable 219
#pragma warning disable 162
using System;
using System.Linq;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol
{
    public sealed class QuatfFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Quatf>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Quatf value, MessagePackSerializerOptions options)
        {

            // The order X, Y, Z, W here must match cases 0 to 3 in Deserialize.
            writer.WriteArrayHeader(4);
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
            writer.Write(value.W);
        }

        public global::VelteDor.Shared.Protocol.Quatf Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Nil has no meaning for this value type, so it throws instead of returning a default
            // quaternion.
            if (reader.TryReadNil())
            {
                throw new global::System.InvalidOperationException("typecode is null, struct not supported");
            }

            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            // Components absent from a short array stay 0. For example, a three-element array
            // yields W = 0.
            var __X__ = default(float);
            var __Y__ = default(float);
            var __Z__ = default(float);
            var __W__ = default(float);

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
                    case 3:
                        __W__ = reader.ReadSingle();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            var __result = new global::VelteDor.Shared.Protocol.Quatf(__X__, __Y__, __Z__, __W__);
            // The depth is released only after the value is built, balancing the DepthStep above.
            reader.Depth--;
            return __result;
        }
    }
}

/*
 * Serializes the AsteroidData value type as a five-element MessagePack array of Id, Position,
 * Rotation, Scale and TypeId, and reads it back by position. Position and Rotation are delegated
 * to the Vec3f and Quatf formatters that options.Resolver returns, so their encoding is defined
 * there. Because the type is a struct, Serialize has no null branch and Deserialize rejects nil.
 */
#pragma warning disable 219
#pragma warning disable 162
using System;
using System.Linq;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class AsteroidDataFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.AsteroidData>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.AsteroidData value, MessagePackSerializerOptions options)
        {
            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(5);
            writer.Write(value.Id);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Serialize(ref writer, value.Position, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Quatf>().Serialize(ref writer, value.Rotation, options);
            writer.Write(value.Scale);
            writer.Write(value.TypeId);
        }

        public global::VelteDor.Shared.Protocol.Messages.AsteroidData Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // A struct cannot be null, so a nil token is an error. The method throws
            // InvalidOperationException instead of returning a value.
            if (reader.TryReadNil())
            {
                throw new global::System.InvalidOperationException("typecode is null, struct not supported");
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            // Starts from the default struct and assigns fields in place. Any index missing from a
            // short array keeps its zero value; for example, a three-element array leaves Scale
            // and TypeId at 0.
            var __result = default(global::VelteDor.Shared.Protocol.Messages.AsteroidData);

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.Id = reader.ReadInt32();
                        break;
                    case 1:
                        __result.Position = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __result.Rotation = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Quatf>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __result.Scale = reader.ReadSingle();
                        break;
                    case 4:
                        __result.TypeId = reader.ReadInt32();
                        break;
                    // Elements past index 4 are skipped whole, so the reader ends after the
                    // complete array.
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return __result;
        }
    }
}

/*
 * Serializes a BarrelExitSync as three array slots and rebuilds it by slot index on read: player
 * id, DNA module indices as raw bytes, and ship offsets as a float array. The byte field uses the
 * binary type directly, while the float array goes through the resolver, so the two are encoded
 * differently on the wire.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Internal;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class BarrelExitSyncFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.BarrelExitSync>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.BarrelExitSync value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            writer.WriteArrayHeader(3);
            writer.Write(value.PlayerId);
            // Writes the byte array as a MessagePack bin value rather than as an array of
            // integers. Index 1 on the read side must therefore use ReadBytes.
            writer.Write(value.DnaModuleIndices);
            resolver.GetFormatterWithVerify<float[]>().Serialize(ref writer, value.OffsetsFromShip, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.BarrelExitSync Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }
            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.BarrelExitSync result = new global::VelteDor.Shared.Protocol.Messages.BarrelExitSync();
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.PlayerId = reader.ReadInt32();
                        break;
                    case 1:
                        // ReadBytes returns a nullable byte sequence; the helper turns nil into
                        // null and anything else into a byte array for the property.
                        result.DnaModuleIndices = CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                        break;
                    case 2:
                        result.OffsetsFromShip = resolver.GetFormatterWithVerify<float[]>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            reader.Depth--;
            return result;
        }
    }
}

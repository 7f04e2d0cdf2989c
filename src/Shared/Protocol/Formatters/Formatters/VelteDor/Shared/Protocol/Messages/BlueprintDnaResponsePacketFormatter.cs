/*
 * Encodes a BlueprintDnaResponsePacket as four array slots and decodes them back by slot: success
 * flag, error text, registry id and DNA string. The boolean and the integer are written directly,
 * and the two strings go through the resolver's string formatter. Because reading is positional,
 * the write order in Serialize and the case numbers in Deserialize form one layout that must
 * change together.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class BlueprintDnaResponsePacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.BlueprintDnaResponsePacket>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.BlueprintDnaResponsePacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(4);
            // The slot order is 0 Success, 1 Error, 2 BlueprintRegistryId, 3 DnaString, matching
            // cases 0 to 3 in Deserialize.
            writer.Write(value.Success);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Error, options);
            writer.Write(value.BlueprintRegistryId);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DnaString, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.BlueprintDnaResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.BlueprintDnaResponsePacket result = new global::VelteDor.Shared.Protocol.Messages.BlueprintDnaResponsePacket();
            // Given a two-element array, only Success and Error are set; BlueprintRegistryId stays
            // 0 and DnaString stays null.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        // ReadBoolean expects a MessagePack true or false at index 0 and throws on
                        // any other type instead of converting it.
                        result.Success = reader.ReadBoolean();
                        break;
                    case 1:
                        result.Error = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        result.BlueprintRegistryId = reader.ReadInt32();
                        break;
                    case 3:
                        result.DnaString = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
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

/*
 * Converts UpdateShipVisualsPacket to and from a three-element MessagePack array holding EntityId,
 * DnaString and Timestamp in that order. A null packet is written as nil and nil is read back as
 * null. The two integers are written and read directly on the writer and reader, and only the
 * string goes through the resolver.
 */
#nullable disable

using MessagePack;
using MessagePack.Formatters;
using System.Buffers;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class UpdateShipVisualsPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.UpdateShipVisualsPacket>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.UpdateShipVisualsPacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            // MessagePack stores integers in the smallest encoding that fits, so an EntityId of 5
            // takes a single byte. ReadInt32 accepts any integer encoding and throws when the
            // value lies outside the Int32 range.
            writer.Write(value.EntityId);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.DnaString, options);
            writer.Write(value.Timestamp);
        }

        public global::VelteDor.Shared.Protocol.Messages.UpdateShipVisualsPacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
            int arrayHeader = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.UpdateShipVisualsPacket value = new global::VelteDor.Shared.Protocol.Messages.UpdateShipVisualsPacket();

            // Missing trailing elements keep their constructor values and extra ones are skipped,
            // so arrays of other lengths still decode.
            for (int i = 0; i < arrayHeader; i++)
            {
                switch (i)
                {
                    case 0:
                        value.EntityId = reader.ReadInt32();
                        continue;
                    case 1:
                        value.DnaString = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                        continue;
                    case 2:
                        value.Timestamp = reader.ReadInt64();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            // Restores the depth that DepthStep raised.
            int num = reader.Depth;
            reader.Depth = num - 1;
            return value;
        }
    }
}

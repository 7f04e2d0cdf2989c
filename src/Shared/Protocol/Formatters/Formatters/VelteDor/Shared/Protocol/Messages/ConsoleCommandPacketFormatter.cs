/*
 * Sends a console command as a single string inside a one-element MessagePack array and reads it
 * back from index 0. A null packet is written as nil and decoded as null.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class ConsoleCommandPacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ConsoleCommandPacket>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ConsoleCommandPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(1);
            // The command text goes through the resolver's string formatter, so its encoding
            // follows the options passed in.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Command, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.ConsoleCommandPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Raises the nesting depth that is checked against the options' limit; the decrement
            // after the loop balances it.
            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.ConsoleCommandPacket result = new global::VelteDor.Shared.Protocol.Messages.ConsoleCommandPacket();
            // An empty array gives a packet with a null Command, and any values after the first
            // are skipped.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.Command = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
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

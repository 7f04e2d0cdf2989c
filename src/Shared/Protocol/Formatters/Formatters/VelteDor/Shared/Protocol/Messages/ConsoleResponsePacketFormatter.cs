/*
 * Converts ConsoleResponsePacket to and from a two-element MessagePack array, with Success at
 * position 0 and Message at position 1. Serialize writes the elements in that order, and
 * Deserialize assigns them by array index, so both methods must use the same numbering.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class ConsoleResponsePacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ConsoleResponsePacket>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ConsoleResponsePacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                // A null packet becomes a single nil token. Deserialize turns that token back into
                // null before it reads any array header.
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // The header count must match the number of values written after it, because a reader
            // uses it to decide how many elements belong to this object.
            writer.WriteArrayHeader(2);
            writer.Write(value.Success);
            // Message goes through the resolver's string formatter, so a null Message is written
            // as nil and read back as null.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.ConsoleResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            // The loop trusts whatever count the sender wrote. A one-element array sets only
            // Success and leaves Message at its default, and any index past 1 is skipped instead
            // of rejected.
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.ConsoleResponsePacket consoleResponsePacket = new global::VelteDor.Shared.Protocol.Messages.ConsoleResponsePacket();
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                case 0:
                    consoleResponsePacket.Success = reader.ReadBoolean();
                    break;
                case 1:
                    consoleResponsePacket.Message = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                default:
                    reader.Skip();
                    break;
                }
            }

            // This balances the DepthStep above, so enclosing formatters see the nesting depth
            // they started with.
            reader.Depth--;
            return consoleResponsePacket;
        }
    }
}

/*
 * Converts a TradeConfirmPacket to and from a two-element MessagePack array that holds SessionId
 * and then RequestId. Both values use the Guid formatter taken from the options' resolver. The
 * position of a value in the array, not a name, tells Deserialize which property it fills.
 * Serialize and Deserialize must therefore keep the same order, or the two Guids are swapped
 * without any error.
 */
using MessagePack;
using MessagePack.Formatters;
using System;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeConfirmPacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeConfirmPacket>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeConfirmPacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            // A null packet is written as a MessagePack nil instead of an array. Deserialize turns
            // that nil back into null.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            writer.WriteArrayHeader(2);
            resolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SessionId, options);
            resolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.RequestId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeConfirmPacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // DepthStep raises the reader's nesting depth and throws once it passes the maximum
            // object graph depth set in the options. The decrement before the return brings the
            // depth back down for the caller's next read.
            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeConfirmPacket tradeConfirmPacket = new global::VelteDor.Shared.Protocol.Messages.TradeConfirmPacket();
            // Elements are read strictly in array order, whatever order the case labels appear in.
            // With a one-element array only SessionId is set, and RequestId keeps the value the
            // new instance was built with. Any element past index 1 is skipped without being read.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 1:
                        tradeConfirmPacket.RequestId = resolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    case 0:
                        tradeConfirmPacket.SessionId = resolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeConfirmPacket;
        }
    }
}

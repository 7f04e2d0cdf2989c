/*
 * Encodes a TradeOfferUpdatePacket as a four-element MessagePack array of SessionId, StackId, the
 * Add flag and RequestId, and decodes it by index. The Guids and the string go through resolver
 * formatters, and the flag is a native boolean. Deserialize reads the elements in order. If the
 * value at index 2 is not a boolean, ReadBoolean throws before RequestId is read.
 */
using MessagePack;
using MessagePack.Formatters;
using System;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeOfferUpdatePacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeOfferUpdatePacket>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeOfferUpdatePacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            // The two Guids sit at indices 0 and 3, with the string and the boolean between them.
            // Exchanging the two Guid writes would still decode without error but swap SessionId
            // and RequestId.
            writer.WriteArrayHeader(4);
            resolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SessionId, options);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StackId, options);
            writer.Write(value.Add);
            resolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.RequestId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeOfferUpdatePacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeOfferUpdatePacket tradeOfferUpdatePacket = new global::VelteDor.Shared.Protocol.Messages.TradeOfferUpdatePacket();
            // Example: a five-element array fills all four properties, and Skip consumes element
            // 4. A three-element array leaves RequestId as constructed.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        tradeOfferUpdatePacket.SessionId = resolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        tradeOfferUpdatePacket.StackId = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        tradeOfferUpdatePacket.Add = reader.ReadBoolean();
                        break;
                    case 3:
                        tradeOfferUpdatePacket.RequestId = resolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // This decrement pairs with the DepthStep above. It runs once per packet, however many
            // elements were read or skipped.
            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeOfferUpdatePacket;
        }
    }
}

/*
 * Maps a TradeOfferItemDto to a four-element MessagePack array in the order StackId, DefinitionId,
 * Quantity, MetaTag, and back. The two integers are written and read with the writer's and
 * reader's native int calls. The two strings use the resolver's string formatter. Lists of this
 * type make up the SelfOffer and PartnerOffer members of TradeSessionStatePacket.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeOfferItemDtoFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeOfferItemDto>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeOfferItemDto value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            writer.WriteArrayHeader(4);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StackId, options);
            // DefinitionId and Quantity sit at indices 1 and 2, and Deserialize reads both with
            // ReadInt32. Swapping these two writes without swapping the cases would still decode
            // without error but exchange the two values.
            writer.Write(value.DefinitionId);
            writer.Write(value.Quantity);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.MetaTag, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeOfferItemDto Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeOfferItemDto tradeOfferItemDto = new global::VelteDor.Shared.Protocol.Messages.TradeOfferItemDto();
            // A two-element array sets only StackId and DefinitionId. Quantity and MetaTag stay as
            // constructed, so a missing Quantity is not reported as an error here.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        tradeOfferItemDto.StackId = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        tradeOfferItemDto.DefinitionId = reader.ReadInt32();
                        break;
                    case 2:
                        tradeOfferItemDto.Quantity = reader.ReadInt32();
                        break;
                    case 3:
                        tradeOfferItemDto.MetaTag = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeOfferItemDto;
        }
    }
}

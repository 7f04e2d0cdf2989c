/*
 * Converts a TradePlayerDto to a two-element MessagePack array, PlayerId as an integer and then
 * PlayerName as a string, and back. The Players list in TradeNearbyPlayersResponse is made of this
 * type, so each player is one nested element of that list.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradePlayerDtoFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradePlayerDto>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradePlayerDto value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            writer.WriteArrayHeader(2);
            // PlayerId is written first with the native int writer and needs no resolver lookup.
            // The resolver is only used for the name.
            writer.Write(value.PlayerId);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PlayerName, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradePlayerDto Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradePlayerDto tradePlayerDto = new global::VelteDor.Shared.Protocol.Messages.TradePlayerDto();
            // Index 0 is read with ReadInt32, which throws if that element is not an integer in
            // Int32 range. Index 1 goes through the string formatter, and any further elements are
            // skipped.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 1:
                        tradePlayerDto.PlayerName = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 0:
                        tradePlayerDto.PlayerId = reader.ReadInt32();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Restores the depth, so the next value the caller reads, such as the next entry in a
            // list, starts at the same depth this one did.
            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradePlayerDto;
        }
    }
}

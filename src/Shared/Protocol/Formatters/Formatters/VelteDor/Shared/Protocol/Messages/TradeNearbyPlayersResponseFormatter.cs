/*
 * Serializes a TradeNearbyPlayersResponse as a two-element MessagePack array: the Players list of
 * TradePlayerDto at index 0 and the Error string at index 1. The list goes through the resolver's
 * formatter for List<TradePlayerDto>. That formatter in turn needs the resolver to supply a
 * formatter for TradePlayerDto to encode each entry. Deserialize restores both values by position.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeNearbyPlayersResponseFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersResponse>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersResponse value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            writer.WriteArrayHeader(2);
            // The whole list is one element of this array, with its own header and entries nested
            // inside. The outer count therefore stays 2 however many players there are.
            resolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.TradePlayerDto>>().Serialize(ref writer, value.Players, options);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Error, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersResponse Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Reading the nested list and its entries steps the same depth counter further. The
            // configured maximum depth therefore limits how deeply this response may nest.
            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersResponse tradeNearbyPlayersResponse = new global::VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersResponse();
            // Example: if element 0 is a list holding one player array [7, "P1"] and element 1 is
            // "x", the result has one player whose PlayerId is 7 and an Error of "x".
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 1:
                        tradeNearbyPlayersResponse.Error = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 0:
                        tradeNearbyPlayersResponse.Players = resolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.TradePlayerDto>>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeNearbyPlayersResponse;
        }
    }
}

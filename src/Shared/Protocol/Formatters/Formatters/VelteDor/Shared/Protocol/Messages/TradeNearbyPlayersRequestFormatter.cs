/*
 * Turns a TradeNearbyPlayersRequest into a one-element MessagePack array holding
 * ServiceProviderId, and back. Because the value sits inside an array instead of being a bare
 * string, fields can be appended at later indices. Deserialize already skips any element past
 * index 0.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeNearbyPlayersRequestFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersRequest>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersRequest value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            // The header is written even for a single member, so the wire form is an array of one
            // element, never the string alone.
            writer.WriteArrayHeader(1);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceProviderId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersRequest Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersRequest tradeNearbyPlayersRequest = new global::VelteDor.Shared.Protocol.Messages.TradeNearbyPlayersRequest();
            // Only index 0 is mapped. A two-element array sets ServiceProviderId and skips the
            // second element.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        tradeNearbyPlayersRequest.ServiceProviderId = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Restores the depth that DepthStep raised on entry.
            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeNearbyPlayersRequest;
        }
    }
}

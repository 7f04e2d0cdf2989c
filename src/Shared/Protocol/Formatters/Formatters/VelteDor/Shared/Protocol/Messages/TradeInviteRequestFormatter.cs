/*
 * Converts a TradeInviteRequest to a three-element MessagePack array of ServiceProviderId,
 * TargetPlayerId and RequestId, and back. Serialize writes the elements in that fixed order and
 * Deserialize assigns them by index. That shared layout is the only contract between the two
 * methods. Extra trailing elements are skipped, and missing ones leave their properties untouched,
 * so arrays from a peer that sends more or fewer elements still decode.
 */
using MessagePack;
using MessagePack.Formatters;
using System;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeInviteRequestFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeInviteRequest>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeInviteRequest value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            // The count 3 covers the string, the int and the Guid below. A mismatch would shift
            // every later value in the enclosing payload.
            writer.WriteArrayHeader(3);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceProviderId, options);
            writer.Write(value.TargetPlayerId);
            resolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.RequestId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeInviteRequest Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeInviteRequest tradeInviteRequest = new global::VelteDor.Shared.Protocol.Messages.TradeInviteRequest();
            // Example: a four-element array is read as ServiceProviderId, TargetPlayerId and
            // RequestId. The default branch then calls Skip, which steps over element 3 whole,
            // including any nested content, so the reader ends just past this object.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        tradeInviteRequest.ServiceProviderId = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        tradeInviteRequest.TargetPlayerId = reader.ReadInt32();
                        break;
                    case 2:
                        tradeInviteRequest.RequestId = resolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeInviteRequest;
        }
    }
}

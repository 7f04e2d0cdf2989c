/*
 * Serializes a TradeInviteNotify as a four-element MessagePack array in the order InviteId,
 * FromPlayerId, FromPlayerName, ServiceProviderId. Deserialize rebuilds the object from such an
 * array. The Guid and the strings go through formatters fetched from the options' resolver. The
 * integer player id is written and read directly with the writer's and reader's native int
 * methods. Deserialize relies only on positions, so a new field must be appended as index 4 on
 * both sides for four-element arrays to keep decoding as before.
 */
using MessagePack;
using MessagePack.Formatters;
using System;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeInviteNotifyFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeInviteNotify>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeInviteNotify value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            writer.WriteArrayHeader(4);
            resolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.InviteId, options);
            // The id is written as a MessagePack integer, which ReadInt32 reads back at index 1.
            // If that slot holds something other than an integer in Int32 range, ReadInt32 throws
            // and the whole notify fails to decode.
            writer.Write(value.FromPlayerId);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FromPlayerName, options);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceProviderId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeInviteNotify Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            // The loop runs to the count found on the wire, not to 4. A sender that writes only
            // two elements leaves FromPlayerName and ServiceProviderId as the constructor left
            // them.
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeInviteNotify tradeInviteNotify = new global::VelteDor.Shared.Protocol.Messages.TradeInviteNotify();
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        tradeInviteNotify.InviteId = resolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        tradeInviteNotify.FromPlayerId = reader.ReadInt32();
                        break;
                    case 2:
                        tradeInviteNotify.FromPlayerName = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        tradeInviteNotify.ServiceProviderId = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeInviteNotify;
        }
    }
}

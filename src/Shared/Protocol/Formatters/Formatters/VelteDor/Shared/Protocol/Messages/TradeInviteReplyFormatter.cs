/*
 * Encodes a TradeInviteReply as a two-element MessagePack array, the InviteId Guid followed by the
 * Accept flag, and decodes it back into a new instance. The Guid uses the resolver's formatter,
 * and the flag is a native MessagePack boolean.
 */
using MessagePack;
using MessagePack.Formatters;
using System;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class TradeInviteReplyFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.TradeInviteReply>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.TradeInviteReply value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            writer.WriteArrayHeader(2);
            resolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.InviteId, options);
            // Element 1 is a MessagePack true or false token. Deserialize reads it with
            // ReadBoolean, which throws if another type sits in that slot. Changing the type of
            // Accept therefore requires changing both methods.
            writer.Write(value.Accept);
        }

        public global::VelteDor.Shared.Protocol.Messages.TradeInviteReply Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // This step is paired with the depth decrement just before the return. A return added
            // between them would leave the reader one level too deep for the rest of the payload.
            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int length = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.TradeInviteReply tradeInviteReply = new global::VelteDor.Shared.Protocol.Messages.TradeInviteReply();
            // Case 1 is listed first, but it only runs on the second pass, after InviteId has been
            // read at index 0.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 1:
                        tradeInviteReply.Accept = reader.ReadBoolean();
                        break;
                    case 0:
                        tradeInviteReply.InviteId = resolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            int depth = reader.Depth;
            reader.Depth = depth - 1;
            return tradeInviteReply;
        }
    }
}

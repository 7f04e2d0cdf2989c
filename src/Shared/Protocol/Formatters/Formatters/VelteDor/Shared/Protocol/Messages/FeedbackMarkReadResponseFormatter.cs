/*
 * Converts FeedbackMarkReadResponse to and from a four-element MessagePack array, with Success,
 * UnreadCount, Denied and Error at indices 0 through 3. Only Error goes through the resolver; the
 * other three are written and read directly.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class FeedbackMarkReadResponseFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.FeedbackMarkReadResponse>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.FeedbackMarkReadResponse value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // The header of 4 must match the four writes below, and each write's position must
            // match its case number in Deserialize.
            writer.WriteArrayHeader(4);
            writer.Write(value.Success);
            writer.Write(value.UnreadCount);
            // Denied is at index 2 and Success at index 0. Reordering these writes without
            // swapping cases 0 and 2 would silently exchange the flags, because both read as
            // booleans.
            writer.Write(value.Denied);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Error, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.FeedbackMarkReadResponse Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            // A shorter array from a peer leaves the unread fields at their defaults. For example,
            // 2 elements set only Success and UnreadCount.
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.FeedbackMarkReadResponse feedbackMarkReadResponse = new global::VelteDor.Shared.Protocol.Messages.FeedbackMarkReadResponse();
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                case 0:
                    feedbackMarkReadResponse.Success = reader.ReadBoolean();
                    break;
                case 1:
                    feedbackMarkReadResponse.UnreadCount = reader.ReadInt32();
                    break;
                case 2:
                    feedbackMarkReadResponse.Denied = reader.ReadBoolean();
                    break;
                case 3:
                    feedbackMarkReadResponse.Error = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                default:
                    // Extra elements past index 3 are consumed whole so the reader stays aligned.
                    reader.Skip();
                    break;
                }
            }

            // This undoes the depth increment before returning.
            reader.Depth--;
            return feedbackMarkReadResponse;
        }
    }
}

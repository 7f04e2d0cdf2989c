/*
 * Converts FeedbackDetailRequest to and from a one-element MessagePack array holding FeedbackId.
 * With a single field the reader uses an if test instead of a switch, but the rule is the same:
 * element 0 is read, and any later element is skipped.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class FeedbackDetailRequestFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.FeedbackDetailRequest>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.FeedbackDetailRequest value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // No resolver is fetched here because the only field is an integer written directly.
            writer.WriteArrayHeader(1);
            writer.Write(value.FeedbackId);
        }

        public global::VelteDor.Shared.Protocol.Messages.FeedbackDetailRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.FeedbackDetailRequest feedbackDetailRequest = new global::VelteDor.Shared.Protocol.Messages.FeedbackDetailRequest();
            // An empty array leaves FeedbackId at its default. The depth step above still runs and
            // is undone below.
            for (int i = 0; i < num; i++)
            {
                if (i == 0)
                {
                    feedbackDetailRequest.FeedbackId = reader.ReadInt32();
                }
                else
                {
                    // Extra elements from a sender with more fields are consumed one whole value
                    // at a time.
                    reader.Skip();
                }
            }

            reader.Depth--;
            return feedbackDetailRequest;
        }
    }
}

/*
 * Converts FeedbackMarkReadRequest to and from a two-element MessagePack array, with FeedbackId at
 * index 0 and IsRead at 1. Both fields are primitives written directly, so neither method fetches
 * a resolver.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class FeedbackMarkReadRequestFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.FeedbackMarkReadRequest>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.FeedbackMarkReadRequest value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(2);
            writer.Write(value.FeedbackId);
            // IsRead is positional. Deserialize reads index 1 with ReadBoolean, which throws if a
            // non-boolean value sits there.
            writer.Write(value.IsRead);
        }

        public global::VelteDor.Shared.Protocol.Messages.FeedbackMarkReadRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            // A one-element array sets only FeedbackId and leaves IsRead at its default. Elements
            // past index 1 are skipped.
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.FeedbackMarkReadRequest feedbackMarkReadRequest = new global::VelteDor.Shared.Protocol.Messages.FeedbackMarkReadRequest();
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                case 0:
                    feedbackMarkReadRequest.FeedbackId = reader.ReadInt32();
                    break;
                case 1:
                    feedbackMarkReadRequest.IsRead = reader.ReadBoolean();
                    break;
                default:
                    reader.Skip();
                    break;
                }
            }

            // This restores the depth raised by DepthStep.
            reader.Depth--;
            return feedbackMarkReadRequest;
        }
    }
}

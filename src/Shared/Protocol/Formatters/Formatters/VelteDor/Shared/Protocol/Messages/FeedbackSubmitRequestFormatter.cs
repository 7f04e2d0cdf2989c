/*
 * Converts FeedbackSubmitRequest to and from a two-element MessagePack array, with Topic at index
 * 0 and Message at 1. Both go through the resolver's string formatter, so either may be nil on the
 * wire and null after reading.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class FeedbackSubmitRequestFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.FeedbackSubmitRequest>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.FeedbackSubmitRequest value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(2);
            // Topic and Message are both strings. A swapped write order would still decode without
            // error but would put each value in the other field.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Topic, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.FeedbackSubmitRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            // A one-element array sets only Topic, leaving Message at its default. An empty array
            // leaves both at their defaults.
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.FeedbackSubmitRequest feedbackSubmitRequest = new global::VelteDor.Shared.Protocol.Messages.FeedbackSubmitRequest();
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                case 0:
                    feedbackSubmitRequest.Topic = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 1:
                    feedbackSubmitRequest.Message = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                default:
                    // Elements past index 1 are skipped whole, so a sender with more fields can
                    // still be read.
                    reader.Skip();
                    break;
                }
            }

            // This restores the depth raised by DepthStep so enclosing formatters see the level
            // they started with.
            reader.Depth--;
            return feedbackSubmitRequest;
        }
    }
}

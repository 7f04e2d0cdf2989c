/*
 * Converts FeedbackListResponse to and from a three-element MessagePack array: Items at index 0,
 * Denied at 1 and Error at 2. Items is a list of FeedbackSummaryDto whose encoding is delegated to
 * the resolver, so each summary is written by whatever formatter is registered for that type.
 */
using MessagePack;
using MessagePack.Formatters;
using System.Collections.Generic;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class FeedbackListResponseFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.FeedbackListResponse>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.FeedbackListResponse value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            // A null Items list is written as nil and comes back as null, not as an empty list.
            formatterResolver.GetFormatterWithVerify<List<global::VelteDor.Shared.Protocol.Messages.FeedbackSummaryDto>>().Serialize(ref writer, value.Items, options);
            writer.Write(value.Denied);
            // Error is a string at index 2 and may be null.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Error, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.FeedbackListResponse Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // The depth counted here includes this level. The list formatter and each summary's
            // formatter step deeper from it, so a deeply nested summary can hit the configured
            // limit.
            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            // An array of one element sets only Items, and Denied and Error stay at their
            // defaults. Indices past 2 are skipped.
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.FeedbackListResponse feedbackListResponse = new global::VelteDor.Shared.Protocol.Messages.FeedbackListResponse();
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                case 0:
                    feedbackListResponse.Items = formatterResolver.GetFormatterWithVerify<List<global::VelteDor.Shared.Protocol.Messages.FeedbackSummaryDto>>().Deserialize(ref reader, options);
                    break;
                case 1:
                    feedbackListResponse.Denied = reader.ReadBoolean();
                    break;
                case 2:
                    feedbackListResponse.Error = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                default:
                    reader.Skip();
                    break;
                }
            }

            // This restores the depth once the items and flags have been read.
            reader.Depth--;
            return feedbackListResponse;
        }
    }
}

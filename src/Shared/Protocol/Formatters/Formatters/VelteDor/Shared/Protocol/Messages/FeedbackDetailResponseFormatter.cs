/*
 * Converts FeedbackDetailResponse to and from an eleven-element MessagePack array. Index 0 is
 * FeedbackId; 1 to 3 are Topic, Username and Message; 4 is CreatedAtUnixMs as a 64-bit integer; 5
 * and 6 are the IsRead and Denied flags; and 7 to 10 are the strings Error, LogFileName,
 * ReportedFromServer and ClientVersion. Serialize and Deserialize share this numbering, and string
 * fields go through the resolver's string formatter, so a null string stays null across the round
 * trip.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class FeedbackDetailResponseFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.FeedbackDetailResponse>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.FeedbackDetailResponse value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // There are eleven slots, 0 through 10. This count must be raised together with any
            // write appended at the end.
            writer.WriteArrayHeader(11);
            writer.Write(value.FeedbackId);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Topic, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Username, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
            // The writer picks the smallest MessagePack integer encoding that fits, and ReadInt64
            // at index 4 accepts any of them, so small timestamps take fewer bytes.
            writer.Write(value.CreatedAtUnixMs);
            writer.Write(value.IsRead);
            // IsRead at 5 and Denied at 6 are both booleans. Swapping these two writes would still
            // decode without error but would exchange the two flags.
            writer.Write(value.Denied);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Error, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.LogFileName, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ReportedFromServer, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClientVersion, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.FeedbackDetailResponse Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            // Peers that send fewer elements leave the tail at defaults. For example, an 8-element
            // array sets indices 0 through 7, so LogFileName, ReportedFromServer and ClientVersion
            // stay unset.
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.FeedbackDetailResponse feedbackDetailResponse = new global::VelteDor.Shared.Protocol.Messages.FeedbackDetailResponse();
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                case 0:
                    feedbackDetailResponse.FeedbackId = reader.ReadInt32();
                    break;
                case 1:
                    feedbackDetailResponse.Topic = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 2:
                    feedbackDetailResponse.Username = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 3:
                    feedbackDetailResponse.Message = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 4:
                    feedbackDetailResponse.CreatedAtUnixMs = reader.ReadInt64();
                    break;
                case 5:
                    feedbackDetailResponse.IsRead = reader.ReadBoolean();
                    break;
                case 6:
                    feedbackDetailResponse.Denied = reader.ReadBoolean();
                    break;
                case 7:
                    feedbackDetailResponse.Error = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 8:
                    feedbackDetailResponse.LogFileName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 9:
                    feedbackDetailResponse.ReportedFromServer = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 10:
                    feedbackDetailResponse.ClientVersion = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                // Indices 11 and above are skipped one whole value at a time, so a longer array
                // from a newer sender still reads.
                default:
                    reader.Skip();
                    break;
                }
            }

            // This restores the depth raised by DepthStep before returning.
            reader.Depth--;
            return feedbackDetailResponse;
        }
    }
}

/*
 * Converts FeedbackListRequest, which has no serialized fields, to and from either an empty
 * MessagePack array or nil.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class FeedbackListRequestFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.FeedbackListRequest>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.FeedbackListRequest value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // An empty array keeps a non-null request distinct from nil on the wire.
            writer.WriteArrayHeader(0);
        }

        public global::VelteDor.Shared.Protocol.Messages.FeedbackListRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // The whole incoming value is skipped whatever its shape, so any elements a sender
            // includes are ignored. No depth step is taken because nothing inside the value is
            // decoded here.
            reader.Skip();
            return new global::VelteDor.Shared.Protocol.Messages.FeedbackListRequest();
        }
    }
}

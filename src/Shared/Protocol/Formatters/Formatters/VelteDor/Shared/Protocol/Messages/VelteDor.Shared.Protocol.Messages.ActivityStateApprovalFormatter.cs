/*
 * Encodes ActivityStateApproval as a five-element MessagePack array in the order PlayerId,
 * ApprovedState, ServerTimeMsUtc, Approved, Reason, and decodes it by that same position. Only
 * Reason goes through the resolver. The other values are written directly and read with the
 * width-specific calls ReadInt32, ReadByte, ReadInt64 and ReadBoolean. A null message becomes nil,
 * and nil reads back as null.
 */
#pragma warning disable 219
#pragma warning disable 162
using System.Linq;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    using global::System.Buffers;
    using global::MessagePack;

    public sealed class ActivityStateApprovalFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ActivityStateApproval>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ActivityStateApproval value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }
            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(5);
            writer.Write(value.PlayerId);
            writer.Write(value.ApprovedState);
            writer.Write(value.ServerTimeMsUtc);
            writer.Write(value.Approved);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Reason, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.ActivityStateApproval Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // Missing trailing elements keep the constructor defaults. For example, a four-element
            // array leaves Reason unset.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.ActivityStateApproval();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.PlayerId = reader.ReadInt32();
                        break;
                    case 1:
                        // ReadByte needs the stored integer to fit in 0–255. A larger value makes
                        // the read throw rather than wrap.
                        ____result.ApprovedState = reader.ReadByte();
                        break;
                    case 2:
                        // Read as a 64-bit integer, so a millisecond count above Int32.MaxValue
                        // round-trips intact.
                        ____result.ServerTimeMsUtc = reader.ReadInt64();
                        break;
                    case 3:
                        ____result.Approved = reader.ReadBoolean();
                        break;
                    case 4:
                        ____result.Reason = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }
}

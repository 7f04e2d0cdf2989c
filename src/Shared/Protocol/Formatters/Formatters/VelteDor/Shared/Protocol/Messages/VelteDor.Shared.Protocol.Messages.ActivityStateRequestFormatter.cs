/*
 * Writes an ActivityStateRequest as a three-element MessagePack array of PlayerId, RequestedState
 * and ClientTimeMsUtc, and reads it back by index. No property needs the resolver, so neither
 * method fetches one. Null maps to nil in both directions.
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

    public sealed class ActivityStateRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ActivityStateRequest>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ActivityStateRequest value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }
            writer.WriteArrayHeader(3);
            writer.Write(value.PlayerId);
            writer.Write(value.RequestedState);
            writer.Write(value.ClientTimeMsUtc);
        }

        public global::VelteDor.Shared.Protocol.Messages.ActivityStateRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            options.Security.DepthStep(ref reader);
            // The stored count drives the loop. A two-element array leaves ClientTimeMsUtc at its
            // default, and elements past index 2 are skipped.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.ActivityStateRequest();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.PlayerId = reader.ReadInt32();
                        break;
                    case 1:
                        // RequestedState is read as a byte, so the stored value must fit in 0–255
                        // or the read throws.
                        ____result.RequestedState = reader.ReadByte();
                        break;
                    case 2:
                        ____result.ClientTimeMsUtc = reader.ReadInt64();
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

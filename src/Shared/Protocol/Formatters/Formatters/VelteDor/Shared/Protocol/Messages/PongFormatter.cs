/*
 * Turns a Pong into a three-element MessagePack array of Seq, ClientTimeMsUtc and ServerTimeMsUtc
 * and back again. The first two slots have the same order and types as the Ping message's two
 * fields.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class PongFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.Pong>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.Pong value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            // Slots are written in index order with no field names, so the reader relies entirely
            // on position. Swapping the two time writes would silently swap the values on the
            // other side.
            writer.WriteArrayHeader(3);
            writer.Write(value.Seq);
            writer.Write(value.ClientTimeMsUtc);
            writer.Write(value.ServerTimeMsUtc);
        }

        public global::VelteDor.Shared.Protocol.Messages.Pong Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.Pong();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Seq = reader.ReadInt32();
                        break;
                    case 1:
                        ____result.ClientTimeMsUtc = reader.ReadInt64();
                        // Both time fields are read as 64-bit integers. ReadInt64 throws if the
                        // slot holds a non-integer or a value outside the long range.
                        break;
                    case 2:
                        ____result.ServerTimeMsUtc = reader.ReadInt64();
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

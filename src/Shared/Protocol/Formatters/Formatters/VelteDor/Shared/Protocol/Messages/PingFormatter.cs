/*
 * Encodes a Ping as a two-element MessagePack array of Seq (int) and ClientTimeMsUtc (long) and
 * decodes it back by array position. No resolver lookup is needed because both fields use the
 * writer's and reader's built-in integer methods.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class PingFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.Ping>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.Ping value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            writer.WriteArrayHeader(2);
            // Write picks the shortest MessagePack integer encoding for the value. ReadInt32 and
            // ReadInt64 accept any of those encodings as long as the value fits the target type.
            writer.Write(value.Seq);
            writer.Write(value.ClientTimeMsUtc);
        }

        public global::VelteDor.Shared.Protocol.Messages.Ping Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.Ping();

            // An array of length 1 sets only Seq and leaves ClientTimeMsUtc at its constructed
            // value; a length of 0 returns a Ping with both fields untouched.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Seq = reader.ReadInt32();
                        break;
                    case 1:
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

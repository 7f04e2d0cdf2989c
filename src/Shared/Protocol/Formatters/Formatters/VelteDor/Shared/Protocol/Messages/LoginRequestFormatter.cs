/*
 * Maps a LoginRequest onto a two-slot MessagePack array, with Username at index 0 and Password at
 * index 1, both written and read through the resolver's string formatter. Serialize emits nil for
 * a null message. Deserialize returns null when it sees nil; otherwise it builds a new
 * LoginRequest and fills it slot by slot.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class LoginRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.LoginRequest>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.LoginRequest value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(2);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Username, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Password, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.LoginRequest Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // DepthStep raises the reader's nesting depth and throws when the options' security
            // limit is exceeded. The matching decrement just before the return restores the depth
            // for the caller.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.LoginRequest();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Username = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Password = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    // Array entries beyond index 1, such as a third element in a three-element
                    // array, are skipped rather than rejected.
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

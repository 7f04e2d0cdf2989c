/*
 * Converts a RefreshSuccess to and from a three-element MessagePack array of AccessToken,
 * RefreshToken and ExpiresInSeconds. The two tokens go through the resolver's string formatter,
 * which writes nil for a null string. The lifetime is a plain 32-bit integer in the writer's
 * compact integer encoding. Deserialize returns null for a nil payload and otherwise fills a new
 * object slot by slot.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class RefreshSuccessFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.RefreshSuccess>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.RefreshSuccess value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            // Both tokens are strings in adjacent slots, so swapping these two writes still parses
            // on the other side but hands each token to the wrong property.
            writer.WriteArrayHeader(3);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AccessToken, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RefreshToken, options);
            writer.Write(value.ExpiresInSeconds);
        }

        public global::VelteDor.Shared.Protocol.Messages.RefreshSuccess Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.RefreshSuccess();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.AccessToken = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.RefreshToken = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        // ReadInt32 throws rather than truncating if slot 2 holds an integer
                        // outside the int range, such as 3000000000.
                        ____result.ExpiresInSeconds = reader.ReadInt32();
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

/*
 * Encodes an AuthFailure as a MessagePack array of two strings, with the reason code at index 0
 * and the message at index 1, and decodes it back by position. A null object travels as nil and
 * comes back as null.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class AuthFailureFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.AuthFailure>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.AuthFailure value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            // The header promises exactly two values, so adding a property means raising this
            // count and adding a matching case in Deserialize.
            writer.WriteArrayHeader(2);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ReasonCode, options);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.AuthFailure Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }
            // DepthStep raises the reader's nesting depth and throws once it passes the limit in
            // the options' security settings. The matching decrement comes after the loop.
            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.AuthFailure result = new global::VelteDor.Shared.Protocol.Messages.AuthFailure();
            // For example, a one-element array fills only ReasonCode and leaves Message null,
            // while a three-element array fills both and skips the third value.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.ReasonCode = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        result.Message = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            reader.Depth--;
            return result;
        }
    }
}

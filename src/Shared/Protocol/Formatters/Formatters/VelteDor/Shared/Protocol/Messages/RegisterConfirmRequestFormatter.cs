/*
 * Represents a RegisterConfirmRequest as a two-element MessagePack array, with Email at index 0
 * and Code at index 1, each passed through the string formatter from the options' resolver.
 * Serialize writes nil for a null request, and Deserialize answers nil with null before reading
 * any array.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class RegisterConfirmRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.RegisterConfirmRequest>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.RegisterConfirmRequest value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            // Both fields are strings, so the header count and the write order are all that tell
            // the reader which slot is the email and which is the code.
            writer.WriteArrayHeader(2);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Email, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Code, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.RegisterConfirmRequest Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // DepthStep throws when the security policy's maximum depth would be passed; the
            // reader.Depth-- before the return balances it.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.RegisterConfirmRequest();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Email = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Code = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    // Extra slots beyond index 1 are skipped rather than failing the read.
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

/*
 * Encodes a CheckUsernameResponse as three array slots, Exists, CanRegister and a message, and
 * decodes them back by slot index. The two flags are written as MessagePack booleans, and the
 * message goes through the resolver's string formatter.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class CheckUsernameResponseFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.CheckUsernameResponse>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.CheckUsernameResponse value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            // The two booleans sit side by side at indices 0 and 1 with the same type. A swap in
            // either method would still read cleanly but would invert their meaning.
            writer.Write(value.Exists);
            writer.Write(value.CanRegister);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.CheckUsernameResponse Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.CheckUsernameResponse result = new global::VelteDor.Shared.Protocol.Messages.CheckUsernameResponse();
            // A two-element array sets both flags and leaves Message null. A one-element array
            // sets only Exists and leaves CanRegister false.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.Exists = reader.ReadBoolean();
                        break;
                    case 1:
                        result.CanRegister = reader.ReadBoolean();
                        break;
                    case 2:
                        result.Message = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // Lowers the depth raised by DepthStep before the result is handed back.
            reader.Depth--;
            return result;
        }
    }
}

/*
 * Wraps a single username string in a one-element MessagePack array and unwraps it on read. A null
 * request is written as nil and read back as null. A null username inside a present request is
 * handled by the resolver's string formatter.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class CheckUsernameRequestFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.CheckUsernameRequest>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.CheckUsernameRequest value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(1);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Username, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.CheckUsernameRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Counts this object as one level toward the options' depth limit; the decrement after
            // the loop restores it.
            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.CheckUsernameRequest result = new global::VelteDor.Shared.Protocol.Messages.CheckUsernameRequest();
            // An empty array yields a request whose Username is null, and entries beyond index 0
            // are skipped.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.Username = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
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

/*
 * Converts DisconnectNotify to and from a two-element MessagePack array, with PlayerId at index 0
 * and Reason at index 1. A null object is written as nil and read back as null.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class DisconnectNotifyFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.DisconnectNotify>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.DisconnectNotify value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // The count of 2 must match the two writes that follow. If a field is appended, both
            // this number and a new case in Deserialize are needed.
            writer.WriteArrayHeader(2);
            writer.Write(value.PlayerId);
            // Reason goes through the resolver's string formatter, so a null Reason is written as
            // nil instead of failing.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Reason, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.DisconnectNotify Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            // Elements are matched by position, not name. A one-element array yields a notify with
            // Reason left at its default, and extra trailing elements are skipped.
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.DisconnectNotify disconnectNotify = new global::VelteDor.Shared.Protocol.Messages.DisconnectNotify();
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                case 0:
                    disconnectNotify.PlayerId = reader.ReadInt32();
                    break;
                case 1:
                    disconnectNotify.Reason = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                default:
                    reader.Skip();
                    break;
                }
            }

            // This undoes the depth increment from DepthStep before the object is returned.
            reader.Depth--;
            return disconnectNotify;
        }
    }
}

/*
 * Converts UninstallModulePacket to and from a five-element MessagePack array with fixed
 * positions: PrefabName, TargetPosition, TargetRotation, ServiceProviderId, RequestId. Serialize
 * and Deserialize must agree on this order, so moving or inserting a field in one needs the same
 * change in the other and in every peer that reads the packet. Strings and Vec3f values go through
 * formatters taken from the options' resolver, so that resolver decides how a Vec3f is encoded. A
 * null packet is written as nil and read back as null.
 */
#nullable disable

using MessagePack;
using MessagePack.Formatters;
using System.Buffers;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class UninstallModulePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.UninstallModulePacket>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.UninstallModulePacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
            // The header count must equal the number of values written below, because a reader
            // takes that many following elements as this packet's fields.
            writer.WriteArrayHeader(5);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.PrefabName, options);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>(formatterResolver).Serialize(ref writer, value.TargetPosition, options);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>(formatterResolver).Serialize(ref writer, value.TargetRotation, options);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.ServiceProviderId, options);
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Serialize(ref writer, value.RequestId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.UninstallModulePacket Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // DepthStep raises the reader's nesting depth and throws once it passes the limit set
            // in the options' security settings. The nil check comes before it, so a nil packet
            // never changes the depth.
            options.Security.DepthStep(ref reader);
            global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
            int arrayHeader = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.UninstallModulePacket value = new global::VelteDor.Shared.Protocol.Messages.UninstallModulePacket();

            // Reads as many elements as the header states, not a fixed five. A three-element array
            // sets only PrefabName, TargetPosition and TargetRotation, and the rest keep whatever
            // the constructor gave them.
            for (int i = 0; i < arrayHeader; i++)
            {
                switch (i)
                {
                    case 0:
                        value.PrefabName = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                        continue;
                    case 1:
                        value.TargetPosition = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>(formatterResolver).Deserialize(ref reader, options);
                        continue;
                    case 2:
                        value.TargetRotation = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>(formatterResolver).Deserialize(ref reader, options);
                        continue;
                    case 3:
                        value.ServiceProviderId = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                        continue;
                    case 4:
                        value.RequestId = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<string>(formatterResolver).Deserialize(ref reader, options);
                        continue;
                    // Elements past index 4 are skipped, so a sender with extra trailing fields
                    // still decodes.
                    default:
                        reader.Skip();
                        continue;
                }
            }

            // Undoes the DepthStep increment so values read after this packet start at the right
            // depth.
            int num = reader.Depth;
            reader.Depth = num - 1;
            return value;
        }
    }
}

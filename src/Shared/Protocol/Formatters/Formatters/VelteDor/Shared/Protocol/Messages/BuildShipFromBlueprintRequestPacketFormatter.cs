/*
 * Turns a BuildShipFromBlueprintRequestPacket into a three-element MessagePack array of strings
 * and rebuilds it by array position: stack instance id, request id, then service provider id. All
 * three go through the resolver's string formatter, so Serialize and Deserialize only have to
 * agree on the index order. A null packet round-trips as nil.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class BuildShipFromBlueprintRequestPacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintRequestPacket>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintRequestPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // Raising this count without adding a matching write, or the reverse, leaves the
            // header disagreeing with the values that follow, and everything after it is misread.
            writer.WriteArrayHeader(3);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StackInstanceId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RequestId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceProviderId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Counts this object as one nesting level against the options' maximum depth;
            // reader.Depth is lowered again after the loop.
            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintRequestPacket result = new global::VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintRequestPacket();
            // All three slots are strings, so swapping two cases would still read without error
            // but put ids into the wrong properties. The indices must stay aligned with Serialize.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.StackInstanceId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        result.RequestId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        result.ServiceProviderId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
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

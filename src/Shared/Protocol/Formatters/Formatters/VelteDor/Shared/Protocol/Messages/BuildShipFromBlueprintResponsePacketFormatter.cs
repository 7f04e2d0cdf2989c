/*
 * Serializes a BuildShipFromBlueprintResponsePacket as five array slots and reads them back by
 * position: success flag, error, request id, ready time in ticks, then ship name. The tick count
 * is a 64-bit integer written directly, while the three strings go through the resolver's string
 * formatter. A shorter incoming array leaves trailing properties at their defaults, and a longer
 * one has its extra values skipped.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class BuildShipFromBlueprintResponsePacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintResponsePacket>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintResponsePacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            IFormatterResolver resolver = options.Resolver;
            // Five values follow in the order 0 Success, 1 Error, 2 RequestId, 3 ReadyAtUtcTicks,
            // 4 ShipName, which are the same indices the switch in Deserialize uses.
            writer.WriteArrayHeader(5);
            writer.Write(value.Success);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Error, options);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RequestId, options);
            // The writer picks the smallest integer encoding that holds the value, so a small tick
            // count takes fewer bytes; ReadInt64 accepts any of those forms.
            writer.Write(value.ReadyAtUtcTicks);
            resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ShipName, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }
            options.Security.DepthStep(ref reader);
            IFormatterResolver resolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintResponsePacket result = new global::VelteDor.Shared.Protocol.Messages.BuildShipFromBlueprintResponsePacket();
            // For example, a four-element array that has no ShipName leaves ShipName null, while
            // ReadyAtUtcTicks is still read from index 3.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.Success = reader.ReadBoolean();
                        break;
                    case 1:
                        result.Error = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        result.RequestId = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        result.ReadyAtUtcTicks = reader.ReadInt64();
                        break;
                    case 4:
                        result.ShipName = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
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

/*
 * Carries a single integer, the blueprint registry id, as a one-element MessagePack array in both
 * directions. No resolver is fetched because the only field is written and read directly as an
 * Int32.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class BlueprintDnaRequestPacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.BlueprintDnaRequestPacket>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.BlueprintDnaRequestPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(1);
            writer.Write(value.BlueprintRegistryId);
        }

        public global::VelteDor.Shared.Protocol.Messages.BlueprintDnaRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // The depth is stepped even for this flat object, so the same nesting limit applies
            // wherever the packet is embedded. It is decremented again before returning.
            options.Security.DepthStep(ref reader);
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.BlueprintDnaRequestPacket result = new global::VelteDor.Shared.Protocol.Messages.BlueprintDnaRequestPacket();
            // An empty array gives an object with BlueprintRegistryId 0, and any entries after the
            // first are skipped.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.BlueprintRegistryId = reader.ReadInt32();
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

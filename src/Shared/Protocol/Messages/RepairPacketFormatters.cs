/*
 * Serializes the repair request and response packets for MessagePack by hand. The resolver hands
 * out one formatter for each of the two packet types and null for every other type. Each formatter
 * writes its fields as a fixed-length array in a fixed order, which its Deserialize reads back by
 * position. Null strings are written as empty strings.
 */
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>Same wire payload shape as <see cref="DockedShipRepairPacketFormatters"/> (client resolves service provider to dock id).</summary>
    public sealed class RepairPacketResolver : IFormatterResolver
    {
        public static readonly RepairPacketResolver Instance = new RepairPacketResolver();

        private RepairPacketResolver()
        {
        }

        /// <summary>
        /// Returning null for other types lets a composite resolver move on to its next resolver.
        /// </summary>
        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            if (typeof(T) == typeof(RepairRequestPacket))
                return (IMessagePackFormatter<T>)(object)RepairRequestPacketFormatter.Instance;
            if (typeof(T) == typeof(RepairResponsePacket))
                return (IMessagePackFormatter<T>)(object)RepairResponsePacketFormatter.Instance;
            return null;
        }
    }

    internal sealed class RepairRequestPacketFormatter : IMessagePackFormatter<RepairRequestPacket>
    {
        public static readonly RepairRequestPacketFormatter Instance = new RepairRequestPacketFormatter();

        public void Serialize(ref MessagePackWriter w, RepairRequestPacket v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(1);
            // A null id is sent as an empty string, so this field is never nil on the wire.
            w.Write(v.ServiceProviderId ?? string.Empty);
        }

        public RepairRequestPacket Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The header count is read to advance the reader, and the single field is then read by
            // position.
            r.ReadArrayHeader();
            return new RepairRequestPacket { ServiceProviderId = r.ReadString() };
        }
    }

    internal sealed class RepairResponsePacketFormatter : IMessagePackFormatter<RepairResponsePacket>
    {
        public static readonly RepairResponsePacketFormatter Instance = new RepairResponsePacketFormatter();

        public void Serialize(ref MessagePackWriter w, RepairResponsePacket v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(2);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
        }

        public RepairResponsePacket Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            // Object initializers run in textual order, so Success is read before Error, matching
            // the order Serialize writes them.
            return new RepairResponsePacket { Success = r.ReadBoolean(), Error = r.ReadString() };
        }
    }
}

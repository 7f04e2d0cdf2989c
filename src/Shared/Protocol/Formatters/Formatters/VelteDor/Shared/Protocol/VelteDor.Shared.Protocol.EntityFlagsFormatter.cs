/*
 * Stores EntityFlags as an unsigned 16-bit integer and casts it back on read. Combined bits
 * survive the round trip as long as the value fits in a ushort. The read does not check the bits
 * against declared members.
 */
#pragma warning disable 219
#pragma warning disable 162
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol
{
    public sealed class EntityFlagsFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.EntityFlags>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.EntityFlags value, MessagePackSerializerOptions options)
        {
            writer.Write((ushort)value);
        }

        public global::VelteDor.Shared.Protocol.EntityFlags Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::VelteDor.Shared.Protocol.EntityFlags)reader.ReadUInt16();
        }
    }
}

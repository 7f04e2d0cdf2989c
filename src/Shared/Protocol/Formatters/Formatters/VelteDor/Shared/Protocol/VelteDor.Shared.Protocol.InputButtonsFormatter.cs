/*
 * Encodes InputButtons as a ushort and decodes it with ReadUInt16, so all 16 bits of the value
 * round-trip. A stored integer that is negative or above 65535 makes ReadUInt16 throw rather than
 * truncate.
 */
#pragma warning disable 219
#pragma warning disable 162
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol
{
    public sealed class InputButtonsFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.InputButtons>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.InputButtons value, MessagePackSerializerOptions options)
        {
            writer.Write((ushort)value);
        }

        public global::VelteDor.Shared.Protocol.InputButtons Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::VelteDor.Shared.Protocol.InputButtons)reader.ReadUInt16();
        }
    }
}

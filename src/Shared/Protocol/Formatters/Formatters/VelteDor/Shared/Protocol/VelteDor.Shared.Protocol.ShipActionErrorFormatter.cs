/*
 * Sends a ShipActionError as one MessagePack integer through a byte cast and reads it back with
 * ReadByte. A stored number outside 0–255 makes the read throw, and an in-range number with no
 * declared member is cast without complaint.
 */
#pragma warning disable 219
#pragma warning disable 162
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol
{
    public sealed class ShipActionErrorFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.ShipActionError>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.ShipActionError value, MessagePackSerializerOptions options)
        {
            writer.Write((byte)value);
        }

        public global::VelteDor.Shared.Protocol.ShipActionError Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::VelteDor.Shared.Protocol.ShipActionError)reader.ReadByte();
        }
    }
}

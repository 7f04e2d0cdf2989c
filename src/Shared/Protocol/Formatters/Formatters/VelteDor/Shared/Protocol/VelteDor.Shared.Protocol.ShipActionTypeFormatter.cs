/*
 * Carries a ShipActionType as a single byte-sized MessagePack integer and restores it by casting
 * the result of ReadByte. Values above 255 fail the read, and an in-range value is accepted
 * whether or not the enum declares it.
 */
#pragma warning disable 219
#pragma warning disable 162
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol
{
    public sealed class ShipActionTypeFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.ShipActionType>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.ShipActionType value, MessagePackSerializerOptions options)
        {
            writer.Write((byte)value);
        }

        public global::VelteDor.Shared.Protocol.ShipActionType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::VelteDor.Shared.Protocol.ShipActionType)reader.ReadByte();
        }
    }
}

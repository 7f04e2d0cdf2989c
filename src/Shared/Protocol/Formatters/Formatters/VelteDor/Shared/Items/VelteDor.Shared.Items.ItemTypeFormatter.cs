/*
 * Stores ItemType as a plain MessagePack integer through an int cast and casts it back on read.
 * There is no check that the number matches a declared member, so undefined values pass through as
 * they are.
 */
#pragma warning disable 219
#pragma warning disable 162
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Items
{
    public sealed class ItemTypeFormatter : IMessagePackFormatter<global::VelteDor.Shared.Items.ItemType>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Items.ItemType value, MessagePackSerializerOptions options)
        {
            writer.Write((int)value);
        }

        public global::VelteDor.Shared.Items.ItemType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::VelteDor.Shared.Items.ItemType)reader.ReadInt32();
        }
    }
}

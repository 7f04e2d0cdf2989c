/*
 * Encodes ItemSubtype as its int value and decodes any 32-bit integer back into the enum by cast.
 * A number with no named member therefore comes through unchanged rather than failing.
 */
#pragma warning disable 219
#pragma warning disable 162
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Items
{
    public sealed class ItemSubtypeFormatter : IMessagePackFormatter<global::VelteDor.Shared.Items.ItemSubtype>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Items.ItemSubtype value, MessagePackSerializerOptions options)
        {
            writer.Write((int)value);
        }

        public global::VelteDor.Shared.Items.ItemSubtype Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::VelteDor.Shared.Items.ItemSubtype)reader.ReadInt32();
        }
    }
}

/*
 * Writes an ItemInstance as a seven-element MessagePack array and reads it back by position, with
 * InstanceId at index 0 and MetaTag at index 6. Strings and the CustomData dictionary are handed
 * to formatters from options.Resolver. DefinitionId, Quantity and SlotIndex are written as
 * integers and read with ReadInt32. Serialize and Deserialize share one index order, so reordering
 * either alone would put values into the wrong properties.
 */
#pragma warning disable 219
#pragma warning disable 162
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Items
{
    using global::System.Buffers;
    using global::MessagePack;

    public sealed class ItemInstanceFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Items.ItemInstance>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Items.ItemInstance value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }
            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(7);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.InstanceId, options);
            writer.Write(value.DefinitionId);
            writer.Write(value.Quantity);
            // CustomData goes through the resolver's Dictionary<string, string> formatter, so the
            // encoding of its entries is decided there rather than here.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, string>>().Serialize(ref writer, value.CustomData, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StorageId, options);
            writer.Write(value.SlotIndex);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.MetaTag, options);
        }

        public global::VelteDor.Shared.Items.ItemInstance Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // Reading follows the stored count. A five-element array fills InstanceId,
            // DefinitionId, Quantity, CustomData and StorageId, and leaves SlotIndex and MetaTag
            // at whatever the constructor gives them.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Items.ItemInstance();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.InstanceId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.DefinitionId = reader.ReadInt32();
                        break;
                    case 2:
                        ____result.Quantity = reader.ReadInt32();
                        break;
                    case 3:
                        ____result.CustomData = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, string>>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        ____result.StorageId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        ____result.SlotIndex = reader.ReadInt32();
                        break;
                    case 6:
                        ____result.MetaTag = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    // Entries past index 6 are consumed and discarded, so the reader stays
                    // positioned at the next value.
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Pairs with the DepthStep call at the top, returning the nesting count to its value
            // on entry.
            reader.Depth--;
            return ____result;
        }
    }
}

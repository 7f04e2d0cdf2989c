/*
 * Converts an ItemDefinitionsList to and from a two-element MessagePack array, with TotalCount at
 * position 0 and the Items list at position 1. Serialize writes nil for a null message; otherwise
 * it writes the header and then each field in index order. Deserialize reads in that same order,
 * so the position where a field is written must match its case label. The list and its
 * ItemDefinition elements are handed to whichever formatter the options' resolver supplies for
 * that list type.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class ItemDefinitionsListFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ItemDefinitionsList>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ItemDefinitionsList value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            // The header count must equal the number of values written below, or the reader on the
            // other side ends up misaligned with the following data.
            writer.WriteArrayHeader(2);
            writer.Write(value.TotalCount);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Items.ItemDefinition>>().Serialize(ref writer, value.Items, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.ItemDefinitionsList Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.ItemDefinitionsList();

            // Entries are matched by position. A shorter array leaves later properties at the
            // values the constructor set, and a longer array has its extra entries skipped.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.TotalCount = reader.ReadInt32();
                        break;
                    case 1:
                        ____result.Items = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::VelteDor.Shared.Items.ItemDefinition>>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

}

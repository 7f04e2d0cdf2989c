/*
 * Serializes an ItemDefinition as a 14-element MessagePack array, where each property is
 * identified by its position rather than a key, and rebuilds one from such an array. Serialize
 * writes the properties in a fixed order, and Deserialize reads them back by matching the loop
 * index to the same order, so the two methods must change together. Strings, the item type and the
 * subtype array go through formatters looked up from options.Resolver. Numbers and flags are
 * written directly. A null definition is carried as MessagePack nil in both directions.
 */
#pragma warning disable 219
#pragma warning disable 162
using System;
using System.Linq;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Items
{
    using global::System.Buffers;
    using global::MessagePack;

    public sealed class ItemDefinitionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Items.ItemDefinition>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Items.ItemDefinition value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }
            var formatterResolver = options.Resolver;
            // The header count must equal the number of writes below. If it does not, a reader
            // assigns every later element to the wrong property.
            writer.WriteArrayHeader(14);
            writer.Write(value.Id);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Description, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Items.ItemType>().Serialize(ref writer, value.Type, options);
            writer.Write(value.MaxStack);
            writer.Write(value.BaseValue);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.IconPath, options);
            writer.Write(value.IsCraftable);
            writer.Write(value.ResearchValue);
            writer.Write(value.CraftingTime);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StorageId, options);
            writer.Write(value.RequiresDNA);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ModuleStatsJson, options);
            // Subtypes is the last slot, index 13. A new property goes after it so that every
            // existing index keeps its meaning, since readers map elements by position.
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Items.ItemSubtype[]>().Serialize(ref writer, value.Subtypes, options);
        }

        public global::VelteDor.Shared.Items.ItemDefinition Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // A nil marker is consumed and yields null, which matches the nil that Serialize
            // writes for a null definition.
            if (reader.TryReadNil()) return null;
            // Raises the reader's nesting depth and throws if it passes the limit in
            // options.Security. The matching decrement before the return keeps the count balanced
            // for the caller.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // The stored length drives the loop, not the 14 written by Serialize. A shorter array
            // leaves the remaining properties as the parameterless constructor set them. For
            // example, a 12-element array fills Id through RequiresDNA (indexes 0–11) and leaves
            // ModuleStatsJson and Subtypes untouched.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Items.ItemDefinition();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Id = reader.ReadInt32();
                        break;
                    case 1:
                        ____result.Name = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.Description = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        ____result.Type = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Items.ItemType>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        ____result.MaxStack = reader.ReadInt32();
                        break;
                    case 5:
                        ____result.BaseValue = reader.ReadSingle();
                        break;
                    case 6:
                        ____result.IconPath = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 7:
                        ____result.IsCraftable = reader.ReadBoolean();
                        break;
                    case 8:
                        ____result.ResearchValue = reader.ReadSingle();
                        break;
                    case 9:
                        ____result.CraftingTime = reader.ReadSingle();
                        break;
                    case 10:
                        ____result.StorageId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 11:
                        ____result.RequiresDNA = reader.ReadBoolean();
                        break;
                    case 12:
                        ____result.ModuleStatsJson = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 13:
                        ____result.Subtypes = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Items.ItemSubtype[]>().Deserialize(ref reader, options);
                        break;
                    // Elements beyond index 13 are skipped whole, so an array with extra trailing
                    // entries still deserializes and the reader ends at the next value.
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Undoes the DepthStep above. It is reached only when every element was read without
            // throwing.
            reader.Depth--;
            return ____result;
        }
    }
}

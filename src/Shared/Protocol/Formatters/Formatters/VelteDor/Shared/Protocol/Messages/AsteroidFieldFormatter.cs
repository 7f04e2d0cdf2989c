/*
 * Converts an AsteroidField to and from a two-element MessagePack array: slot 0 holds the asteroid
 * list and slot 1 the server time in milliseconds. Serialize writes nil for a null field;
 * otherwise it writes the header and then both slots in index order. Deserialize reverses this,
 * mapping each array position to a property by its index. Both methods must agree on these
 * positions, because a slot moved in one method but not the other would land on the wrong
 * property.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class AsteroidFieldFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.AsteroidField>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.AsteroidField value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // The count of 2 must match the number of values written after it, or whoever reads
            // the next value would start in the wrong place.
            writer.WriteArrayHeader(2);
            // The list goes through the resolver's formatter, so each AsteroidData element is
            // encoded by whatever formatter the options supply for that type.
            formatterResolver.GetFormatterWithVerify<System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.AsteroidData>>().Serialize(ref writer, value.Asteroids, options);
            writer.Write(value.ServerTimeMsUtc);
        }

        public global::VelteDor.Shared.Protocol.Messages.AsteroidField Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.AsteroidField result = new global::VelteDor.Shared.Protocol.Messages.AsteroidField();
            // The case is picked by array position, not by its order in the switch, so case 1
            // coming before case 0 changes nothing. A shorter array leaves the later properties at
            // their defaults, and extra entries are skipped.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 1:
                        result.ServerTimeMsUtc = reader.ReadInt64();
                        break;
                    case 0:
                        result.Asteroids = formatterResolver.GetFormatterWithVerify<System.Collections.Generic.List<global::VelteDor.Shared.Protocol.Messages.AsteroidData>>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Undoes the depth step taken above, so sibling values read afterwards are not counted
            // as nested inside this one.
            reader.Depth--;
            return result;
        }
    }
}

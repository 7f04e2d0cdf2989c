/*
 * Converts WorldSnapshot to and from a seven-element MessagePack array: ServerTick,
 * ServerTimeMsUtc, Entities, SequenceNumber, LiteProjectiles, LiteMaxShots and VisibleBoltCap.
 * Only the EntityState[] goes through a resolver formatter. The scalars are written directly and
 * read back with width-specific readers, so each Read call must match its property's type. A null
 * snapshot is written as nil and read back as null.
 */
#nullable disable

using MessagePack;
using MessagePack.Formatters;
using System.Buffers;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class WorldSnapshotFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.WorldSnapshot>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.WorldSnapshot value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
            writer.WriteArrayHeader(7);
            writer.Write(value.ServerTick);
            writer.Write(value.ServerTimeMsUtc);
            // The whole Entities array occupies one slot of the seven however many EntityState
            // entries it holds, so later indices never shift with its length.
            global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Messages.EntityState[]>(formatterResolver).Serialize(ref writer, value.Entities, options);
            writer.Write(value.SequenceNumber);
            writer.Write(value.LiteProjectiles);
            writer.Write(value.LiteMaxShots);
            writer.Write(value.VisibleBoltCap);
        }

        public global::VelteDor.Shared.Protocol.Messages.WorldSnapshot Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
            int arrayHeader = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.WorldSnapshot value = new global::VelteDor.Shared.Protocol.Messages.WorldSnapshot();

            // Senders with fewer or more elements still decode. Missing trailing fields keep their
            // constructor values, and extras fall to Skip.
            for (int i = 0; i < arrayHeader; i++)
            {
                switch (i)
                {
                    case 0:
                        value.ServerTick = reader.ReadInt32();
                        continue;
                    case 1:
                        value.ServerTimeMsUtc = reader.ReadInt64();
                        continue;
                    case 2:
                        value.Entities = global::MessagePack.FormatterResolverExtensions.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Messages.EntityState[]>(formatterResolver).Deserialize(ref reader, options);
                        continue;
                    case 3:
                        value.SequenceNumber = reader.ReadInt32();
                        continue;
                    case 4:
                        value.LiteProjectiles = reader.ReadBoolean();
                        continue;
                    case 5:
                        // ReadByte and ReadUInt16 throw OverflowException when the stored number
                        // is out of range, such as a LiteMaxShots of 300 or a VisibleBoltCap of
                        // 70000.
                        value.LiteMaxShots = reader.ReadByte();
                        continue;
                    case 6:
                        value.VisibleBoltCap = reader.ReadUInt16();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            // Pairs with DepthStep so the reader's depth returns to its entry value for whatever
            // follows the snapshot.
            int num = reader.Depth;
            reader.Depth = num - 1;
            return value;
        }
    }
}

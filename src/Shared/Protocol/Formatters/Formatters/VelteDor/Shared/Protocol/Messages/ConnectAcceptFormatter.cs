/*
 * Converts a ConnectAccept to a fourteen-slot MessagePack array and back, reading each slot into a
 * property by its index. Slots 0 to 7 are integers written directly, and 8 and 9 hold the spawn
 * position and rotation through the resolver's Vec3f and Quatf formatters. Slot 11 is the ship
 * visual DNA string, 12 is a nested ShipStatsSnapshot and 13 is the session role. Slot 10 is
 * always written as nil and never read into a property, which keeps the later slots at fixed
 * positions.
 */
using VelteDor.Shared.Protocol.Messages;
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class ConnectAcceptFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ConnectAccept>
    {
        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ConnectAccept value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // The count includes the nil at index 10, so thirteen properties produce fourteen
            // values.
            writer.WriteArrayHeader(14);
            writer.Write(value.ProtocolVersion);
            writer.Write(value.PlayerId);
            writer.Write(value.ServerTickRateHz);
            writer.Write(value.SnapshotRateHz);
            writer.Write(value.SectorId);
            writer.Write(value.SectorSeed);
            // Index 6, just above, is the only 64-bit value, so the reader uses ReadInt64 there
            // and ReadInt32 for the other integers.
            writer.Write(value.ServerTimeMsUtc);
            writer.Write(value.ServerTickAtSend);
            formatterResolver.GetFormatterWithVerify<Vec3f>().Serialize(ref writer, value.SpawnPosition, options);
            formatterResolver.GetFormatterWithVerify<Quatf>().Serialize(ref writer, value.SpawnRotation, options);
            // Index 10 is a nil that holds the position open. Dropping it would shift
            // ShipVisualDNA, ShipStats and SessionRole down by one, and the reader would assign
            // them to the wrong properties.
            writer.WriteNil();
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ShipVisualDNA, options);
            // The nested snapshot is written by its own formatter as a single value that occupies
            // index 12.
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Messages.ShipStatsSnapshot>().Serialize(ref writer, value.ShipStats, options);
            writer.Write(value.SessionRole);
        }

        public global::VelteDor.Shared.Protocol.Messages.ConnectAccept Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.ConnectAccept result = new global::VelteDor.Shared.Protocol.Messages.ConnectAccept();
            // There is no case 10, so the nil at that index falls through to default and is
            // skipped. For example, an array of 12 values fills indices 0 to 11 and leaves
            // ShipStats and SessionRole at their defaults.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                    case 0:
                        result.ProtocolVersion = reader.ReadInt32();
                        break;
                    case 1:
                        result.PlayerId = reader.ReadInt32();
                        break;
                    case 2:
                        result.ServerTickRateHz = reader.ReadInt32();
                        break;
                    case 3:
                        result.SnapshotRateHz = reader.ReadInt32();
                        break;
                    case 4:
                        result.SectorId = reader.ReadInt32();
                        break;
                    case 5:
                        result.SectorSeed = reader.ReadInt32();
                        break;
                    case 6:
                        result.ServerTimeMsUtc = reader.ReadInt64();
                        break;
                    case 7:
                        result.ServerTickAtSend = reader.ReadInt32();
                        break;
                    case 8:
                        result.SpawnPosition = formatterResolver.GetFormatterWithVerify<Vec3f>().Deserialize(ref reader, options);
                        break;
                    case 9:
                        result.SpawnRotation = formatterResolver.GetFormatterWithVerify<Quatf>().Deserialize(ref reader, options);
                        break;
                    case 11:
                        result.ShipVisualDNA = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 12:
                        result.ShipStats = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Messages.ShipStatsSnapshot>().Deserialize(ref reader, options);
                        break;
                    case 13:
                        result.SessionRole = reader.ReadInt32();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return result;
        }
    }
}

/*
 * Writes and reads a PlayerReconstructAck as a thirteen-element MessagePack array with fixed
 * positions. Identifiers are at 0 to 2, spawn position and rotation at 3 and 4, two strings at 5
 * and 6, and six float gauges at 7 to 12. Primitive fields use the writer's and reader's own
 * methods, while Vec3f, Quatf and string are delegated to formatters obtained from the options'
 * resolver. Deserialize walks the array by index, assigns each slot to the matching property, and
 * returns null only when the payload itself is nil.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;
using MessagePack.Formatters;



namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages {
    public sealed class PlayerReconstructAckFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.PlayerReconstructAck>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.PlayerReconstructAck value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            // Thirteen must match the number of writes that follow. A field added after
            // EnergyCapacityMj would take index 13, which needs this count raised to 14 and a
            // matching case in Deserialize.
            writer.WriteArrayHeader(13);
            writer.Write(value.PlayerId);
            // RequestId is unsigned and is read back with ReadUInt32, so a negative integer in
            // slot 1 throws instead of wrapping.
            writer.Write(value.RequestId);
            writer.Write(value.SectorId);
            // GetFormatterWithVerify throws if the resolver has no formatter for Vec3f or Quatf,
            // so those types must be resolvable by the resolver in use.
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Serialize(ref writer, value.SpawnPosition, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Quatf>().Serialize(ref writer, value.SpawnRotation, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StationName, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ServiceProviderId, options);
            // The six gauges are written with Write(float), which stores each one as a MessagePack
            // float32.
            writer.Write(value.StructureCurrent);
            writer.Write(value.StructureMax);
            writer.Write(value.ShieldCurrent);
            writer.Write(value.ShieldMax);
            writer.Write(value.EnergyCurrentMj);
            writer.Write(value.EnergyCapacityMj);
        }

        public global::VelteDor.Shared.Protocol.Messages.PlayerReconstructAck Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Protocol.Messages.PlayerReconstructAck();

            // With a twelve-element array, slot 12 is never visited and EnergyCapacityMj keeps the
            // value the constructor gave it.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.PlayerId = reader.ReadInt32();
                        break;
                    case 1:
                        ____result.RequestId = reader.ReadUInt32();
                        break;
                    case 2:
                        ____result.SectorId = reader.ReadInt32();
                        break;
                    case 3:
                        ____result.SpawnPosition = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        ____result.SpawnRotation = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Quatf>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        ____result.StationName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 6:
                        ____result.ServiceProviderId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 7:
                        ____result.StructureCurrent = reader.ReadSingle();
                        break;
                    case 8:
                        ____result.StructureMax = reader.ReadSingle();
                        break;
                    case 9:
                        ____result.ShieldCurrent = reader.ReadSingle();
                        break;
                    case 10:
                        ____result.ShieldMax = reader.ReadSingle();
                        break;
                    case 11:
                        ____result.EnergyCurrentMj = reader.ReadSingle();
                        break;
                    case 12:
                        ____result.EnergyCapacityMj = reader.ReadSingle();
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

/*
 * Converts ConsumeItemPacket to and from an eight-element MessagePack array in which each property
 * has a fixed position. Positions 2 and 6 carry no property: Serialize writes nil there, and
 * Deserialize lets them fall through to the skip branch. Keeping those gaps preserves the index of
 * every later field, so TargetPosition stays at 3 and SourceStorageId at 7.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class ConsumeItemPacketFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.ConsumeItemPacket>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.ConsumeItemPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // The eight slots are: DefinitionId 0, Quantity 1, empty 2, TargetPosition 3,
            // RequestId 4, TargetRotation 5, empty 6, SourceStorageId 7.
            writer.WriteArrayHeader(8);
            writer.Write(value.DefinitionId);
            writer.Write(value.Quantity);
            // Placeholder for index 2. Without it, TargetPosition would land on index 2, where the
            // reader skips it, and every later field would shift down by one.
            writer.WriteNil();
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Serialize(ref writer, value.TargetPosition, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RequestId, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Serialize(ref writer, value.TargetRotation, options);
            // Placeholder for index 6, so SourceStorageId still lands on index 7.
            writer.WriteNil();
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SourceStorageId, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.ConsumeItemPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // DepthStep raises the reader's nesting depth and throws once the configured maximum
            // is exceeded. This bounds how deeply nested input can drive this formatter and the
            // ones it calls.
            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            int num = reader.ReadArrayHeader();
            global::VelteDor.Shared.Protocol.Messages.ConsumeItemPacket consumeItemPacket = new global::VelteDor.Shared.Protocol.Messages.ConsumeItemPacket();
            // Fields are matched by position. For example, a four-element array runs cases 0, 1,
            // the skip for 2, and case 3, so only DefinitionId, Quantity and TargetPosition are
            // set.
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                case 0:
                    consumeItemPacket.DefinitionId = reader.ReadInt32();
                    break;
                case 1:
                    consumeItemPacket.Quantity = reader.ReadInt32();
                    break;
                case 3:
                    consumeItemPacket.TargetPosition = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Deserialize(ref reader, options);
                    break;
                case 4:
                    consumeItemPacket.RequestId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 5:
                    consumeItemPacket.TargetRotation = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Deserialize(ref reader, options);
                    break;
                case 7:
                    consumeItemPacket.SourceStorageId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                // This branch handles indices 2 and 6 and anything past 7. It consumes one
                // complete value each time, so the reader stays aligned on the next element.
                default:
                    reader.Skip();
                    break;
                }
            }

            reader.Depth--;
            return consumeItemPacket;
        }
    }
}

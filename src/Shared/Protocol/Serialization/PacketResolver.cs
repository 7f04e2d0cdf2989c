/*
 * Serializes ConsumeItemPacket as a six-element MessagePack array and reads it back by position.
 * The resolver returns the custom formatter only for ConsumeItemPacket and null for every other
 * type. Vec3f values and the storage id go through formatters looked up from options.Resolver, so
 * the resolver chain in the options must supply a Vec3f formatter.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// MessagePack resolver that handles ConsumeItemPacket custom formatter.
    /// </summary>
    public class ConsumeItemPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// The constructor is private, so this field is the only instance.
        /// </summary>
        public static readonly ConsumeItemPacketResolver Instance = new ConsumeItemPacketResolver();
        private ConsumeItemPacketResolver() { }

        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            if (typeof(T) == typeof(ConsumeItemPacket))
                return (IMessagePackFormatter<T>)(object)ConsumeItemPacketCustomFormatter.Instance;
            return null;
        }
    }

    /// <summary>
    /// Manual formatter for ConsumeItemPacket to ensure proper deserialization.
    /// </summary>
    public class ConsumeItemPacketCustomFormatter : IMessagePackFormatter<ConsumeItemPacket>
    {
        public static readonly ConsumeItemPacketCustomFormatter Instance = new ConsumeItemPacketCustomFormatter();

        public void Serialize(ref MessagePackWriter writer, ConsumeItemPacket value, MessagePackSerializerOptions options)
        {
            // A null packet is written as nil instead of an array.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            // The six elements follow the order that the index switch in Deserialize expects.
            writer.WriteArrayHeader(6);
            writer.WriteInt32(value.DefinitionId);
            writer.WriteInt32(value.Quantity);
            writer.Write(value.RequestId);
            // GetFormatterWithVerify throws when the options' resolver has no formatter for the
            // type, rather than returning null.
            options.Resolver.GetFormatterWithVerify<Vec3f>().Serialize(ref writer, value.TargetPosition, options);
            options.Resolver.GetFormatterWithVerify<Vec3f>().Serialize(ref writer, value.TargetRotation, options);
            options.Resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SourceStorageId, options);
        }

        public ConsumeItemPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Nil input yields a newly constructed packet rather than null, so Deserialize never
            // returns null.
            if (reader.TryReadNil())
                return new ConsumeItemPacket();
            int arrayLength = reader.ReadArrayHeader();
            // These are the defaults used when the array is shorter than six: quantity 1, empty
            // strings and default vectors. For example, a 3-element array sets DefinitionId,
            // Quantity and RequestId and leaves the rest at these values.
            int definitionId = 0, quantity = 1;
            string requestId = string.Empty;
            Vec3f pos = default, rot = default;
            string sourceStorageId = string.Empty;
            // Reading by index lets any length work: missing trailing fields keep their defaults,
            // and elements beyond index 5 are skipped.
            for (int i = 0; i < arrayLength; i++)
            {
                switch (i)
                {
                    case 0: definitionId = reader.ReadInt32(); break;
                    case 1: quantity = reader.ReadInt32(); break;
                    // Nil strings here and in case 5 become empty strings.
                    case 2: requestId = reader.ReadString() ?? string.Empty; break;
                    case 3: pos = options.Resolver.GetFormatterWithVerify<Vec3f>().Deserialize(ref reader, options); break;
                    case 4: rot = options.Resolver.GetFormatterWithVerify<Vec3f>().Deserialize(ref reader, options); break;
                    case 5: sourceStorageId = reader.ReadString() ?? string.Empty; break;
                    default: reader.Skip(); break;
                }
            }
            return new ConsumeItemPacket
            {
                DefinitionId = definitionId,
                Quantity = quantity,
                RequestId = requestId,
                TargetPosition = pos,
                TargetRotation = rot,
                SourceStorageId = sourceStorageId
            };
        }
    }
}

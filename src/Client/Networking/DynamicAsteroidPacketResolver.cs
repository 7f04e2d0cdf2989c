/*
 * Provides hand-written MessagePack formatters for the two dynamic asteroid messages, plus a
 * resolver that hands them out. Each message is written as a positional array: [asteroid data,
 * expiry in Unix milliseconds] for a spawn, and [asteroid id] for a removal. A null message is
 * written as nil and read back as null. The readers take fields by array index and skip any extra
 * trailing elements. Fields that are absent keep their default values.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    public sealed class DynamicAsteroidPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// A single shared instance; the private constructor prevents creating any others.
        /// </summary>
        public static readonly DynamicAsteroidPacketResolver Instance = new DynamicAsteroidPacketResolver();

        private DynamicAsteroidPacketResolver()
        {
        }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            // Any other type gets null, which MessagePack treats as "this resolver has no
            // formatter", so a composite resolver can move on to its next resolver.
            if (typeof(T) == typeof(DynamicAsteroidSpawned))
                return (IMessagePackFormatter<T>)(object)DynamicAsteroidSpawnedFormatter.Instance;
            if (typeof(T) == typeof(DynamicAsteroidRemoved))
                return (IMessagePackFormatter<T>)(object)DynamicAsteroidRemovedFormatter.Instance;
            return null;
        }
    }

    public sealed class DynamicAsteroidSpawnedFormatter : IMessagePackFormatter<DynamicAsteroidSpawned>
    {
        public static readonly DynamicAsteroidSpawnedFormatter Instance = new DynamicAsteroidSpawnedFormatter();
        private const int FieldCount = 2;

        public void Serialize(ref MessagePackWriter writer, DynamicAsteroidSpawned value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            writer.WriteArrayHeader(FieldCount);
            // The nested asteroid is written by whatever formatter the options' resolver supplies,
            // and GetFormatterWithVerify throws if there is none.
            var asteroidFormatter = options.Resolver.GetFormatterWithVerify<AsteroidData>();
            asteroidFormatter.Serialize(ref writer, value.Asteroid, options);
            writer.Write(value.ExpiresUtcMs);
        }

        public DynamicAsteroidSpawned Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            int count = reader.ReadArrayHeader();
            var value = new DynamicAsteroidSpawned();
            // Reads as many elements as the header declares. A 3-element array has its third
            // element skipped, and a 1-element array leaves ExpiresUtcMs at 0.
            for (int i = 0; i < count; i++)
            {
                switch (i)
                {
                    case 0:
                        value.Asteroid = options.Resolver.GetFormatterWithVerify<AsteroidData>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        value.ExpiresUtcMs = reader.ReadInt64();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            return value;
        }
    }

    public sealed class DynamicAsteroidRemovedFormatter : IMessagePackFormatter<DynamicAsteroidRemoved>
    {
        public static readonly DynamicAsteroidRemovedFormatter Instance = new DynamicAsteroidRemovedFormatter();
        private const int FieldCount = 1;

        public void Serialize(ref MessagePackWriter writer, DynamicAsteroidRemoved value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            writer.WriteArrayHeader(FieldCount);
            writer.Write(value.AsteroidId);
        }

        public DynamicAsteroidRemoved Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            int count = reader.ReadArrayHeader();
            var value = new DynamicAsteroidRemoved();
            for (int i = 0; i < count; i++)
            {
                // Element 0 is the id; any further elements are skipped so the reader stays
                // positioned correctly.
                if (i == 0) value.AsteroidId = reader.ReadInt32();
                else reader.Skip();
            }
            return value;
        }
    }
}

/*
 * Supplies MessagePack formatters for the two GM server-settings messages. The resolver hands out
 * a singleton formatter for each of them and null for any other type, leaving those types to later
 * resolvers. The request formatter writes nine fields in fixed positions and reads them back by
 * index, so a shorter array keeps defaults and extra elements are skipped.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// MessagePack resolver for the GM Server Settings messages.
    /// Returns null for every other type so it can sit behind other resolvers.
    /// </summary>
    public sealed class GmServerSettingsPacketResolver : IFormatterResolver
    {
        public static readonly GmServerSettingsPacketResolver Instance = new GmServerSettingsPacketResolver();

        /// <summary>
        /// Private, so Instance is the only resolver object.
        /// </summary>
        private GmServerSettingsPacketResolver() { }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            // Casting through object turns the concrete formatter into IMessagePackFormatter<T>
            // once the type check has matched T.
            if (typeof(T) == typeof(GmServerSettingsRequest))
                return (IMessagePackFormatter<T>)(object)GmServerSettingsRequestFormatter.Instance;
            if (typeof(T) == typeof(GmServerSettingsResponse))
                return (IMessagePackFormatter<T>)(object)GmServerSettingsResponseFormatter.Instance;
            return null;
        }
    }

    public sealed class GmServerSettingsRequestFormatter : IMessagePackFormatter<GmServerSettingsRequest>
    {
        public static readonly GmServerSettingsRequestFormatter Instance = new GmServerSettingsRequestFormatter();

        // Field order must match the shared GmServerSettingsRequest message.
        private const int FieldCount = 9;

        public void Serialize(ref MessagePackWriter writer, GmServerSettingsRequest value, MessagePackSerializerOptions options)
        {
            // A null message is encoded as nil, and Deserialize turns nil back into null.
            if (value == null) { writer.WriteNil(); return; }
            writer.WriteArrayHeader(FieldCount);
            writer.Write(value.Apply);
            writer.Write(value.Name ?? string.Empty);
            writer.Write(value.Tags ?? string.Empty);
            writer.Write(value.Published);
            writer.Write(value.Register);
            writer.Write(value.PublicUrl ?? string.Empty);
            writer.Write(value.Recheck);
            writer.Write(value.GatesOpen);
            writer.Write(value.MaxPlayers);
        }

        public GmServerSettingsRequest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            int count = reader.ReadArrayHeader();
            var value = new GmServerSettingsRequest();
            // Each array index selects one field. With count = 7, indices 0 to 6 fill Apply
            // through Recheck, while GatesOpen and MaxPlayers keep the values the new object
            // starts with. With count = 10, index 9 is skipped.
            for (int i = 0; i < count; i++) switch (i)
            {
                case 0: value.Apply       = reader.ReadBoolean(); break;
                case 1: value.Name        = reader.ReadString();  break;
                case 2: value.Tags        = reader.ReadString();  break;
                case 3: value.Published   = reader.ReadBoolean(); break;
                case 4: value.Register    = reader.ReadBoolean(); break;
                case 5: value.PublicUrl   = reader.ReadString();  break;
                case 6: value.Recheck     = reader.ReadBoolean(); break;
                case 7: value.GatesOpen   = reader.ReadBoolean(); break;
                case 8: value.MaxPlayers  = reader.ReadInt32();   break;
                default: reader.Skip();                           break;
            }
            return value;
        }
    }
}

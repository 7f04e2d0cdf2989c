/*
 * Routes UpdateShipVisualsPacket through a formatter that writes a three-entry map keyed 0, 1 and
 * 2, and reads either that map or a positional array with the same numbering. The resolver returns
 * the single formatter instance for that type and null for all others. Deserialize peeks at the
 * next token type to pick the map or array reader.
 */
using System;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Resolver for ship visuals packet - uses custom formatter.
    /// </summary>
    public class ShipVisualsPacketResolver : IFormatterResolver
    {
        public static readonly ShipVisualsPacketResolver Instance = new ShipVisualsPacketResolver();

        /// <summary>
        /// The private constructor means Instance is the only resolver object.
        /// </summary>
        private ShipVisualsPacketResolver() { }

        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            if (typeof(T) == typeof(UpdateShipVisualsPacket))
                return (IMessagePackFormatter<T>)(object)UpdateShipVisualsPacketCustomFormatter.Instance;
            
            return null;
        }
    }

    /// <summary>
    /// Custom formatter for UpdateShipVisualsPacket.
    /// Serializes as a map with explicit keys instead of arrays; reads either maps or arrays.
    /// </summary>
    public class UpdateShipVisualsPacketCustomFormatter : IMessagePackFormatter<UpdateShipVisualsPacket>
    {
        public static readonly UpdateShipVisualsPacketCustomFormatter Instance = new UpdateShipVisualsPacketCustomFormatter();

        public void Serialize(ref MessagePackWriter writer, UpdateShipVisualsPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // Write as a map (not array)
            writer.WriteMapHeader(3);
            writer.Write(0);  // key 0
            writer.Write(value.EntityId);
            writer.Write(1);  // key 1
            // A null DnaString is sent as an empty string, so this writer never puts nil in that
            // slot.
            writer.Write(value.DnaString ?? string.Empty);
            writer.Write(2);  // key 2
            writer.Write(value.Timestamp);
        }

        public UpdateShipVisualsPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
                return null;

            // Check if it's a map or array
            if (reader.NextMessagePackType == MessagePackType.Map)
                return DeserializeMap(ref reader);
            else
                return DeserializeArray(ref reader);
        }

        private static UpdateShipVisualsPacket DeserializeMap(ref MessagePackReader reader)
        {
            int mapSize = reader.ReadMapHeader();
            var result = new UpdateShipVisualsPacket();
            
            for (int i = 0; i < mapSize; i++)
            {
                // Keys are read as integers, so a map written with string keys fails here and is
                // not skipped.
                int key = reader.ReadInt32();
                switch (key)
                {
                    case 0: result.EntityId = reader.ReadInt32(); break;
                    // ReadString returns null when it meets nil, and the fallback keeps DnaString
                    // non-null after reading.
                    case 1: result.DnaString = reader.ReadString() ?? string.Empty; break;
                    case 2: result.Timestamp = reader.ReadInt64(); break;
                    // Unknown keys have their value skipped, so later keys in the map are still
                    // read in step.
                    default: reader.Skip(); break;
                }
            }
            
            return result;
        }

        private static UpdateShipVisualsPacket DeserializeArray(ref MessagePackReader reader)
        {
            // Array layout: read by position, skip unknown trailing entries
            int arrayLength = reader.ReadArrayHeader();
            var result = new UpdateShipVisualsPacket();
            
            for (int i = 0; i < arrayLength; i++)
            {
                switch (i)
                {
                    // Array slots use the same numbering as the map keys, so slot 0 is EntityId,
                    // slot 1 is DnaString and slot 2 is Timestamp.
                    case 0: result.EntityId = reader.ReadInt32(); break;
                    case 1: result.DnaString = reader.ReadString() ?? string.Empty; break;
                    case 2: result.Timestamp = reader.ReadInt64(); break;
                    default: reader.Skip(); break;
                }
            }
            
            return result;
        }
    }
}

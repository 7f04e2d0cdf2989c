/*
 * Hand-written MessagePack formatters for four spawn-trigger messages and for
 * UpdateShipVisualsPacket, each handed out by a resolver that matches T exactly and returns null
 * for anything else. The spawn-trigger formats are positional arrays: Serialize writes a fixed
 * field order and Deserialize reads the same order and types back, so both halves of a formatter
 * must change together. Null strings go out as empty strings and a null catalog as nil. The
 * ship-visuals formatter writes an integer-keyed map but accepts a map or an array on read.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    // Manual resolver for spawn-trigger packets.
    public sealed class SpawnTriggerPacketResolver : IFormatterResolver
    {
        public static readonly SpawnTriggerPacketResolver Instance = new SpawnTriggerPacketResolver();

        private SpawnTriggerPacketResolver() { }

        /// <summary>
        /// Each check compares T exactly, so subclasses are not matched; the cast through object
        /// lets the concrete singleton be returned as IMessagePackFormatter&lt;T&gt;, and null
        /// leaves other types to the next resolver in a composite chain.
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(SpawnTriggerFiredRequest))  return (IMessagePackFormatter<T>)(object)SpawnTriggerFiredRequestFormatter.Instance;
            if (typeof(T) == typeof(SpawnTriggerFiredResponse)) return (IMessagePackFormatter<T>)(object)SpawnTriggerFiredResponseFormatter.Instance;
            if (typeof(T) == typeof(SpawnTriggerCatalogGetRequest))   return (IMessagePackFormatter<T>)(object)SpawnTriggerCatalogGetRequestFormatter.Instance;
            if (typeof(T) == typeof(SpawnTriggerCatalogGetResponse))  return (IMessagePackFormatter<T>)(object)SpawnTriggerCatalogGetResponseFormatter.Instance;
            return null;
        }

        private sealed class SpawnTriggerFiredRequestFormatter : IMessagePackFormatter<SpawnTriggerFiredRequest>
        {
            public static readonly SpawnTriggerFiredRequestFormatter Instance = new SpawnTriggerFiredRequestFormatter();
            public void Serialize(ref MessagePackWriter w, SpawnTriggerFiredRequest v, MessagePackSerializerOptions o)
            {
                // Two elements: the trigger id, with null written as an empty string, then
                // PlayerPosition, whose encoding comes from whatever formatter the options'
                // resolver gives for its type.
                w.WriteArrayHeader(2);
                w.Write(v.TriggerId ?? string.Empty);
                MessagePackSerializer.Serialize(ref w, v.PlayerPosition, o);
            }
            public SpawnTriggerFiredRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                // The header is read only to advance the reader; the fields then follow in exactly
                // the order Serialize wrote them.
                r.ReadArrayHeader();
                return new SpawnTriggerFiredRequest
                {
                    TriggerId = r.ReadString(),
                    PlayerPosition = MessagePackSerializer.Deserialize<Vec3f>(ref r, o),
                };
            }
        }
        private sealed class SpawnTriggerFiredResponseFormatter : IMessagePackFormatter<SpawnTriggerFiredResponse>
        {
            public static readonly SpawnTriggerFiredResponseFormatter Instance = new SpawnTriggerFiredResponseFormatter();
            public void Serialize(ref MessagePackWriter w, SpawnTriggerFiredResponse v, MessagePackSerializerOptions o)
            {
                // Five elements in fixed order, bool, string, string, long, int; Deserialize reads
                // the same sequence, so inserting a field means changing both methods and the
                // header count.
                w.WriteArrayHeader(5);
                w.Write(v.Success);
                w.Write(v.TriggerId ?? string.Empty);
                w.Write(v.Error ?? string.Empty);
                w.Write(v.ActiveUntilUtcMs);
                w.Write(v.SpawnedEntityId);
            }
            public SpawnTriggerFiredResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                r.ReadArrayHeader();
                return new SpawnTriggerFiredResponse
                {
                    Success = r.ReadBoolean(),
                    TriggerId = r.ReadString(),
                    Error = r.ReadString(),
                    ActiveUntilUtcMs = r.ReadInt64(),
                    SpawnedEntityId = r.ReadInt32(),
                };
            }
        }

        private sealed class SpawnTriggerCatalogGetRequestFormatter : IMessagePackFormatter<SpawnTriggerCatalogGetRequest>
        {
            public static readonly SpawnTriggerCatalogGetRequestFormatter Instance = new SpawnTriggerCatalogGetRequestFormatter();
            /// <summary>
            /// An empty array still puts a value on the wire, and Deserialize consumes its header
            /// so the reader stays in step.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, SpawnTriggerCatalogGetRequest v, MessagePackSerializerOptions o) { w.WriteArrayHeader(0); }
            public SpawnTriggerCatalogGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new SpawnTriggerCatalogGetRequest(); }
        }
        private sealed class SpawnTriggerCatalogGetResponseFormatter : IMessagePackFormatter<SpawnTriggerCatalogGetResponse>
        {
            public static readonly SpawnTriggerCatalogGetResponseFormatter Instance = new SpawnTriggerCatalogGetResponseFormatter();
            public void Serialize(ref MessagePackWriter w, SpawnTriggerCatalogGetResponse v, MessagePackSerializerOptions o)
            {
                // Three elements: the catalog as a nested array (or nil), then the error string
                // and the Denied flag.
                w.WriteArrayHeader(3);
                WriteCatalog(ref w, v.Triggers, o);
                w.Write(v.Error ?? string.Empty);
                w.Write(v.Denied);
            }
            public SpawnTriggerCatalogGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                r.ReadArrayHeader();
                return new SpawnTriggerCatalogGetResponse
                {
                    Triggers = ReadCatalog(ref r, o),
                    Error = r.ReadString(),
                    Denied = r.ReadBoolean(),
                };
            }
            private static void WriteCatalog(ref MessagePackWriter w, List<SpawnTriggerCatalogEntryDto> list, MessagePackSerializerOptions o)
            {
                // A null list goes out as nil, and Read turns nil into an empty list, so the
                // receiver never sees a null Triggers list.
                if (list == null) { w.WriteNil(); return; }
                w.WriteArrayHeader(list.Count);
                foreach (SpawnTriggerCatalogEntryDto e in list)
                {
                    // Every entry is its own three-string array in the order id, display name,
                    // description, matching what Read pulls back out.
                    w.WriteArrayHeader(3);
                    w.Write(e.TriggerId ?? string.Empty);
                    w.Write(e.DisplayName ?? string.Empty);
                    w.Write(e.Description ?? string.Empty);
                }
            }
            /// <summary>
            /// Deserializes a catalog list from the supplied reader.
            /// A nil value yields an empty list.
            /// </summary>
            private static List<SpawnTriggerCatalogEntryDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                if (r.TryReadNil())
                    return new List<SpawnTriggerCatalogEntryDto>();
                // The count sizes the list up front; for a header of 2 the loop reads two entries,
                // each an array header followed by three strings.
                int cnt = r.ReadArrayHeader();
                var list = new List<SpawnTriggerCatalogEntryDto>(cnt);
                for (int i = 0; i < cnt; i++)
                {
                    // Each entry's header is consumed and then exactly three strings are read, as
                    // WriteCatalog writes them.
                    r.ReadArrayHeader(); // entry
                    list.Add(new SpawnTriggerCatalogEntryDto
                    {
                        TriggerId = r.ReadString(),
                        DisplayName = r.ReadString(),
                        Description = r.ReadString(),
                    });
                }
                return list;
            }
            private static List<SpawnTriggerCatalogEntryDto> ReadCatalog(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                // Deserialize calls ReadCatalog, which hands off to Read with the same reader so
                // the position advances past the whole catalog.
                return Read(ref r, o);
            }
        }
    }

    // ---- UpdateShipVisuals custom formatter ----
    public class UpdateShipVisualsPacketResolver : IFormatterResolver
    {
        public static readonly UpdateShipVisualsPacketResolver Instance = new UpdateShipVisualsPacketResolver();

        private UpdateShipVisualsPacketResolver() { }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            // Only the exact UpdateShipVisualsPacket type gets the custom formatter; any other
            // type falls through to the next resolver.
            if (typeof(T) == typeof(UpdateShipVisualsPacket))
                return (IMessagePackFormatter<T>)(object)UpdateShipVisualsPacketCustomFormatter.Instance;
            return null;
        }
    }

    public class UpdateShipVisualsPacketCustomFormatter : IMessagePackFormatter<UpdateShipVisualsPacket>
    {
        public static readonly UpdateShipVisualsPacketCustomFormatter Instance = new UpdateShipVisualsPacketCustomFormatter();

        public void Serialize(ref MessagePackWriter writer, UpdateShipVisualsPacket value, MessagePackSerializerOptions options)
        {
            // A null packet becomes nil, but Deserialize turns nil into a new empty packet, so
            // null does not round-trip as null.
            if (value == null) { writer.WriteNil(); return; }
            // Four key/value pairs, key 0 EntityId, 1 DnaString, 2 Timestamp, 3 PlayerDisplayName;
            // these numbers are the same positions DeserializeArray uses.
            writer.WriteMapHeader(4);
            writer.Write(0); writer.Write(value.EntityId);
            writer.Write(1); writer.Write(value.DnaString ?? string.Empty);
            writer.Write(2); writer.Write(value.Timestamp);
            writer.Write(3); writer.Write(value.PlayerDisplayName ?? string.Empty);
        }

        public UpdateShipVisualsPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return new UpdateShipVisualsPacket();
            // Peeking at the next token's type consumes nothing, so each branch starts at the map
            // or array header.
            if (reader.NextMessagePackType == MessagePackType.Map) return DeserializeMap(ref reader);
            return DeserializeArray(ref reader);
        }

        private static UpdateShipVisualsPacket DeserializeMap(ref MessagePackReader reader)
        {
            int count = reader.ReadMapHeader();
            var obj = new UpdateShipVisualsPacket();
            // Keys may come in any order; an unknown key has its value skipped, a missing key
            // leaves that property at its default, and nil strings become empty strings.
            for (int i = 0; i < count; i++)
            {
                int key = reader.ReadInt32();
                switch (key)
                {
                    case 0: obj.EntityId = reader.ReadInt32(); break;
                    case 1: obj.DnaString = reader.ReadString() ?? string.Empty; break;
                    case 2: obj.Timestamp = reader.ReadInt64(); break;
                    case 3: obj.PlayerDisplayName = reader.ReadString() ?? string.Empty; break;
                    default: reader.Skip(); break;
                }
            }
            return obj;
        }

        private static UpdateShipVisualsPacket DeserializeArray(ref MessagePackReader reader)
        {
            int len = reader.ReadArrayHeader();
            var obj = new UpdateShipVisualsPacket();
            // Fields are taken by position: a two-element array sets EntityId and DnaString and
            // leaves Timestamp and PlayerDisplayName at their defaults, while elements past index
            // 3 are skipped.
            for (int i = 0; i < len; i++)
            {
                switch (i)
                {
                    case 0: obj.EntityId = reader.ReadInt32(); break;
                    case 1: obj.DnaString = reader.ReadString() ?? string.Empty; break;
                    case 2: obj.Timestamp = reader.ReadInt64(); break;
                    case 3: obj.PlayerDisplayName = reader.ReadString() ?? string.Empty; break;
                    default: reader.Skip(); break;
                }
            }
            return obj;
        }
    }
}

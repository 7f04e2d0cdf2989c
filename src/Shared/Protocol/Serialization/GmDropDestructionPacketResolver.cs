/*
 * Turns the game-master messages for drop tables, entity templates and entity spawning into
 * MessagePack arrays with fields at fixed positions, and reads them back. GetFormatter gives
 * MessagePack one singleton formatter for each supported type. Each formatter writes an array
 * header and then its fields in a fixed order, and its Deserialize reads them back in that same
 * order, so the two halves of a formatter must always be changed together. Formatters that carry
 * lists pass them through the three private list codecs, and those codecs hand each element to the
 * matching item formatter. Null strings are sent as empty strings or fixed defaults, and null
 * lists as nil or an empty array, so the reader always gets back a non-null list.
 */
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// Has no instance fields, so the single Instance can be shared by every serializer options
    /// object that includes it.
    /// </summary>
    public sealed class GmDropDestructionPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// The constructor is private, so this field is the only instance there is.
        /// </summary>
        public static readonly GmDropDestructionPacketResolver Instance = new GmDropDestructionPacketResolver();

        private GmDropDestructionPacketResolver()
        {
        }

        /// <summary>
        /// Matches T by exact type, so a type derived from one of these DTOs gets no formatter
        /// here. Each formatter is cast through object because C# cannot convert a concrete
        /// formatter type straight to IMessagePackFormatter&lt;T&gt; while T is still generic; the
        /// type check just above makes the cast valid at run time.
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(DropTableEntryDto))
            {
                return (IMessagePackFormatter<T>)(object)DropTableEntryDtoFormatter.Instance;
            }

            if (typeof(T) == typeof(DropTableDto))
            {
                return (IMessagePackFormatter<T>)(object)DropTableDtoFormatter.Instance;
            }

            if (typeof(T) == typeof(EntityTemplateDto))
            {
                return (IMessagePackFormatter<T>)(object)EntityTemplateDtoFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTablesGetRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTablesGetRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTablesGetResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTablesGetResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTableSaveRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTableSaveRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTableSaveResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTableSaveResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTableDeleteRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTableDeleteRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmDropTableDeleteResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmDropTableDeleteResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplatesGetRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplatesGetRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplatesGetResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplatesGetResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplateSaveRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplateSaveRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplateSaveResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplateSaveResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplateDeleteRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplateDeleteRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntityTemplateDeleteResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmEntityTemplateDeleteResponseFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntitySpawnRequest))
            {
                return (IMessagePackFormatter<T>)(object)GmEntitySpawnRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(GmEntitySpawnResponse))
            {
                return (IMessagePackFormatter<T>)(object)GmEntitySpawnResponseFormatter.Instance;
            }

            // Returning null is the resolver convention for "not handled here", which lets a
            // composite resolver go on to its next resolver for any other type.
            return null;
        }

        /// <summary>
        /// Encodes a list of drop table entries as an array, handing each element to
        /// DropTableEntryDtoFormatter; DropTableDtoFormatter uses it for its Entries field.
        /// </summary>
        private static class GmDropTableEntryCodec
        {
            public static void Write(ref MessagePackWriter w, List<DropTableEntryDto> list, MessagePackSerializerOptions o)
            {
                // A null list is written as nil. Read turns nil into an empty list, so a null list
                // always arrives as an empty list and never as null.
                if (list == null)
                {
                    w.WriteNil();
                    return;
                }

                // The header count has to equal the number of elements written after it, because
                // the reader reads exactly that many.
                w.WriteArrayHeader(list.Count);
                foreach (var item in list)
                {
                    DropTableEntryDtoFormatter.Instance.Serialize(ref w, item, o);
                }
            }

            public static List<DropTableEntryDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                // TryReadNil consumes the nil token only when one is present; if it is not, the
                // reader stays on the array header for the lines below.
                if (r.TryReadNil()) return new List<DropTableEntryDto>();
                var count = r.ReadArrayHeader();
                // The capacity is set from the header count, so adding the elements never makes
                // the list grow again.
                var list = new List<DropTableEntryDto>(count);
                for (var i = 0; i < count; i++)
                {
                    list.Add(DropTableEntryDtoFormatter.Instance.Deserialize(ref r, o));
                }
                return list;
            }
        }

        /// <summary>
        /// Same nil and array rules as the entry codec, but for whole drop tables; the drop table
        /// get, save and delete responses use it for their Tables field.
        /// </summary>
        private static class GmDropTableCodec
        {
            public static void Write(ref MessagePackWriter w, List<DropTableDto> list, MessagePackSerializerOptions o)
            {
                if (list == null)
                {
                    w.WriteNil();
                    return;
                }

                w.WriteArrayHeader(list.Count);
                foreach (var item in list)
                {
                    DropTableDtoFormatter.Instance.Serialize(ref w, item, o);
                }
            }

            public static List<DropTableDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                if (r.TryReadNil()) return new List<DropTableDto>();
                var count = r.ReadArrayHeader();
                var list = new List<DropTableDto>(count);
                for (var i = 0; i < count; i++)
                {
                    list.Add(DropTableDtoFormatter.Instance.Deserialize(ref r, o));
                }
                return list;
            }
        }

        /// <summary>
        /// Same nil and array rules again, for entity templates; the template get, save and delete
        /// responses use it for their Templates field.
        /// </summary>
        private static class GmEntityTemplateCodec
        {
            public static void Write(ref MessagePackWriter w, List<EntityTemplateDto> list, MessagePackSerializerOptions o)
            {
                if (list == null)
                {
                    w.WriteNil();
                    return;
                }

                w.WriteArrayHeader(list.Count);
                foreach (var item in list)
                {
                    EntityTemplateDtoFormatter.Instance.Serialize(ref w, item, o);
                }
            }

            public static List<EntityTemplateDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                if (r.TryReadNil()) return new List<EntityTemplateDto>();
                var count = r.ReadArrayHeader();
                var list = new List<EntityTemplateDto>(count);
                for (var i = 0; i < count; i++)
                {
                    list.Add(EntityTemplateDtoFormatter.Instance.Deserialize(ref r, o));
                }
                return list;
            }
        }

        private sealed class DropTableEntryDtoFormatter : IMessagePackFormatter<DropTableEntryDto>
        {
            public static readonly DropTableEntryDtoFormatter Instance = new DropTableEntryDtoFormatter();

            public void Serialize(ref MessagePackWriter w, DropTableEntryDto v, MessagePackSerializerOptions o)
            {
                // Six fields in this order: EntryId, ExecutionMode, ItemId, DropChance,
                // MinQuantity, MaxQuantity. Deserialize reads them back in the same sequence.
                w.WriteArrayHeader(6);
                w.Write(v.EntryId);
                // A null ExecutionMode goes out as "Loot", so the receiver always reads a string
                // and never nil.
                w.Write(v.ExecutionMode ?? "Loot");
                w.Write(v.ItemId);
                w.Write(v.DropChance);
                w.Write(v.MinQuantity);
                w.Write(v.MaxQuantity);
            }
            public DropTableEntryDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                // The header count is read but not checked; the reader expects exactly the six
                // fields that Serialize writes.
                r.ReadArrayHeader();
                return new DropTableEntryDto
                {
                    EntryId = r.ReadInt64(),
                    ExecutionMode = r.ReadString(),
                    ItemId = r.ReadInt32(),
                    DropChance = r.ReadSingle(),
                    MinQuantity = r.ReadInt32(),
                    MaxQuantity = r.ReadInt32()
                };
            }
        }

        private sealed class DropTableDtoFormatter : IMessagePackFormatter<DropTableDto>
        {
            public static readonly DropTableDtoFormatter Instance = new DropTableDtoFormatter();

            public void Serialize(ref MessagePackWriter w, DropTableDto v, MessagePackSerializerOptions o)
            {
                // Four fields. The fourth is itself a nested array, or nil, written by
                // GmDropTableEntryCodec, so a whole table with its entries is one self-contained
                // value.
                w.WriteArrayHeader(4);
                w.Write(v.DropTableId ?? string.Empty);
                w.Write(v.Description ?? string.Empty);
                w.Write(v.RollCount);
                // Must stay last, because Deserialize reads Entries after RollCount.
                GmDropTableEntryCodec.Write(ref w, v.Entries, o);
            }
            public DropTableDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                r.ReadArrayHeader();
                // The initializer runs in the order written, which is also the read order.
                // RollCount is read with ReadByte, so the value written for it has to fit in a
                // byte (0 to 255).
                return new DropTableDto
                {
                    DropTableId = r.ReadString(),
                    Description = r.ReadString(),
                    RollCount = r.ReadByte(),
                    Entries = GmDropTableEntryCodec.Read(ref r, o)
                };
            }
        }

        private sealed class EntityTemplateDtoFormatter : IMessagePackFormatter<EntityTemplateDto>
        {
            public static readonly EntityTemplateDtoFormatter Instance = new EntityTemplateDtoFormatter();

            public void Serialize(ref MessagePackWriter w, EntityTemplateDto v, MessagePackSerializerOptions o)
            {
                // Eight fields. Deserialize also accepts arrays of six or seven, filling in the
                // trailing fields that are missing.
                w.WriteArrayHeader(8);
                w.Write(v.EntityId ?? string.Empty);
                w.Write(v.Name ?? string.Empty);
                w.Write(v.Description ?? string.Empty);
                w.Write(v.DropTableId ?? string.Empty);
                w.Write(v.DnaTemplateJson ?? string.Empty);
                w.Write(v.OverriddenStatsJson ?? string.Empty);
                // A null Behavior goes out as "Defensive", the same default Deserialize uses when
                // the array has no Behavior element.
                w.Write(v.Behavior ?? "Defensive");
                // AmmoInventory is written with the local int helper and not with a list codec, so
                // the options argument is not used here.
                WriteIntList(ref w, v.AmmoInventory);
            }
            public EntityTemplateDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                // The count is kept so the reader can decide which trailing fields are present.
                // With a count of 7, Behavior is read from the stream and AmmoInventory becomes a
                // new empty list; with a count of 6, Behavior is set to "Defensive" and
                // AmmoInventory is also empty; with a count of 8, both are read.
                var count = r.ReadArrayHeader();
                return new EntityTemplateDto
                {
                    EntityId = r.ReadString(),
                    Name = r.ReadString(),
                    Description = r.ReadString(),
                    DropTableId = r.ReadString(),
                    DnaTemplateJson = r.ReadString(),
                    OverriddenStatsJson = r.ReadString(),
                    Behavior = count > 6 ? r.ReadString() : "Defensive",
                    AmmoInventory = count > 7 ? ReadIntList(ref r) : new List<int>()
                };
            }

            /// <summary>
            /// Unlike the list codecs, a null list is written here as a zero-length array and not
            /// as nil. ReadIntList always finds an array header, and a null ammo list arrives as an
            /// empty one.
            /// </summary>
            private static void WriteIntList(ref MessagePackWriter w, List<int> list)
            {
                if (list == null)
                {
                    w.WriteArrayHeader(0);
                    return;
                }

                w.WriteArrayHeader(list.Count);
                for (var i = 0; i < list.Count; i++)
                {
                    w.Write(list[i]);
                }
            }

            /// <summary>
            /// Reads a header and then that many 32-bit integers. It has no nil branch, which
            /// matches WriteIntList never writing nil.
            /// </summary>
            private static List<int> ReadIntList(ref MessagePackReader r)
            {
                var count = r.ReadArrayHeader();
                var list = new List<int>(count);
                for (var i = 0; i < count; i++)
                {
                    list.Add(r.ReadInt32());
                }
                return list;
            }
        }

        /// <summary>
        /// The request has no fields; it is sent as an empty array.
        /// </summary>
        private sealed class GmDropTablesGetRequestFormatter : IMessagePackFormatter<GmDropTablesGetRequest>
        {
            public static readonly GmDropTablesGetRequestFormatter Instance = new GmDropTablesGetRequestFormatter();

            /// <summary>
            /// Writing a zero-length array still puts a well-formed value on the wire, and
            /// Deserialize consumes it with a single header read.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmDropTablesGetRequest v, MessagePackSerializerOptions o) { w.WriteArrayHeader(0); }
            public GmDropTablesGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmDropTablesGetRequest(); }
        }

        private sealed class GmDropTablesGetResponseFormatter : IMessagePackFormatter<GmDropTablesGetResponse>
        {
            public static readonly GmDropTablesGetResponseFormatter Instance = new GmDropTablesGetResponseFormatter();

            /// <summary>
            /// Three fields in this order: the table list (nil when null), Error (empty when null)
            /// and Denied. This order is different from the save and delete responses, which put
            /// the list last.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmDropTablesGetResponse v, MessagePackSerializerOptions o) { w.WriteArrayHeader(3); GmDropTableCodec.Write(ref w, v.Tables, o); w.Write(v.Error ?? string.Empty); w.Write(v.Denied); }
            public GmDropTablesGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmDropTablesGetResponse { Tables = GmDropTableCodec.Read(ref r, o), Error = r.ReadString(), Denied = r.ReadBoolean() }; }
        }

        private sealed class GmDropTableSaveRequestFormatter : IMessagePackFormatter<GmDropTableSaveRequest>
        {
            public static readonly GmDropTableSaveRequestFormatter Instance = new GmDropTableSaveRequestFormatter();

            /// <summary>
            /// One field: the table, nested as its own four-field array, so the wire form is an
            /// array inside an array.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmDropTableSaveRequest v, MessagePackSerializerOptions o) { w.WriteArrayHeader(1); DropTableDtoFormatter.Instance.Serialize(ref w, v.Table, o); }
            public GmDropTableSaveRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmDropTableSaveRequest { Table = DropTableDtoFormatter.Instance.Deserialize(ref r, o) }; }
        }

        private sealed class GmDropTableSaveResponseFormatter : IMessagePackFormatter<GmDropTableSaveResponse>
        {
            public static readonly GmDropTableSaveResponseFormatter Instance = new GmDropTableSaveResponseFormatter();

            /// <summary>
            /// Four fields in this order: Success, Error, Denied, then the table list from
            /// GmDropTableCodec. Deserialize must read them in exactly this order.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmDropTableSaveResponse v, MessagePackSerializerOptions o) { w.WriteArrayHeader(4); w.Write(v.Success); w.Write(v.Error ?? string.Empty); w.Write(v.Denied); GmDropTableCodec.Write(ref w, v.Tables, o); }
            public GmDropTableSaveResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmDropTableSaveResponse { Success = r.ReadBoolean(), Error = r.ReadString(), Denied = r.ReadBoolean(), Tables = GmDropTableCodec.Read(ref r, o) }; }
        }

        private sealed class GmDropTableDeleteRequestFormatter : IMessagePackFormatter<GmDropTableDeleteRequest>
        {
            public static readonly GmDropTableDeleteRequestFormatter Instance = new GmDropTableDeleteRequestFormatter();

            /// <summary>
            /// One field: the id of the table to delete, sent as an empty string when null.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmDropTableDeleteRequest v, MessagePackSerializerOptions o) { w.WriteArrayHeader(1); w.Write(v.DropTableId ?? string.Empty); }
            public GmDropTableDeleteRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmDropTableDeleteRequest { DropTableId = r.ReadString() }; }
        }

        private sealed class GmDropTableDeleteResponseFormatter : IMessagePackFormatter<GmDropTableDeleteResponse>
        {
            public static readonly GmDropTableDeleteResponseFormatter Instance = new GmDropTableDeleteResponseFormatter();

            /// <summary>
            /// Same layout as the save response, so both replies decode the same way apart from
            /// their type.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmDropTableDeleteResponse v, MessagePackSerializerOptions o) { w.WriteArrayHeader(4); w.Write(v.Success); w.Write(v.Error ?? string.Empty); w.Write(v.Denied); GmDropTableCodec.Write(ref w, v.Tables, o); }
            public GmDropTableDeleteResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmDropTableDeleteResponse { Success = r.ReadBoolean(), Error = r.ReadString(), Denied = r.ReadBoolean(), Tables = GmDropTableCodec.Read(ref r, o) }; }
        }

        private sealed class GmEntityTemplatesGetRequestFormatter : IMessagePackFormatter<GmEntityTemplatesGetRequest>
        {
            public static readonly GmEntityTemplatesGetRequestFormatter Instance = new GmEntityTemplatesGetRequestFormatter();

            /// <summary>
            /// The request has no fields and is sent as an empty array, like the drop table get
            /// request.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmEntityTemplatesGetRequest v, MessagePackSerializerOptions o) { w.WriteArrayHeader(0); }
            public GmEntityTemplatesGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmEntityTemplatesGetRequest(); }
        }

        private sealed class GmEntityTemplatesGetResponseFormatter : IMessagePackFormatter<GmEntityTemplatesGetResponse>
        {
            public static readonly GmEntityTemplatesGetResponseFormatter Instance = new GmEntityTemplatesGetResponseFormatter();

            /// <summary>
            /// Three fields: the template list, Error and Denied, in the same order as the drop
            /// table get response.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmEntityTemplatesGetResponse v, MessagePackSerializerOptions o) { w.WriteArrayHeader(3); GmEntityTemplateCodec.Write(ref w, v.Templates, o); w.Write(v.Error ?? string.Empty); w.Write(v.Denied); }
            public GmEntityTemplatesGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmEntityTemplatesGetResponse { Templates = GmEntityTemplateCodec.Read(ref r, o), Error = r.ReadString(), Denied = r.ReadBoolean() }; }
        }

        private sealed class GmEntityTemplateSaveRequestFormatter : IMessagePackFormatter<GmEntityTemplateSaveRequest>
        {
            public static readonly GmEntityTemplateSaveRequestFormatter Instance = new GmEntityTemplateSaveRequestFormatter();

            /// <summary>
            /// One field: the template, nested with EntityTemplateDtoFormatter, so it follows that
            /// formatter's eight-field layout.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmEntityTemplateSaveRequest v, MessagePackSerializerOptions o) { w.WriteArrayHeader(1); EntityTemplateDtoFormatter.Instance.Serialize(ref w, v.Template, o); }
            public GmEntityTemplateSaveRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmEntityTemplateSaveRequest { Template = EntityTemplateDtoFormatter.Instance.Deserialize(ref r, o) }; }
        }

        private sealed class GmEntityTemplateSaveResponseFormatter : IMessagePackFormatter<GmEntityTemplateSaveResponse>
        {
            public static readonly GmEntityTemplateSaveResponseFormatter Instance = new GmEntityTemplateSaveResponseFormatter();

            /// <summary>
            /// Four fields: Success, Error, Denied, then the template list, in the same order as
            /// the drop table save response.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmEntityTemplateSaveResponse v, MessagePackSerializerOptions o) { w.WriteArrayHeader(4); w.Write(v.Success); w.Write(v.Error ?? string.Empty); w.Write(v.Denied); GmEntityTemplateCodec.Write(ref w, v.Templates, o); }
            public GmEntityTemplateSaveResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmEntityTemplateSaveResponse { Success = r.ReadBoolean(), Error = r.ReadString(), Denied = r.ReadBoolean(), Templates = GmEntityTemplateCodec.Read(ref r, o) }; }
        }

        private sealed class GmEntityTemplateDeleteRequestFormatter : IMessagePackFormatter<GmEntityTemplateDeleteRequest>
        {
            public static readonly GmEntityTemplateDeleteRequestFormatter Instance = new GmEntityTemplateDeleteRequestFormatter();

            /// <summary>
            /// One field: the id of the template to delete, sent as an empty string when null.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmEntityTemplateDeleteRequest v, MessagePackSerializerOptions o) { w.WriteArrayHeader(1); w.Write(v.EntityId ?? string.Empty); }
            public GmEntityTemplateDeleteRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmEntityTemplateDeleteRequest { EntityId = r.ReadString() }; }
        }

        private sealed class GmEntityTemplateDeleteResponseFormatter : IMessagePackFormatter<GmEntityTemplateDeleteResponse>
        {
            public static readonly GmEntityTemplateDeleteResponseFormatter Instance = new GmEntityTemplateDeleteResponseFormatter();

            /// <summary>
            /// Same four-field layout as the template save response.
            /// </summary>
            public void Serialize(ref MessagePackWriter w, GmEntityTemplateDeleteResponse v, MessagePackSerializerOptions o) { w.WriteArrayHeader(4); w.Write(v.Success); w.Write(v.Error ?? string.Empty); w.Write(v.Denied); GmEntityTemplateCodec.Write(ref w, v.Templates, o); }
            public GmEntityTemplateDeleteResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmEntityTemplateDeleteResponse { Success = r.ReadBoolean(), Error = r.ReadString(), Denied = r.ReadBoolean(), Templates = GmEntityTemplateCodec.Read(ref r, o) }; }
        }

        private sealed class GmEntitySpawnRequestFormatter : IMessagePackFormatter<GmEntitySpawnRequest>
        {
            public static readonly GmEntitySpawnRequestFormatter Instance = new GmEntitySpawnRequestFormatter();

            public void Serialize(ref MessagePackWriter w, GmEntitySpawnRequest v, MessagePackSerializerOptions o)
            {
                // Four fields: TemplateId, Position, LifeCycleMinutes and RespawnDelayMinutes.
                // Position is the only one not written directly.
                w.WriteArrayHeader(4);
                w.Write(v.TemplateId ?? string.Empty);
                // Position is passed to MessagePackSerializer with the same options, so the
                // resolver chain in o chooses the Vec3f formatter. This resolver returns null for
                // Vec3f, so some other resolver in that chain must supply it.
                MessagePackSerializer.Serialize(ref w, v.Position, o);
                w.Write(v.LifeCycleMinutes);
                w.Write(v.RespawnDelayMinutes);
            }

            public GmEntitySpawnRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                // The header count is not checked; the reader expects the four fields in the order
                // Serialize writes them.
                r.ReadArrayHeader();
                return new GmEntitySpawnRequest
                {
                    TemplateId = r.ReadString(),
                    Position = MessagePackSerializer.Deserialize<Vec3f>(ref r, o),
                    LifeCycleMinutes = r.ReadSingle(),
                    RespawnDelayMinutes = r.ReadSingle()
                };
            }
        }

        private sealed class GmEntitySpawnResponseFormatter : IMessagePackFormatter<GmEntitySpawnResponse>
        {
            public static readonly GmEntitySpawnResponseFormatter Instance = new GmEntitySpawnResponseFormatter();

            public void Serialize(ref MessagePackWriter w, GmEntitySpawnResponse v, MessagePackSerializerOptions o)
            {
                // Four fields: Success, EntityId, Error and Denied. Unlike the other responses it
                // carries no list.
                w.WriteArrayHeader(4);
                w.Write(v.Success);
                // EntityId is written as a number with no null fallback, and Deserialize reads it
                // back with ReadInt32.
                w.Write(v.EntityId);
                w.Write(v.Error ?? string.Empty);
                w.Write(v.Denied);
            }

            public GmEntitySpawnResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                r.ReadArrayHeader();
                return new GmEntitySpawnResponse
                {
                    Success = r.ReadBoolean(),
                    EntityId = r.ReadInt32(),
                    Error = r.ReadString(),
                    Denied = r.ReadBoolean()
                };
            }
        }
    }
}

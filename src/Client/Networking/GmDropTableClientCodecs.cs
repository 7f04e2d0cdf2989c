/*
 * Encodes the game-master drop-table, entity-template, entity-spawn and creative give-item
 * messages as MessagePack arrays. Element order is the wire contract, so each Serialize and its
 * Deserialize must list fields in the same positions. Null strings are written as empty strings,
 * so a decoded message holds "" where the sender had null. Response formatters write status fields
 * and embed their lists through GmDropTableCodec and GmEntityTemplateCodec, and save requests nest
 * a single DTO formatter. GmCreativeItemsClient registers a response handler on the current
 * NetClient, sends a give-item request, and hands the decoded response to the one stored callback.
 */
using System;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Hand-written MessagePack formatters for the drop-table + entity-template GM
    /// messages on the Unity client. The shared protocol sources outside Assets/ are
    /// not part of the Unity build, so the client needs its own formatter copies
    /// for the types it sends.
    /// </summary>
    internal sealed class EntityTemplateDtoFormatter : IMessagePackFormatter<EntityTemplateDto>
    {
        /// <summary>
        /// Shared stateless instance; GmEntityTemplateSaveRequestFormatter reuses it for the nested
        /// template instead of creating its own.
        /// </summary>
        public static readonly EntityTemplateDtoFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, EntityTemplateDto v, MessagePackSerializerOptions o)
        {
            // All nine fields are always written. Behavior and CombatStyle fall back to
            // "Defensive" and "FullLaser" when null, which are the same defaults Deserialize uses
            // for absent fields, so a missing value and a null one decode alike.
            w.WriteArrayHeader(9);  // older peers may send 7 or 8 fields (see Deserialize)
            w.Write(v.EntityId               ?? string.Empty);
            w.Write(v.Name                   ?? string.Empty);
            w.Write(v.Description            ?? string.Empty);
            w.Write(v.DropTableId            ?? string.Empty);
            w.Write(v.DnaTemplateJson        ?? string.Empty);
            w.Write(v.OverriddenStatsJson    ?? string.Empty);
            w.Write(v.Behavior               ?? "Defensive");
            WriteIntList(ref w, v.AmmoInventory);
            w.Write(v.CombatStyle            ?? "FullLaser");
        }
        public EntityTemplateDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The first six strings are read unconditionally, so the array must hold at least six
            // elements; n only gates the trailing optional fields. For n = 7, Behavior is read
            // from the stream, AmmoInventory becomes an empty list and CombatStyle becomes
            // "FullLaser". For n = 9, all three are read.
            int n = r.ReadArrayHeader();
            return new EntityTemplateDto
            {
                EntityId            = r.ReadString(),
                Name                = r.ReadString(),
                Description         = r.ReadString(),
                DropTableId         = r.ReadString(),
                DnaTemplateJson     = r.ReadString(),
                OverriddenStatsJson = r.ReadString(),
                Behavior            = n > 6 ? r.ReadString() : "Defensive",
                AmmoInventory       = n > 7 ? ReadIntList(ref r) : new System.Collections.Generic.List<int>(),
                CombatStyle         = n > 8 ? r.ReadString() : "FullLaser",
            };
        }

        /// <summary>
        /// A null list is written as an empty array, so it decodes as an empty list rather than
        /// null. Otherwise the header carries Count, followed by each value as a MessagePack
        /// integer.
        /// </summary>
        private static void WriteIntList(ref MessagePackWriter w, System.Collections.Generic.List<int> list)
        {
            if (list == null) { w.WriteArrayHeader(0); return; }
            w.WriteArrayHeader(list.Count);
            for (int i = 0; i < list.Count; i++) w.Write(list[i]);
        }
        /// <summary>
        /// Reads the array header, pre-sizes the list to that count, then reads that many 32-bit
        /// integers; a zero count yields an empty list.
        /// </summary>
        private static System.Collections.Generic.List<int> ReadIntList(ref MessagePackReader r)
        {
            int n = r.ReadArrayHeader();
            var l = new System.Collections.Generic.List<int>(n);
            for (int i = 0; i < n; i++) l.Add(r.ReadInt32());
            return l;
        }
    }

    internal sealed class GmDropTablesGetRequestFormatter : IMessagePackFormatter<GmDropTablesGetRequest>
    {
        public static readonly GmDropTablesGetRequestFormatter Instance = new();
        /// <summary>
        /// The request has no fields, so it travels as an empty array, and the reader consumes only
        /// the header.
        /// </summary>
        public void Serialize(ref MessagePackWriter w, GmDropTablesGetRequest v, MessagePackSerializerOptions o) => w.WriteArrayHeader(0);
        public GmDropTablesGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmDropTablesGetRequest(); }
    }

    internal sealed class GmDropTablesGetResponseFormatter : IMessagePackFormatter<GmDropTablesGetResponse>
    {
        public static readonly GmDropTablesGetResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTablesGetResponse v, MessagePackSerializerOptions o)
        {
            // The order is Tables, Error, Denied, unlike the save and delete responses, which put
            // Tables last; the reader relies on these positions.
            w.WriteArrayHeader(3);
            GmDropTableCodec.Write(ref w, v.Tables, o);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
        }
        public GmDropTablesGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmDropTablesGetResponse
            {
                Tables = GmDropTableCodec.Read(ref r, o),
                Error  = r.ReadString(),
                Denied = r.ReadBoolean(),
            };
        }
    }

    internal sealed class GmDropTableSaveRequestFormatter : IMessagePackFormatter<GmDropTableSaveRequest>
    {
        public static readonly GmDropTableSaveRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTableSaveRequest v, MessagePackSerializerOptions o)
        {
            // A one-element array wrapping the drop table; DropTableDtoFormatter writes the
            // table's own array as that element.
            w.WriteArrayHeader(1);
            DropTableDtoFormatter.Instance.Serialize(ref w, v.Table, o);
        }
        public GmDropTableSaveRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmDropTableSaveRequest { Table = DropTableDtoFormatter.Instance.Deserialize(ref r, o) };
        }
    }

    internal sealed class GmDropTableSaveResponseFormatter : IMessagePackFormatter<GmDropTableSaveResponse>
    {
        public static readonly GmDropTableSaveResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTableSaveResponse v, MessagePackSerializerOptions o)
        {
            // The layout is Success, Error, Denied, then Tables, the same four positions the
            // drop-table delete response uses.
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
            GmDropTableCodec.Write(ref w, v.Tables, o);
        }
        public GmDropTableSaveResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmDropTableSaveResponse
            {
                Success = r.ReadBoolean(),
                Error   = r.ReadString(),
                Denied  = r.ReadBoolean(),
                Tables  = GmDropTableCodec.Read(ref r, o),
            };
        }
    }

    internal sealed class GmDropTableDeleteRequestFormatter : IMessagePackFormatter<GmDropTableDeleteRequest>
    {
        public static readonly GmDropTableDeleteRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTableDeleteRequest v, MessagePackSerializerOptions o)
        {
            // Only the id is sent, and a null id goes out as an empty string.
            w.WriteArrayHeader(1);
            w.Write(v.DropTableId ?? string.Empty);
        }
        public GmDropTableDeleteRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmDropTableDeleteRequest { DropTableId = r.ReadString() };
        }
    }

    internal sealed class GmDropTableDeleteResponseFormatter : IMessagePackFormatter<GmDropTableDeleteResponse>
    {
        public static readonly GmDropTableDeleteResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTableDeleteResponse v, MessagePackSerializerOptions o)
        {
            // Same layout as the save response: Success, Error, Denied, Tables.
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
            GmDropTableCodec.Write(ref w, v.Tables, o);
        }
        public GmDropTableDeleteResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmDropTableDeleteResponse
            {
                Success = r.ReadBoolean(),
                Error   = r.ReadString(),
                Denied  = r.ReadBoolean(),
                Tables  = GmDropTableCodec.Read(ref r, o),
            };
        }
    }

    internal sealed class GmEntityTemplatesGetRequestFormatter : IMessagePackFormatter<GmEntityTemplatesGetRequest>
    {
        public static readonly GmEntityTemplatesGetRequestFormatter Instance = new();
        /// <summary>
        /// Empty-array request, mirroring the drop-tables get request.
        /// </summary>
        public void Serialize(ref MessagePackWriter w, GmEntityTemplatesGetRequest v, MessagePackSerializerOptions o) => w.WriteArrayHeader(0);
        public GmEntityTemplatesGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmEntityTemplatesGetRequest(); }
    }

    internal sealed class GmEntityTemplatesGetResponseFormatter : IMessagePackFormatter<GmEntityTemplatesGetResponse>
    {
        public static readonly GmEntityTemplatesGetResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplatesGetResponse v, MessagePackSerializerOptions o)
        {
            // Templates come first, then Error and Denied, matching the drop-tables get response
            // layout.
            w.WriteArrayHeader(3);
            GmEntityTemplateCodec.Write(ref w, v.Templates, o);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
        }
        public GmEntityTemplatesGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmEntityTemplatesGetResponse
            {
                Templates = GmEntityTemplateCodec.Read(ref r, o),
                Error     = r.ReadString(),
                Denied    = r.ReadBoolean(),
            };
        }
    }

    internal sealed class GmEntityTemplateSaveRequestFormatter : IMessagePackFormatter<GmEntityTemplateSaveRequest>
    {
        public static readonly GmEntityTemplateSaveRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplateSaveRequest v, MessagePackSerializerOptions o)
        {
            // Wraps the template as one element. Its nested array uses
            // EntityTemplateDtoFormatter's nine-field layout, so that formatter's optional-field
            // defaults apply when reading.
            w.WriteArrayHeader(1);
            EntityTemplateDtoFormatter.Instance.Serialize(ref w, v.Template, o);
        }
        public GmEntityTemplateSaveRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmEntityTemplateSaveRequest { Template = EntityTemplateDtoFormatter.Instance.Deserialize(ref r, o) };
        }
    }

    internal sealed class GmEntityTemplateSaveResponseFormatter : IMessagePackFormatter<GmEntityTemplateSaveResponse>
    {
        public static readonly GmEntityTemplateSaveResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplateSaveResponse v, MessagePackSerializerOptions o)
        {
            // Success, Error, Denied, then the template list through GmEntityTemplateCodec.
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
            GmEntityTemplateCodec.Write(ref w, v.Templates, o);
        }
        public GmEntityTemplateSaveResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmEntityTemplateSaveResponse
            {
                Success   = r.ReadBoolean(),
                Error     = r.ReadString(),
                Denied    = r.ReadBoolean(),
                Templates = GmEntityTemplateCodec.Read(ref r, o),
            };
        }
    }

    internal sealed class GmEntityTemplateDeleteRequestFormatter : IMessagePackFormatter<GmEntityTemplateDeleteRequest>
    {
        public static readonly GmEntityTemplateDeleteRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplateDeleteRequest v, MessagePackSerializerOptions o)
        {
            // A null EntityId is sent as an empty string.
            w.WriteArrayHeader(1);
            w.Write(v.EntityId ?? string.Empty);
        }
        public GmEntityTemplateDeleteRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmEntityTemplateDeleteRequest { EntityId = r.ReadString() };
        }
    }

    internal sealed class GmEntityTemplateDeleteResponseFormatter : IMessagePackFormatter<GmEntityTemplateDeleteResponse>
    {
        public static readonly GmEntityTemplateDeleteResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplateDeleteResponse v, MessagePackSerializerOptions o)
        {
            // Same four-position layout as the template save response.
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
            GmEntityTemplateCodec.Write(ref w, v.Templates, o);
        }
        public GmEntityTemplateDeleteResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmEntityTemplateDeleteResponse
            {
                Success   = r.ReadBoolean(),
                Error     = r.ReadString(),
                Denied    = r.ReadBoolean(),
                Templates = GmEntityTemplateCodec.Read(ref r, o),
            };
        }
    }

    internal sealed class GmEntitySpawnRequestFormatter : IMessagePackFormatter<GmEntitySpawnRequest>
    {
        public static readonly GmEntitySpawnRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntitySpawnRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.TemplateId          ?? string.Empty);
            // Position goes through MessagePackSerializer with the caller's options, so Vec3f
            // needs a formatter reachable from the resolver in o. The two minute values follow as
            // single-precision floats, read back with ReadSingle.
            MessagePackSerializer.Serialize(ref w, v.Position, o);
            w.Write(v.LifeCycleMinutes);
            w.Write(v.RespawnDelayMinutes);
        }
        public GmEntitySpawnRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmEntitySpawnRequest
            {
                TemplateId        = r.ReadString(),
                Position          = MessagePackSerializer.Deserialize<Vec3f>(ref r, o),
                LifeCycleMinutes    = r.ReadSingle(),
                RespawnDelayMinutes = r.ReadSingle(),
            };
        }
    }

    internal sealed class GmEntitySpawnResponseFormatter : IMessagePackFormatter<GmEntitySpawnResponse>
    {
        public static readonly GmEntitySpawnResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntitySpawnResponse v, MessagePackSerializerOptions o)
        {
            // The order is Success, EntityId, Error, Denied. EntityId is an int here rather than a
            // string, so it is written with no fallback.
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.EntityId);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
        }
        public GmEntitySpawnResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmEntitySpawnResponse
            {
                Success  = r.ReadBoolean(),
                EntityId = r.ReadInt32(),
                Error    = r.ReadString(),
                Denied   = r.ReadBoolean(),
            };
        }
    }

    internal sealed class GmCreativeGiveItemRequestFormatter : IMessagePackFormatter<GmCreativeGiveItemRequest>
    {
        public static readonly GmCreativeGiveItemRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmCreativeGiveItemRequest v, MessagePackSerializerOptions o)
        {
            // DefinitionId and Units are 32-bit integers. The RequestId Guid is encoded by
            // GmControlGuidCodec as the fourth element, and Deserialize reads it back with the
            // same codec.
            w.WriteArrayHeader(4);
            w.Write(v.DefinitionId);
            w.Write(v.Units);
            w.Write(v.TargetStorageId ?? string.Empty);
            GmControlGuidCodec.Write(ref w, v.RequestId, o);
        }
        public GmCreativeGiveItemRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmCreativeGiveItemRequest
            {
                DefinitionId    = r.ReadInt32(),
                Units           = r.ReadInt32(),
                TargetStorageId = r.ReadString(),
                RequestId       = GmControlGuidCodec.Read(ref r, o),
            };
        }
    }

    internal sealed class GmCreativeGiveItemResponseFormatter : IMessagePackFormatter<GmCreativeGiveItemResponse>
    {
        public static readonly GmCreativeGiveItemResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmCreativeGiveItemResponse v, MessagePackSerializerOptions o)
        {
            // The order is Success, Denied, Error, which differs from the other responses in this
            // file (Success, Error, Denied). Two ints and StorageId follow.
            w.WriteArrayHeader(6);
            w.Write(v.Success);
            w.Write(v.Denied);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.DefinitionId);
            w.Write(v.Units);
            w.Write(v.StorageId ?? string.Empty);
        }
        public GmCreativeGiveItemResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmCreativeGiveItemResponse
            {
                Success      = r.ReadBoolean(),
                Denied       = r.ReadBoolean(),
                Error        = r.ReadString(),
                DefinitionId = r.ReadInt32(),
                Units        = r.ReadInt32(),
                StorageId    = r.ReadString(),
            };
        }
    }

    /// <summary>
    /// Client response handler plus typed send helper for the StatsWindow Items tab.
    ///
    /// Response correlation: Items-tab send paths are serial per player, so a
    /// single in-flight callback slot is enough (no request tracker needed).
    /// </summary>
    public static class GmCreativeItemsClient
    {
        // Request id sent as a raw opcode value.
        private const ushort GiveItemRequestMsgId = 0x0199;

        /// <summary>The NetClient the handler is on; a new one is made after a return to login.</summary>
        private static NetClient _handlerClient;
        /// <summary>
        /// Holds the callback from the latest SendGiveItem call, and each send overwrites it.
        /// OnGiveItemResponse invokes whatever is stored when a give-item response arrives, with no
        /// matching on RequestId.
        /// </summary>
        private static Action<GmCreativeGiveItemResponse> _pendingGiveCallback;

        /// <summary>
        /// Registers OnGiveItemResponse once per NetClient instance. It returns early if there is
        /// no instance, or if the handler is already on the current one. When NetClient.Instance is
        /// replaced, the reference comparison fails, so the handler is attached to the new instance
        /// and that instance is remembered.
        /// </summary>
        public static void EnsureHandlers()
        {
            if (_handlerClient == NetClient.Instance || NetClient.Instance == null) return;
            NetClient.Instance.RegisterHandler(NetMsgId.GmCreativeGiveItemResponse, OnGiveItemResponse);
            _handlerClient = NetClient.Instance;
        }

        public static bool SendGiveItem(int definitionId, int units, string targetStorageId,
                                        Action<GmCreativeGiveItemResponse> onComplete)
        {
            // Registration runs before the connection check, so the response handler is in place
            // before any request leaves.
            EnsureHandlers();
            // When the client is missing or disconnected, nothing is sent and the stored callback
            // is left unchanged. Returning false tells the caller that onComplete will not be
            // called for this attempt.
            if (NetClient.Instance == null || !NetClient.Instance.IsConnected)
            {
                // The log line distinguishes a missing instance from one that exists but is not
                // connected.
                UnityEngine.Debug.LogWarning("[GmCreativeItemsClient] SendGiveItem aborted — NetClient.Instance=" +
                    (NetClient.Instance == null ? "null" : "not connected"));
                return false;
            }
            // The callback is stored before Send, so a fast response cannot find the slot still
            // holding an older callback.
            _pendingGiveCallback = onComplete;
            // A new Guid is generated for every call and carried as RequestId.
            var req = new GmCreativeGiveItemRequest
            {
                DefinitionId    = definitionId,
                Units           = units,
                TargetStorageId = targetStorageId,
                RequestId       = Guid.NewGuid(),
            };
            // Logs every argument and the RequestId before sending, so each send appears in the
            // Unity console with its identifiers.
            UnityEngine.Debug.Log($"[GmCreativeItemsClient] Sending GmCreativeGiveItemRequest def={definitionId} units={units} storage={targetStorageId} requestId={req.RequestId}");
            // The constant is cast to NetMsgId because the request is addressed by its numeric
            // opcode.
            NetClient.Instance.Send((NetMsgId)GiveItemRequestMsgId, req);
            return true;
        }

        /// <summary>
        /// Decodes the payload with PacketCodec.Options and passes the result to the stored
        /// callback, if one is set. A decoding failure is logged and the callback is not invoked.
        /// Because the invoke sits inside the same try, an exception thrown by the callback is also
        /// caught and logged as a parse failure.
        /// </summary>
        private static void OnGiveItemResponse(byte[] payload)
        {
            // The null-conditional length makes a null payload log as 0 bytes.
            UnityEngine.Debug.Log($"[GmCreativeItemsClient] Received GmCreativeGiveItemResponse ({payload?.Length ?? 0} bytes)");
            try
            {
                var resp = MessagePackSerializer.Deserialize<GmCreativeGiveItemResponse>(payload, VelteDor.Shared.Protocol.Serialization.PacketCodec.Options);
                _pendingGiveCallback?.Invoke(resp);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[GmCreativeItemsClient] Failed to parse give-item response: {e.Message}");
            }
        }
    }
}

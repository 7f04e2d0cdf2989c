/*
 * Formatters for the GM structure spawn and despawn messages and for the cheat-flag get and set
 * messages, each encoded as a positional MessagePack array. Each Deserialize must read fields in
 * the order its Serialize wrote them, and all but the spawn request read the header count and
 * discard it. The spawn request is the one message that accepts a shorter array, treating its
 * trailing drop table id as optional. Cheat flags travel as a plain Int32 and are cast back to
 * GmCheatFlags on receipt.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    internal sealed class GmStructureSpawnRequestFormatter : IMessagePackFormatter<GmStructureSpawnRequest>
    {
        public static readonly GmStructureSpawnRequestFormatter Instance = new GmStructureSpawnRequestFormatter();

        public void Serialize(ref MessagePackWriter w, GmStructureSpawnRequest v, MessagePackSerializerOptions o)
        {
            // Eleven elements: prefab name, position, two HP values, three resistances, despawn
            // time, respawn flag, respawn delay and drop table id.
            w.WriteArrayHeader(11);
            w.Write(v.PrefabName);
            // Position goes through the general MessagePackSerializer with the same options, so
            // the resolver in o must supply a formatter for Vec3f. Deserialize reads it back the
            // same way.
            MessagePackSerializer.Serialize(ref w, v.Position, o);
            w.Write(v.StructureHp);
            w.Write(v.ShieldHp);
            w.Write(v.ResistancePem);
            w.Write(v.ResistanceKinetic);
            w.Write(v.ResistanceHeat);
            w.Write(v.DespawnTimeSeconds);
            w.Write(v.RespawnOnDestroy);
            w.Write(v.RespawnDelaySeconds);
            // A null DropTableId is written as an empty string, so whenever the field is present
            // the reader sees "" instead of null.
            w.Write(v.DropTableId ?? string.Empty);
        }

        public GmStructureSpawnRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The count is kept here, unlike in the other formatters, because it decides whether
            // the eleventh element exists.
            var count = r.ReadArrayHeader();
            var req = new GmStructureSpawnRequest
            {
                PrefabName = r.ReadString(),
                Position = MessagePackSerializer.Deserialize<Vec3f>(ref r, o),
                StructureHp = r.ReadSingle(),
                ShieldHp = r.ReadSingle(),
                ResistancePem = r.ReadSingle(),
                ResistanceKinetic = r.ReadSingle(),
                ResistanceHeat = r.ReadSingle(),
                DespawnTimeSeconds = r.ReadSingle(),
                RespawnOnDestroy = r.ReadBoolean(),
                RespawnDelaySeconds = r.ReadSingle()
            };
            // Only arrays with more than ten elements carry a drop table id. A count of 11 reads
            // it, while a 10-element payload stops after RespawnDelaySeconds and leaves
            // DropTableId unset.
            if (count > 10) req.DropTableId = r.ReadString();
            return req;
        }
    }

    internal sealed class GmStructureSpawnResponseFormatter : IMessagePackFormatter<GmStructureSpawnResponse>
    {
        public static readonly GmStructureSpawnResponseFormatter Instance = new GmStructureSpawnResponseFormatter();

        public void Serialize(ref MessagePackWriter w, GmStructureSpawnResponse v, MessagePackSerializerOptions o)
        {
            // Success, the spawned entity id as Int32, error text and the denied flag, in that
            // order.
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.EntityId);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
        }

        public GmStructureSpawnResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmStructureSpawnResponse
            {
                Success = r.ReadBoolean(),
                EntityId = r.ReadInt32(),
                Error = r.ReadString(),
                Denied = r.ReadBoolean()
            };
        }
    }

    internal sealed class GmStructureDespawnRequestFormatter : IMessagePackFormatter<GmStructureDespawnRequest>
    {
        public static readonly GmStructureDespawnRequestFormatter Instance = new GmStructureDespawnRequestFormatter();

        public void Serialize(ref MessagePackWriter w, GmStructureDespawnRequest v, MessagePackSerializerOptions o)
        {
            // Despawn identifies the structure only by its entity id.
            w.WriteArrayHeader(1);
            w.Write(v.EntityId);
        }

        public GmStructureDespawnRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmStructureDespawnRequest { EntityId = r.ReadInt32() };
        }
    }

    internal sealed class GmStructureDespawnResponseFormatter : IMessagePackFormatter<GmStructureDespawnResponse>
    {
        public static readonly GmStructureDespawnResponseFormatter Instance = new GmStructureDespawnResponseFormatter();

        public void Serialize(ref MessagePackWriter w, GmStructureDespawnResponse v, MessagePackSerializerOptions o)
        {
            // Three elements that carry only the outcome: success, error text and denied.
            w.WriteArrayHeader(3);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
        }

        public GmStructureDespawnResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmStructureDespawnResponse { Success = r.ReadBoolean(), Error = r.ReadString(), Denied = r.ReadBoolean() };
        }
    }

    internal sealed class GmCheatsGetRequestFormatter : IMessagePackFormatter<GmCheatsGetRequest>
    {
        public static readonly GmCheatsGetRequestFormatter Instance = new GmCheatsGetRequestFormatter();

        /// <summary>
        /// The get request has no fields but still writes an empty array header, which Deserialize
        /// consumes so the reader stays aligned.
        /// </summary>
        public void Serialize(ref MessagePackWriter w, GmCheatsGetRequest v, MessagePackSerializerOptions o) => w.WriteArrayHeader(0);

        public GmCheatsGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmCheatsGetRequest();
        }
    }

    internal sealed class GmCheatsSetRequestFormatter : IMessagePackFormatter<GmCheatsSetRequest>
    {
        public static readonly GmCheatsSetRequestFormatter Instance = new GmCheatsSetRequestFormatter();

        public void Serialize(ref MessagePackWriter w, GmCheatsSetRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(1);
            // The flags enum is widened to int for the wire. Deserialize casts any Int32 back to
            // GmCheatFlags without checking it against the defined flags.
            w.Write((int)v.EnabledFlags);
        }

        public GmCheatsSetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmCheatsSetRequest { EnabledFlags = (GmCheatFlags)r.ReadInt32() };
        }
    }

    internal sealed class GmCheatsResponseFormatter : IMessagePackFormatter<GmCheatsResponse>
    {
        public static readonly GmCheatsResponseFormatter Instance = new GmCheatsResponseFormatter();

        public void Serialize(ref MessagePackWriter w, GmCheatsResponse v, MessagePackSerializerOptions o)
        {
            // Denied comes before Error here, the reverse of the structure responses, so the
            // reader must keep this exact order.
            w.WriteArrayHeader(3);
            w.Write((int)v.EnabledFlags);
            w.Write(v.Denied);
            w.Write(v.Error ?? string.Empty);
        }

        public GmCheatsResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmCheatsResponse
            {
                EnabledFlags = (GmCheatFlags)r.ReadInt32(),
                Denied = r.ReadBoolean(),
                Error = r.ReadString()
            };
        }
    }
}

/*
 * Supplies MessagePack formatters that encode EntityState and ShipActionResult as fixed-position
 * arrays, with the heat fields placed among the other fields. The resolver hands out one shared
 * formatter per type and returns null for every other type. Nested values such as Vec3f, Quatf,
 * arrays and AsteroidData are encoded by formatters reached through the options passed in. Each
 * Serialize writes an array header and then the fields in a set order, and each Deserialize walks
 * the array by index, so writer and reader must keep every field at the same position.
 */
using System.Buffers;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Resolves Thermal-aware formatters for EntityState and ShipActionResult.
    /// </summary>
    public sealed class ThermalPacketResolver : IFormatterResolver
    {
        /// <summary>
        /// The private constructor and static Instance give a single shared resolver; it has no
        /// fields, so one instance serves every call.
        /// </summary>
        private ThermalPacketResolver() { }
        public static readonly ThermalPacketResolver Instance = new ThermalPacketResolver();

        /// <summary>
        /// Matching is by exact type, so a class derived from EntityState or ShipActionResult does
        /// not match and falls through to the null return.
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(EntityState))
            {
                // T is generic, so the concrete formatter cannot be cast to
                // IMessagePackFormatter<T> directly; routing the cast through object compiles, and
                // it succeeds at run time because the typeof check has already proved T is
                // EntityState.
                return (IMessagePackFormatter<T>)(object)EntityStateThermalFormatter.Instance;
            }
            if (typeof(T) == typeof(ShipActionResult))
            {
                return (IMessagePackFormatter<T>)(object)ShipActionResultThermalFormatter.Instance;
            }
            // Null is MessagePack's signal that this resolver has no formatter for T, which lets a
            // composite resolver move on to the next resolver in its list.
            return null;
        }
    }

    /// <summary>
    /// Thermal-aware EntityState formatter with 39 fields.
    /// Adds Thermal fields: Current_Heat, Thermal_Capacity, ThermalState, Net_Heat_Rate.
    /// </summary>
    public sealed class EntityStateThermalFormatter : IMessagePackFormatter<EntityState>
    {
        public static readonly EntityStateThermalFormatter Instance = new EntityStateThermalFormatter();

        /// <summary>
        /// Must equal the number of values Serialize writes, indices 0 through 38; if they differ,
        /// the header no longer describes the data that follows and the reader loses its place in
        /// the stream.
        /// </summary>
        private const int FieldCount = 39;

        public void Serialize(ref MessagePackWriter writer, EntityState value, MessagePackSerializerOptions options)
        {
            // A null entity becomes a single nil, which Deserialize turns back into null through
            // TryReadNil.
            if (value == null) { writer.WriteNil(); return; }
            writer.WriteArrayHeader(FieldCount);
            writer.Write(value.EntityId);
            writer.Write(value.EntityType);
            // Nested structs go through MessagePackSerializer with the same options, so their
            // formatters come from the options' resolver rather than from this class.
            MessagePackSerializer.Serialize(ref writer, value.Position, options);
            MessagePackSerializer.Serialize(ref writer, value.Rotation, options);
            MessagePackSerializer.Serialize(ref writer, value.Velocity, options);
            writer.Write(value.Hp);
            writer.Write(value.Shields);
            // Flags is widened to int and read back with ReadInt32, then cast to EntityFlags, so
            // the enum's values must fit in 32 bits.
            writer.Write((int)value.Flags);
            writer.Write(value.EnergyCurrentMj);
            writer.Write(value.EnergyCapacityMj);
            writer.Write(value.StructureCurrent);
            writer.Write(value.StructureMax);
            writer.Write(value.ShieldCurrent);
            writer.Write(value.ShieldMax);
            writer.Write(value.StructurePrefabName);
            writer.Write(value.WeaponFireSeq);
            writer.Write(value.FireTargetEntityId);
            writer.Write(value.FireAmmoDefId);
            // === THERMAL FIELDS (fields 18-21) ===
            writer.Write(value.Current_Heat);
            writer.Write(value.Thermal_Capacity);
            // ThermalState travels as one byte, so its enum values must stay within 0 to 255;
            // EntityState writes it before Net_Heat_Rate, the reverse of the ShipActionResult
            // layout.
            writer.Write((byte)value.ThermalState);
            writer.Write(value.Net_Heat_Rate);
            
            writer.Write(value.CurrentRadiation);
            writer.Write(value.RadiationCapacity);
            writer.Write(value.LootBoxOwnerPlayerId);
            writer.Write(value.LootBoxAccessState);
            writer.Write(value.GmEntityTemplateId);
            writer.Write(value.GmEntityShipDna);
            writer.Write(value.GmEntityDisplayName);
            writer.Write(value.PlayerDisplayName);
            writer.Write(value.FactionDisplayName);
            writer.Write(value.FireHitMask);
            writer.Write(value.FireShotCount);
            MessagePackSerializer.Serialize(ref writer, value.FireEventTargetIds, options);
            MessagePackSerializer.Serialize(ref writer, value.FireEventAmmoIds, options);
            MessagePackSerializer.Serialize(ref writer, value.FireEventHitMasks, options);
            MessagePackSerializer.Serialize(ref writer, value.FireEventModuleIndexCounts, options);
            MessagePackSerializer.Serialize(ref writer, value.FireEventModuleIndicesFlat, options);
            writer.Write(value.StructureOwnerName);
        }

        public EntityState Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            // The element count comes from the data, not from FieldCount. A shorter array, such as
            // 18 elements without the heat fields, fills indices 0 to 17 and leaves the rest as
            // new EntityState() set them. Elements past index 38 go to the default case.
            int len = reader.ReadArrayHeader();
            var v = new EntityState();
            for (int i = 0; i < len; i++)
            {
                // Each index selects the read method matching the type written at that position; a
                // read that does not match the stored MessagePack type throws.
                switch (i)
                {
                    case 0: v.EntityId = reader.ReadInt32(); break;
                    case 1: v.EntityType = reader.ReadByte(); break;
                    case 2: v.Position = MessagePackSerializer.Deserialize<Vec3f>(ref reader, options); break;
                    case 3: v.Rotation = MessagePackSerializer.Deserialize<Quatf>(ref reader, options); break;
                    case 4: v.Velocity = MessagePackSerializer.Deserialize<Vec3f>(ref reader, options); break;
                    case 5: v.Hp = reader.ReadUInt16(); break;
                    case 6: v.Shields = reader.ReadUInt16(); break;
                    case 7: v.Flags = (EntityFlags)reader.ReadInt32(); break;
                    case 8: v.EnergyCurrentMj = reader.ReadSingle(); break;
                    case 9: v.EnergyCapacityMj = reader.ReadSingle(); break;
                    case 10: v.StructureCurrent = reader.ReadSingle(); break;
                    case 11: v.StructureMax = reader.ReadSingle(); break;
                    case 12: v.ShieldCurrent = reader.ReadSingle(); break;
                    case 13: v.ShieldMax = reader.ReadSingle(); break;
                    // A nil string on the wire becomes string.Empty, so a null property written by
                    // Serialize comes back as an empty string rather than null.
                    case 14: v.StructurePrefabName = reader.ReadString() ?? string.Empty; break;
                    case 15: v.WeaponFireSeq = reader.ReadByte(); break;
                    case 16: v.FireTargetEntityId = reader.ReadInt32(); break;
                    case 17: v.FireAmmoDefId = reader.ReadInt32(); break;
                    // === THERMAL FIELDS (fields 18-21) ===
                    case 18: v.Current_Heat = reader.ReadSingle(); break;
                    case 19: v.Thermal_Capacity = reader.ReadSingle(); break;
                    case 20: v.ThermalState = (Shared.Gameplay.ThermalState)reader.ReadByte(); break;
                    case 21: v.Net_Heat_Rate = reader.ReadSingle(); break;
                    case 22: v.CurrentRadiation = reader.ReadSingle(); break;
                    case 23: v.RadiationCapacity = reader.ReadSingle(); break;
                    case 24: v.LootBoxOwnerPlayerId = reader.ReadInt32(); break;
                    case 25: v.LootBoxAccessState = reader.ReadByte(); break;
                    case 26: v.GmEntityTemplateId = reader.ReadString() ?? string.Empty; break;
                    case 27: v.GmEntityShipDna = reader.ReadString() ?? string.Empty; break;
                    case 28: v.GmEntityDisplayName = reader.ReadString() ?? string.Empty; break;
                    case 29: v.PlayerDisplayName = reader.ReadString() ?? string.Empty; break;
                    case 30: v.FactionDisplayName = reader.ReadString() ?? string.Empty; break;
                    case 31: v.FireHitMask = reader.ReadUInt32(); break;
                    case 32: v.FireShotCount = reader.ReadByte(); break;
                    // These arrays are decoded by whatever int[] and uint[] formatters the options
                    // resolve.
                    case 33: v.FireEventTargetIds = MessagePackSerializer.Deserialize<int[]>(ref reader, options); break;
                    case 34: v.FireEventAmmoIds = MessagePackSerializer.Deserialize<int[]>(ref reader, options); break;
                    case 35: v.FireEventHitMasks = MessagePackSerializer.Deserialize<uint[]>(ref reader, options); break;
                    case 36: v.FireEventModuleIndexCounts = MessagePackSerializer.Deserialize<int[]>(ref reader, options); break;
                    case 37: v.FireEventModuleIndicesFlat = MessagePackSerializer.Deserialize<int[]>(ref reader, options); break;
                    case 38: v.StructureOwnerName = reader.ReadString() ?? string.Empty; break;
                    // Skip consumes the whole element, including any nested array or map, so extra
                    // trailing fields are passed over without the reader losing its place.
                    default: reader.Skip(); break;
                }
            }
            return v;
        }
    }

    /// <summary>
    /// Thermal-aware ShipActionResult formatter with 27 fields.
    /// Adds Thermal fields: Current_Heat, Thermal_Capacity, Net_Heat_Rate, ThermalState.
    /// </summary>
    public sealed class ShipActionResultThermalFormatter : IMessagePackFormatter<ShipActionResult>
    {
        public static readonly ShipActionResultThermalFormatter Instance = new ShipActionResultThermalFormatter();

        /// <summary>
        /// Must equal the 27 values Serialize writes (indices 0 to 26); it is independent of the
        /// EntityState count because the two layouts are unrelated.
        /// </summary>
        private const int FieldCount = 27;

        public void Serialize(ref MessagePackWriter writer, ShipActionResult value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }
            writer.WriteArrayHeader(FieldCount);
            writer.Write(value.RequestId);
            writer.Write(value.Success);
            // Error travels as a single byte and is cast back to ShipActionError on read, so its
            // values must stay within 0 to 255.
            writer.Write((byte)value.Error);
            writer.Write(value.EnergyCurrentMj);
            writer.Write(value.EnergyCapacityMj);
            writer.Write(value.StructureCurrent);
            writer.Write(value.StructureMax);
            writer.Write(value.ShieldCurrent);
            writer.Write(value.ShieldMax);
            writer.Write(value.TargetEntityId);
            writer.Write(value.DamageDealt);
            writer.Write(value.TargetStructureCurrent);
            writer.Write(value.TargetStructureMax);
            writer.Write(value.TargetShieldCurrent);
            writer.Write(value.TargetShieldMax);
            writer.Write(value.TargetDestroyed);
            writer.Write(value.TargetDisplayName);
            // === THERMAL FIELDS (fields 17-20) ===
            writer.Write(value.Current_Heat);
            writer.Write(value.Thermal_Capacity);
            // Here Net_Heat_Rate comes before ThermalState (indices 19 and 20), the opposite of
            // EntityStateThermalFormatter; the read switch mirrors this order, so reordering only
            // one side makes those reads fail.
            writer.Write(value.Net_Heat_Rate);
            writer.Write((byte)value.ThermalState);
            writer.Write(value.HarvestRespawnUtcMs);
            // AsteroidData is written through the options' resolver, which must therefore provide
            // a formatter for it.
            MessagePackSerializer.Serialize(ref writer, value.TutorialAsteroidSpawn, options);
            writer.Write(value.TutorialAsteroidExpiresUtcMs);
            writer.Write(value.WeaponHitMask);
            writer.Write(value.WeaponFiredCount);
            writer.Write(value.RoundsLoaded);
        }

        public ShipActionResult Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            // A shorter array leaves later properties as new ShipActionResult() set them; for
            // example, a 17-element array fills RequestId through TargetDisplayName and none of
            // the heat, harvest, tutorial or weapon fields.
            int len = reader.ReadArrayHeader();
            var v = new ShipActionResult();
            for (int i = 0; i < len; i++)
            {
                switch (i)
                {
                    case 0: v.RequestId = reader.ReadUInt32(); break;
                    case 1: v.Success = reader.ReadBoolean(); break;
                    case 2: v.Error = (ShipActionError)reader.ReadByte(); break;
                    case 3: v.EnergyCurrentMj = reader.ReadSingle(); break;
                    case 4: v.EnergyCapacityMj = reader.ReadSingle(); break;
                    case 5: v.StructureCurrent = reader.ReadSingle(); break;
                    case 6: v.StructureMax = reader.ReadSingle(); break;
                    case 7: v.ShieldCurrent = reader.ReadSingle(); break;
                    case 8: v.ShieldMax = reader.ReadSingle(); break;
                    case 9: v.TargetEntityId = reader.ReadInt32(); break;
                    case 10: v.DamageDealt = reader.ReadSingle(); break;
                    case 11: v.TargetStructureCurrent = reader.ReadSingle(); break;
                    case 12: v.TargetStructureMax = reader.ReadSingle(); break;
                    case 13: v.TargetShieldCurrent = reader.ReadSingle(); break;
                    case 14: v.TargetShieldMax = reader.ReadSingle(); break;
                    case 15: v.TargetDestroyed = reader.ReadBoolean(); break;
                    case 16: v.TargetDisplayName = reader.ReadString() ?? string.Empty; break;
                    // === THERMAL FIELDS (fields 17-20) ===
                    case 17: v.Current_Heat = reader.ReadSingle(); break;
                    case 18: v.Thermal_Capacity = reader.ReadSingle(); break;
                    case 19: v.Net_Heat_Rate = reader.ReadSingle(); break;
                    case 20: v.ThermalState = (Shared.Gameplay.ThermalState)reader.ReadByte(); break;
                    // Matches the long written at index 21; ReadInt64 also accepts the smaller
                    // integer encoding MessagePack uses for small values.
                    case 21: v.HarvestRespawnUtcMs = reader.ReadInt64(); break;
                    case 22: v.TutorialAsteroidSpawn = MessagePackSerializer.Deserialize<AsteroidData>(ref reader, options); break;
                    case 23: v.TutorialAsteroidExpiresUtcMs = reader.ReadInt64(); break;
                    case 24: v.WeaponHitMask = reader.ReadUInt32(); break;
                    case 25: v.WeaponFiredCount = reader.ReadByte(); break;
                    case 26: v.RoundsLoaded = reader.ReadByte(); break;
                    // Extra trailing elements are skipped whole, so an array longer than 27
                    // elements can still be read.
                    default: reader.Skip(); break;
                }
            }
            return v;
        }
    }
}

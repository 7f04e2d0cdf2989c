/*
 * Converts EntityState to and from a 38-element MessagePack array, indices 0 through 37, in the
 * order Serialize writes the properties. Scalars go straight to the writer. Vectors, the
 * quaternion, flags, the thermal state, strings and the five fire-event arrays are delegated to
 * formatters taken from the options' resolver. Deserialize walks the array by index, so a
 * property's position is its identity on the wire: inserting or reordering a write without
 * renumbering the matching case breaks every peer. A new field belongs at index 38, with the
 * header count raised to match.
 */
using System;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Protocol.Messages
{
    public sealed class EntityStateFormatter : IMessagePackFormatter<global::VelteDor.Shared.Protocol.Messages.EntityState>
    {

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Protocol.Messages.EntityState value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            IFormatterResolver formatterResolver = options.Resolver;
            // 38 must equal the number of values written below. A mismatch makes the reader
            // consume too few or too many values for this object and misread whatever follows it.
            writer.WriteArrayHeader(38);
            writer.Write(value.EntityId);
            // Deserialize reads index 1 with ReadByte, so the value must fit a byte for it to be
            // read back.
            writer.Write(value.EntityType);
            // Position, Rotation and Velocity fill indices 2, 3 and 4, each encoded by the
            // resolver's formatter for Vec3f or Quatf.
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Serialize(ref writer, value.Position, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Quatf>().Serialize(ref writer, value.Rotation, options);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Serialize(ref writer, value.Velocity, options);
            // Hp and Shields are read back with ReadUInt16 at indices 5 and 6.
            writer.Write(value.Hp);
            writer.Write(value.Shields);
            // Flags at index 7 goes through the resolver instead of a direct write, so its
            // encoding is whatever the formatter registered for EntityFlags produces.
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.EntityFlags>().Serialize(ref writer, value.Flags, options);
            // Indices 8 through 13 are six floats, all read back with ReadSingle: EnergyCurrentMj,
            // EnergyCapacityMj, StructureCurrent, StructureMax, ShieldCurrent and ShieldMax.
            writer.Write(value.EnergyCurrentMj);
            writer.Write(value.EnergyCapacityMj);
            writer.Write(value.StructureCurrent);
            writer.Write(value.StructureMax);
            writer.Write(value.ShieldCurrent);
            writer.Write(value.ShieldMax);
            // StructurePrefabName at index 14 sits between the float block and the weapon fields.
            // A null name is written as nil and read back as null.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.StructurePrefabName, options);
            // Index 15 is read with ReadByte, and indices 16 and 17 with ReadInt32.
            writer.Write(value.WeaponFireSeq);
            writer.Write(value.FireTargetEntityId);
            writer.Write(value.FireAmmoDefId);
            // Indices 18 and 19 are floats, then ThermalState at 20 through its own formatter,
            // then three more floats at 21 through 23.
            writer.Write(value.Current_Heat);
            writer.Write(value.Thermal_Capacity);
            formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Gameplay.ThermalState>().Serialize(ref writer, value.ThermalState, options);
            writer.Write(value.Net_Heat_Rate);
            writer.Write(value.CurrentRadiation);
            writer.Write(value.RadiationCapacity);
            // LootBoxOwnerPlayerId at 24 is read as Int32, and LootBoxAccessState at 25 as a byte.
            writer.Write(value.LootBoxOwnerPlayerId);
            writer.Write(value.LootBoxAccessState);
            // Indices 26 through 30 are five strings in the order written here, and each may be
            // null.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.GmEntityTemplateId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.GmEntityShipDna, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.GmEntityDisplayName, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PlayerDisplayName, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FactionDisplayName, options);
            // FireHitMask at 31 is read back with ReadUInt32, and FireShotCount at 32 with
            // ReadByte.
            writer.Write(value.FireHitMask);
            writer.Write(value.FireShotCount);
            // Indices 33 through 37 are five arrays, each serialized on its own. A null array is
            // written as nil and comes back null, and nothing here checks that their lengths agree
            // with each other.
            formatterResolver.GetFormatterWithVerify<int[]>().Serialize(ref writer, value.FireEventTargetIds, options);
            formatterResolver.GetFormatterWithVerify<int[]>().Serialize(ref writer, value.FireEventAmmoIds, options);
            formatterResolver.GetFormatterWithVerify<uint[]>().Serialize(ref writer, value.FireEventHitMasks, options);
            formatterResolver.GetFormatterWithVerify<int[]>().Serialize(ref writer, value.FireEventModuleIndexCounts, options);
            formatterResolver.GetFormatterWithVerify<int[]>().Serialize(ref writer, value.FireEventModuleIndicesFlat, options);
        }

        public global::VelteDor.Shared.Protocol.Messages.EntityState Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // This raises the reader's depth and throws past the configured limit. The matching
            // decrement is at the end of the method.
            options.Security.DepthStep(ref reader);
            IFormatterResolver formatterResolver = options.Resolver;
            // The sender's count decides how much is read. For example, a 20-element array fills
            // indices 0 through 19 and leaves ThermalState and everything after it unset, while a
            // 40-element array sets all 38 properties and skips the 2 extras.
            int num = reader.ReadArrayHeader();
            // The object is created before any field is read, so a field missing from a short
            // array keeps whatever the EntityState constructor or initializers gave it.
            global::VelteDor.Shared.Protocol.Messages.EntityState entityState = new global::VelteDor.Shared.Protocol.Messages.EntityState();
            for (int i = 0; i < num; i++)
            {
                switch (i)
                {
                case 0:
                    entityState.EntityId = reader.ReadInt32();
                    break;
                case 1:
                    entityState.EntityType = reader.ReadByte();
                    break;
                case 2:
                    entityState.Position = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Deserialize(ref reader, options);
                    break;
                case 3:
                    entityState.Rotation = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Quatf>().Deserialize(ref reader, options);
                    break;
                case 4:
                    entityState.Velocity = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.Vec3f>().Deserialize(ref reader, options);
                    break;
                case 5:
                    entityState.Hp = reader.ReadUInt16();
                    break;
                case 6:
                    entityState.Shields = reader.ReadUInt16();
                    break;
                case 7:
                    entityState.Flags = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Protocol.EntityFlags>().Deserialize(ref reader, options);
                    break;
                case 8:
                    entityState.EnergyCurrentMj = reader.ReadSingle();
                    break;
                case 9:
                    entityState.EnergyCapacityMj = reader.ReadSingle();
                    break;
                case 10:
                    entityState.StructureCurrent = reader.ReadSingle();
                    break;
                case 11:
                    entityState.StructureMax = reader.ReadSingle();
                    break;
                case 12:
                    entityState.ShieldCurrent = reader.ReadSingle();
                    break;
                case 13:
                    entityState.ShieldMax = reader.ReadSingle();
                    break;
                case 14:
                    entityState.StructurePrefabName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 15:
                    entityState.WeaponFireSeq = reader.ReadByte();
                    break;
                case 16:
                    entityState.FireTargetEntityId = reader.ReadInt32();
                    break;
                case 17:
                    entityState.FireAmmoDefId = reader.ReadInt32();
                    break;
                case 18:
                    entityState.Current_Heat = reader.ReadSingle();
                    break;
                case 19:
                    entityState.Thermal_Capacity = reader.ReadSingle();
                    break;
                case 20:
                    entityState.ThermalState = formatterResolver.GetFormatterWithVerify<global::VelteDor.Shared.Gameplay.ThermalState>().Deserialize(ref reader, options);
                    break;
                case 21:
                    entityState.Net_Heat_Rate = reader.ReadSingle();
                    break;
                case 22:
                    entityState.CurrentRadiation = reader.ReadSingle();
                    break;
                case 23:
                    entityState.RadiationCapacity = reader.ReadSingle();
                    break;
                case 24:
                    entityState.LootBoxOwnerPlayerId = reader.ReadInt32();
                    break;
                case 25:
                    entityState.LootBoxAccessState = reader.ReadByte();
                    break;
                case 26:
                    entityState.GmEntityTemplateId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 27:
                    entityState.GmEntityShipDna = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 28:
                    entityState.GmEntityDisplayName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 29:
                    entityState.PlayerDisplayName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 30:
                    entityState.FactionDisplayName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                    break;
                case 31:
                    entityState.FireHitMask = reader.ReadUInt32();
                    break;
                case 32:
                    entityState.FireShotCount = reader.ReadByte();
                    break;
                case 33:
                    entityState.FireEventTargetIds = formatterResolver.GetFormatterWithVerify<int[]>().Deserialize(ref reader, options);
                    break;
                case 34:
                    entityState.FireEventAmmoIds = formatterResolver.GetFormatterWithVerify<int[]>().Deserialize(ref reader, options);
                    break;
                case 35:
                    entityState.FireEventHitMasks = formatterResolver.GetFormatterWithVerify<uint[]>().Deserialize(ref reader, options);
                    break;
                case 36:
                    entityState.FireEventModuleIndexCounts = formatterResolver.GetFormatterWithVerify<int[]>().Deserialize(ref reader, options);
                    break;
                case 37:
                    entityState.FireEventModuleIndicesFlat = formatterResolver.GetFormatterWithVerify<int[]>().Deserialize(ref reader, options);
                    break;
                // Skip consumes one whole value, including any nested array or map. An unknown
                // trailing element of any shape therefore leaves the reader on the next value.
                default:
                    reader.Skip();
                    break;
                }
            }

            // This pairs with the DepthStep above, so depth is back where it started when control
            // returns to the caller.
            reader.Depth--;
            return entityState;
        }
    }
}

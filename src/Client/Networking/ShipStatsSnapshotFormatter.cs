/*
 * Supplies a MessagePack formatter for ShipStatsSnapshot. The resolver hands it out only for that
 * type. It always writes 26 stats as a positional array and reads back either a map keyed by the
 * same index numbers or a positional array, including an older 18-entry array layout. The map
 * keys, the array slots and the write order all use one numbering, so a new stat must get the same
 * number in Serialize and in both switch blocks.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Networking
{
    /// <summary>
    /// Returns null for every other type, so a composite resolver moves on to its next resolver for
    /// those types.
    /// </summary>
    public sealed class ShipStatsSnapshotResolver : IFormatterResolver
    {
        public static readonly ShipStatsSnapshotResolver Instance = new();
        private ShipStatsSnapshotResolver() { }

        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            if (typeof(T) == typeof(ShipStatsSnapshot))
                return (IMessagePackFormatter<T>)(object)ShipStatsSnapshotFormatter.Instance;
            return null;
        }
    }

    public sealed class ShipStatsSnapshotFormatter : IMessagePackFormatter<ShipStatsSnapshot>
    {
        public static readonly ShipStatsSnapshotFormatter Instance = new();
        private const int FieldCount = 26;
        // Legacy array layout of this length carried a duplicated energy-drain entry at index 9;
        // it is skipped and the entries after it shift down by one.
        private const int LegacyDuplicateEnergyDrainArrayLength = 18;

        /// <summary>
        /// The write order here defines the array slots that DeserializeArray reads back. Changing
        /// the order or count breaks decoding of data written by the other side.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, ShipStatsSnapshot value, MessagePackSerializerOptions options)
        {
            // A null snapshot is written as nil, and Deserialize turns nil back into null.
            if (value is null) { writer.WriteNil(); return; }

            writer.WriteArrayHeader(FieldCount);
            writer.Write(value.Mass);
            writer.Write(value.Thrust);
            writer.Write(value.MaxSpeed);
            writer.Write(value.MaxStructure);
            writer.Write(value.MaxShield);
            writer.Write(value.EnergyCapacity);
            writer.Write(value.CurrentEnergy);
            writer.Write(value.EnergyGen);
            writer.Write(value.EnergyDrain);
            writer.Write(value.PassiveEnergyDrain);
            writer.Write(value.ResistancePem);
            writer.Write(value.ResistanceKinetic);
            writer.Write(value.ResistanceHeat);
            writer.Write(value.StorageCapacity);
            writer.Write(value.HarvestSpeed);
            writer.Write(value.CurrentStructure);
            writer.Write(value.CurrentShield);
            writer.Write(value.Thermal_Capacity);
            writer.Write(value.Current_Heat);
            writer.Write(value.Heat_Generation_Passive);
            writer.Write(value.Cooling_Capacity_Rate);
            writer.Write(value.Net_Heat_Rate);
            // The enum is narrowed to a byte, and both readers cast that byte back to
            // ThermalState.
            writer.Write((byte)value.ThermalState);
            writer.Write(value.RadiationCapacity);
            writer.Write(value.CurrentRadiation);
            writer.Write(value.Active_Heat_Generation_Rate);
        }

        public ShipStatsSnapshot Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;

            // Map-shaped data is read by key and anything else by position, so senders using
            // either layout are accepted.
            if (reader.NextMessagePackType == MessagePackType.Map)
                return DeserializeMap(ref reader);

            return DeserializeArray(ref reader);
        }

        private static ShipStatsSnapshot DeserializeMap(ref MessagePackReader reader)
        {
            int pairs = reader.ReadMapHeader();
            var v = new ShipStatsSnapshot();
            // Each map entry is an integer key followed by its value. Absent keys leave their
            // fields at defaults, and a repeated key keeps its last value.
            for (int j = 0; j < pairs; j++)
            {
                switch (reader.ReadInt32())
                {
                    case 0: v.Mass = reader.ReadSingle(); break;
                    case 1: v.Thrust = reader.ReadSingle(); break;
                    case 2: v.MaxSpeed = reader.ReadSingle(); break;
                    case 3: v.MaxStructure = reader.ReadSingle(); break;
                    case 4: v.MaxShield = reader.ReadSingle(); break;
                    case 5: v.EnergyCapacity = reader.ReadSingle(); break;
                    case 6: v.CurrentEnergy = reader.ReadSingle(); break;
                    case 7: v.EnergyGen = reader.ReadSingle(); break;
                    case 8: v.EnergyDrain = reader.ReadSingle(); break;
                    case 9: v.PassiveEnergyDrain = reader.ReadSingle(); break;
                    case 10: v.ResistancePem = reader.ReadSingle(); break;
                    case 11: v.ResistanceKinetic = reader.ReadSingle(); break;
                    case 12: v.ResistanceHeat = reader.ReadSingle(); break;
                    case 13: v.StorageCapacity = reader.ReadSingle(); break;
                    case 14: v.HarvestSpeed = reader.ReadSingle(); break;
                    case 15: v.CurrentStructure = reader.ReadSingle(); break;
                    case 16: v.CurrentShield = reader.ReadSingle(); break;
                    case 17: v.Thermal_Capacity = reader.ReadSingle(); break;
                    case 18: v.Current_Heat = reader.ReadSingle(); break;
                    case 19: v.Heat_Generation_Passive = reader.ReadSingle(); break;
                    case 20: v.Cooling_Capacity_Rate = reader.ReadSingle(); break;
                    case 21: v.Net_Heat_Rate = reader.ReadSingle(); break;
                    case 22: v.ThermalState = (ThermalState)reader.ReadByte(); break;
                    case 23: v.RadiationCapacity = reader.ReadSingle(); break;
                    case 24: v.CurrentRadiation = reader.ReadSingle(); break;
                    case 25: v.Active_Heat_Generation_Rate = reader.ReadSingle(); break;
                    // Unknown keys have their value skipped, so the next key is still read from
                    // the right position.
                    default: reader.Skip(); break;
                }
            }
            return v;
        }

        private ShipStatsSnapshot DeserializeArray(ref MessagePackReader reader)
        {
            int n = reader.ReadArrayHeader();
            var v = new ShipStatsSnapshot();
            // Only an array of exactly 18 entries is treated as the legacy layout. Any other
            // length, including 26, maps index to slot directly.
            bool legacyDup = n == LegacyDuplicateEnergyDrainArrayLength;
            for (int i = 0; i < n; i++)
            {
                if (legacyDup && i == 9)
                {
                    // The extra entry is consumed and discarded. It goes through ReadSingle, so it
                    // has to be a numeric value.
                    reader.ReadSingle();
                    continue;
                }

                // With an 18-entry array, indices 0–8 land in slots 0–8, index 9 is dropped, and
                // indices 10–17 land in slots 9–16. So PassiveEnergyDrain comes from index 10 and
                // CurrentShield from index 17, while Thermal_Capacity and everything after it stay
                // at defaults.
                int slot = legacyDup && i > 9 ? i - 1 : i;
                switch (slot)
                {
                    case 0: v.Mass = reader.ReadSingle(); break;
                    case 1: v.Thrust = reader.ReadSingle(); break;
                    case 2: v.MaxSpeed = reader.ReadSingle(); break;
                    case 3: v.MaxStructure = reader.ReadSingle(); break;
                    case 4: v.MaxShield = reader.ReadSingle(); break;
                    case 5: v.EnergyCapacity = reader.ReadSingle(); break;
                    case 6: v.CurrentEnergy = reader.ReadSingle(); break;
                    case 7: v.EnergyGen = reader.ReadSingle(); break;
                    case 8: v.EnergyDrain = reader.ReadSingle(); break;
                    case 9: v.PassiveEnergyDrain = reader.ReadSingle(); break;
                    case 10: v.ResistancePem = reader.ReadSingle(); break;
                    case 11: v.ResistanceKinetic = reader.ReadSingle(); break;
                    case 12: v.ResistanceHeat = reader.ReadSingle(); break;
                    case 13: v.StorageCapacity = reader.ReadSingle(); break;
                    case 14: v.HarvestSpeed = reader.ReadSingle(); break;
                    case 15: v.CurrentStructure = reader.ReadSingle(); break;
                    case 16: v.CurrentShield = reader.ReadSingle(); break;
                    case 17: v.Thermal_Capacity = reader.ReadSingle(); break;
                    case 18: v.Current_Heat = reader.ReadSingle(); break;
                    case 19: v.Heat_Generation_Passive = reader.ReadSingle(); break;
                    case 20: v.Cooling_Capacity_Rate = reader.ReadSingle(); break;
                    case 21: v.Net_Heat_Rate = reader.ReadSingle(); break;
                    case 22: v.ThermalState = (ThermalState)reader.ReadByte(); break;
                    case 23: v.RadiationCapacity = reader.ReadSingle(); break;
                    case 24: v.CurrentRadiation = reader.ReadSingle(); break;
                    case 25: v.Active_Heat_Generation_Rate = reader.ReadSingle(); break;
                    // Entries beyond slot 25, from a longer array, are skipped so the reader ends
                    // at the close of this object.
                    default: reader.Skip(); break;
                }
            }
            return v;
        }
    }
}

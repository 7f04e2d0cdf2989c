/*
 * Serializes ModuleStats as a fixed 37-element MessagePack array and reads it back by index.
 * Serialize writes the properties in a set order and fills slots 14, 16 and 20 with nil, with no
 * property behind them. Deserialize has no case for those indexes, so they fall to the default
 * branch and are skipped. Most values are read as floats with ReadSingle; the two strings and the
 * string array go through formatters from options.Resolver, and PowerOffEffects is the only
 * integer. Both methods must keep the same index for every property.
 */
#pragma warning disable 219
#pragma warning disable 162
using System.Linq;
using MessagePack;
using MessagePack.Formatters;

namespace VelteDor.Shared.Protocol.Formatters.Formatters.VelteDor.Shared.Items
{
    using global::System.Buffers;
    using global::MessagePack;

    public sealed class ModuleStatsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::VelteDor.Shared.Items.ModuleStats>
    {
        /// <summary>
        /// Used as the array header, which ties the count to the 37 writes below (indexes 0 through
        /// 36). Adding a property means raising this number, appending a write and adding a
        /// matching case in Deserialize.
        /// </summary>
        private const int FieldCount = 37;

        public void Serialize(ref MessagePackWriter writer, global::VelteDor.Shared.Items.ModuleStats value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            // The header is written before any value, so a reader knows how many elements to loop
            // over, placeholders included.
            writer.WriteArrayHeader(FieldCount);
            writer.Write(value.Mass);
            writer.Write(value.Thrust);
            writer.Write(value.MaxSpeedContribution);
            writer.Write(value.EnergyCapacity);
            writer.Write(value.EnergyConsumption);
            writer.Write(value.EnergyProduction);
            writer.Write(value.StructureValue);
            writer.Write(value.ShieldValue);
            writer.Write(value.ResistancePem);
            writer.Write(value.ResistanceKinetic);
            writer.Write(value.ResistanceHeat);
            writer.Write(value.StorageCapacity);
            writer.Write(value.HarvestSpeed);
            // Index 13. The next slot is a nil placeholder, so EnergyDrain lands at 15, not 14.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AmmunitionType, options);
            // Index 14 is written as nil to keep later positions fixed. The reader skips it
            // through the default branch.
            writer.WriteNil();
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.EnergyDrain, options);
            // Index 16 is another nil placeholder, which keeps BaseDamage at 17.
            writer.WriteNil();
            writer.Write(value.BaseDamage);
            writer.Write(value.FireRate);
            writer.Write(value.WeaponRange);
            // Index 20 is nil, so EffectRadius stays at 21 and every later index lines up with its
            // case in Deserialize.
            writer.WriteNil();
            writer.Write(value.EffectRadius);
            writer.Write(value.DamageBonus);
            // Index 23. The resolver's string[] formatter writes the whole array as one nested
            // element, so it still takes only a single slot of the outer array.
            formatterResolver.GetFormatterWithVerify<string[]>().Serialize(ref writer, value.AcceptedAmmunition, options);
            writer.Write(value.Thermal_Capacity);
            writer.Write(value.Heat_Generation_Passive);
            writer.Write(value.Cooling_Capacity_Rate);
            writer.Write(value.EnergyConsumptionPassive);
            writer.Write(value.EnergyConsumptionActive);
            writer.Write(value.RadiationCapacity);
            writer.Write(value.Heat_Generation_Active);
            writer.Write(value.PlasmaGeneration);
            writer.Write(value.PlasmaConsumption);
            // PowerOffEffects sits at index 33 and is read back with ReadInt32, unlike the float
            // values around it.
            writer.Write(value.PowerOffEffects);
            writer.Write(value.ProjectileSpeed);
            writer.Write(value.ProjectileLifetime);
            // RocketCapacity is the final slot, index 36, which is FieldCount minus one.
            writer.Write(value.RocketCapacity);
        }

        public global::VelteDor.Shared.Items.ModuleStats Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // The count in the stream bounds the loop, not FieldCount. A 24-element array fills
            // every property up to AcceptedAmmunition at index 23 and leaves the thermal, energy,
            // plasma, projectile and rocket values as the constructor set them.
            var length = reader.ReadArrayHeader();
            var ____result = new global::VelteDor.Shared.Items.ModuleStats();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Mass = reader.ReadSingle();
                        break;
                    case 1:
                        ____result.Thrust = reader.ReadSingle();
                        break;
                    case 2:
                        ____result.MaxSpeedContribution = reader.ReadSingle();
                        break;
                    case 3:
                        ____result.EnergyCapacity = reader.ReadSingle();
                        break;
                    case 4:
                        ____result.EnergyConsumption = reader.ReadSingle();
                        break;
                    case 5:
                        ____result.EnergyProduction = reader.ReadSingle();
                        break;
                    case 6:
                        ____result.StructureValue = reader.ReadSingle();
                        break;
                    case 7:
                        ____result.ShieldValue = reader.ReadSingle();
                        break;
                    case 8:
                        ____result.ResistancePem = reader.ReadSingle();
                        break;
                    case 9:
                        ____result.ResistanceKinetic = reader.ReadSingle();
                        break;
                    case 10:
                        ____result.ResistanceHeat = reader.ReadSingle();
                        break;
                    case 11:
                        ____result.StorageCapacity = reader.ReadSingle();
                        break;
                    case 12:
                        ____result.HarvestSpeed = reader.ReadSingle();
                        break;
                    case 13:
                        ____result.AmmunitionType = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    // The cases jump from 13 to 15, from 15 to 17 and from 19 to 21. Indexes 14,
                    // 16 and 20 reach the default branch, which consumes the nil written for them.
                    case 15:
                        ____result.EnergyDrain = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 17:
                        ____result.BaseDamage = reader.ReadSingle();
                        break;
                    case 18:
                        ____result.FireRate = reader.ReadSingle();
                        break;
                    case 19:
                        ____result.WeaponRange = reader.ReadSingle();
                        break;
                    case 21:
                        ____result.EffectRadius = reader.ReadSingle();
                        break;
                    case 22:
                        ____result.DamageBonus = reader.ReadSingle();
                        break;
                    case 23:
                        ____result.AcceptedAmmunition = formatterResolver.GetFormatterWithVerify<string[]>().Deserialize(ref reader, options);
                        break;
                    case 24:
                        ____result.Thermal_Capacity = reader.ReadSingle();
                        break;
                    case 25:
                        ____result.Heat_Generation_Passive = reader.ReadSingle();
                        break;
                    case 26:
                        ____result.Cooling_Capacity_Rate = reader.ReadSingle();
                        break;
                    case 27:
                        ____result.EnergyConsumptionPassive = reader.ReadSingle();
                        break;
                    case 28:
                        ____result.EnergyConsumptionActive = reader.ReadSingle();
                        break;
                    case 29:
                        ____result.RadiationCapacity = reader.ReadSingle();
                        break;
                    case 30:
                        ____result.Heat_Generation_Active = reader.ReadSingle();
                        break;
                    case 31:
                        ____result.PlasmaGeneration = reader.ReadSingle();
                        break;
                    case 32:
                        ____result.PlasmaConsumption = reader.ReadSingle();
                        break;
                    case 33:
                        ____result.PowerOffEffects = reader.ReadInt32();
                        break;
                    case 34:
                        ____result.ProjectileSpeed = reader.ReadSingle();
                        break;
                    case 35:
                        ____result.ProjectileLifetime = reader.ReadSingle();
                        break;
                    case 36:
                        ____result.RocketCapacity = reader.ReadSingle();
                        break;
                    // Also consumes in full any element past index 36, so a longer array is read
                    // without losing position.
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Balances DepthStep, so an enclosing formatter sees the depth it started with.
            reader.Depth--;
            return ____result;
        }
    }
}

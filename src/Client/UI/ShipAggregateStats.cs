/*
 * Holds one flat set of ship totals and current values for the HUD. It is filled in one of two
 * ways: by copying a CombatLogic that already has server stats, or by summing the stats of
 * configured module entries as a preview. FromModulesAndCombat chooses between a CombatLogic copy
 * and an all-zero instance. FromModulePreview does the summing and fills the current values as if
 * the ship were fresh. The type is a mutable container with public fields, so callers read and
 * write them directly.
 */
using System.Collections.Generic;
using VelteDor.Client.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Flight HUD / server module sums — live <see cref="CombatLogic"/> or profile preview.
    /// </summary>
    public sealed class ShipAggregateStats
    {
        /// <summary>
        /// Totals are sums over modules in the preview path and copies of the CombatLogic totals in
        /// the combat path. Any field no source fills stays zero.
        /// </summary>
        public float Mass;
        public float Thrust;
        public float MaxSpeed;
        public float Structure;
        public float Shield;
        public float EnergyCapacity;
        public float EnergyGen;
        public float EnergyDrain;
        public float PassiveEnergyDrain;
        public float ResPem;
        public float ResKinetic;
        public float ResHeat;
        public float StorageCapacity;
        public float HarvestSpeed;
        /// <summary>
        /// Current values equal their maxima in the preview and come from the live combat state
        /// otherwise.
        /// </summary>
        public float CurrentStructure;
        public float CurrentShield;
        public float CurrentEnergy;

        public float Thermal_Capacity;
        public float Current_Heat;
        public float Heat_Generation_Passive;
        public float Active_Heat_Generation_Rate;
        public float Cooling_Capacity_Rate;
        public float Net_Heat_Rate;
        public float RadiationCapacity;
        public ThermalState ThermalState;

        /// <summary>
        /// Copies the combat values only when combat is non-null and reports HasServerStats.
        /// Otherwise it returns a new instance with every float at zero and ThermalState at its
        /// default.
        /// </summary>
        public static ShipAggregateStats FromModulesAndCombat(List<ShipModuleProfileEntry> modules, CombatLogic combat)
        {
            if (combat != null && combat.HasServerStats)
                return FromCombat(combat);
            return new ShipAggregateStats();
        }

        /// <summary>First road status: configured modules only (no live combat from server).</summary>
        public static ShipAggregateStats FromModulePreview(IReadOnlyList<ShipModuleProfileEntry> modules)
        {
            var s = new ShipAggregateStats();
            float drain = 0f;
            // Entries whose Stats is null are skipped and add nothing. For example, two modules
            // with Mass 10 and 5 give Mass 15.
            foreach (var e in modules)
            {
                var m = e.Stats;
                if (m == null) continue;

                s.Mass += m.Mass;
                s.Thrust += m.Thrust;
                s.MaxSpeed += m.MaxSpeedContribution;
                s.Structure += m.StructureValue;
                s.Shield += m.ShieldValue;
                s.EnergyCapacity += m.EnergyCapacity;
                s.EnergyGen += m.EnergyProduction;
                s.Thermal_Capacity += m.Thermal_Capacity;
                s.Heat_Generation_Passive += m.Heat_Generation_Passive;
                // Active heat is counted only for modules with positive thrust, so a zero-thrust
                // module's Heat_Generation_Active never reaches the total.
                if (m.Thrust > 0f) s.Active_Heat_Generation_Rate += m.Heat_Generation_Active;
                s.Cooling_Capacity_Rate += m.Cooling_Capacity_Rate;
                drain += ModuleStatsEnergy.PassiveMjPerSec(m);
                s.ResPem += m.ResistancePem;
                s.ResKinetic += m.ResistanceKinetic;
                s.ResHeat += m.ResistanceHeat;
                s.StorageCapacity += m.StorageCapacity;
                s.HarvestSpeed += m.HarvestSpeed;
                s.RadiationCapacity += m.RadiationCapacity;
            }

            // EnergyDrain holds only the passive sum in the preview, with nothing active added on
            // top, so it equals PassiveEnergyDrain.
            s.PassiveEnergyDrain = drain;
            s.EnergyDrain = drain;
            // Net heat combines passive generation and cooling only, leaving
            // Active_Heat_Generation_Rate out of the figure.
            s.Net_Heat_Rate = ThermalSimulation.CalculateNet_Heat_Rate(s.Heat_Generation_Passive, s.Cooling_Capacity_Rate);
            // The preview treats the ship as fresh: full structure, shield and energy, zero heat,
            // and a thermal state taken from that zero heat against the summed capacity.
            s.CurrentStructure = s.Structure;
            s.CurrentShield = s.Shield;
            s.CurrentEnergy = s.EnergyCapacity;
            s.Current_Heat = 0f;
            s.ThermalState = ThermalSimulation.GetState(s.Current_Heat, s.Thermal_Capacity);
            return s;
        }

        /// <summary>
        /// Copies each CombatLogic value field by field. c must not be null, because the
        /// initializer reads it without a check.
        /// </summary>
        public static ShipAggregateStats FromCombat(CombatLogic c)
        {
            return new ShipAggregateStats
            {
                Mass = c.TotalMass,
                Thrust = c.TotalThrust,
                MaxSpeed = c.TotalMaxSpeed,
                Structure = c.TotalStructure,
                Shield = c.TotalShield,
                EnergyCapacity = c.TotalEnergyCapacity,
                EnergyGen = c.TotalEnergyGen,
                EnergyDrain = c.TotalEnergyDrain,
                PassiveEnergyDrain = c.TotalPassiveEnergyDrain,
                ResPem = c.ResPEM,
                ResKinetic = c.ResKinetic,
                ResHeat = c.ResHeat,
                StorageCapacity = c.TotalStorageCapacity,
                HarvestSpeed = c.TotalHarvestSpeed,
                CurrentStructure = c.CurrentStructure,
                CurrentShield = c.CurrentShield,
                CurrentEnergy = c.CurrentEnergy,
                Thermal_Capacity = c.Thermal_Capacity,
                Current_Heat = c.Current_Heat,
                Heat_Generation_Passive = c.Heat_Generation_Passive,
                Active_Heat_Generation_Rate = c.Active_Heat_Generation_Rate,
                Cooling_Capacity_Rate = c.Cooling_Capacity_Rate,
                Net_Heat_Rate = c.Net_Heat_Rate,
                RadiationCapacity = c.TotalRadiationCapacity,
                ThermalState = c.ThermalState
            };
        }
    }
}

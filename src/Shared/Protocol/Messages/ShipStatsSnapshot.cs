/*
 * Defines a snapshot of a ship's derived stats: mass and propulsion, structure, shield and energy
 * limits and current values, resistances, storage and harvest rates, and heat and radiation. With
 * integer keys, MessagePack writes the fields as an array ordered by key, so both ends must use
 * the same key numbers.
 */
using MessagePack;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Shared.Protocol.Messages
{
    [MessagePackObject]
    public class ShipStatsSnapshot
    {
        [Key(0)] public float Mass { get; set; }
        [Key(1)] public float Thrust { get; set; }
        [Key(2)] public float MaxSpeed { get; set; }
        [Key(3)] public float MaxStructure { get; set; }
        [Key(4)] public float MaxShield { get; set; }
        [Key(5)] public float EnergyCapacity { get; set; }
        [Key(6)] public float CurrentEnergy { get; set; }
        [Key(7)] public float EnergyGen { get; set; }
        [Key(8)] public float EnergyDrain { get; set; }
        [Key(9)] public float PassiveEnergyDrain { get; set; }
        [Key(10)] public float ResistancePem { get; set; }
        [Key(11)] public float ResistanceKinetic { get; set; }
        [Key(12)] public float ResistanceHeat { get; set; }
        [Key(13)] public float StorageCapacity { get; set; }
        [Key(14)] public float HarvestSpeed { get; set; }
        [Key(15)] public float CurrentStructure { get; set; }
        [Key(16)] public float CurrentShield { get; set; }
        [Key(17)] public float Thermal_Capacity { get; set; }
        [Key(18)] public float Current_Heat { get; set; }
        [Key(19)] public float Heat_Generation_Passive { get; set; }
        /// <summary>
        /// Key 25 sets its wire position, not where it is declared, so it is written after
        /// RadiationCapacity and CurrentRadiation (keys 23 and 24), and keys 20 to 24 keep their
        /// places.
        /// </summary>
        [Key(25)] public float Active_Heat_Generation_Rate { get; set; }
        [Key(20)] public float Cooling_Capacity_Rate { get; set; }
        [Key(21)] public float Net_Heat_Rate { get; set; }
        [Key(22)] public ThermalState ThermalState { get; set; }
        [Key(23)] public float RadiationCapacity { get; set; }
        [Key(24)] public float CurrentRadiation { get; set; }
    }
}

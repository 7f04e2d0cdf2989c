using System;
using MessagePack;

namespace VelteDor.Shared.Items
{
    /// <summary>
    /// A module's stats, parsed from ItemDefinition.ModuleStatsJson. Slots 14, 16 and 20 are unused
    /// on the wire. PowerOffEffects holds PowerOffEffect bits as an int.
    /// </summary>
    [MessagePackObject]
    public class ModuleStats
    {
        [Key(0)] public float Mass { get; set; }
        [Key(1)] public float Thrust { get; set; }
        [Key(2)] public float MaxSpeedContribution { get; set; }
        [Key(3)] public float EnergyCapacity { get; set; }
        [Key(4)] public float EnergyConsumption { get; set; }
        [Key(5)] public float EnergyProduction { get; set; }
        [Key(6)] public float StructureValue { get; set; }
        [Key(7)] public float ShieldValue { get; set; }
        [Key(8)] public float ResistancePem { get; set; }
        [Key(9)] public float ResistanceKinetic { get; set; }
        [Key(10)] public float ResistanceHeat { get; set; }
        [Key(11)] public float StorageCapacity { get; set; }
        [Key(12)] public float HarvestSpeed { get; set; }
        [Key(13)] public string AmmunitionType { get; set; }
        /// <summary>A ModuleEnergyDrainKind name: "Constant" or "Active".</summary>
        [Key(15)] public string EnergyDrain { get; set; }
        [Key(17)] public float BaseDamage { get; set; }
        [Key(18)] public float FireRate { get; set; }
        [Key(19)] public float WeaponRange { get; set; }
        [Key(21)] public float EffectRadius { get; set; }
        [Key(22)] public float DamageBonus { get; set; }
        [Key(23)] public string[] AcceptedAmmunition { get; set; }
        [Key(24)] public float Thermal_Capacity { get; set; }
        [Key(25)] public float Heat_Generation_Passive { get; set; }
        [Key(26)] public float Cooling_Capacity_Rate { get; set; }
        [Key(27)] public float EnergyConsumptionPassive { get; set; }
        [Key(28)] public float EnergyConsumptionActive { get; set; }
        [Key(29)] public float RadiationCapacity { get; set; }
        [Key(30)] public float Heat_Generation_Active { get; set; }
        [Key(31)] public float PlasmaGeneration { get; set; }
        [Key(32)] public float PlasmaConsumption { get; set; }
        [Key(33)] public int PowerOffEffects { get; set; }
        [Key(34)] public float ProjectileSpeed { get; set; }
        [Key(35)] public float ProjectileLifetime { get; set; }
        [Key(36)] public float RocketCapacity { get; set; }

        /// <summary>Heat a weapon adds per second while it fires.</summary>
        [IgnoreMember] public float Heat_Generation_Rate => Heat_Generation_Active;

        /// <summary>Weapons and mining tools are used from the toolbox as active skills.</summary>
        [IgnoreMember] public bool IsActiveSkill => IsWeapon() || IsMiningTool();

        public bool IsMiningTool() => HarvestSpeed > 0f;

        /// <summary>
        /// A combat weapon deals damage or takes ammunition; mining tools are never weapons.
        /// </summary>
        public bool IsWeapon()
        {
            if (IsMiningTool())
                return false;
            return BaseDamage > 0f || HasMagazine() || (AcceptedAmmunition != null && AcceptedAmmunition.Length > 0);
        }

        /// <summary>Magazine weapons (rocket launchers) hold RocketCapacity rounds and reload.</summary>
        public bool HasMagazine() => RocketCapacity > 0f;

        public int MagazineRounds() => HasMagazine() ? Math.Max(1, (int)RocketCapacity) : 0;

        /// <summary>Magazine weapons fire one shot per press instead of a continuous volley.</summary>
        public bool IsManualFireWeapon() => IsWeapon() && HasMagazine();

        /// <summary>Continuous-fire weapons must be aimed at the target within the cone.</summary>
        public bool IsDirectionalWeapon() => IsWeapon() && !HasMagazine();

        /// <summary>Ammunition whose shots fly as server-simulated projectiles.</summary>
        public bool IsProjectileAmmo() => ProjectileSpeed > 0f;

        /// <summary>
        /// A weapon with no list takes any ammunition; otherwise the name must be listed (ignoring case).
        /// </summary>
        public bool AcceptsAmmunitionName(string ammoName)
        {
            if (AcceptedAmmunition == null || AcceptedAmmunition.Length == 0)
                return true;
            if (string.IsNullOrEmpty(ammoName))
                return false;
            foreach (string accepted in AcceptedAmmunition)
            {
                if (string.Equals(accepted?.Trim(), ammoName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>True when no stat is set (a definition without module stats).</summary>
        public bool IsEmpty()
        {
            foreach (var property in typeof(ModuleStats).GetProperties())
            {
                if (!property.CanWrite)
                    continue;
                object value = property.GetValue(this);
                if (value is float f && f != 0f) return false;
                if (value is int i && i != 0) return false;
                if (value is string s && s.Length > 0) return false;
                if (value is string[] a && a.Length > 0) return false;
            }
            return true;
        }
    }
}

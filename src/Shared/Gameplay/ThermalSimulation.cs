using System;

namespace VelteDor.Shared.Gameplay
{
    public static class ThermalSimulation
    {
        // Warning when heat reaches the following fraction of the module's capacity.
        public const float WarningThreshold = 0.70f;
        // Critical at 90% of the module's capacity.
        public const float CriticalThreshold = 0.90f;
        // Overheat at 100% of the module's capacity.
        public const float OverheatThreshold = 1f;

        /// <summary>Fill ratio at or above which <see cref="IsAbsoluteHazard"/> is true.</summary>
        public const float AbsoluteHazardAlertThreshold = 1.2f;

        /// <summary>Supercritical state: fill >= 150% of module capacity.</summary>
        public const float SupercriticalThreshold = 1.5f;
        /// <summary>
        /// Delay applied before destruction once the supercritical state is reached.
        /// </summary>
        public const float SupercriticalDestructionDelaySeconds = 5f;

        /// <summary>Heat is clamped to this multiple of the thermal capacity.</summary>
        public const float CatastrophicHeatLimitMultiplier = 1.5f;

        /// <summary>Shield recharge multiplier for any state above nominal.</summary>
        public const float WarningShieldRechargeMultiplier = 0.75f;

        /// <summary>Weapon cooldown multiplier for any state above nominal.</summary>
        public const float WarningWeaponCooldownMultiplier = 1.2f;

        /// <summary>Engine thrust multiplier from the critical state upward.</summary>
        public const float CriticalEngineThrustMultiplier = 0.7f;

        public static float CalculateNet_Heat_Rate(float Heat_Generation_Rate, float Cooling_Capacity_Rate)
        {
            return Heat_Generation_Rate - Cooling_Capacity_Rate;
        }

        public static float UpdateCurrent_Heat(
            float Current_Heat,
            float Thermal_Capacity,
            float Heat_Generation_Rate,
            float Cooling_Capacity_Rate,
            float Delta_Time)
        {
            float netHeatRate = CalculateNet_Heat_Rate(Heat_Generation_Rate, Cooling_Capacity_Rate);
            // Heat is clamped to 0 through 1.5 times capacity; e.g. capacity 200 caps heat at 300,
            // and a negative capacity caps it at 0.
            float maxAllowedHeat = Math.Max(0f, Thermal_Capacity * CatastrophicHeatLimitMultiplier);
            return Math.Clamp(Current_Heat + (netHeatRate * Delta_Time), 0f, maxAllowedHeat);
        }

        public static float FillRatio(float Current_Heat, float Thermal_Capacity)
        {
            // Zero or negative capacity reads as empty, so such a module always reports Nominal.
            if (Thermal_Capacity <= 0f)
            {
                return 0f;
            }

            return Current_Heat / Thermal_Capacity;
        }

        public static ThermalState GetState(float Current_Heat, float Thermal_Capacity)
        {
            float fillRatio = FillRatio(Current_Heat, Thermal_Capacity);

            // Checks run from highest threshold down, so each ratio maps to exactly one state;
            // e.g. 0.95 is Critical.
            if (fillRatio >= SupercriticalThreshold)
            {
                return ThermalState.Supercritical;
            }

            if (fillRatio >= OverheatThreshold)
            {
                return ThermalState.Overheat;
            }

            if (fillRatio >= CriticalThreshold)
            {
                return ThermalState.Critical;
            }

            if (fillRatio >= WarningThreshold)
            {
                return ThermalState.Warning;
            }

            return ThermalState.Nominal;
        }

        public static float WeaponCooldownMultiplier(ThermalState state)
        {
            return state switch
            {
                ThermalState.Nominal => 1f,
                _ => WarningWeaponCooldownMultiplier
            };
        }

        public static float ShieldRechargeMultiplier(ThermalState state)
        {
            return state switch
            {
                ThermalState.Nominal => 1f,
                _ => WarningShieldRechargeMultiplier
            };
        }

        /// <summary>
        /// Warning leaves thrust unchanged; only Critical and above reduce it to 0.7.
        /// </summary>
        public static float EngineThrustMultiplier(ThermalState state)
        {
            return state switch
            {
                ThermalState.Critical => CriticalEngineThrustMultiplier,
                ThermalState.Overheat => CriticalEngineThrustMultiplier,
                ThermalState.Supercritical => CriticalEngineThrustMultiplier,
                _ => 1f
            };
        }

        /// <summary>
        /// True when the fill ratio reaches <see cref="AbsoluteHazardAlertThreshold"/>.
        /// </summary>
        public static bool IsAbsoluteHazard(float Current_Heat, float Thermal_Capacity)
        {
            // At 1.2 a module is already Overheat, so this alert sits between Overheat and
            // Supercritical.
            return FillRatio(Current_Heat, Thermal_Capacity) >= AbsoluteHazardAlertThreshold;
        }
    }
}

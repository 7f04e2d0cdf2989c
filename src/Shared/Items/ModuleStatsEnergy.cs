namespace VelteDor.Shared.Items
{
    /// <summary>
    /// Energy use of a module. The split fields win; otherwise the legacy EnergyConsumption counts
    /// as passive or active by EnergyDrain (a ModuleEnergyDrainKind name, Constant by default).
    /// </summary>
    public static class ModuleStatsEnergy
    {
        /// <summary>MJ spent per activation (a shot, a thrust burst).</summary>
        public static float ActiveCostMj(ModuleStats stats)
        {
            if (stats == null) return 0f;
            if (stats.EnergyConsumptionActive > 0f) return stats.EnergyConsumptionActive;
            return IsActiveDrain(stats) ? stats.EnergyConsumption : 0f;
        }

        /// <summary>MJ drained every second while the module is installed.</summary>
        public static float PassiveMjPerSec(ModuleStats stats)
        {
            if (stats == null) return 0f;
            if (stats.EnergyConsumptionPassive > 0f) return stats.EnergyConsumptionPassive;
            return IsActiveDrain(stats) ? 0f : stats.EnergyConsumption;
        }

        private static bool IsActiveDrain(ModuleStats stats)
        {
            return string.Equals(stats.EnergyDrain, nameof(ModuleEnergyDrainKind.Active), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Derives HUD feature flags from a ship's module entries, setting a flag when any module shows the
 * matching stat, with aggregate stats able to confirm an engine.
 */
using System.Collections.Generic;
using VelteDor.Client.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>Feature flags for HUD panels — derived from ship modules, not hardcoded.</summary>
    public sealed class ShipCapabilities
    {
        public int ModuleCount;
        public bool HasEngine;
        public bool HasShieldModule;
        public bool HasStorageModule;
        public bool HasHarvestModule;
        public bool HasActiveSkillModule;
        public bool HasWeaponAmmunition;

        public static ShipCapabilities FromModules(
            IReadOnlyList<ShipModuleProfileEntry> modules,
            ShipAggregateStats stats)
        {
            // ModuleCount counts every entry, including null-Stats ones that are skipped below and
            // so never set any flag, even IsActiveSkill.
            var c = new ShipCapabilities { ModuleCount = modules.Count };
            foreach (var e in modules)
            {
                var m = e.Stats;
                if (m == null) continue;
                if (m.Thrust > 0f) c.HasEngine = true;
                if (m.ShieldValue > 0f) c.HasShieldModule = true;
                if (m.StorageCapacity > 0f) c.HasStorageModule = true;
                if (m.HarvestSpeed > 0f) c.HasHarvestModule = true;
                if (e.IsActiveSkill) c.HasActiveSkillModule = true;
                if (!string.IsNullOrEmpty(m.AmmunitionType)) c.HasWeaponAmmunition = true;
            }

            // Positive aggregate Thrust marks an engine even when no entry's Stats shows thrust.
            // stats must not be null.
            if (!c.HasEngine && stats.Thrust > 0f) c.HasEngine = true;
            return c;
        }
    }
}

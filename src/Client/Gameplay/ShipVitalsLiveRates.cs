/*
 * Adds up a ship's current energy load and net heat per second from three sources: the passive
 * rates the caller passes in, the active weapons reported by the engagement controller, and the
 * engines while throttle is above 0.01. Engine cost comes from decoding the ship DNA, looking up
 * each module by prefab name in the item database, and adding the active cost of every module that
 * counts as an engine.
 */
using UnityEngine;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.Gameplay
{
    /// <summary>Client mirror of server VITALS-LIVE-V1 — passive idle plus per-frame weapon and engine load.</summary>
    public static class ShipVitalsLiveRates
    {
        private const float ThrottleActiveThreshold = 0.01f;

        public struct LiveRates
        {
            public float EnergyLoadMjPerSec;
            public float NetHeatBtuPerSec;
        }

        public static LiveRates Compute(
            string? shipDna,
            float passiveEnergyDrainMjPerSec,
            float passiveNetHeatBtuPerSec,
            float throttle01,
            WeaponEngagementController? weapons)
        {
            var weaponEnergyMjPerSec = 0f;
            var weaponNetHeatBtuPerSec = 0f;
            if (weapons != null)
            {
                weaponEnergyMjPerSec += weapons.ComputeActiveWeaponEnergyMjPerSec();
                weaponNetHeatBtuPerSec += weapons.ComputeActiveWeaponHeatBtuPerSec();
            }

            // Engine cost needs an initialized item database, a non-empty DNA string and throttle
            // above the threshold. Engines add energy only, never heat.
            if (ItemDatabase.IsInitialized
                && !string.IsNullOrEmpty(shipDna)
                && throttle01 > ThrottleActiveThreshold)
            {
                // Engine cost is added to the weapon energy total, so it ends up in
                // EnergyLoadMjPerSec alongside weapon load.
                weaponEnergyMjPerSec += ComputeEngineEnergyMjPerSec(shipDna);
            }

            return new LiveRates
            {
                EnergyLoadMjPerSec = passiveEnergyDrainMjPerSec + weaponEnergyMjPerSec,
                NetHeatBtuPerSec = passiveNetHeatBtuPerSec + weaponNetHeatBtuPerSec,
            };
        }

        private static float ComputeEngineEnergyMjPerSec(string shipDna)
        {
            var (_, modules) = ShipVisualDNA.Decode(shipDna);
            // DNA that decodes to no module list adds no engine load.
            if (modules == null)
                return 0f;

            var total = 0f;
            foreach (var data in modules)
            {
                var item = ItemDatabase.GetItemByName(data.PrefabName);
                // Modules that are missing from the database or have no stats are skipped.
                if (item?.ModuleStats == null || !IsEngineModule(item))
                    continue;
                total += ModuleStatsEnergy.ActiveCostMj(item.ModuleStats);
            }

            return total;
        }

        private static bool IsEngineModule(ItemDefinition item)
        {
            if (item.Subtype == ItemSubtype.Engine)
                return true;

            var stats = item.ModuleStats;
            // A module counts as an engine by its subtype, or otherwise when it has positive
            // thrust and a positive active cost.
            return stats != null && stats.Thrust > 0f && ModuleStatsEnergy.ActiveCostMj(stats) > 0f;
        }
    }
}

/*
 * Client helpers for mining modules: decide whether a module is a mining tool from its stats or
 * from an item name looked up in ItemDatabase. Range and gate checks are forwarded unchanged to
 * HarvestGateEvaluator.
 */
using VelteDor.Shared.Combat;
using VelteDor.Shared.Items;

namespace VelteDor.Client.Gameplay
{
    public static class MiningModuleUtility
    {
        public const float DefaultMiningRangeMeters = 500f;
        public const string BasicMinerModuleName = "Basic Miner";

        public static bool IsMiningModule(ModuleStats stats)
        {
            return stats != null && stats.IsMiningTool();
        }

        public static bool IsMiningModuleName(string moduleName)
        {
            // Returns false rather than throwing while ItemDatabase is not initialized or the name
            // is unknown, so a lookup made too early reads as not a miner.
            if (string.IsNullOrEmpty(moduleName) || !ItemDatabase.IsInitialized)
                return false;

            var def = ItemDatabase.GetItemByName(moduleName);
            if (def == null)
                return false;

            return IsMiningModule(def.ModuleStats);
        }

        public static float ResolveMiningRange(ModuleStats stats)
        {
            return HarvestGateEvaluator.ResolveMiningRange(stats);
        }

        /// <summary>
        /// cargoHoldFull defaults to false, so callers that omit it get the result as if the hold
        /// had room.
        /// </summary>
        public static WeaponGateResult EvaluateMiningGates(
            ModuleStats stats,
            CombatVec3 shipPosition,
            CombatVec3 aimOrigin,
            CombatVec3 aimForward,
            CombatVec3 targetPosition,
            float currentEnergyMj,
            bool cargoHoldFull = false)
        {
            return HarvestGateEvaluator.Evaluate(
                stats,
                shipPosition,
                aimOrigin,
                aimForward,
                targetPosition,
                currentEnergyMj,
                cargoHoldFull);
        }
    }
}

/*
 * Turns ship-action results and client weapon or mining gate transitions into console lines, and
 * keeps one latched "out of ammo" HUD alert. Hit and harvest results log either a normal tick or a
 * destruction line, and denied results log a warning with a readable error. Pause and resume calls
 * log gate transitions: a NoAmmo failure shows the alert, and a weapon resuming after a cleared
 * NoAmmo hides it. The alert flag is static, so every weapon and every caller shares it, and the
 * HUD is only called when that flag changes.
 */
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Shared console/HUD logging for ship-action results and weapon-fire gate transitions.
    /// </summary>
    public static class CombatLog
    {
        /// <summary>
        /// True between a show and the next hide. Repeated NoAmmo failures from several weapons, or
        /// from every gate re-check, therefore reach the HUD only once.
        /// </summary>
        private static bool _outOfAmmoAlertActive;

        /// <summary>Centered screen alert shown while auto-fire is blocked by empty ammo.</summary>
        public const string OutOfAmmoAlertMessage = "OUT OF AMMO";

        /// <summary>
        /// Does nothing for a null result or one without a combat hit. A destroyed target logs only
        /// the destruction line and returns, so each result produces at most one line. Damage is
        /// printed to one decimal: 12.345 becomes "12.3".
        /// </summary>
        public static void LogWeaponHit(ShipActionResult result, string weaponName = null)
        {
            if (result == null || !result.HasCombatHit)
            {
                return;
            }

            string targetLabel = ResolveTargetLabel(result.TargetEntityId, result.TargetDisplayName);
            string weapon = string.IsNullOrEmpty(weaponName) ? "weapon" : weaponName;
            // The vitals text is built before the branch because both log lines include it.
            string vitals = FormatTargetVitals(result);

            if (result.TargetDestroyed)
            {
                Debug.Log(string.Format(
                    "[Combat] TARGET DESTROYED: {0} (#{1}) — {2:F1} damage from {3} ({4})",
                    targetLabel,
                    result.TargetEntityId,
                    result.DamageDealt,
                    weapon,
                    vitals));
                return;
            }

            Debug.Log(string.Format(
                "[Combat] Hit {0} (#{1}) for {2:F1} from {3} — {4}",
                targetLabel,
                result.TargetEntityId,
                result.DamageDealt,
                weapon,
                vitals));
        }

        /// <summary>
        /// For harvest results, DamageDealt is printed as the cubic metres gained, and the
        /// structure values are printed as the volume remaining in the asteroid. A depleted
        /// asteroid logs only the depletion line.
        /// </summary>
        public static void LogHarvestTick(ShipActionResult result, string moduleName = null)
        {
            if (result == null || !result.HasHarvestHit)
            {
                return;
            }

            string miner = string.IsNullOrEmpty(moduleName) ? "miner" : moduleName;
            string material = string.IsNullOrEmpty(result.TargetDisplayName)
                ? "material"
                : result.TargetDisplayName;
            // Ids that AsteroidEntityIds recognises are shown as their parsed index; any other id
            // is shown as the raw entity id.
            string asteroidLabel = AsteroidEntityIds.TryParseEntityId(result.TargetEntityId, out int gmIndex)
                ? string.Format("Asteroid #{0}", gmIndex)
                : string.Format("entity #{0}", result.TargetEntityId);

            if (result.TargetDestroyed)
            {
                Debug.Log(string.Format(
                    "[Harvest] {0} depleted — +{1:F2} m³ {2} from {3}",
                    asteroidLabel,
                    result.DamageDealt,
                    material,
                    miner));
                return;
            }

            // Remaining volume uses one decimal over a whole maximum. For example, a current of
            // 42.27 and a max of 100 print "42.3/100 m³ remaining".
            Debug.Log(string.Format(
                "[Harvest] {0} ({1}): +{2:F2} m³ ({3:F1}/{4:F0} m³ remaining) via {5}",
                asteroidLabel,
                material,
                result.DamageDealt,
                result.TargetStructureCurrent,
                result.TargetStructureMax,
                miner));
        }

        /// <summary>
        /// Only a failed result is logged; null or successful results are ignored. Mining denials
        /// never touch the ammo alert.
        /// </summary>
        public static void LogHarvestDenied(ShipActionResult result, string moduleName = null)
        {
            if (result == null || result.Success)
            {
                return;
            }

            string miner = string.IsNullOrEmpty(moduleName) ? "Miner" : moduleName;
            Debug.LogWarning(
                "[Harvest] " + miner + " paused: " + DescribeShipActionError(result.Error));
        }

        /// <summary>
        /// Server-side denial: it logs at warning level, unlike the gate-driven pause logs below,
        /// which use Debug.Log.
        /// </summary>
        public static void LogWeaponDenied(ShipActionResult result, string weaponName = null)
        {
            if (result == null || result.Success)
            {
                return;
            }

            string weapon = string.IsNullOrEmpty(weaponName) ? "Weapon" : weaponName;
            Debug.LogWarning(
                "[Combat] " + weapon + " fire paused: " + DescribeShipActionError(result.Error));

            // A server NoAmmo raises the same shared alert as a client gate NoAmmo, so either
            // source can show it and a later weapon resume can hide it.
            if (result.Error == ShipActionError.NoAmmo)
            {
                ShowOutOfAmmoAlert();
            }
        }

        /// <summary>
        /// Client gate counterpart of LogWeaponDenied. A null or empty name falls back to "Weapon".
        /// </summary>
        public static void LogWeaponFirePaused(string weaponName, WeaponGateFailure failure)
        {
            if (string.IsNullOrEmpty(weaponName)) weaponName = "Weapon";

            Debug.Log("[Combat] " + weaponName + " fire paused: " + DescribeGateFailure(failure));

            if (failure == WeaponGateFailure.NoAmmo)
            {
                ShowOutOfAmmoAlert();
            }
        }

        public static void LogMiningPaused(string moduleName, WeaponGateFailure failure)
        {
            if (string.IsNullOrEmpty(moduleName)) moduleName = "Miner";

            Debug.Log("[Harvest] " + moduleName + " paused: " + DescribeGateFailure(failure));
        }

        /// <summary>
        /// NotAligned gets its own wording, any other real failure is reported as
        /// "&lt;description&gt; cleared", and None gives a bare resume line.
        /// </summary>
        public static void LogMiningResumed(string moduleName, WeaponGateFailure clearedFailure)
        {
            if (string.IsNullOrEmpty(moduleName)) moduleName = "Miner";

            if (clearedFailure == WeaponGateFailure.NotAligned)
            {
                Debug.Log("[Harvest] " + moduleName + " resuming — target back in alignment");
                return;
            }

            if (clearedFailure != WeaponGateFailure.None)
            {
                Debug.Log(
                    "[Harvest] " + moduleName + " resuming — " +
                    DescribeGateFailure(clearedFailure) + " cleared");
                return;
            }

            Debug.Log("[Harvest] " + moduleName + " resuming");
        }

        /// <summary>
        /// The log text follows the same three cases as LogMiningResumed. Hiding the alert is
        /// checked separately afterwards, so it happens whichever message was printed.
        /// </summary>
        public static void LogWeaponFireResumed(string weaponName, WeaponGateFailure clearedFailure)
        {
            if (string.IsNullOrEmpty(weaponName)) weaponName = "Weapon";

            if (clearedFailure == WeaponGateFailure.NotAligned)
            {
                Debug.Log("[Combat] " + weaponName + " resuming fire — target back in alignment");
            }
            else if (clearedFailure != WeaponGateFailure.None)
            {
                Debug.Log(
                    "[Combat] " + weaponName + " resuming fire — " +
                    DescribeGateFailure(clearedFailure) + " cleared");
            }
            else
            {
                Debug.Log("[Combat] " + weaponName + " resuming fire");
            }

            // Only a cleared NoAmmo hides the alert. Resuming from any other failure leaves an
            // alert that is already showing in place.
            if (clearedFailure == WeaponGateFailure.NoAmmo)
            {
                HideOutOfAmmoAlert();
            }
        }

        public static void ShowOutOfAmmoAlert()
        {
            if (_outOfAmmoAlertActive) return;
            // The flag is set before the HUD call. If no GameHUD instance exists yet, later show
            // calls still return early until a hide resets the flag.
            _outOfAmmoAlertActive = true;
            GameHUD.Instance?.ShowAlert(OutOfAmmoAlertMessage);
        }

        public static void HideOutOfAmmoAlert()
        {
            if (!_outOfAmmoAlertActive) return;
            _outOfAmmoAlertActive = false;
            GameHUD.Instance?.HideAlert();
        }

        /// <summary>
        /// Public so other code can reuse the wording. Failure values not listed here fall back to
        /// the enum name.
        /// </summary>
        public static string DescribeGateFailure(WeaponGateFailure failure)
        {
            switch (failure)
            {
                case WeaponGateFailure.NotAligned:
                    return "target out of alignment (OUT OF VECTOR)";
                case WeaponGateFailure.OutOfRange:
                    return "target out of range";
                case WeaponGateFailure.NoTarget:
                    return "no target locked";
                case WeaponGateFailure.InSafeZone:
                    return "combat blocked in safe zone";
                case WeaponGateFailure.InsufficientEnergy:
                    return "insufficient energy";
                case WeaponGateFailure.NoAmmo:
                    return "out of ammunition — load ammo into ship cargo and right-click the weapon icon to select a round";
                case WeaponGateFailure.CargoFull:
                    return "cargo hold full";
                case WeaponGateFailure.InvalidWeapon:
                    return "invalid weapon module";
                default:
                    return failure.ToString();
            }
        }

        /// <summary>
        /// Covers server errors that have no gate equivalent, such as TargetInvalid, Overheated,
        /// Reloading, Cooldown and UnknownModule. Unlisted values fall back to the enum name.
        /// </summary>
        private static string DescribeShipActionError(ShipActionError error)
        {
            switch (error)
            {
                case ShipActionError.NotAligned:
                    return "target out of alignment (OUT OF VECTOR)";
                case ShipActionError.OutOfRange:
                    return "target out of range";
                case ShipActionError.NoTarget:
                    return "no target locked";
                case ShipActionError.TargetInvalid:
                    return "target invalid or lost";
                case ShipActionError.InSafeZone:
                    return "combat blocked in safe zone";
                case ShipActionError.InsufficientEnergy:
                    return "insufficient energy";
                case ShipActionError.Overheated:
                    return "thermal systems overheated";
                case ShipActionError.NoAmmo:
                    return "out of ammunition";
                case ShipActionError.Reloading:
                    return "reloading";
                case ShipActionError.Cooldown:
                    return "weapon on cooldown";
                case ShipActionError.UnknownModule:
                    return "unknown weapon module";
                case ShipActionError.CargoFull:
                    return "cargo hold full";
                default:
                    return error.ToString();
            }
        }

        /// <summary>
        /// Logs that an entity left radar tracking.
        /// Clears client lock-on when the removed id matches the current target.
        /// </summary>
        public static void LogTargetRemoved(int entityId, string displayName, string reason)
        {
            string label = string.IsNullOrEmpty(displayName)
                ? string.Format("entity #{0}", entityId)
                : displayName;
            Debug.Log(string.Format(
                "[Combat] Target removed from radar: {0} (#{1}) — {2}",
                label,
                entityId,
                reason));

            // The lock is cleared only if a radar exists, a target is locked, and that target's
            // EntityInfo reports the removed combat id. If no EntityInfo is found for the locked
            // transform, the lock is kept.
            if (RadarUI.Instance == null) return;
            var locked = RadarUI.Instance.GetLockedTarget();
            if (locked == null) return;
            var info = EntityInfo.FindForTransform(locked);
            if (info != null && info.GetCombatEntityId() == entityId)
            {
                RadarUI.Instance.ClearLockedTarget();
            }
        }

        /// <summary>
        /// Label precedence is: the label sent by the server, then a spawned GM structure's prefab
        /// name, then the latest snapshot, and finally "entity #&lt;id&gt;".
        /// </summary>
        private static string ResolveTargetLabel(int entityId, string serverLabel)
        {
            if (!string.IsNullOrEmpty(serverLabel))
            {
                return serverLabel;
            }

            if (PlayerTracker.Instance != null)
            {
                // The first spawned structure with a matching id and a non-empty prefab name wins.
                // Matches with an empty prefab name are skipped.
                foreach (var gm in PlayerTracker.Instance.GetSpawnedGmStructures())
                {
                    if (gm.EntityId == entityId && !string.IsNullOrEmpty(gm.PrefabName))
                    {
                        return gm.PrefabName;
                    }
                }
            }

            WorldSnapshot snapshot = NetClient.Instance?.LatestSnapshot;
            if (snapshot?.Entities != null)
            {
                for (int i = 0; i < snapshot.Entities.Length; i++)
                {
                    var entity = snapshot.Entities[i];
                    // The snapshot search stops at the first entity with a matching id. A GM
                    // structure without a display name, or any type other than player, ends the
                    // loop and falls through to the generic label.
                    if (entity.EntityId != entityId)
                    {
                        continue;
                    }

                    if (entity.EntityType == EntityType.GmStructure)
                    {
                        if (!string.IsNullOrEmpty(entity.GmEntityDisplayName))
                        {
                            return entity.GmEntityDisplayName;
                        }
                        break;
                    }

                    if (entity.EntityType == EntityType.Player)
                    {
                        // Player names come from PlayerIdentity, keyed by the same entity id.
                        return PlayerIdentity.ResolveDisplayName(entityId);
                    }

                    break;
                }
            }

            return string.Format("entity #{0}", entityId);
        }

        /// <summary>
        /// Structure values are printed as whole numbers, and the shield is appended only when its
        /// max is above zero. For example, 80.4/200 with no shield gives "HP 80/200", while a
        /// shield of 30/50 adds ", shield 30/50".
        /// </summary>
        private static string FormatTargetVitals(ShipActionResult result)
        {
            string vitals = string.Format(
                "HP {0:F0}/{1:F0}",
                result.TargetStructureCurrent,
                result.TargetStructureMax);

            if (result.TargetShieldMax > 0f)
            {
                vitals += string.Format(
                    ", shield {0:F0}/{1:F0}",
                    result.TargetShieldCurrent,
                    result.TargetShieldMax);
            }

            return vitals;
        }
    }
}

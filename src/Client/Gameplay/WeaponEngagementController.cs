/*
 * Tracks which toolbox weapon and mining modules are armed against the locked target, runs their
 * auto-fire loop each frame, and sends fire or harvest requests to the server; one-shot
 * manual-fire weapons go through a separate path. Engagements are keyed by module name plus sorted
 * slot indices. OnWeaponToggled and OnSkillIconsMerged create or remove them, while
 * OnTargetChanged and SyncTargetFromRadar set the shared target that Update gates, pauses, resumes
 * and fires against. Every sent request id is remembered so OnShipActionResult, subscribed only
 * while enabled, can route the server reply to its engagement or manual icon, schedule volley
 * visuals, log results and pause on errors. Destruction or loss of the target ends in
 * HandleTargetLost, which may disarm everything, and the public queries feed HUD and radar with
 * pause reasons, aim state and energy and heat rates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using VelteDor.Client.Auth;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Tutorial;
using VelteDor.Client.VFX;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using HarvestConstants = VelteDor.Shared.Gameplay.HarvestConstants;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Owns weapon fire state for modules armed from the toolbox.
    /// </summary>
    public class WeaponEngagementController : MonoBehaviour
    {
        /// <summary>
        /// Per-stack auto-fire state for one armed module and slot set; instances live only inside
        /// _engagements and are dropped, not reset, when disarmed.
        /// </summary>
        private sealed class WeaponEngagement
        {
            /// <summary>
            /// Built by BuildEngagementKey; the same string is the dictionary key and the value
            /// stored in _pendingByRequestId, so a reply can find its engagement again.
            /// </summary>
            public string Key;
            public string ModuleName;
            /// <summary>
            /// Copied from the icon when armed and sent with each request and used as the cargo
            /// ammo requirement; the energy and heat rates prefer the icon's live slot count
            /// instead.
            /// </summary>
            public int StackCount;
            public ToolboxSkillIcon Icon;
            /// <summary>
            /// Armed means waiting (no target or paused); Firing means Update sends requests when
            /// NextFireTime passes; Idle is only set by DisarmAll just before removal.
            /// </summary>
            public WeaponEngagementState State;
            /// <summary>
            /// Game time at which the next request is due; reset to the current time on arming and
            /// on target change so the first shot goes out on the next Update.
            /// </summary>
            public float NextFireTime;
            /// <summary>
            /// Id of the last auto-fire request still awaiting a reply; 0 means none. Cleared when
            /// the reply arrives and used to unmap the request when the engagement is removed.
            /// </summary>
            public uint PendingRequestId;
            /// <summary>
            /// Timestamp passed by reference to ClientUpdateBudget.ShouldTick to throttle gate
            /// evaluation between due shots.
            /// </summary>
            public float LastGateEvalTime;
            /// <summary>
            /// Last evaluated gate outcome; reused on throttled frames and read by
            /// IsAimAlignedWithLockedTarget and GetPrimaryRadarStatusFailure.
            /// </summary>
            public bool CachedCanFire;
            public WeaponGateFailure CachedGateFailure;
            /// <summary>
            /// Set by PauseFiring and cleared only by TryResumeFromPause; LastPauseFailure lets
            /// PauseFiring log just once per change of reason.
            /// </summary>
            public bool IsPausedWaiting;
            public WeaponGateFailure LastPauseFailure;
            /// <summary>Stable slot indices for this module; survives HUD icon teardown.</summary>
            public readonly List<byte> DnaSlotIndices = new List<byte>();
        }

        /// <summary>
        /// Live engagements by key; at most one entry per module and slot set, since arming first
        /// removes any overlapping entry of the same module.
        /// </summary>
        private readonly Dictionary<string, WeaponEngagement> _engagements = new Dictionary<string, WeaponEngagement>();
        /// <summary>
        /// Auto-fire request id to engagement key; entries are removed when the reply arrives or
        /// when the engagement is removed, so a late reply is then ignored.
        /// </summary>
        private readonly Dictionary<uint, string> _pendingByRequestId = new Dictionary<uint, string>();

        /// <summary>
        /// Snapshot taken at send time so the volley visual can be scheduled with the same ammo,
        /// target and barrels once the server confirms the shot.
        /// </summary>
        private struct PendingVolleyVfx
        {
            public int AmmoDefinitionId;
            public int TargetEntityId;
            public int ShooterEntityId;
            public float FireRate;
            /// <summary>
            /// Each entry owns its own list, copied from the scratch list, so later volleys cannot
            /// change it.
            /// </summary>
            public List<byte> BarrelDnaIndices;
        }

        /// <summary>
        /// Shared by auto and manual fire; an entry is removed when its reply arrives, whether or
        /// not the shot succeeded.
        /// </summary>
        private readonly Dictionary<uint, PendingVolleyVfx> _pendingVolleyVfxByRequestId =
            new Dictionary<uint, PendingVolleyVfx>();

        /// <summary>
        /// Earliest next manual shot per engagement-style key; only written after a request is
        /// actually sent, so rejected presses start no cooldown.
        /// </summary>
        private readonly Dictionary<string, float> _manualNextFireTime = new Dictionary<string, float>();
        /// <summary>
        /// Manual request id to module name and to icon; OnShipActionResult checks these first so
        /// manual replies never reach the engagement path.
        /// </summary>
        private readonly Dictionary<uint, string> _manualRequestModules = new Dictionary<uint, string>();
        private readonly Dictionary<uint, ToolboxSkillIcon> _manualRequestIcons = new Dictionary<uint, ToolboxSkillIcon>();
        /// <summary>
        /// Scratch buffer reused for every volley; its contents are copied into a new list for each
        /// pending entry.
        /// </summary>
        private readonly List<byte> _localVolleyDnaIndices = new List<byte>(16);
        /// <summary>
        /// Last auto-reload request per magazine key in unscaled time, limiting reload requests to
        /// one per AutoReloadRequestCooldownSeconds.
        /// </summary>
        private readonly Dictionary<string, float> _autoReloadRequestTime = new Dictionary<string, float>();
        private const float AutoReloadRequestCooldownSeconds = 1f;

        private CombatLogic _combat;
        private Transform _shipTransform;
        private Transform _targetTransform;
        private MiningLaserVfxController _miningVfx;
        /// <summary>
        /// Never stores 0: OnTargetChanged turns an unresolved id into null and SyncTargetFromRadar
        /// ignores a resolved 0.
        /// </summary>
        private int? _targetEntityId;
        /// <summary>
        /// The one EntityInfo whose IsEngaged flag this controller last set, kept so the flag can
        /// be cleared when the engaged target changes.
        /// </summary>
        private EntityInfo _engagedTargetInfo;

        /// <summary>True when at least one equipped weapon is armed.</summary>
        public bool HasActivatedWeapons => _engagements.Count > 0;

        /// <summary>
        /// Same value as HasActivatedWeapons, kept as a second name for callers.
        /// </summary>
        public bool HasActiveEngagements => HasActivatedWeapons;

        /// <summary>
        /// Counts Armed and Firing engagements whose stats pass IsWeapon; paused engagements are
        /// Armed, so they still count.
        /// </summary>
        public bool HasActiveAmmunitionWeapon()
        {
            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                if (engagement.State != WeaponEngagementState.Armed
                    && engagement.State != WeaponEngagementState.Firing)
                {
                    continue;
                }

                ModuleStats stats = GetWeaponStats(engagement.ModuleName);
                if (stats != null && stats.IsWeapon())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Needs a locked target and at least one engagement, and compares contacts through
        /// EntityInfo.IsSameContact rather than by transform reference.
        /// </summary>
        public bool IsAttackingTarget(Transform targetTransform)
        {
            if (targetTransform == null || _targetTransform == null || !HasActiveEngagements)
            {
                return false;
            }

            return EntityInfo.IsSameContact(targetTransform, _targetTransform);
        }

        /// <summary>First armed combat weapon stats — for radar range rings.</summary>
        public ModuleStats GetActiveWeaponStats()
        {
            ModuleStats first = null;
            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                ModuleStats stats = GetWeaponStats(engagement.ModuleName);
                if (stats == null || !stats.IsWeapon())
                {
                    continue;
                }

                if (stats.IsDirectionalWeapon())
                {
                    return stats;
                }

                if (first == null)
                {
                    first = stats;
                }
            }

            return first;
        }

        /// <summary>True when the mining module is actually pulsing at the locked target (active phase only).</summary>
        public bool IsActivelyMiningTarget(Transform targetTransform)
        {
            if (targetTransform == null || _targetTransform == null || !HasActiveEngagements)
            {
                return false;
            }

            if (!EntityInfo.IsSameContact(targetTransform, _targetTransform))
            {
                return false;
            }

            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                if (!MiningModuleUtility.IsMiningModuleName(engagement.ModuleName))
                {
                    continue;
                }

                if (IsActivelyFiring(engagement))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>True when armed/firing and server gates say fire is possible (alignment / energy).</summary>
        public bool IsAimAlignedWithLockedTarget
        {
            get
            {
                if (!HasActivatedWeapons || _targetTransform == null)
                {
                    return false;
                }

                bool hasDirectionalWeapon = false;
                bool hasMiningModule = false;
                foreach (WeaponEngagement engagement in _engagements.Values)
                {
                    ModuleStats stats = GetWeaponStats(engagement.ModuleName);
                    if (stats == null)
                    {
                        continue;
                    }

                    // Pause reticle must reflect mining too.
                    if (MiningModuleUtility.IsMiningModule(stats))
                    {
                        hasMiningModule = true;
                        if (engagement.CachedCanFire)
                        {
                            return true;
                        }

                        if (engagement.CachedGateFailure != WeaponGateFailure.NotAligned
                            && engagement.CachedGateFailure != WeaponGateFailure.OutOfRange)
                        {
                            continue;
                        }

                        return false;
                    }

                    if (!stats.IsWeapon() || !stats.IsDirectionalWeapon())
                    {
                        continue;
                    }

                    hasDirectionalWeapon = true;
                    if (engagement.CachedCanFire)
                    {
                        return true;
                    }

                    if (engagement.CachedGateFailure == WeaponGateFailure.NotAligned)
                    {
                        return false;
                    }
                }

                if (hasMiningModule && !hasDirectionalWeapon)
                {
                    return false;
                }

                return !hasDirectionalWeapon;
            }
        }

        /// <summary>Refreshes target engaged flash.</summary>
        public void RefreshEngagedVisual()
        {
            // Public entry to re-apply the engaged flag to the current target, for example after
            // its EntityInfo changed.
            RefreshTargetEngagedVisual();
        }

        public Transform LockedTargetTransform => _targetTransform;

        public bool IsTargetingEntity(int entityId)
        {
            // Rejects ids of 0 or below, so an unset id never matches.
            return entityId > 0 && _targetEntityId.HasValue && _targetEntityId.Value == entityId;
        }

        /// <summary>
        /// Primary reason auto-fire is paused, used for HUD alerts. Returns null when not paused.
        /// </summary>
        public WeaponGateFailure? GetPrimaryPauseFailure()
        {
            // Returns the first paused engagement with a non-None reason in dictionary order; a
            // pause recorded with None, as a Cooldown reply produces, is skipped.
            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                if (!engagement.IsPausedWaiting)
                {
                    continue;
                }

                if (engagement.LastPauseFailure != WeaponGateFailure.None)
                {
                    return engagement.LastPauseFailure;
                }
            }

            return null;
        }

        /// <summary>
        /// Status line for radar/target UI: true gate pause (including alignment) or live server gate evaluation.
        /// </summary>
        public WeaponGateFailure? GetPrimaryRadarStatusFailure()
        {
            // Priority order: a paused OutOfRange, InsufficientEnergy, InSafeZone or CargoFull;
            // then the first such cached failure in any engagement; then any other paused reason
            // such as NoAmmo; then NotAligned if seen paused or cached; else null. Example: one
            // engagement paused on NoAmmo and another caching OutOfRange gives OutOfRange.
            WeaponGateFailure? paused = GetPrimaryPauseFailure();
            if (paused == WeaponGateFailure.OutOfRange
                || paused == WeaponGateFailure.InsufficientEnergy
                || paused == WeaponGateFailure.InSafeZone
                || paused == WeaponGateFailure.CargoFull)
            {
                return paused;
            }

            bool sawNotAligned = paused == WeaponGateFailure.NotAligned;
            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                if (engagement.CachedGateFailure == WeaponGateFailure.InSafeZone)
                {
                    return WeaponGateFailure.InSafeZone;
                }

                if (engagement.CachedGateFailure == WeaponGateFailure.OutOfRange)
                {
                    return WeaponGateFailure.OutOfRange;
                }

                if (engagement.CachedGateFailure == WeaponGateFailure.InsufficientEnergy)
                {
                    return WeaponGateFailure.InsufficientEnergy;
                }

                if (engagement.CachedGateFailure == WeaponGateFailure.CargoFull)
                {
                    return WeaponGateFailure.CargoFull;
                }

                if (engagement.CachedGateFailure == WeaponGateFailure.NotAligned)
                {
                    sawNotAligned = true;
                }
            }

            if (paused.HasValue && paused.Value != WeaponGateFailure.None)
            {
                return paused;
            }

            return sawNotAligned ? WeaponGateFailure.NotAligned : (WeaponGateFailure?)null;
        }

        /// <summary>
        /// Energy drain (MJ/sec) of stacks whose client loop is actually firing right now.
        /// Paused auto-fire stops counting even while the module stays toggled on.
        /// </summary>
        public float ComputeActiveWeaponEnergyMjPerSec()
        {
            // Sums cost per activation times fire rate times stack count for every actively firing
            // engagement. The stack count is the icon's slot count if present, else StackCount
            // floored at 1, and a FireRate of 0 or less counts as 1 Hz. Example: 2 MJ at 0.5 Hz on
            // 3 slots gives 3 MJ/s.
            float total = 0f;
            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                if (!IsActivelyFiring(engagement))
                {
                    continue;
                }

                ModuleStats stats = GetWeaponStats(engagement.ModuleName);
                if (stats == null)
                {
                    continue;
                }

                int stackCount = engagement.Icon != null && engagement.Icon.SlotIndices != null && engagement.Icon.SlotIndices.Count > 0
                    ? engagement.Icon.SlotIndices.Count
                    : Mathf.Max(1, engagement.StackCount);
                float perActivation = ModuleStatsEnergy.ActiveCostMj(stats);
                if (perActivation <= 0f)
                {
                    continue;
                }

                float rateHz = stats.FireRate > 0f ? stats.FireRate : 1f;
                total += perActivation * rateHz * stackCount;
            }

            return total;
        }

        /// <summary>
        /// Heat accumulation (BTU/sec) of stacks whose client loop is actually firing right now.
        /// </summary>
        public float ComputeActiveWeaponHeatBtuPerSec()
        {
            // Same stack-count rule as the energy rate, with heat generation already per second.
            // Example: 4 BTU/s on 2 slots gives 8.
            float total = 0f;
            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                if (!IsActivelyFiring(engagement))
                {
                    continue;
                }

                ModuleStats stats = GetWeaponStats(engagement.ModuleName);
                if (stats == null || stats.Heat_Generation_Rate <= 0f)
                {
                    continue;
                }

                int stackCount = engagement.Icon != null && engagement.Icon.SlotIndices != null && engagement.Icon.SlotIndices.Count > 0
                    ? engagement.Icon.SlotIndices.Count
                    : Mathf.Max(1, engagement.StackCount);
                total += stats.Heat_Generation_Rate * stackCount;
            }

            return total;
        }

        /// <summary>
        /// Both checks are needed because OnTargetChanged can set Firing without clearing the pause
        /// flag.
        /// </summary>
        private static bool IsActivelyFiring(WeaponEngagement engagement)
        {
            return engagement.State == WeaponEngagementState.Firing && !engagement.IsPausedWaiting;
        }

        /// <summary>
        /// CombatLogic may be missing, in which case gate checks read energy as 0; a
        /// MiningLaserVfxController is added if absent so RefreshMiningBeams always has one.
        /// </summary>
        private void Awake()
        {
            _combat = GetComponent<CombatLogic>();
            _shipTransform = transform;
            _miningVfx = GetComponent<MiningLaserVfxController>();
            if (_miningVfx == null)
            {
                _miningVfx = gameObject.AddComponent<MiningLaserVfxController>();
            }
        }

        /// <summary>
        /// Beams are rebuilt after every Update, so they follow the firing state decided this
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            RefreshMiningBeams();
        }

        /// <summary>
        /// Replies are only received while enabled, and only if NetClient.Instance exists when the
        /// component is enabled.
        /// </summary>
        private void OnEnable()
        {
            if (NetClient.Instance != null)
            {
                NetClient.Instance.ShipActionResultReceived += OnShipActionResult;
            }
        }

        private void OnDisable()
        {
            if (NetClient.Instance != null)
            {
                NetClient.Instance.ShipActionResultReceived -= OnShipActionResult;
            }
        }

        /// <summary>
        /// The ammo alert is synced before the early return so it still clears once no engagements
        /// remain.
        /// </summary>
        private void Update()
        {
            SyncOutOfAmmoHudAlert();

            if (_engagements.Count == 0)
            {
                return;
            }

            float now = Time.time;

            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                // Idle engagements are skipped; every live one runs the sequence: resolve stats,
                // pick a target, gate, check ammo, resume, then fire when due.
                if (engagement.State != WeaponEngagementState.Armed && engagement.State != WeaponEngagementState.Firing)
                {
                    continue;
                }

                ModuleStats stats = GetWeaponStats(engagement.ModuleName);
                // Mining is recognised by stats or by name, so a mining module whose stats cannot
                // be found still pauses with InvalidWeapon instead of being treated as a weapon.
                bool isMiningModule = MiningModuleUtility.IsMiningModule(stats)
                    || MiningModuleUtility.IsMiningModuleName(engagement.ModuleName);
                if (isMiningModule)
                {
                    if (stats == null)
                    {
                        PauseFiring(engagement, WeaponGateFailure.InvalidWeapon);
                        continue;
                    }
                }
                else if (stats == null || !stats.IsWeapon())
                {
                    PauseFiring(engagement, WeaponGateFailure.InvalidWeapon);
                    continue;
                }

                // Defaults to the single locked target; the id becomes 0 when none is set.
                Transform fireTarget = _targetTransform;
                int fireEntityId = _targetEntityId.GetValueOrDefault();

                // With multi-target lock, non-mining modules fire at the first locked target that
                // passes gates; when none passes, the pause reason is NotAligned.
                if (!isMiningModule && RadarUI.Instance != null && RadarUI.Instance.IsMultiTargetLockActive)
                {
                    if (TryPickMultiLockFireTarget(stats, out Transform pickedTransform, out int pickedEntityId))
                    {
                        fireTarget = pickedTransform;
                        fireEntityId = pickedEntityId;
                    }
                    else
                    {
                        PauseFiring(engagement, WeaponGateFailure.NotAligned);
                        continue;
                    }
                }
                else if (_targetTransform == null || !_targetEntityId.HasValue || _targetEntityId.Value == 0)
                {
                    engagement.State = WeaponEngagementState.Armed;
                    continue;
                }

                bool fireDue = now >= engagement.NextFireTime;
                WeaponGateResult gate;
                // Gates are re-evaluated when a shot is due or the 0.05 s throttle allows; on
                // other frames the cached outcome is reused, either a passing result or Blocked
                // with the cached failure.
                if (fireDue || ClientUpdateBudget.ShouldTick(ref engagement.LastGateEvalTime, 0.05f))
                {
                    gate = isMiningModule
                        ? EvaluateMiningGates(stats, engagement)
                        : EvaluateGatesForTarget(stats, fireTarget);
                    engagement.CachedCanFire = gate.CanFire;
                    engagement.CachedGateFailure = gate.Failure;
                }
                else
                {
                    gate = engagement.CachedCanFire
                        ? new WeaponGateResult(true, true, false, true, true, WeaponGateFailure.None)
                        : WeaponGateResult.Blocked(engagement.CachedGateFailure);
                }

                // Directional weapons also need alignment; a failure of None is reported as
                // NotAligned so the pause always carries a reason.
                if (!gate.CanFire || (!isMiningModule && stats.IsDirectionalWeapon() && !gate.Aligned))
                {
                    PauseFiring(
                        engagement,
                        gate.Failure == WeaponGateFailure.None ? WeaponGateFailure.NotAligned : gate.Failure);
                    continue;
                }

                // An empty weapon stays paused rather than resuming for a frame before its shot
                // finds no ammo.
                if (!isMiningModule && engagement.IsPausedWaiting && !HasLoadedAmmo(engagement))
                {
                    PauseFiring(engagement, WeaponGateFailure.NoAmmo);
                    continue;
                }

                // Clears any pause and logs the resume with the reason that was in effect.
                TryResumeFromPause(engagement);

                engagement.State = WeaponEngagementState.Firing;

                // A multi-lock pick other than the locked target gets the engaged flag so the
                // flash follows the actual target.
                if (!isMiningModule && fireTarget != null && fireTarget != _targetTransform)
                {
                    SetTargetEngaged(EntityInfo.FindForTransform(fireTarget), true);
                }
                else
                {
                    RefreshTargetEngagedVisual();
                }

                if (isMiningModule)
                {
                    // Harvest requests go out on a fixed 5 s cadence regardless of FireRate, and
                    // only when the target id parses as an asteroid id.
                    if (fireDue)
                    {
                        if (!_targetEntityId.HasValue
                            || !AsteroidEntityIds.TryParseEntityId(_targetEntityId.Value, out _))
                        {
                            PauseFiring(engagement, WeaponGateFailure.NoTarget);
                        }
                        else
                        {
                            // Set before the send, so a frame without aim vectors, network or
                            // slots still waits the full 5 s.
                            engagement.NextFireTime = now + 5f;

                            NetClient net = NetClient.Instance;
                            if (net != null && ScreenAimEvaluator.TryGetAimVectors(out Vector3 harvestAimOriginWorld, out Vector3 harvestAimDirectionWorld))
                            {
                                IReadOnlyList<byte> slotIndices = GetEngagementSlotIndices(engagement);
                                if (slotIndices != null && slotIndices.Count > 0)
                                {
                                    // Slot indices are re-resolved against the local ship DNA; an
                                    // empty result pauses with InvalidWeapon.
                                    slotIndices = ResolveHarvestSlotIndices(engagement.ModuleName, slotIndices);
                                    if (slotIndices == null || slotIndices.Count == 0)
                                    {
                                        PauseFiring(engagement, WeaponGateFailure.InvalidWeapon);
                                    }
                                    else
                                    {
                                        int harvestCount = slotIndices.Count;
                                        byte[] slotIndicesArray = new byte[harvestCount];
                                        for (int i = 0; i < harvestCount; i++)
                                        {
                                            slotIndicesArray[i] = slotIndices[i];
                                        }

                                        uint requestId = net.SendHarvestRequest(
                                            engagement.ModuleName,
                                            _targetEntityId.Value,
                                            engagement.StackCount,
                                            harvestAimOriginWorld,
                                            harvestAimDirectionWorld,
                                            slotIndicesArray);
                                        // A request id of 0 means nothing was sent and nothing is
                                        // tracked, but the floater is still notified.
                                        if (requestId != 0)
                                        {
                                            engagement.PendingRequestId = requestId;
                                            _pendingByRequestId[requestId] = engagement.Key;
                                        }

                                        Floater.NotifyInteraction(_targetTransform);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The rate is clamped to at least 0.01 Hz, so the interval is at most 100 s.
                    // Example: 2 Hz gives a 0.5 s interval.
                    float fireRateHz = Mathf.Max(stats.FireRate, 0.01f);
                    if (fireDue)
                    {
                        if (!HasLoadedAmmo(engagement))
                        {
                            PauseFiring(engagement, WeaponGateFailure.NoAmmo);
                        }
                        else
                        {
                            // Advanced before sending, so a frame without aim vectors or slot
                            // indices skips this shot until the next interval.
                            engagement.NextFireTime = now + (1f / fireRateHz);

                            NetClient netWeapon = NetClient.Instance;
                            if (netWeapon != null)
                            {
                                // With no icon the request carries ammo id 0.
                                int ammoDefinitionId = engagement.Icon != null ? engagement.Icon.LoadedAmmoDefinitionId : 0;
                                if (ScreenAimEvaluator.TryGetAimVectors(out Vector3 weaponAimOriginWorld, out Vector3 weaponAimDirectionWorld))
                                {
                                    IReadOnlyList<byte> slotIndices = GetEngagementSlotIndices(engagement);
                                    if (slotIndices != null && slotIndices.Count > 0)
                                    {
                                        int count = slotIndices.Count;
                                        byte[] slotIndicesArray = new byte[count];
                                        for (int i = 0; i < count; i++)
                                        {
                                            slotIndicesArray[i] = slotIndices[i];
                                        }

                                        uint requestId = netWeapon.SendWeaponFireRequest(
                                            engagement.ModuleName,
                                            fireEntityId,
                                            engagement.StackCount,
                                            ammoDefinitionId,
                                            weaponAimOriginWorld,
                                            weaponAimDirectionWorld,
                                            slotIndicesArray);
                                        if (requestId != 0)
                                        {
                                            engagement.PendingRequestId = requestId;
                                            _pendingByRequestId[requestId] = engagement.Key;
                                            // The entry records fireEntityId, which may be a
                                            // multi-lock pick rather than the locked target.
                                            _localVolleyDnaIndices.Clear();
                                            for (int off = 0; off < count; off++)
                                            {
                                                _localVolleyDnaIndices.Add(slotIndicesArray[off]);
                                            }

                                            _pendingVolleyVfxByRequestId[requestId] = new PendingVolleyVfx
                                            {
                                                AmmoDefinitionId = ammoDefinitionId,
                                                TargetEntityId = fireEntityId,
                                                ShooterEntityId = netWeapon.PlayerId,
                                                FireRate = fireRateHz,
                                                BarrelDnaIndices = new List<byte>(_localVolleyDnaIndices)
                                            };
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>True when the module is a combat weapon (not mining/combined utility hulls).</summary>
        public bool IsWeaponModule(string moduleName)
        {
            // Null stats, for example before the item database initializes, count as not a weapon.
            ModuleStats stats = GetWeaponStats(moduleName);
            return stats != null && stats.IsWeapon();
        }

        /// <summary>True for continuous-fire weapons and mining modules.</summary>
        public bool IsEngageableModule(string moduleName)
        {
            // Manual-fire weapons are excluded first, so they never become engagements and go
            // through FireManualShot instead.
            ModuleStats stats = GetWeaponStats(moduleName);
            if (stats == null)
            {
                return false;
            }

            if (stats.IsManualFireWeapon())
            {
                return false;
            }

            return stats.IsWeapon() || MiningModuleUtility.IsMiningModule(stats);
        }

        public bool IsManualFireModule(string moduleName)
        {
            ModuleStats stats = GetWeaponStats(moduleName);
            return stats != null && stats.IsManualFireWeapon();
        }

        /// <summary>
        /// Fires a single shot for a manual-fire icon. The checks run in order: cooldown, target,
        /// gates, loaded ammo, network, aim vectors and slot indices; any failure returns without
        /// sending, and only the gate, target and ammo failures are logged.
        /// </summary>
        public void FireManualShot(ToolboxSkillIcon icon)
        {
            if (icon == null || string.IsNullOrEmpty(icon.ModuleName))
            {
                return;
            }

            ModuleStats stats = GetWeaponStats(icon.ModuleName);
            if (stats == null || !stats.IsManualFireWeapon())
            {
                return;
            }

            // Manual icons are never left showing as combat active, since they hold no engagement.
            icon.SetCombatActive(false);
            SyncTargetFromRadar();
            // The reload is requested before the ammo check, so pressing with an empty magazine
            // starts reloading even though this press is rejected.
            TryAutoReloadMagazine(icon);

            // Uses the same key format as engagements, so the cooldown does not depend on slot
            // order.
            string key = BuildEngagementKey(icon.ModuleName, icon.SlotIndices);
            float now = Time.time;
            if (_manualNextFireTime.TryGetValue(key, out float nextFire) && now < nextFire)
            {
                return;
            }

            if (_targetTransform == null || !_targetEntityId.HasValue || _targetEntityId.Value == 0)
            {
                CombatLog.LogWeaponFirePaused(icon.ModuleName, WeaponGateFailure.NoTarget);
                return;
            }

            // Only CanFire is checked here; unlike the auto-fire loop, alignment is not required
            // separately.
            WeaponGateResult gate = EvaluateGatesForTarget(stats, _targetTransform);
            if (!gate.CanFire)
            {
                CombatLog.LogWeaponFirePaused(icon.ModuleName, gate.Failure);
                return;
            }

            if (!HasLoadedAmmo(icon, icon.StackCount))
            {
                CombatLog.LogWeaponFirePaused(icon.ModuleName, WeaponGateFailure.NoAmmo);
                return;
            }

            NetClient net = NetClient.Instance;
            if (net == null)
            {
                return;
            }

            if (!ScreenAimEvaluator.TryGetAimVectors(out Vector3 aimOriginWorld, out Vector3 aimDirectionWorld))
            {
                return;
            }

            IReadOnlyList<byte> slotIndices = icon.SlotIndices;
            if (slotIndices == null || slotIndices.Count == 0)
            {
                return;
            }

            int count = slotIndices.Count;
            byte[] slotIndicesArray = new byte[count];
            for (int i = 0; i < count; i++)
            {
                slotIndicesArray[i] = slotIndices[i];
            }

            int ammoDefinitionId = icon.LoadedAmmoDefinitionId;
            float fireRateHz = Mathf.Max(stats.FireRate, 0.01f);
            uint requestId = net.SendWeaponFireRequest(
                icon.ModuleName,
                _targetEntityId.Value,
                icon.StackCount,
                ammoDefinitionId,
                aimOriginWorld,
                aimDirectionWorld,
                slotIndicesArray);
            if (requestId == 0)
            {
                return;
            }

            // Cooldown is the inverse fire rate. Example: 0.5 Hz gives 2 s before the next manual
            // shot.
            _manualNextFireTime[key] = now + (1f / fireRateHz);
            _manualRequestModules[requestId] = icon.ModuleName;
            _manualRequestIcons[requestId] = icon;
            _localVolleyDnaIndices.Clear();
            for (int off = 0; off < count; off++)
            {
                _localVolleyDnaIndices.Add(slotIndicesArray[off]);
            }

            _pendingVolleyVfxByRequestId[requestId] = new PendingVolleyVfx
            {
                AmmoDefinitionId = ammoDefinitionId,
                TargetEntityId = _targetEntityId.Value,
                ShooterEntityId = net.PlayerId,
                FireRate = fireRateHz,
                BarrelDnaIndices = new List<byte>(_localVolleyDnaIndices)
            };
        }

        /// <summary>
        /// On failure the pending visual is dropped and the denial logged; on success the volley is
        /// scheduled with the hit mask from the reply before hit and destruction handling.
        /// </summary>
        private void HandleManualShotResult(ShipActionResult result, string moduleName)
        {
            if (!result.Success)
            {
                _pendingVolleyVfxByRequestId.Remove(result.RequestId);
                CombatLog.LogWeaponDenied(result, moduleName);
                return;
            }

            if (_pendingVolleyVfxByRequestId.TryGetValue(result.RequestId, out PendingVolleyVfx pending))
            {
                BlasterVolleyVisualSync.ScheduleVolley(
                    pending.AmmoDefinitionId,
                    pending.TargetEntityId,
                    pending.ShooterEntityId,
                    pending.BarrelDnaIndices,
                    pending.FireRate,
                    pending.TargetEntityId,
                    result.WeaponHitMask);
                _pendingVolleyVfxByRequestId.Remove(result.RequestId);
            }

            if (result.HasCombatHit)
            {
                CombatLog.LogWeaponHit(result, moduleName);
            }

            if (result.TargetDestroyed)
            {
                TutorialManager.NotifyTutorialCombatDestroyed(result);
                HandleTargetDestroyed(result.TargetEntityId);
            }
        }

        /// <summary>
        /// Turning off removes every engagement of this module that shares any slot and clears
        /// their icons. Turning on requires an engageable module, removes overlapping ones without
        /// touching icons, and adds a new engagement: Firing if a target id is known, else Armed,
        /// due to fire on the next Update.
        /// </summary>
        public void OnWeaponToggled(ToolboxSkillIcon icon, bool active)
        {
            if (icon == null)
            {
                return;
            }

            if (!active)
            {
                RemoveEngagementsOverlapping(icon.ModuleName, icon.SlotIndices, clearIcons: true);
                icon.SetCombatActive(false);
                RefreshTargetEngagedVisual();
                SyncOutOfAmmoHudAlert();
                RefreshMiningBeams();
                return;
            }

            SyncTargetFromRadar();

            if (!IsEngageableModule(icon.ModuleName))
            {
                return;
            }

            RemoveEngagementsOverlapping(icon.ModuleName, icon.SlotIndices, clearIcons: false);

            string key = BuildEngagementKey(icon.ModuleName, icon.SlotIndices);
            var engagement = new WeaponEngagement
            {
                Key = key,
                ModuleName = icon.ModuleName,
                StackCount = icon.StackCount,
                Icon = icon,
                State = _targetEntityId.HasValue ? WeaponEngagementState.Firing : WeaponEngagementState.Armed,
                NextFireTime = Time.time,
                IsPausedWaiting = false,
                LastPauseFailure = WeaponGateFailure.None
            };
            // The stored copy keeps the slot indices usable after the HUD icon is torn down.
            CopySlotIndices(icon.SlotIndices, engagement.DnaSlotIndices);

            _engagements[key] = engagement;

            icon.SetCombatActive(true);
            SyncTargetFromRadar();
            RefreshTargetEngagedVisual();
            SyncOutOfAmmoHudAlert();
            RefreshMiningBeams();
        }

        /// <summary>
        /// The merged icon is re-armed when either icon was active or a live overlapping engagement
        /// was removed; otherwise it is left inactive and visuals are refreshed.
        /// </summary>
        public void OnSkillIconsMerged(ToolboxSkillIcon target, ToolboxSkillIcon source)
        {
            if (target == null || string.IsNullOrEmpty(target.ModuleName))
            {
                return;
            }

            bool sourceActive = source != null && source.IsCombatActive;
            bool targetActive = target.IsCombatActive;
            bool hadOverlap = RemoveEngagementsOverlapping(target.ModuleName, target.SlotIndices, clearIcons: false);

            if (sourceActive || targetActive || hadOverlap)
            {
                OnWeaponToggled(target, true);
            }
            else
            {
                target.SetCombatActive(false);
                RefreshTargetEngagedVisual();
                SyncOutOfAmmoHudAlert();
                RefreshMiningBeams();
            }
        }

        /// <summary>
        /// An explicit non-zero id wins; otherwise the id is resolved from the transform, and a
        /// resolved 0 becomes null. Engagement states follow whether the argument carried an id,
        /// not the resolved value, and NextFireTime is reset so the next Update fires immediately.
        /// </summary>
        public void OnTargetChanged(int? targetEntityId, Transform targetTransform)
        {
            _targetTransform = targetTransform;
            if (targetEntityId.HasValue && targetEntityId.Value != 0)
            {
                _targetEntityId = targetEntityId;
            }
            else if (targetTransform != null)
            {
                int resolved = CombatTargeting.ResolveEntityId(targetTransform);
                _targetEntityId = resolved == 0 ? (int?)null : resolved;
            }
            else
            {
                _targetEntityId = null;
            }

            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                if (engagement.State == WeaponEngagementState.Idle)
                {
                    continue;
                }

                engagement.State = targetEntityId.HasValue
                    ? WeaponEngagementState.Firing
                    : WeaponEngagementState.Armed;
                engagement.NextFireTime = Time.time;
            }

            RefreshTargetEngagedVisual();
        }

        /// <summary>
        /// Manual requests are matched first. Auto-fire replies are matched through
        /// _pendingByRequestId and ignored when the engagement was removed meanwhile. Success
        /// schedules visuals and handles harvest or combat hits; failure maps the error to a pause
        /// reason.
        /// </summary>
        private void OnShipActionResult(ShipActionResult result)
        {
            if (result == null)
            {
                return;
            }

            if (_manualRequestModules.TryGetValue(result.RequestId, out string manualModuleName))
            {
                _manualRequestModules.Remove(result.RequestId);
                if (_manualRequestIcons.TryGetValue(result.RequestId, out ToolboxSkillIcon manualIcon))
                {
                    _manualRequestIcons.Remove(result.RequestId);
                    if (result.Success && manualIcon != null)
                    {
                        // The loaded-round count from the reply updates the icon only on success.
                        manualIcon.SetRoundsLoaded(result.RoundsLoaded);
                    }
                }

                HandleManualShotResult(result, manualModuleName);
                return;
            }

            if (!_pendingByRequestId.TryGetValue(result.RequestId, out string key))
            {
                return;
            }

            _pendingByRequestId.Remove(result.RequestId);

            if (!_engagements.TryGetValue(key, out WeaponEngagement engagement))
            {
                return;
            }

            // Cleared before branching, so the engagement holds no stale request id after either
            // outcome.
            engagement.PendingRequestId = 0;

            if (result.Success)
            {
                if (_pendingVolleyVfxByRequestId.TryGetValue(result.RequestId, out PendingVolleyVfx pending))
                {
                    BlasterVolleyVisualSync.ScheduleVolley(
                        pending.AmmoDefinitionId,
                        pending.TargetEntityId,
                        pending.ShooterEntityId,
                        pending.BarrelDnaIndices,
                        pending.FireRate,
                        pending.TargetEntityId,
                        result.WeaponHitMask);
                    _pendingVolleyVfxByRequestId.Remove(result.RequestId);
                }

                // A harvest hit logs the tick, notifies the tutorial, applies depletion if the
                // asteroid was destroyed, and requests an inventory refresh for the new cargo.
                if (result.HasHarvestHit)
                {
                    CombatLog.LogHarvestTick(result, engagement.ModuleName);
                    TutorialManager.NotifyTutorialHarvest(result);
                    if (result.TargetDestroyed)
                    {
                        ApplyHarvestDepletion(result);
                    }

                    if (InventoryManager.Instance != null)
                    {
                        InventoryManager.Instance.RequestInventory();
                    }
                }
                else if (result.HasCombatHit)
                {
                    CombatLog.LogWeaponHit(result, engagement.ModuleName);
                }

                // Destruction handling is kept apart for harvest hits because
                // ApplyHarvestDepletion already dealt with the target.
                if (result.TargetDestroyed && !result.HasHarvestHit)
                {
                    TutorialManager.NotifyTutorialCombatDestroyed(result);
                    HandleTargetDestroyed(result.TargetEntityId);
                }

                return;
            }

            WeaponGateFailure failure = MapShipActionError(result.Error);
            _pendingVolleyVfxByRequestId.Remove(result.RequestId);
            PauseFiring(engagement, failure);

            if (MiningModuleUtility.IsMiningModuleName(engagement.ModuleName))
            {
                CombatLog.LogHarvestDenied(result, engagement.ModuleName);
            }

            // A lost target disarms weapons through HandleTargetLost with no id, which skips the
            // multi-lock branch and always calls DisarmAll; mining engagements stay paused
            // instead.
            if (result.Error == ShipActionError.TargetInvalid || result.Error == ShipActionError.NoTarget)
            {
                if (!MiningModuleUtility.IsMiningModuleName(engagement.ModuleName))
                {
                    HandleTargetLost();
                }
            }
        }

        /// <summary>
        /// Builds "name|a,b,c" with the indices sorted, so slots [3,1] and [1,3] of module X both
        /// give "X|1,3"; null or empty slots give "X|".
        /// </summary>
        private static string BuildEngagementKey(string moduleName, IReadOnlyList<byte> slotIndices)
        {
            var sb = new StringBuilder(moduleName);
            sb.Append('|');
            if (slotIndices != null && slotIndices.Count > 0)
            {
                byte[] sorted = new byte[slotIndices.Count];
                for (int i = 0; i < slotIndices.Count; i++)
                {
                    sorted[i] = slotIndices[i];
                }

                Array.Sort(sorted);
                for (int i = 0; i < sorted.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }

                    sb.Append(sorted[i]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Replaces the destination contents; a null source leaves it empty.
        /// </summary>
        private static void CopySlotIndices(IReadOnlyList<byte> source, List<byte> destination)
        {
            destination.Clear();
            if (source == null)
            {
                return;
            }

            destination.AddRange(source);
        }

        /// <summary>
        /// Prefers the live icon's indices and falls back to the copy stored at arming; null when
        /// both are empty.
        /// </summary>
        private static IReadOnlyList<byte> GetEngagementSlotIndices(WeaponEngagement engagement)
        {
            if (engagement?.Icon != null && engagement.Icon.SlotIndices.Count > 0)
            {
                return engagement.Icon.SlotIndices;
            }

            if (engagement?.DnaSlotIndices != null && engagement.DnaSlotIndices.Count > 0)
            {
                return engagement.DnaSlotIndices;
            }

            return null;
        }

        /// <summary>
        /// True when any index appears in both lists; null or empty lists never overlap.
        /// </summary>
        private static bool SlotsOverlap(IReadOnlyList<byte> left, IReadOnlyList<byte> right)
        {
            if (left == null || right == null || left.Count == 0 || right.Count == 0)
            {
                return false;
            }

            foreach (byte leftSlot in left)
            {
                for (int i = 0; i < right.Count; i++)
                {
                    if (right[i] == leftSlot)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsLiveEngagement(WeaponEngagement engagement)
        {
            return engagement.State == WeaponEngagementState.Armed
                || engagement.State == WeaponEngagementState.Firing;
        }

        /// <summary>
        /// Matches engagements of the same module (ordinal name compare) sharing at least one slot.
        /// Their pending requests are unmapped so a late reply is ignored, and keys are collected
        /// first because the dictionary cannot change during enumeration. Returns true if any
        /// removed engagement was Armed or Firing; empty slots remove nothing.
        /// </summary>
        private bool RemoveEngagementsOverlapping(
            string moduleName,
            IReadOnlyList<byte> slots,
            bool clearIcons)
        {
            if (string.IsNullOrEmpty(moduleName) || slots == null || slots.Count == 0)
            {
                return false;
            }

            List<string> stale = new List<string>();
            bool removedLiveEngagement = false;

            foreach (KeyValuePair<string, WeaponEngagement> pair in _engagements)
            {
                WeaponEngagement engagement = pair.Value;
                if (!string.Equals(engagement.ModuleName, moduleName, StringComparison.Ordinal))
                {
                    continue;
                }

                IReadOnlyList<byte> engagedSlots = GetEngagementSlotIndices(engagement);
                if (!SlotsOverlap(slots, engagedSlots))
                {
                    continue;
                }

                if (IsLiveEngagement(engagement))
                {
                    removedLiveEngagement = true;
                }

                if (engagement.PendingRequestId != 0)
                {
                    _pendingByRequestId.Remove(engagement.PendingRequestId);
                }

                if (clearIcons && engagement.Icon != null)
                {
                    engagement.Icon.SetCombatActive(false);
                }

                stale.Add(pair.Key);
            }

            for (int i = 0; i < stale.Count; i++)
            {
                _engagements.Remove(stale[i]);
            }

            return removedLiveEngagement;
        }

        /// <summary>
        /// Null before ItemDatabase is initialized or for unknown names; callers treat null as not
        /// a weapon.
        /// </summary>
        private ModuleStats GetWeaponStats(string moduleName)
        {
            if (!ItemDatabase.IsInitialized)
            {
                return null;
            }

            ItemDefinition item = ItemDatabase.GetItemByName(moduleName);
            return item?.ModuleStats;
        }

        /// <summary>
        /// Prefers the live local ship's DNA, then the NetClient's pending DNA, and otherwise falls
        /// back to a built-in default string.
        /// </summary>
        private static string ResolveLocalShipDna()
        {
            PlayerTracker tracker = PlayerTracker.Instance;
            GameObject localPlayer = tracker != null ? tracker.LocalPlayer : null;
            ShipController localShip = localPlayer != null ? localPlayer.GetComponent<ShipController>() : null;
            if (!string.IsNullOrEmpty(localShip?.CurrentDNA))
            {
                return localShip.CurrentDNA;
            }

            NetClient net = NetClient.Instance;
            if (!string.IsNullOrEmpty(net?.PendingShipDNA))
            {
                return net.PendingShipDNA;
            }

            return "~s:S|Shuttle One,0,0,0,0,0,0|Phoenix Wing,-1.5,-0.4,-1.23,1,-15,0|Phoenix Wing,1.5,-0.4,-1.21,1,15,-180|Basic Engine,0,0,-1,0,0,0|Basic Blaster,0,-0.5583064,1.567213,0,0,180|Basic Miner,0,0.6039768,-0.261411,0,0,0|Basic Heat Control Unit,0,0,0,0,0,0|Basic Energy Reactor,0,0,0,0,0,0";
        }

        /// <summary>
        /// Null instead of an empty list, so the harvest path can pause with InvalidWeapon.
        /// </summary>
        private static IReadOnlyList<byte> ResolveHarvestSlotIndices(string moduleName, IReadOnlyList<byte> preferred)
        {
            List<byte> resolved = ShipVisualDNA.ResolveModuleSlotIndices(ResolveLocalShipDna(), moduleName, preferred);
            return resolved.Count > 0 ? resolved : null;
        }

        /// <summary>
        /// Gate check against the locked target transform.
        /// </summary>
        private WeaponGateResult EvaluateGates(ModuleStats stats)
        {
            return EvaluateGatesForTarget(stats, _targetTransform);
        }

        /// <summary>
        /// Null target gives NoTarget and missing aim vectors give NotAligned; otherwise positions,
        /// aim and energy are converted and passed to the shared WeaponGateEvaluator. Energy reads
        /// as 0 without CombatLogic.
        /// </summary>
        private WeaponGateResult EvaluateGatesForTarget(ModuleStats stats, Transform targetTransform)
        {
            if (targetTransform == null)
            {
                return WeaponGateResult.Blocked(WeaponGateFailure.NoTarget);
            }

            Vector3 shipPos = _shipTransform.position;
            Vector3 targetPos = targetTransform.position;
            float energy = _combat != null ? _combat.CurrentEnergy : 0f;

            if (!ScreenAimEvaluator.TryGetAimVectors(out Vector3 aimOriginWorld, out Vector3 aimDirectionWorld))
            {
                return WeaponGateResult.Blocked(WeaponGateFailure.NotAligned);
            }

            return WeaponGateEvaluator.Evaluate(
                stats,
                ToCombatVec3(shipPos),
                ToCombatVec3(aimOriginWorld),
                ToCombatVec3(aimDirectionWorld),
                ToCombatVec3(targetPos),
                energy);
        }

        /// <summary>
        /// Walks the radar's multi-lock list in order and takes the first target that passes gates,
        /// is aligned when the weapon is directional, and resolves to a positive entity id. Runs
        /// every frame for every engagement while multi-lock is active, without the gate throttle.
        /// </summary>
        private bool TryPickMultiLockFireTarget(
            ModuleStats stats,
            out Transform targetTransform,
            out int entityId)
        {
            targetTransform = null;
            entityId = 0;

            RadarUI radar = RadarUI.Instance;
            if (radar == null || !radar.IsMultiTargetLockActive || stats == null)
            {
                return false;
            }

            IReadOnlyList<Transform> locked = radar.GetMultiLockedTargets();
            for (int i = 0; i < locked.Count; i++)
            {
                Transform transform = locked[i];
                if (transform == null)
                {
                    continue;
                }

                WeaponGateResult gate = EvaluateGatesForTarget(stats, transform);
                if (!gate.CanFire)
                {
                    continue;
                }

                if (stats.IsDirectionalWeapon() && !gate.Aligned)
                {
                    continue;
                }

                int resolvedId = CombatTargeting.ResolveEntityId(transform);
                if (resolvedId <= 0)
                {
                    continue;
                }

                targetTransform = transform;
                entityId = resolvedId;
                return true;
            }

            return false;
        }

        private WeaponGateResult EvaluateMiningGates(ModuleStats stats, WeaponEngagement engagement)
        {
            Vector3 shipPos = _shipTransform.position;
            // Match server aim checks against the rendered floater when the wire target is an asteroid field anchor.
            Vector3 targetPos = MiningTargetUtility.ResolveMiningGatePosition(_targetTransform);
            float energy = _combat != null ? _combat.CurrentEnergy : 0f;

            if (!ScreenAimEvaluator.TryGetAimVectors(out Vector3 aimOriginWorld, out Vector3 aimDirectionWorld))
            {
                return WeaponGateResult.Blocked(WeaponGateFailure.NotAligned);
            }

            // Stack count is the icon's slot count or 1, not StackCount. Example: a 2 m³ cycle
            // yield on 3 slots checks cargo room for 6 m³.
            int stackCount = engagement?.Icon != null && engagement.Icon.SlotIndices != null && engagement.Icon.SlotIndices.Count > 0
                ? engagement.Icon.SlotIndices.Count
                : 1;
            float peakCycleM3 = HarvestConstants.ComputeCycleYieldM3(stats.HarvestSpeed) * stackCount;
            bool cargoFull = InventoryManager.Instance != null
                && InventoryManager.Instance.IsActiveShipCargoFullForHarvest(peakCycleM3);

            return MiningModuleUtility.EvaluateMiningGates(
                stats,
                ToCombatVec3(shipPos),
                ToCombatVec3(aimOriginWorld),
                ToCombatVec3(aimDirectionWorld),
                ToCombatVec3(targetPos),
                energy,
                cargoFull);
        }

        /// <summary>
        /// Hides every beam, then re-enables one beam per slot of each actively firing mining
        /// engagement; with no locked target nothing is shown.
        /// </summary>
        private void RefreshMiningBeams()
        {
            if (_miningVfx == null)
            {
                return;
            }

            _miningVfx.HideAll();

            if (_targetTransform == null)
            {
                return;
            }

            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                if (!MiningModuleUtility.IsMiningModuleName(engagement.ModuleName))
                {
                    continue;
                }

                if (!IsActivelyFiring(engagement))
                {
                    continue;
                }

                IReadOnlyList<byte> slotIndices = GetEngagementSlotIndices(engagement);
                if (slotIndices == null || slotIndices.Count == 0)
                {
                    continue;
                }

                for (int i = 0; i < slotIndices.Count; i++)
                {
                    _miningVfx.SetBeamActive(slotIndices[i], _shipTransform, _targetTransform, true);
                }
            }
        }

        private static CombatVec3 ToCombatVec3(Vector3 v)
        {
            return new CombatVec3(v.x, v.y, v.z);
        }

        /// <summary>
        /// Cooldown maps to None, so such a pause is skipped by GetPrimaryPauseFailure; Reloading
        /// counts as NoAmmo; Overheated, UnknownModule and unlisted errors become InvalidWeapon.
        /// </summary>
        private static WeaponGateFailure MapShipActionError(ShipActionError error)
        {
            return error switch
            {
                ShipActionError.NoTarget => WeaponGateFailure.NoTarget,
                ShipActionError.OutOfRange => WeaponGateFailure.OutOfRange,
                ShipActionError.NotAligned => WeaponGateFailure.NotAligned,
                ShipActionError.InSafeZone => WeaponGateFailure.InSafeZone,
                ShipActionError.InsufficientEnergy => WeaponGateFailure.InsufficientEnergy,
                ShipActionError.UnknownModule => WeaponGateFailure.InvalidWeapon,
                ShipActionError.TargetInvalid => WeaponGateFailure.NoTarget,
                ShipActionError.Cooldown => WeaponGateFailure.None,
                ShipActionError.NoAmmo => WeaponGateFailure.NoAmmo,
                ShipActionError.Reloading => WeaponGateFailure.NoAmmo,
                ShipActionError.Overheated => WeaponGateFailure.InvalidWeapon,
                ShipActionError.CargoFull => WeaponGateFailure.CargoFull,
                _ => WeaponGateFailure.InvalidWeapon,
            };
        }

        /// <summary>
        /// Requests a reload only for magazine weapons with a key that are not reloading and hold
        /// zero rounds, at most once per second per key. It keeps the loaded ammo type if the icon
        /// lists it as compatible, else the first compatible type; with none, nothing is requested.
        /// </summary>
        private void TryAutoReloadMagazine(ToolboxSkillIcon icon)
        {
            if (icon == null)
            {
                return;
            }

            ModuleStats stats = GetWeaponStats(icon.ModuleName);
            if (stats == null || !stats.HasMagazine())
            {
                return;
            }

            string moduleKey = icon.MagazineModuleKey;
            if (string.IsNullOrEmpty(moduleKey)
                || RocketMagazineStore.IsReloading(moduleKey)
                || RocketMagazineStore.GetRounds(moduleKey) > 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            if (_autoReloadRequestTime.TryGetValue(moduleKey, out float lastRequest)
                && now - lastRequest < AutoReloadRequestCooldownSeconds)
            {
                return;
            }

            int ammoId = RocketMagazineStore.GetLoadedAmmo(moduleKey);
            List<int> compatible = icon.GetCompatibleAmmoDefinitionIds();
            if (ammoId <= 0 || compatible == null || !compatible.Contains(ammoId))
            {
                ammoId = compatible != null && compatible.Count > 0 ? compatible[0] : 0;
            }

            if (ammoId <= 0)
            {
                return;
            }

            _autoReloadRequestTime[moduleKey] = now;
            RocketMagazineStore.RequestLoad(moduleKey, ammoId);
        }

        /// <summary>
        /// Uses the stack count captured at arming time.
        /// </summary>
        private bool HasLoadedAmmo(WeaponEngagement engagement)
        {
            return HasLoadedAmmo(engagement.Icon, engagement.StackCount);
        }

        /// <summary>
        /// The icon must first report ammo ready; magazine weapons then pass. Other weapons need a
        /// valid ammo definition and at least stackCount matching items in the ship cargo storage
        /// (storage id compared case-insensitively), or 1 under the unlimited-ammo cheat for game
        /// masters. Example: stack 3 with 2 rounds in cargo fails.
        /// </summary>
        private bool HasLoadedAmmo(ToolboxSkillIcon icon, int stackCount)
        {
            if (icon != null && !icon.IsAmmoReadyForFire)
            {
                return false;
            }

            ModuleStats stats = icon != null ? GetWeaponStats(icon.ModuleName) : null;
            if (stats != null && stats.HasMagazine())
            {
                return true;
            }

            int loadedAmmo = icon != null ? icon.LoadedAmmoDefinitionId : 0;
            if (!ItemDatabase.IsAmmoDefinition(loadedAmmo))
            {
                return false;
            }

            InventoryManager inventory = InventoryManager.Instance;
            if (inventory == null)
            {
                return false;
            }

            string cargoStorageId = inventory.GetShipCargoStorageId();
            if (string.IsNullOrEmpty(cargoStorageId))
            {
                return false;
            }

            int total = 0;
            foreach (ItemInstance item in inventory.Items)
            {
                if (item != null
                    && string.Equals(item.StorageId, cargoStorageId, StringComparison.OrdinalIgnoreCase)
                    && item.DefinitionId == loadedAmmo)
                {
                    total += item.Quantity;
                }
            }

            int requiredRounds = stackCount;
            if (GmCheatsState.UnlimitedAmmunition && TokenStorage.IsGameMasterOrAbove)
            {
                requiredRounds = 1;
            }

            return total >= requiredRounds;
        }

        /// <summary>Clears HUD ammo banner when the failure is no longer active.</summary>
        private void SyncOutOfAmmoHudAlert()
        {
            if (IsOutOfAmmoConditionActive())
            {
                return;
            }

            CombatLog.HideOutOfAmmoAlert();
        }

        /// <summary>
        /// True when the primary pause reason is NoAmmo, or when a target is set and any live
        /// engagement, mining included, fails HasLoadedAmmo.
        /// </summary>
        private bool IsOutOfAmmoConditionActive()
        {
            WeaponGateFailure? paused = GetPrimaryPauseFailure();
            if (paused == WeaponGateFailure.NoAmmo)
            {
                return true;
            }

            if (!_targetEntityId.HasValue || _targetEntityId.Value <= 0)
            {
                return false;
            }

            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                if (engagement.State != WeaponEngagementState.Armed
                    && engagement.State != WeaponEngagementState.Firing)
                {
                    continue;
                }

                if (!HasLoadedAmmo(engagement))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only re-syncs the banner; the engagement itself resumes through Update's normal checks.
        /// </summary>
        public void OnAmmoReloaded(ToolboxSkillIcon icon)
        {
            if (icon == null)
            {
                return;
            }

            SyncOutOfAmmoHudAlert();
        }

        /// <summary>
        /// Drops to Armed and marks paused while keeping the icon shown active. Logging happens
        /// only when the reason changes, so a NotAligned pause repeated every frame is logged once;
        /// leaving a NoAmmo pause also hides the ammo banner.
        /// </summary>
        private void PauseFiring(WeaponEngagement engagement, WeaponGateFailure failure)
        {
            engagement.State = WeaponEngagementState.Armed;
            engagement.IsPausedWaiting = true;
            engagement.Icon?.SetCombatActive(true);
            if (failure != engagement.LastPauseFailure)
            {
                if (engagement.LastPauseFailure == WeaponGateFailure.NoAmmo)
                {
                    CombatLog.HideOutOfAmmoAlert();
                }

                engagement.LastPauseFailure = failure;
                if (MiningModuleUtility.IsMiningModuleName(engagement.ModuleName))
                {
                    CombatLog.LogMiningPaused(engagement.ModuleName, failure);
                }
                else
                {
                    CombatLog.LogWeaponFirePaused(engagement.ModuleName, failure);
                }
            }

            RefreshTargetEngagedVisual();
        }

        /// <summary>
        /// No-op unless paused; the previous reason is captured before clearing so the resume log
        /// can name it.
        /// </summary>
        private void TryResumeFromPause(WeaponEngagement engagement)
        {
            if (!engagement.IsPausedWaiting)
            {
                return;
            }

            WeaponGateFailure previous = engagement.LastPauseFailure;
            engagement.IsPausedWaiting = false;
            engagement.LastPauseFailure = WeaponGateFailure.None;

            if (MiningModuleUtility.IsMiningModuleName(engagement.ModuleName))
            {
                CombatLog.LogMiningResumed(engagement.ModuleName, previous);
            }
            else
            {
                CombatLog.LogWeaponFireResumed(engagement.ModuleName, previous);
            }
        }

        /// <summary>
        /// Adopts the radar's single lock only when its entity is attackable or harvestable,
        /// storing the EntityInfo's transform. The id is updated only when it resolves to non-zero,
        /// so otherwise the previous id stays.
        /// </summary>
        private void SyncTargetFromRadar()
        {
            if (RadarUI.Instance == null)
            {
                return;
            }

            Transform locked = RadarUI.Instance.GetLockedTarget();
            if (locked == null)
            {
                return;
            }

            EntityInfo info = EntityInfo.FindForTransform(locked);
            if (info == null || (!info.IsAttackable && !info.CanHarvest))
            {
                return;
            }

            _targetTransform = info.transform;
            int entityId = CombatTargeting.ResolveEntityId(locked);
            if (entityId != 0)
            {
                _targetEntityId = entityId;
            }
        }

        /// <summary>
        /// Flags the locked target as engaged while any engagement exists, and clears the flag
        /// otherwise.
        /// </summary>
        private void RefreshTargetEngagedVisual()
        {
            if (_targetTransform == null || !HasActiveEngagements)
            {
                SetTargetEngaged(false);
                return;
            }

            EntityInfo info = EntityInfo.FindForTransform(_targetTransform);
            SetTargetEngaged(info, true);
        }

        private void SetTargetEngaged(bool engaged)
        {
            SetTargetEngaged(_engagedTargetInfo, engaged);
        }

        /// <summary>
        /// Keeps at most one EntityInfo flagged: the previous one is cleared before a different one
        /// is set, and a null info simply ends up unflagged.
        /// </summary>
        private void SetTargetEngaged(EntityInfo info, bool engaged)
        {
            if (!engaged)
            {
                if (_engagedTargetInfo != null)
                {
                    _engagedTargetInfo.IsEngaged = false;
                }

                _engagedTargetInfo = null;
                return;
            }

            if (_engagedTargetInfo != null && _engagedTargetInfo != info)
            {
                _engagedTargetInfo.IsEngaged = false;
            }

            _engagedTargetInfo = info;
            if (_engagedTargetInfo != null)
            {
                _engagedTargetInfo.IsEngaged = true;
            }
        }

        /// <summary>
        /// Only asteroid ids are handled. The tutorial asteroid ends the tutorial step and is
        /// removed; others are marked depleted until the server's respawn time, or 300 s from now
        /// when none is given. Both paths then treat the target as lost.
        /// </summary>
        private void ApplyHarvestDepletion(ShipActionResult result)
        {
            if (result == null || !AsteroidEntityIds.TryParseEntityId(result.TargetEntityId, out _))
            {
                return;
            }

            Transform targetTransform = CombatTargeting.FindTransformByEntityId(result.TargetEntityId);
            if (targetTransform == null)
            {
                return;
            }

            if (TutorialAsteroid.IsTutorialTransform(targetTransform))
            {
                TutorialManager.NotifyTutorialAsteroidDepleted();
                TutorialAsteroidSpawner.DestroyIfExists();
                HandleTargetLost(result.TargetEntityId);
                return;
            }

            var harvestView = targetTransform.GetComponentInParent<HarvestableEntityView>();
            if (harvestView == null)
            {
                harvestView = targetTransform.root.GetComponent<HarvestableEntityView>();
            }

            long respawnUtc = result.HarvestRespawnUtcMs;
            if (respawnUtc <= 0)
            {
                respawnUtc = DateTimeOffset.UtcNow.AddSeconds(300d).ToUnixTimeMilliseconds();
            }

            harvestView?.ApplyDepleted(respawnUtc);
            HandleTargetLost(result.TargetEntityId);
        }

        /// <summary>
        /// Asteroid destruction outside a harvest reply always uses a local 300 s respawn time
        /// before the target is dropped.
        /// </summary>
        private void HandleTargetDestroyed(int entityId)
        {
            if (AsteroidEntityIds.TryParseEntityId(entityId, out _))
            {
                Transform targetTransform = CombatTargeting.FindTransformByEntityId(entityId);
                if (targetTransform != null)
                {
                    var harvestView = targetTransform.GetComponentInParent<HarvestableEntityView>();
                    if (harvestView == null)
                    {
                        harvestView = targetTransform.root.GetComponent<HarvestableEntityView>();
                    }

                    if (harvestView != null)
                    {
                        long respawnUtc = DateTimeOffset.UtcNow
                            .AddSeconds(300d)
                            .ToUnixTimeMilliseconds();
                        harvestView.ApplyDepleted(respawnUtc);
                    }
                }
            }

            HandleTargetLost(entityId);
        }

        /// <summary>
        /// With multi-lock active and a destroyed id given, the radar drops that target and weapons
        /// stay armed if others remain. Otherwise all engagements are disarmed, the radar lock is
        /// cleared and the targeting bridge is told.
        /// </summary>
        private void HandleTargetLost(int destroyedEntityId = 0)
        {
            RadarUI radar = RadarUI.Instance;
            if (radar != null && radar.IsMultiTargetLockActive && destroyedEntityId > 0)
            {
                radar.NotifyCombatTargetDestroyed(destroyedEntityId);
                if (radar.GetMultiLockedTargets().Count > 0)
                {
                    RefreshTargetEngagedVisual();
                    return;
                }
            }

            DisarmAll();
            radar?.ClearLockedTarget();

            WeaponTargetingBridge bridge = GetComponent<WeaponTargetingBridge>();
            bridge?.NotifyTargetCleared();
        }

        /// <summary>
        /// Clears every engagement and auto-fire request mapping, hides the ammo banner and beams,
        /// and clears the engaged flag. Manual request maps are left, so in-flight manual replies
        /// are still handled.
        /// </summary>
        public void DisarmAll()
        {
            foreach (WeaponEngagement engagement in _engagements.Values)
            {
                engagement.State = WeaponEngagementState.Idle;
                if (engagement.Icon != null)
                {
                    engagement.Icon.SetCombatActive(false);
                }
            }

            _engagements.Clear();
            _pendingByRequestId.Clear();
            CombatLog.HideOutOfAmmoAlert();
            _miningVfx?.HideAll();
            RefreshTargetEngagedVisual();
        }
    }
}

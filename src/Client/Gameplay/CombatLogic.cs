/*
 * Keeps the local ship's combat stats (structure, shield, energy, heat, radiation, resistances,
 * mass and thrust) and pushes them to the HUD and the ship controller. Values come only from the
 * server: ApplyServerStats loads a full snapshot and marks HasServerStats, while the narrower
 * Apply*FromServer methods and ApplyActionResult patch single groups afterwards. Update copies the
 * values to the energy, structure, health and thermal panels every frame and refreshes the live
 * energy-load and net-heat rates every two seconds. When the ship DNA or the item database
 * changes, the component cache, the toolbox skill buttons and the power-off flag mask are rebuilt,
 * and ThrustBlockedByPowerOff reads that mask.
 */
namespace VelteDor.Client.Gameplay
{
    using VelteDor.Client.Networking;
    using VelteDor.Client.UI;
    using VelteDor.Shared.Gameplay;
    using VelteDor.Shared.Items;
    using VelteDor.Shared.Protocol.Messages;
    using UnityEngine;

    public class CombatLogic : MonoBehaviour
    {
        /// <summary>
        /// Current values are clamped against their matching totals when set from server messages,
        /// and Update reads them every frame for the HUD.
        /// </summary>
        [Header("Runtime Stats")]
        public float CurrentStructure;
        public float CurrentShield;
        public float CurrentEnergy;
        public float Current_Heat;

        /// <summary>
        /// ApplyServerStats writes all of these; the narrower Apply*FromServer methods also
        /// overwrite energy capacity, structure, shield, thermal capacity, net heat rate and
        /// radiation capacity when they carry a positive capacity.
        /// </summary>
        [Header("Total Stats (server-authoritative)")]
        public float TotalMass;
        public float TotalThrust;
        public float TotalMaxSpeed;
        public float TotalStructure;
        public float TotalShield;
        public float TotalEnergyCapacity;
        public float TotalEnergyGen;
        public float TotalEnergyDrain;
        public float TotalPassiveEnergyDrain;
        public float Thermal_Capacity;
        public float Heat_Generation_Passive;
        public float Active_Heat_Generation_Rate;
        public float Cooling_Capacity_Rate;
        public float Net_Heat_Rate;
        public float TotalRadiationCapacity;
        public float CurrentRadiation;
        public ThermalState ThermalState;

        [Header("Resistances")]
        public float ResPEM;
        public float ResKinetic;
        public float ResHeat;

        [Header("Utility")]
        public float TotalStorageCapacity;
        public float TotalHarvestSpeed;

        [Header("UI References")]
        public EnergyUI energyUI;
        public StructureUI structureUI;
        public HealthAndShieldUI healthUI;
        public ThermalUI thermalUI;
        private ShipController _controller;
        private WeaponEngagementController _weapons;
        /// <summary>
        /// Measured on Time.unscaledTime, so a changed or zero time scale does not stall the rate
        /// readout.
        /// </summary>
        private const float LiveRateRefreshIntervalSeconds = 2f;
        private float _nextLiveRateRefreshTime;
        private bool _componentsInitialized;
        /// <summary>
        /// Union of the power-off flags of installed energy-consuming modules;
        /// RecomputePowerOffEffects resets it to None and rebuilds it.
        /// </summary>
        private PowerOffEffect _installedPowerOffEffects = PowerOffEffect.None;

        /// <summary>
        /// Set only by ApplyServerStats and never cleared here; ApplyPhysics waits for it, and the
        /// energy and radiation updates use it to decide whether a zero reading counts.
        /// </summary>
        public bool HasServerStats { get; private set; }

        /// <summary>When true, the ship has zero energy and at least one installed module drops thrust on power-off.</summary>
        public bool ThrustBlockedByPowerOff
        {
            get
            {
                // Both conditions must hold: at 0 MJ with no NoThrust module installed, or with a
                // NoThrust module and 0.1 MJ left, thrust is not blocked.
                return CurrentEnergy <= 0f &&
                    (_installedPowerOffEffects & PowerOffEffect.NoThrust) != 0;
            }
        }

        private void OnEnable()
        {
            // Each subscription here has a matching removal in OnDisable, so disabling and
            // re-enabling the component does not stack handlers.
            ItemDatabase.ItemsInitialized += OnItemDatabaseReady;
            ShipController.OnShipDNAApplied += OnDNAApplied;
            if (ItemDatabase.IsInitialized)
            {
                // When the database is already initialized, the handler runs right away instead of
                // waiting for the event.
                OnItemDatabaseReady();
            }
        }

        private void OnDisable()
        {
            ItemDatabase.ItemsInitialized -= OnItemDatabaseReady;
            ShipController.OnShipDNAApplied -= OnDNAApplied;
        }

        private void RefreshCachedComponents()
        {
            // Clearing the flag first makes InitializeComponents fetch ShipController and
            // WeaponEngagementController again rather than return early.
            _componentsInitialized = false;
            InitializeComponents();
        }

        private void OnItemDatabaseReady()
        {
            RefreshToolboxSkillsFromDna();
            RecomputePowerOffEffects();
        }

        void Start()
        {
            InitializeComponents();

            // Each panel is resolved in this order: the inspector reference, then the HUD
            // bootstrap's instance, then a scene search; EnsureExists runs first so Instance can
            // be read.
            EnergyHudBootstrap.EnsureExists();
            if (energyUI == null && EnergyHudBootstrap.Instance != null)
            {
                energyUI = EnergyHudBootstrap.Instance.EnergyUi;
            }

            if (energyUI == null)
            {
                energyUI = FindAnyObjectByType<EnergyUI>();
            }

            if (thermalUI == null && EnergyHudBootstrap.Instance != null)
            {
                thermalUI = EnergyHudBootstrap.Instance.ThermalUi;
            }

            if (thermalUI == null)
            {
                thermalUI = FindAnyObjectByType<ThermalUI>();
            }

            if (structureUI == null && EnergyHudBootstrap.Instance != null)
            {
                structureUI = EnergyHudBootstrap.Instance.StructureUi;
            }

            if (structureUI == null)
            {
                structureUI = FindAnyObjectByType<StructureUI>();
            }

            // The health panel has no bootstrap source, so only the inspector or a scene search
            // can supply it.
            if (healthUI == null)
            {
                healthUI = FindAnyObjectByType<HealthAndShieldUI>();
            }

            // The ship may load after the server's ship stats arrived — pull any buffered stats now.
            var netClient = NetClient.Instance;
            if (netClient == null)
            {
                return;
            }

            // Only runs once a network client exists; without one, Start ends here and no buffered
            // stats are applied.
            netClient.TryApplyPendingShipStats();
        }

        private void InitializeComponents()
        {
            // The flag caches the lookups, so later calls cost nothing until
            // RefreshCachedComponents clears it.
            if (_componentsInitialized)
            {
                return;
            }

            _controller = GetComponent<ShipController>();
            _weapons = GetComponent<WeaponEngagementController>();
            _componentsInitialized = true;
        }

        void OnDestroy()
        {
            ShipController.OnShipDNAApplied -= OnDNAApplied;
        }

        void Update()
        {
            if (!_componentsInitialized)
            {
                InitializeComponents();
            }

            if (energyUI != null)
            {
                // Both calls go out every frame; the once-per-second refresh limits itself, and
                // ApplyServerStats resets its schedule through InvalidateRefreshSchedule.
                energyUI.UpdateEnergy(CurrentEnergy, TotalEnergyCapacity);
                energyUI.RefreshHudOncePerSecond(CurrentEnergy, TotalEnergyCapacity);
            }

            if (structureUI != null)
            {
                structureUI.UpdateStructure(CurrentStructure, TotalStructure);
            }

            // Computed once per frame and sent to both the energy and structure panels so both
            // show the same supercritical alert.
            bool supercriticalAlert = ThermalState == ThermalState.Supercritical;

            EnergyUI localEnergyUi = energyUI;
            if (localEnergyUi != null)
            {
                localEnergyUi.SetSupercriticalAlert(supercriticalAlert);
            }

            StructureUI localStructureUi = structureUI;
            if (localStructureUi != null)
            {
                localStructureUi.SetSupercriticalAlert(supercriticalAlert);
            }

            if (thermalUI != null)
            {
                thermalUI.UpdateThermal(
                    Current_Heat,
                    Thermal_Capacity,
                    ThermalState);
                thermalUI.RefreshHudOncePerSecond(
                    Current_Heat,
                    Thermal_Capacity,
                    Heat_Generation_Passive,
                    Cooling_Capacity_Rate,
                    ThermalState);
            }

            // With a 2 s interval, a refresh at 10.3 s sets the next one for 12.3 s;
            // ApplyServerStats sets the time to 0 so the next frame refreshes at once.
            if (Time.unscaledTime >= _nextLiveRateRefreshTime)
            {
                _nextLiveRateRefreshTime = Time.unscaledTime + LiveRateRefreshIntervalSeconds;
                RefreshLiveRateHud();
            }

            if (healthUI != null)
            {
                healthUI.UpdateStats(
                    CurrentStructure,
                    TotalStructure,
                    CurrentShield,
                    TotalShield);
            }
        }

        /// <summary>Refresh the live energy load and net heat rates shown on the HUD.</summary>
        private void RefreshLiveRateHud()
        {
            // Without a controller the rates are computed from an empty DNA string and a throttle
            // of 0, so only the passive drain, net heat rate and weapon inputs count.
            ShipVitalsLiveRates.LiveRates rates = ShipVitalsLiveRates.Compute(
                _controller != null ? _controller.CurrentDNA : string.Empty,
                TotalPassiveEnergyDrain,
                Net_Heat_Rate,
                _controller != null ? _controller.Throttle01 : 0f,
                _weapons);

            if (energyUI != null)
            {
                // Energy generation goes with the load so the panel can show both against each
                // other.
                energyUI.RefreshLiveNetRate(rates.EnergyLoadMjPerSec, TotalEnergyGen);
            }

            if (thermalUI != null)
            {
                thermalUI.RefreshLiveNetRate(rates.NetHeatBtuPerSec);
            }
        }

        public void ApplyServerStats(ShipStatsSnapshot s)
        {
            if (s == null)
            {
                return;
            }

            // Set before anything else so that ApplyPhysics, called further down, passes its
            // HasServerStats guard on the first snapshot.
            HasServerStats = true;
            TotalMass = s.Mass;
            TotalThrust = s.Thrust;
            TotalMaxSpeed = s.MaxSpeed;
            TotalStructure = s.MaxStructure;
            TotalShield = s.MaxShield;
            TotalEnergyCapacity = s.EnergyCapacity;
            TotalEnergyGen = s.EnergyGen;
            TotalEnergyDrain = s.EnergyDrain;
            TotalPassiveEnergyDrain = s.PassiveEnergyDrain;
            ResPEM = s.ResistancePem;
            ResKinetic = s.ResistanceKinetic;
            ResHeat = s.ResistanceHeat;
            TotalStorageCapacity = s.StorageCapacity;
            TotalHarvestSpeed = s.HarvestSpeed;
            Thermal_Capacity = s.Thermal_Capacity;
            Heat_Generation_Passive = s.Heat_Generation_Passive;
            Active_Heat_Generation_Rate = s.Active_Heat_Generation_Rate;
            Cooling_Capacity_Rate = s.Cooling_Capacity_Rate;
            Net_Heat_Rate = s.Net_Heat_Rate;
            TotalRadiationCapacity = s.RadiationCapacity;
            // The clamp uses the capacity assigned just above, so current radiation cannot exceed
            // the new maximum.
            CurrentRadiation = Mathf.Clamp(s.CurrentRadiation, 0f, TotalRadiationCapacity);
            ThermalState = s.ThermalState;

            // A zero or negative current value is replaced by the maximum: a snapshot with
            // structure 0 and max 1200 sets CurrentStructure to 1200.
            CurrentStructure = s.CurrentStructure > 0f ? s.CurrentStructure : TotalStructure;
            CurrentShield = s.CurrentShield > 0f ? s.CurrentShield : TotalShield;
            // Energy is clamped to capacity, but heat may reach 1.5 times the thermal capacity:
            // with a capacity of 1000 BTU, a heat reading of 1800 is stored as 1500.
            CurrentEnergy = Mathf.Clamp(s.CurrentEnergy, 0f, TotalEnergyCapacity);
            Current_Heat = Mathf.Clamp(s.Current_Heat, 0f, Thermal_Capacity * 1.5f);

            // Runs after ThermalState is assigned so the engine thrust multiplier uses the new
            // state; skills refresh here because the snapshot may follow an equipment change.
            ApplyPhysics();
            RefreshToolboxSkillsFromDna();

            if (energyUI != null)
            {
                energyUI.InvalidateRefreshSchedule();
            }

            if (thermalUI != null)
            {
                thermalUI.InvalidateRefreshSchedule();
            }

            _nextLiveRateRefreshTime = 0f;

            Debug.Log(
                $"[CombatLogic] Server stats applied: Mass={TotalMass:F0} Thrust={TotalThrust:F0} Accel={(TotalMass > 0f ? TotalThrust / TotalMass : 0f):F2} m/s² MaxSpeed={TotalMaxSpeed:F1} Energy={CurrentEnergy:F1}/{TotalEnergyCapacity:F1} MJ Heat={Current_Heat:F0}/{Thermal_Capacity:F0} BTU State={ThermalState}");
        }

        public void ApplyRadiationFromServer(float currentRadiation, float capacity)
        {
            // A non-positive capacity discards the whole update. Before the first full snapshot, a
            // zero radiation reading is also dropped; afterwards 0 is accepted.
            if (capacity <= 0f)
            {
                return;
            }

            if (!HasServerStats && currentRadiation <= 0f)
            {
                return;
            }

            TotalRadiationCapacity = capacity;
            CurrentRadiation = Mathf.Clamp(currentRadiation, 0f, capacity);
        }

        public void ApplyEnergyFromServer(float currentMj, float capacityMj)
        {
            if (capacityMj <= 0f)
            {
                return;
            }

            // Same rule as radiation: before ApplyServerStats, 0 MJ is ignored; afterwards 0 MJ of
            // a 500 MJ capacity sets CurrentEnergy to 0, which can make ThrustBlockedByPowerOff
            // true.
            if (!HasServerStats && currentMj <= 0f)
            {
                return;
            }

            TotalEnergyCapacity = capacityMj;
            CurrentEnergy = Mathf.Clamp(currentMj, 0f, capacityMj);
        }

        public void ApplyThermalFromServer(
            float Current_Heat,
            float Thermal_Capacity,
            ThermalState state,
            float Net_Heat_Rate)
        {
            // The parameters share the field names, so the fields are reached through this; in the
            // clamp below, Thermal_Capacity means the parameter, which holds the same value.
            if (Thermal_Capacity <= 0f)
            {
                return;
            }

            this.Thermal_Capacity = Thermal_Capacity;
            this.Current_Heat = Mathf.Clamp(
                Current_Heat,
                0f,
                Thermal_Capacity * 1.5f);
            this.Net_Heat_Rate = Net_Heat_Rate;
            ThermalState = state;

            // Heat state changes engine thrust, so physics is pushed again after every thermal
            // update.
            ApplyPhysics();
        }

        public void ApplyVitalsFromServer(
            float structureCurrent,
            float structureMax,
            float shieldCurrent,
            float shieldMax)
        {
            // Structure and shield are handled separately: a result with shieldMax 0 still updates
            // structure and leaves the shield fields as they were.
            if (structureMax > 0f)
            {
                TotalStructure = structureMax;
                CurrentStructure = Mathf.Clamp(structureCurrent, 0f, structureMax);
            }

            if (shieldMax > 0f)
            {
                TotalShield = shieldMax;
                CurrentShield = Mathf.Clamp(shieldCurrent, 0f, shieldMax);
            }
        }

        /// <summary>Apply the ship vitals the server returns with an action result: energy,
        /// structure, shield and thermal state. Passive/active heat rates are not part of this
        /// message — they refresh on the next <c>ShipStats</c> push.</summary>
        public void ApplyActionResult(ShipActionResult result)
        {
            if (result == null)
            {
                return;
            }

            // Each call checks its own capacity, so a result with zeroed energy or thermal
            // capacity leaves those stats as they were; the thermal step also calls ApplyPhysics.
            ApplyEnergyFromServer(result.EnergyCurrentMj, result.EnergyCapacityMj);
            ApplyVitalsFromServer(
                result.StructureCurrent,
                result.StructureMax,
                result.ShieldCurrent,
                result.ShieldMax);
            ApplyThermalFromServer(
                result.Current_Heat,
                result.Thermal_Capacity,
                result.ThermalState,
                result.Net_Heat_Rate);
        }

        private void OnDNAApplied()
        {
            // Order matters: the cache is reset so that the skill and power-off rebuilds below use
            // the controller and DNA now on this GameObject.
            RefreshCachedComponents();
            RefreshToolboxSkillsFromDna();
            RecomputePowerOffEffects();
        }

        /// <summary>Refresh toolbox skill buttons from the current ship DNA (equipment changes).</summary>
        public void RefreshStatsFromShip()
        {
            // Only the toolbox skill buttons are rebuilt; none of the numeric stats change here.
            RefreshToolboxSkillsFromDna();
        }

        private void RefreshToolboxSkillsFromDna()
        {
            // Fetches the controller lazily because this can run from the item database event
            // before Start has cached components.
            if (_controller == null)
            {
                _controller = GetComponent<ShipController>();
            }

            if (_controller == null)
            {
                return;
            }

            if (!ItemDatabase.IsInitialized)
            {
                return;
            }

            if (string.IsNullOrEmpty(_controller.CurrentDNA))
            {
                return;
            }

            // Skips without a controller, an initialized item database or a non-empty DNA string;
            // otherwise the skill list is rebuilt from the modules in the DNA.
            ToolboxMenuUI.RefreshActiveSkills(
                ShipActiveSkills.CollectEntriesFromDna(_controller.CurrentDNA));
        }

        private void RecomputePowerOffEffects()
        {
            // Reset before the early returns, so with no controller, database or DNA the mask ends
            // up empty and ThrustBlockedByPowerOff stays false.
            _installedPowerOffEffects = PowerOffEffect.None;
            if (_controller == null)
            {
                _controller = GetComponent<ShipController>();
            }

            if (_controller == null || !ItemDatabase.IsInitialized || string.IsNullOrEmpty(_controller.CurrentDNA))
            {
                return;
            }

            var modules = ShipVisualDNA.DecodeModules(_controller.CurrentDNA);
            if (modules == null)
            {
                return;
            }

            foreach (var module in modules)
            {
                if (string.IsNullOrEmpty(module.PrefabName))
                {
                    continue;
                }

                var def = ItemDatabase.GetItemByName(module.PrefabName);
                var stats = def?.ModuleStats;
                if (stats == null)
                {
                    continue;
                }

                // Only energy consumers count — not every module with power-off effects.
                bool isEnergyConsumer = stats.EnergyConsumptionPassive > 0f || stats.EnergyConsumptionActive > 0f;
                // A module with 0 passive and 0 active consumption adds nothing even if it
                // declares power-off effects, and neither does a consumer whose effects are None.
                if (!isEnergyConsumer || (PowerOffEffect)stats.PowerOffEffects == PowerOffEffect.None)
                {
                    continue;
                }

                // Flags from all qualifying modules are OR-ed together: a NoThrust module and a
                // module with another flag leave both flags set.
                _installedPowerOffEffects |= (PowerOffEffect)stats.PowerOffEffects;
            }
        }

        private void ApplyPhysics()
        {
            if (_controller == null)
            {
                _controller = GetComponent<ShipController>();
            }

            // Physics is only pushed once the server has supplied real mass, thrust and max speed.
            if (_controller == null || !HasServerStats)
            {
                return;
            }

            // Thrust is scaled by the multiplier for the current thermal state, while max speed
            // and mass are passed through unchanged.
            float effectiveThrust = TotalThrust * ThermalSimulation.EngineThrustMultiplier(ThermalState);
            _controller.ApplyModulePhysics(
                effectiveThrust,
                TotalMaxSpeed,
                TotalMass);
        }
    }
}

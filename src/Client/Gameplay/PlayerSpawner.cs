using UnityEngine;
using TMPro;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Shared.Gameplay;
using VelteDor.Client.Core;

namespace VelteDor.Client.Gameplay
{
    public class PlayerSpawner : MonoBehaviour
    {
        [Header("Assets")]
        [SerializeField] private Texture2D defaultShipIcon; 
        
        private NetClient netClient;
        private ShipCamera shipCamera;

        public Texture2D DefaultShipIcon => defaultShipIcon;

        private bool _hasSpawned = false;

        /// <summary>
        /// Clears the spawn flag on every spawner, inactive ones included, so the next Connected
        /// state with a player id spawns a fresh ship.
        /// </summary>
        public static void ResetForReconnect()
        {
            var spawners = FindObjectsByType<PlayerSpawner>(FindObjectsInactive.Include);
            foreach (var s in spawners)
                s._hasSpawned = false;
            Debug.Log($"[PlayerSpawner] ResetForReconnect: {spawners.Length} spawner(s) ready to spawn again.");
        }

        /// <summary>
        /// Creates any missing singletons before Update can reach SpawnPlayer, which relies on the
        /// tracker, radar, services and inventory existing.
        /// </summary>
        void Start()
        {
            // 1. Auto-Detect NetClient
            if (netClient == null)
            {
                if (NetClient.Instance != null) netClient = NetClient.Instance;
                else 
                {
                    // 🟢 [FIX] Use modern FindAnyObjectByType to bypass obsolete warning
                    netClient = FindAnyObjectByType<NetClient>(FindObjectsInactive.Include);
                    
                    // 🛡️ [FIX] Auto-create NetClient if missing
                    if (netClient == null)
                    {
                        Debug.LogWarning("[PlayerSpawner] No NetClient found! Creating a temporary one for this session...");
                        GameObject go = new GameObject("NetClient_AutoCreated");
                        netClient = go.AddComponent<NetClient>();
                    }
                }
            }

            // 🛡️ [FIX] Ensure PlayerTracker exists if NetClient is present but tracker missing (V64.35)
            if (netClient != null && netClient.GetComponent<PlayerTracker>() == null)
            {
                netClient.gameObject.AddComponent<PlayerTracker>();
            }

            // 2. Ensure RadarUI Exists (The "Brain")
            if (RadarUI.Instance == null)
            {
                GameObject radarObj = new GameObject("RadarUI_AutoCreated");
                radarObj.AddComponent<RadarUI>();
            }

            // 🚀 Auto-create LocationBook if missing
            if (LocationBook.Instance == null)
            {
                GameObject bookObj = new GameObject("LocationBook_AutoCreated");
                bookObj.AddComponent<LocationBook>();
            }

            // 🛡️ [FIX] Auto-create ServiceUIManager if missing (V64.35)
            if (ServiceUIManager.Instance == null)
            {
                GameObject serviceObj = new GameObject("ServiceUIManager_AutoCreated");
                serviceObj.AddComponent<ServiceUIManager>();
            }

            // Force InventoryManager early to prevent null reference in ServiceUIHelper when Outfitting opens
            var inv = InventoryManager.Instance;

            // 3. Camera Reference
            if (shipCamera == null)
            {
                shipCamera = FindAnyObjectByType<ShipCamera>();
            }
        }

        void Update()
        {
            // 🛡️ [FIX] We no longer destroy on Disconnect. Instead, we Respawn on Connect.
            if (_hasSpawned) return; 

            if (netClient == null) 
            {
                // Periodically try to find
                if (Time.frameCount % 60 == 0) Debug.LogWarning("[PlayerSpawner] Waiting for NetClient reference...");
                return;
            }

            // 4. Wait for player id and item sync before spawning
            if (netClient.State == NetClient.ConnectionState.Connected)
            {
                // Wait until we have a valid ID AND identity data (inventory/credits)
                if (netClient.PlayerId != 0 && !netClient.IsItemSyncComplete) 
                {
                    return;
                }

                if (netClient.PlayerId != 0 && !_hasSpawned)
                {
                    Debug.Log($"[PlayerSpawner] Connection Ready! PlayerId={netClient.PlayerId}. Spawning now...");
                    try 
                    { 
                        // Exceptions are logged rather than rethrown; the flag is already set, so
                        // a failed spawn is not retried until ResetForReconnect.
                        SpawnPlayer();
                    }
                    catch (System.Exception ex) { Debug.LogError($"[PlayerSpawner] CRASH during SpawnPlayer: {ex}"); }
                }
            }
        }

        private void SpawnPlayer()
        {
            // Set first so a throw later in this method still prevents a spawn on every frame.
            _hasSpawned = true; // 🛡️ Flag as spawned so we don't repeat if connection flips
            
            Debug.Log($"[PlayerSpawner] Spawning ship for Player {netClient.PlayerId} in Sector {netClient.SectorId}");

            Vector3 spawnPos = netClient.SpawnPosition;
            Quaternion spawnRot = netClient.SpawnRotation;

            // Fallback logic for "First Time" players (0,0,0)
            if (spawnPos == Vector3.zero && netClient.PlayerId == 0)
            {
                // Reached only for a zero player id, which Update never lets through, so in
                // practice this fallback does not run.
                spawnPos = new Vector3(0, 1, 0.001f);
            }

            // A. Create Object
            GameObject shipObj = new GameObject($"PlayerShip_{netClient.PlayerId}");
            shipObj.transform.position = spawnPos;
            shipObj.transform.rotation = spawnRot;
            shipObj.transform.localScale = Vector3.one;

            // B. Add Controller
            ShipController sc = shipObj.AddComponent<ShipController>();

            shipObj.AddComponent<CombatLogic>();
            shipObj.AddComponent<WeaponEngagementController>();
            shipObj.AddComponent<WeaponTargetingBridge>();
            shipObj.AddComponent<BarrelExitSyncReporter>();
            shipObj.AddComponent<ShipInventoryManager>();
            
            // Setup EntityInfo for targeting (Critical for PvP!)
            // For our own player, EntityId must match PlayerId.
            if (netClient.PlayerId > 0)
            {
                // EntityId must equal PlayerId so that server targeting of this player resolves to
                // this ship.
                shipObj.AddComponent<EntityInfo>().ConfigureCombatEntity(netClient.PlayerId, hasCombatHp: true);
            }

            // C3: Apply DNA & Stats
            // If DNA is present (from Login), apply modules/stats from the cached record.
            string pendingDna = netClient.PendingShipDNA;
            if (!string.IsNullOrEmpty(pendingDna))
            {
                var modules = ShipVisualDNA.Decode(pendingDna).Item2;
                Debug.Log($"[PlayerSpawner] Applying DNA ({modules?.Count ?? 0} modules)");
                sc.ApplyShipDNA(pendingDna);
                netClient.TryApplyPendingShipStats();
                // Decodes the DNA the controller actually kept, so a '|' in the input with zero
                // applied segments means module application failed.
                int moduleSegments = ShipVisualDNA.Decode(sc.CurrentDNA ?? string.Empty).Item2?.Count ?? 0;
                if (moduleSegments == 0 && pendingDna.Contains('|'))
                    Debug.LogError("[PlayerSpawner] DNA contained module segments but none were applied — check module prefabs / decode.");
            }
            else
            {
                Debug.LogWarning("[PlayerSpawner] No Pending DNA found in NetClient! Ship will be invisible.");
            }

            shipObj.tag = "Player";

            // Tracker (Singleton-ish logic)
            var tracker = netClient.GetComponent<PlayerTracker>();
            if (tracker) tracker.LocalPlayer = shipObj;
            else Debug.LogWarning("[PlayerSpawner] PlayerTracker not found on NetClient!");

            shipObj.AddComponent<ShipAutopilot>();            

            // Camera Target
            if (shipCamera != null) 
                shipCamera.SetTarget(shipObj.transform);
            else
                Debug.LogWarning("[PlayerSpawner] ShipCamera reference missing!");

            // Radar Marker Setup
            var info = shipObj.GetComponent<EntityInfo>();
            if (info == null) info = shipObj.AddComponent<EntityInfo>();
            info.ConfigureCombatEntity(netClient.PlayerId, hasCombatHp: true);
            shipObj.name = netClient.PlayerName; // Set object name to player name
            
            info.RadarIconKey = "ui.radar.ship";

            // Apply Default Ship Icon
            if (defaultShipIcon != null)
            {
                info.RadarIcon = defaultShipIcon;
            }
            else if (UI.Icons.FaRadarIconMap.ShuttleOneRadarIcon != null)
            {
                 info.RadarIcon = UI.Icons.FaRadarIconMap.ShuttleOneRadarIcon;
            }

            Debug.Log($"[PlayerSpawner] Ship spawned: {shipObj.name} at {spawnPos}");

            ServiceUIHelper.EnsureEventSystem();
            ScriptManager.PreInitializeUIWindows();
            AimHudUI.EnsureExists();
            UI.Tutorial.TutorialCatalog.ApplyNewPlayerSessionDefaults();
            ResetMovementSettingsOnConnect();
            UI.Tutorial.TutorialManager.NotifyPlayerSpawned();
        }

        /// <summary>
        /// Fresh session baseline for flight controls: zero thrust and cruise speed, then
        /// apply default GUI layout on first run.
        /// </summary>
        private static void ResetMovementSettingsOnConnect()
        {
            GameSettings.SetThrustPercent(0f);
            GameSettings.SetCruiseSpeedPercent(0f);

            TouchThrustHud.EnsureExists();
            TouchThrustHud.Instance?.SyncFromSettings();
            EnergyHudBootstrap.EnsureExists();

            GuiLayoutReset.ApplyDefaultsIfFirstRun();
        }
    }
}

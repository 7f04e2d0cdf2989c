/*
 * Builds client-side service areas from server data and tracks whether the local player is inside
 * each one. The static RequestAllServices registers a response handler and asks the server for
 * sector 1's areas. Each area in the reply becomes a new GameObject carrying this component, which
 * Setup fills from the DTO. Every frame, each instance compares the player's distance with its
 * radius. When the player crosses that boundary, it registers or unregisters itself with
 * ServiceUIManager and sets or clears InventoryManager's current service provider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using MessagePack;
using VelteDor.Client.Core;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Represents a service provider building in the world.
    /// Now dynamically spawns itself based on server data.
    /// </summary>
    public class BuildingServices : MonoBehaviour
    {
        public string ServiceProviderId { get; private set; }
        public string BuildingName { get; private set; }
        /// <summary>
        /// Holds only the service strings that Enum.TryParse could turn into ServiceType values;
        /// the unparsed originals stay in _providedServices.
        /// </summary>
        public List<ServiceType> AvailableServices { get; private set; } = new List<ServiceType>();
        public float ServiceRadius { get; private set; }
        /// <summary>
        /// Keeps every raw service string, including any that did not parse. OnEnterRange passes
        /// this list on to InventoryManager.
        /// </summary>
        private List<string> _providedServices = new List<string>(); // Raw strings cache
        
        [Header("Debug")]
        [SerializeField] private bool _isPlayerInRange;

        // --- Static Spawning Logic ---
        
        public static void RequestAllServices()
        {
            if (NetClient.Instance != null && NetClient.Instance.IsConnected)
            {
                // Register handler for responses
                NetClient.Instance.RegisterHandler(NetMsgId.SectorServiceAreasResponse, OnServiceAreasReceived);
                
                // The request always names sector 1. Replies arrive in OnServiceAreasReceived, and
                // the handler is registered again on each call.
                var request = new SectorServiceAreasRequest { SectorId = 1 };
                NetClient.Instance.Send(NetMsgId.SectorServiceAreasRequest, request);
            }
            else
            {
                Debug.LogWarning("[BuildingServices] Cannot request services - not connected!");
            }
        }

        /// <summary>
        /// Any exception during deserialization or spawning is caught and logged. Areas spawned
        /// before the failure stay in the scene.
        /// </summary>
        private static void OnServiceAreasReceived(byte[] data)
        {
            try
            {
                var packet = MessagePackSerializer.Deserialize<SectorServiceAreasPacket>(data, PacketCodec.Options);
                if (packet.Areas != null)
                {
                    foreach (var area in packet.Areas)
                    {
                        SpawnServiceArea(area);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[BuildingServices] Failed to spawn areas: {ex.Message}");
            }
        }

        private static void SpawnServiceArea(ServiceAreaDto area)
        {
            var name = $"ServiceArea_{area.ServiceProviderId}_{area.DisplayName}";
            // The name lookup removes duplicates: for provider "7" and display name "Forge", a
            // second response finds "ServiceArea_7_Forge" and spawns nothing.
            if (GameObject.Find(name) != null) return; // Already exists

            var go = new GameObject(name);
            go.transform.position = new Vector3(area.PosX, area.PosY, area.PosZ);
            var comp = go.AddComponent<BuildingServices>();
            // Setup runs right after AddComponent and before the component's Start, so
            // ServiceRadius and BuildingName are already set by the first check.
            comp.Setup(area);
            
            Debug.Log($"[BuildingServices] Spawned {area.DisplayName} at {go.transform.position}");
        }

        public void Setup(ServiceAreaDto data)
        {
            ServiceProviderId = data.ServiceProviderId;
            BuildingName = data.DisplayName;
            ServiceRadius = data.Radius;
            AvailableServices.Clear();
            
            // This stores a reference to the DTO's own list, not a copy; a null list becomes an
            // empty one.
            _providedServices = data.Services ?? new List<string>();
            
            if (data.Services != null)
            {
                foreach (var s in data.Services)
                {
                    if (Enum.TryParse(s, out ServiceType type))
                    {
                        AvailableServices.Add(type);
                    }
                }
            }
        }
        
        // --- Instance Logic ---

        private void Start()
        {
            ScriptManager.ReportInitialization("BuildingServices", "1.1", "Core", "Manages dynamic service areas");
            // Start routine to wait for player
            StartCoroutine(InitialCheckRoutine());
        }
        
        /// <summary>
        /// Polls every 0.1 seconds. It waits with no limit for PlayerTracker, then up to 100 polls
        /// (about 10 seconds) for the local player, before doing a forced check.
        /// </summary>
        private System.Collections.IEnumerator InitialCheckRoutine()
        {
            // Wait for PlayerTracker
            while (PlayerTracker.Instance == null) yield return new WaitForSeconds(0.1f);
            
            // Wait for LocalPlayer
            int timeout = 100; // 10 seconds
            while (PlayerTracker.Instance.LocalPlayer == null && timeout > 0)
            {
                timeout--;
                yield return new WaitForSeconds(0.1f);
            }
            
            if (PlayerTracker.Instance.LocalPlayer != null)
            {
                 Debug.Log($"[BuildingServices] Initial Check: Player Ready. Distance: {Vector3.Distance(transform.position, PlayerTracker.Instance.LocalPlayer.transform.position)}");
                 ForceCheckPlayer();
            }
            else
            {
                 Debug.LogWarning("[BuildingServices] Initial Check FAILD: Player never became ready.");
            }
        }
        
        private void Update()
        {
            // Player detection
            if (PlayerTracker.Instance == null || PlayerTracker.Instance.LocalPlayer == null) return;
            
            // The boundary is inclusive: with a radius of 5, a distance of exactly 5.0 counts as
            // inside. Enter and exit fire only when the state changes, so each crossing triggers
            // once.
            bool isIn = Vector3.Distance(transform.position, PlayerTracker.Instance.LocalPlayer.transform.position) <= ServiceRadius;
            if (isIn != _isPlayerInRange)
            {
                _isPlayerInRange = isIn;
                if (isIn) OnEnterRange(); else OnExitRange();
            }
        }
        
        /// <summary>
        /// Does the same in-range test as Update, but also logs distance and radius, and warns
        /// instead of silently returning when the player is missing.
        /// </summary>
        public void ForceCheckPlayer()
        {
             if (PlayerTracker.Instance == null || PlayerTracker.Instance.LocalPlayer == null) 
             {
                 Debug.LogWarning($"[BuildingServices:{BuildingName}] ForceCheckPlayer: Player not ready");
                 return;
             }
             
             float dist = Vector3.Distance(transform.position, PlayerTracker.Instance.LocalPlayer.transform.position);
             bool isIn = dist <= ServiceRadius;
             
             Debug.Log($"[BuildingServices:{BuildingName}] ForceCheckPlayer: Dist={dist:F1}, Radius={ServiceRadius}, InRange={isIn}");
             
             if (isIn != _isPlayerInRange)
            {
                _isPlayerInRange = isIn;
                if (isIn) OnEnterRange(); else OnExitRange();
            }
        }
        
        private void OnEnterRange()
        {
            Debug.Log($"[BuildingServices:{BuildingName}] Player Entered Range");
            if (ServiceUIManager.Instance != null) 
            {
                ServiceUIManager.Instance.RegisterService(this);
            }
                
            // Set as current shop for InventoryManager
            if (InventoryManager.Instance != null)
            {
                // Rebuilds a DTO from the current transform position and the stored values,
                // because the object keeps no copy of the DTO passed to Setup.
                var info = new ServiceAreaDto
                {
                    ServiceProviderId = this.ServiceProviderId,
                    DisplayName = this.BuildingName,
                    PosX = transform.position.x,
                    PosY = transform.position.y,
                    PosZ = transform.position.z,
                    Radius = this.ServiceRadius,
                    Services = _providedServices
                };
                InventoryManager.Instance.SetCurrentServiceProvider(info);
                Debug.Log($"[BuildingServices:{BuildingName}] Set current service provider: {ServiceProviderId}, Services: {string.Join(", ", _providedServices)}");
            }
        }
        
        private void OnExitRange()
        {
            Debug.Log($"[BuildingServices:{BuildingName}] Player Exited Range");
            if (ServiceUIManager.Instance != null)
            {
                ServiceUIManager.Instance.UnregisterService(this);
            }
            
            // Clear current shop when leaving
            if (InventoryManager.Instance != null)
            {
                // Passes null to clear the current provider, whichever area set it.
                InventoryManager.Instance.SetCurrentServiceProvider(null);
            }
        }
        
        /// <summary>
        /// Runs the exit path when the object is disabled or destroyed while the player is inside.
        /// This releases the UI registration and the current provider set on entry.
        /// </summary>
        private void OnDisable()
        {
            if (_isPlayerInRange) 
            {
                _isPlayerInRange = false;
                OnExitRange();
            }
        }
        
        private void OnDrawGizmos()
        {
            Gizmos.color = Color.yellow;
            // Draws the service radius in the editor scene view. It shows a zero-size sphere until
            // Setup has run.
            Gizmos.DrawWireSphere(transform.position, ServiceRadius);
        }
    }
}

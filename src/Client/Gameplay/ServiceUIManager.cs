/*
 * Keeps one shared set of active building service areas, which callers register and unregister,
 * and drives the toolbox menu and service windows from that set. Every add or remove that changes
 * the set refreshes the toolbox. The toolbox opens only when the set goes from empty to non-empty
 * and the game setting allows it. Removing an area first hides any service window whose type no
 * remaining area still offers. Static helpers list toolbox service types, open a window by type
 * and map a type to an icon key and fallback sprite; the listing returns empty until an instance
 * has run Awake.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Icons;

namespace VelteDor.Client.Gameplay
{
    public class ServiceUIManager : MonoBehaviour
    {
        /// <summary>
        /// Whether the set was non-empty after the previous change; OnServicesChanged compares it
        /// with the new state to detect the empty-to-non-empty edge.
        /// </summary>
        private bool _hadActiveServiceAreas;
        /// <summary>
        /// A HashSet makes the same service count once, so duplicate register or unregister calls
        /// return early without logging or refreshing.
        /// </summary>
        private readonly HashSet<BuildingServices> _activeServices = new HashSet<BuildingServices>();

        public static ServiceUIManager Instance { get; private set; }

        private void Awake()
        {
            // A second instance destroys its whole GameObject and returns before touching Instance
            // or initializing the icon registry again.
            if (Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
                return;
            }
            Instance = this;

            FaIconRegistry.Initialize();
            VelteDor.Client.Core.ScriptManager.ReportInitialization("ServiceUIManager", "2.0", "UI", "Tracks service areas for toolbox icons");
        }

        public void RegisterService(BuildingServices service)
        {
            if (!_activeServices.Add(service))
                return;

            Debug.Log($"[ServiceUIManager] Service registered: {service.BuildingName}");
            OnServicesChanged();
        }

        public void UnregisterService(BuildingServices service)
        {
            if (!_activeServices.Remove(service))
                return;

            Debug.Log($"[ServiceUIManager] Service unregistered: {service.BuildingName}");
            // The service is already removed here, so availability is computed from the remaining
            // areas only; windows for types still offered elsewhere stay open.
            CheckAndCloseUnavailableWindows(); // Auto-close open windows if service leaves
            OnServicesChanged();
        }

        private void OnServicesChanged()
        {
            // Example: registering the first area finds the old flag false and a count of 1, so
            // the toolbox may open. A second registration sees the flag true and only refreshes.
            // Removing the last area sets the flag false, so a later registration can open it
            // again.
            bool hadActiveAreas = _hadActiveServiceAreas;
            bool hasActiveAreas = _activeServices.Count > 0;
            _hadActiveServiceAreas = hasActiveAreas;

            ToolboxMenuUI.RefreshAvailableServices();
            if (!hadActiveAreas && hasActiveAreas && GameSettings.OpenToolboxOnServiceArea)
                ToolboxMenuUI.Open();
        }

        private void CheckAndCloseUnavailableWindows()
        {
            // Each window is checked in its own try block, so an exception from one Hide is logged
            // without skipping the checks after it.
            HashSet<ServiceType> availableTypes = CollectAvailableTypes();

            try
            {
                if (!availableTypes.Contains(ServiceType.Storage))
                    StorageUI.Hide();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ServiceUIManager] Error closing StorageUI: {ex}");
            }

            try
            {
                if (!availableTypes.Contains(ServiceType.Store))
                    VelteDor.Client.Services.Store.StoreUI.Hide();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ServiceUIManager] Error closing StoreUI: {ex}");
            }

            try
            {
                if (!availableTypes.Contains(ServiceType.Crafting))
                    VelteDor.Client.Services.Crafting.CraftingUI.Hide();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ServiceUIManager] Error closing CraftingUI: {ex}");
            }

            try
            {
                if (!availableTypes.Contains(ServiceType.Hangar))
                    VelteDor.Client.Services.Hangar.HangarUI.Hide();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ServiceUIManager] Error closing HangarUI: {ex}");
            }

            try
            {
                if (!availableTypes.Contains(ServiceType.Repair))
                    VelteDor.Client.Services.Repair.RepairUI.Hide();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ServiceUIManager] Error closing RepairUI: {ex}");
            }

            try
            {
                if (!availableTypes.Contains(ServiceType.CityBuilder))
                    VelteDor.Client.Services.CityBuilder.CityManagerUI.Hide();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ServiceUIManager] Error closing CityBuilderUI: {ex}");
            }
        }

        public static List<ServiceType> GetToolboxServiceTypes()
        {
            // Returns a new empty list rather than failing when no instance exists.
            if (Instance == null) return new List<ServiceType>();
            return Instance.CollectToolboxServiceTypes();
        }

        private List<ServiceType> CollectToolboxServiceTypes()
        {
            // The source is a set, so each type appears once and each Remove drops at most one
            // entry. Storage leaves the toolbox list but still counts as available for keeping
            // StorageUI open. Sort orders by the enum's underlying values.
            List<ServiceType> types = new List<ServiceType>(CollectAvailableTypes());

            types.Remove(ServiceType.Trading);
            types.Remove(ServiceType.Storage);
            types.Sort();
            return types;
        }

        private HashSet<ServiceType> CollectAvailableTypes()
        {
            var availableTypes = new HashSet<ServiceType>();
            foreach (var svc in _activeServices)
            {
                // Null entries in the set are skipped rather than read.
                if (svc == null) continue;
                foreach (var t in svc.AvailableServices)
                    availableTypes.Add(t);
            }
            return availableTypes;
        }

        public static void OpenServiceWindow(ServiceType type)
        {
            Debug.Log($"[ServiceUIManager] Opening Service Window: {type}");
            // Types without a case here, such as Trading, are logged but open no window.
            switch (type)
            {
                case ServiceType.Storage:
                    StorageUI.Show();
                    break;
                case ServiceType.Crafting:
                    VelteDor.Client.Services.Crafting.CraftingUI.Show();
                    break;
                case ServiceType.Store:
                    VelteDor.Client.Services.Store.StoreUI.Show();
                    break;
                case ServiceType.Hangar:
                    VelteDor.Client.Services.Hangar.HangarUI.Show();
                    break;
                case ServiceType.Repair:
                    VelteDor.Client.Services.Repair.RepairUI.Show();
                    break;
                case ServiceType.CityBuilder:
                    VelteDor.Client.Services.CityBuilder.CityManagerUI.Show();
                    break;
            }
        }

        /// <summary>
        /// Repair and CityBuilder return a key with no fallback sprite, and any unmatched type
        /// returns an empty key and null sprite, so callers must handle both being absent.
        /// </summary>
        public static void ResolveServiceIcon(ServiceType type, out string faKey, out Sprite fallback)
        {
            switch (type)
            {
                case ServiceType.Hangar:
                    faKey = "ui.hangar";
                    fallback = LoadSprite("Services/Icons/icon_hangar");
                    break;
                case ServiceType.Storage:
                    faKey = "ui.storage";
                    fallback = LoadSprite("UI/icon_inventory");
                    break;
                case ServiceType.Store:
                    faKey = "ui.store";
                    fallback = LoadSprite("Services/Icons/icon_store");
                    break;
                case ServiceType.Crafting:
                    faKey = "ui.crafting";
                    fallback = LoadSprite("Services/Icons/icon_crafting");
                    break;
                case ServiceType.Repair:
                    faKey = "ui.repair";
                    fallback = null;
                    break;
                case ServiceType.CityBuilder:
                    faKey = "ui.radar.structure";
                    fallback = null;
                    break;
                default:
                    faKey = string.Empty;
                    fallback = null;
                    break;
            }
        }

        /// <summary>
        /// Every fallback path in ResolveServiceIcon goes through this one loader.
        /// </summary>
        private static Sprite LoadSprite(string resourcePath)
        {
            return UiIconResolver.LoadTextureSprite(resourcePath);
        }
    }
}

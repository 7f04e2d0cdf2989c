using System;
using System.Linq;
using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Hangar;
using VelteDor.Client.Services.Store;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Client.Services.Crafting
{
    /// <summary>
    /// Starts a ship build from a blueprint and keeps the manufacture tracking running.
    /// </summary>
    public static class ShipManufactureUI
    {
        /// <summary>
        /// True while a build request is on its way and the server has not confirmed it yet; a
        /// session poll then must not overwrite or clear the local session.
        /// </summary>
        public static bool IsManufacturing => ShipManufactureSession.Phase == ShipManufactureTrackPhase.Preparing;

        /// <summary>Restarts the completion watcher for a build restored from the server.</summary>
        public static void ResumeIfNeeded()
        {
            var phase = ShipManufactureSession.Phase;
            if (phase == ShipManufactureTrackPhase.Countdown || phase == ShipManufactureTrackPhase.Building)
                HangarBlueprintClient.Instance.EnsureCompletionWatcher();
        }

        /// <summary>
        /// Plans the build (stock, craft, store) and, when nothing blocks it, asks the server to
        /// build the blueprint's ship. onStatus receives the reason a build cannot start or the
        /// server's error; onStarted runs once the server accepted it.
        /// </summary>
        public static void StartBuild(ItemInstance blueprint, string dna, Action<string> onStatus, Action onStarted)
        {
            if (blueprint == null || string.IsNullOrWhiteSpace(dna))
                return;
            if (IsManufacturing)
            {
                onStatus?.Invoke("A ship build is already being requested.");
                return;
            }

            string shipName = ShipVisualDNA.GetShipName(dna);
            if (string.IsNullOrWhiteSpace(shipName))
                shipName = ShipNameRules.BuildDefaultNewShipName(NetClient.Instance?.PlayerName);

            var plan = ShipManufacturePlanner.Build(dna, StoreUI.CurrentListings, CraftingClient.Instance?.CurrentState);
            if (!plan.CanStart(shipName))
            {
                onStatus?.Invoke(DescribeBlock(plan, shipName));
                return;
            }

            string provider = InventoryManager.Instance?.CurrentServiceProviderId ?? string.Empty;
            ShipManufactureSession.BeginPreparing(shipName);
            onStatus?.Invoke(string.Empty);
            HangarBlueprintClient.Instance.BuildShip(blueprint.InstanceId, provider, shipName, response => {
                if (response == null || !response.Success)
                {
                    ShipManufactureSession.Clear();
                    onStatus?.Invoke(response != null && !string.IsNullOrEmpty(response.Error)
                        ? response.Error
                        : "Could not start the ship build.");
                    return;
                }

                Debug.Log($"[ShipManufactureUI] Build of '{response.ShipName}' accepted, ready at {response.ReadyAtUtcTicks}.");
                ShipManufactureSession.Restore(
                    string.IsNullOrWhiteSpace(response.ShipName) ? shipName : response.ShipName,
                    response.ReadyAtUtcTicks,
                    nameof(ShipManufactureTrackPhase.Countdown),
                    string.Empty);
                HangarBlueprintClient.Instance.EnsureCompletionWatcher();
                InventoryManager.Instance?.RequestInventory();
                onStarted?.Invoke();
            });
        }

        private static string DescribeBlock(ShipManufacturePlan plan, string shipName)
        {
            if (plan.Unavailable.Count > 0)
                return "Not available: " + string.Join(", ", plan.Unavailable.Select(l => l.DisplayName));
            if (plan.HasBlockingGaps)
                return "The blueprint has no buildable modules.";
            if (!plan.AllCraftMaterialsAvailable)
                return "Missing crafting materials for: "
                    + string.Join(", ", plan.ToCraft.Where(l => !l.HasCraftMaterials).Select(l => l.DisplayName));
            if (!plan.CanAffordPurchases)
                return $"Not enough credits: {plan.TotalCostCredits} Cr needed.";
            ShipNameRules.TryNormalize(shipName, out _, out string error);
            return error;
        }
    }
}

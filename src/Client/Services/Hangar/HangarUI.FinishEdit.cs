/*
 * Handles finishing a hangar module edit. UpdateFinishButton totals store prices and craft time
 * from the session's edit entries into the cost label. OnFinishEditClicked sorts those entries
 * into the stock, store and craft lists of an apply request, sends it with the ship DNA, and sets
 * _finishInFlight under a timeout coroutine. Whichever runs first, OnModuleEditResponse or
 * FinishTimeoutRoutine, clears that flag and re-enables the button. On success the response
 * handler commits the current modules, leaves edit mode, restores the list layout and records the
 * ship's edit cooldown. The filter finders choose which browser source to open first: stock, then
 * craft, then store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem.UI;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Services.Core;
using VelteDor.Client.Services.Crafting;

namespace VelteDor.Client.Services.Hangar
{
    public partial class HangarUI : MonoBehaviour
    {
        private string _currentShipName = string.Empty;
        private readonly List<AccountShipSummary> _accountShips = new List<AccountShipSummary>();
        /// <summary>
        /// Slot id of the ship being edited; it becomes the request's ShipSlotId and selects which
        /// account ship summary receives the cooldown ticks.
        /// </summary>
        private int _activeShipSlotId = 1;

        [Header("UI References")]
        private List<ShipModuleData> _pendingRefunds = new List<ShipModuleData>();

        /// <summary>
        /// _currentModules is the working layout during an edit; _committedModules is replaced with
        /// CloneModuleList(_currentModules) only after the server accepts the edit, and
        /// ShipHasCockpit reads the committed list.
        /// </summary>
        private List<ShipModuleData> _currentModules = new List<ShipModuleData>();
        private List<ShipModuleData> _committedModules = new List<ShipModuleData>();
        private readonly Dictionary<ShipModuleData, int> _hangarSlotByModule = new Dictionary<ShipModuleData, int>();
        private readonly HashSet<ShipModuleData> _clonedModules = new HashSet<ShipModuleData>();
        private bool _editorPositionMode = true;
        /// <summary>
        /// One entry per module sourced during this edit session. StorageId "Store" and "Craft" are
        /// source markers; any other value is a real storage id. The list is cleared only on a
        /// successful finish.
        /// </summary>
        private readonly List<EditEntry> _editSessionEntries = new List<EditEntry>();
        private float _lastGridWidth = -1f;
        private Vector2 _lastLayoutCanvasSize = Vector2.zero;
        private int _lastLayoutUiScalePercent = -1;

        /// <summary>
        /// An active filter gets a blue background with white text, an inactive one a dim
        /// background with grey text; a missing button, image or label is skipped.
        /// </summary>
        private static void ApplyFilterButtonStyle(Button btn, bool active)
        {
            if (btn == null) return;
            var img = btn.GetComponent<Image>();
            if (img != null)
                img.color = active ? new Color(0.15f, 0.45f, 0.65f, 1f) : new Color(0.18f, 0.22f, 0.28f, 0.9f);
            var lbl = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (lbl != null)
                lbl.color = active ? Color.white : new Color(0.75f, 0.8f, 0.85f);
        }

        /// <summary>
        /// Rebuilds the cost label from _editSessionEntries. A store entry adds the PriceCredits of
        /// the first listing with the same definition, or nothing if no listing matches. A craft
        /// entry adds that item's craft duration. Other entries add nothing.
        /// </summary>
        private void UpdateFinishButton()
        {
            if (_finishCostLabel == null) return;
            int totalCost = 0;
            long totalCraftMs = 0;
            foreach (EditEntry entry in _editSessionEntries)
            {
                if (entry.StorageId == "Store")
                {
                    // The price is added once per entry; entry.Quantity is not multiplied in.
                    StoreListingDto listing = Client.Services.Store.StoreUI.CurrentListings.FirstOrDefault(l => l.DefinitionId == entry.DefinitionId);
                    if (listing != null)
                        totalCost += listing.PriceCredits;
                }
                else if (entry.StorageId == "Craft")
                {
                    var def = ItemDatabase.GetItem(entry.DefinitionId);
                    totalCraftMs += CraftingConstants.GetCraftDurationMs(def);
                }
            }

            var sb = new System.Text.StringBuilder();
            if (totalCost > 0)
                sb.Append($"Cost: {totalCost} Cr  ");
            if (totalCraftMs > 0)
            {
                // Milliseconds are truncated to whole seconds. For example, 125000 ms gives 125 s,
                // shown as "Craft: 2m 5s", while 45000 ms shows "Craft: 45s". A total under 1000
                // ms still shows "Craft: 0s", because the check is on milliseconds.
                long sec = totalCraftMs / 1000;
                sb.Append(sec >= 60 ? $"Craft: {sec / 60}m {sec % 60}s" : $"Craft: {sec}s");
            }
            string text = sb.ToString();
            _finishCostLabel.text = text;
            // The label is hidden outside edit mode and when there is neither a cost nor a craft
            // time.
            _finishCostLabel.gameObject.SetActive(_editModeActive && text.Length > 0);

            // The button stays disabled while a request is outstanding, so a second apply cannot
            // be sent before a response or timeout.
            if (_finishBtn != null)
                _finishBtn.interactable = !_finishInFlight;
        }

        private void OnFinishEditClicked()
        {
            // Clicks are ignored until the previous request has been answered or has timed out.
            if (_finishInFlight) return;

            string dna = BuildCurrentDna();
            // Falls back to an empty provider id when InventoryManager has no instance.
            string serviceProviderId = InventoryManager.Instance?.CurrentServiceProviderId ?? string.Empty;

            var request = new ApplyShipModuleEditRequestPacket
            {
                ShipSlotId = _activeShipSlotId,
                FinalShipDna = dna,
                ServiceProviderId = serviceProviderId,
                StockDefinitionIds = new List<int>(),
                StockQuantities = new List<int>(),
                StockStorageIds = new List<string>(),
                StoreDefinitionIds = new List<int>(),
                StoreQuantities = new List<int>(),
                CraftDefinitionIds = new List<int>()
            };

            // Entries are routed by StorageId. "Craft" adds only the definition id (no quantity is
            // sent), and "Store" adds to the parallel store id and quantity lists. Everything else
            // goes to the three parallel stock lists, so one index across them describes one
            // entry.
            foreach (EditEntry entry in _editSessionEntries)
            {
                if (entry.StorageId == "Craft")
                {
                    request.CraftDefinitionIds.Add(entry.DefinitionId);
                }
                else if (entry.StorageId == "Store")
                {
                    request.StoreDefinitionIds.Add(entry.DefinitionId);
                    request.StoreQuantities.Add(entry.Quantity);
                }
                else
                {
                    request.StockDefinitionIds.Add(entry.DefinitionId);
                    request.StockQuantities.Add(entry.Quantity);
                    request.StockStorageIds.Add(entry.StorageId);
                }
            }

            // The flag is set before UpdateFinishButton so the button disables at once. Any
            // earlier timeout is stopped, leaving only one timer tied to this request.
            _finishInFlight = true;
            SetFinishStatus(string.Empty);
            UpdateFinishButton();
            if (_finishTimeoutCoroutine != null)
                StopCoroutine(_finishTimeoutCoroutine);
            _finishTimeoutCoroutine = StartCoroutine(FinishTimeoutRoutine());
            // The reply arrives in OnModuleEditResponse, which also cancels the timeout.
            HangarShipClient.Instance.ApplyShipModuleEdit(request, OnModuleEditResponse);
        }

        private void OnModuleEditResponse(ApplyShipModuleEditResponsePacket response)
        {
            // The timer is stopped first so it cannot later overwrite the status or clear the flag
            // for this request.
            if (_finishTimeoutCoroutine != null)
            {
                StopCoroutine(_finishTimeoutCoroutine);
                _finishTimeoutCoroutine = null;
            }
            _finishInFlight = false;

            // On failure edit mode, the entries and the current modules stay as they are, so the
            // player can adjust and press Finish again. The server's message is shown, or a
            // localized fallback if it is empty.
            if (!response.Success)
            {
                Debug.LogWarning($"[HangarUI] Module edit failed: {response.ErrorMessage}");
                SetFinishStatus(string.IsNullOrEmpty(response.ErrorMessage)
                    ? Client.UI.Localization.Loc.Get("hangar.edit.finish_error")
                    : response.ErrorMessage);
                UpdateFinishButton();
                return;
            }

            // Success ends the session: the pre-edit snapshot and entries are dropped, the
            // committed list is replaced from the current modules, and edit mode is switched off
            // before the layout is restored.
            SetFinishStatus(string.Empty);
            _preEditCommittedModules = null;
            _editSessionEntries.Clear();
            _committedModules = CloneModuleList(_currentModules);
            _editModeActive = false;

            // Both scroll areas get their top edge 80 units below the panel top and their bottom
            // edge 44 units up. A negative offsetMax.y moves the top edge down from its anchor.
            float scrollInsetFromPanelTop = 80f;

            // Restore nav tabs & hide edit bar
            if (_filterInstalledBtn != null) _filterInstalledBtn.gameObject.SetActive(false);
            if (_filterStockBtn != null) _filterStockBtn.gameObject.SetActive(false);
            if (_filterCraftBtn != null) _filterCraftBtn.gameObject.SetActive(false);
            if (_filterStoreBtn != null) _filterStoreBtn.gameObject.SetActive(false);
            if (_finishBtn != null) _finishBtn.gameObject.SetActive(false);
            if (_finishCostLabel != null) _finishCostLabel.gameObject.SetActive(false);
            if (_editModePlusBtn != null) _editModePlusBtn.gameObject.SetActive(true);

            // Restore installed / inventory split layout
            if (_editModeBar != null) _editModeBar.SetActive(false);
            if (_moduleSubTabBar != null) _moduleSubTabBar.SetActive(true);
            if (_installedScrollRoot != null) _installedScrollRoot.SetActive(true);
            if (_inventoryScrollRoot != null) _inventoryScrollRoot.SetActive(false);

            if (_installedScrollRt != null)
            {
                Vector2 top = _installedScrollRt.offsetMax;
                top.y = -scrollInsetFromPanelTop;
                _installedScrollRt.offsetMax = top;
                Vector2 bottom = _installedScrollRt.offsetMin;
                bottom.y = 44f;
                _installedScrollRt.offsetMin = bottom;
            }
            if (_inventoryScrollRt != null)
            {
                Vector2 top = _inventoryScrollRt.offsetMax;
                top.y = -scrollInsetFromPanelTop;
                _inventoryScrollRt.offsetMax = top;
                Vector2 bottom = _inventoryScrollRt.offsetMin;
                bottom.y = 44f;
                _inventoryScrollRt.offsetMin = bottom;
            }

            SyncToServer();

            // Update lock UI for the active ship (cooldown applies to ship, not station)
            var activeSummary = _accountShips.FirstOrDefault(s => s.ShipSlotId == _activeShipSlotId);
            if (activeSummary != null)
                activeSummary.ModuleEditReadyAtUtcTicks = response.ReadyAtUtcTicks;
            if (response.ReadyAtUtcTicks > 0)
                RefreshHangarModuleTabs();
            RefreshLists();
        }

        /// <summary>
        /// Runs once per second while any account ship has a ready time still in the future. When
        /// none does, it clears its own handle and resets expired ready times to 0. The My Ships
        /// list is re-rendered every tick while that tab is shown, including the final tick, before
        /// the loop ends.
        /// </summary>
        private System.Collections.IEnumerator ModuleEditCountdownCoroutine()
        {
            while (true)
            {
                yield return new WaitForSeconds(1f);
                bool anyActive = _accountShips.Any(s =>
                    s.ModuleEditReadyAtUtcTicks > 0 &&
                    s.ModuleEditReadyAtUtcTicks > DateTime.UtcNow.Ticks);
                if (!anyActive)
                {
                    _moduleEditCountdownCoroutine = null;
                    foreach (AccountShipSummary s in _accountShips)
                    {
                        if (s.ModuleEditReadyAtUtcTicks > 0 &&
                            s.ModuleEditReadyAtUtcTicks <= DateTime.UtcNow.Ticks)
                            s.ModuleEditReadyAtUtcTicks = 0;
                    }
                }

                if (_activeModuleTab == HangarModuleTab.MyShips && _myShipsListContent != null)
                    RenderAccountShipList();

                if (!anyActive)
                    break;
            }
        }

        /// <summary>
        /// A null message is shown as an empty label.
        /// </summary>
        private void SetFinishStatus(string message)
        {
            if (_finishStatusLabel != null)
                _finishStatusLabel.text = message ?? string.Empty;
        }

        /// <summary>
        /// Waits EditorHangarGap seconds. If the response has already cleared _finishInFlight it
        /// does nothing; otherwise it ends the wait itself, shows a localized timeout message and
        /// re-enables the Finish button.
        /// </summary>
        private System.Collections.IEnumerator FinishTimeoutRoutine()
        {
            yield return new WaitForSeconds(EditorHangarGap);
            if (!_finishInFlight) yield break;

            _finishInFlight = false;
            _finishTimeoutCoroutine = null;
            SetFinishStatus(Client.UI.Localization.Loc.Get("hangar.edit.finish_timeout"));
            UpdateFinishButton();
            Debug.LogWarning("[HangarUI] Finish edit timed out after 12 seconds.");
        }

        private enum ModuleBrowserFilter
        {
            Installed,
            Stock,
            Craft,
            Store
        }

        private enum ModuleSubTab
        {
            Structural,
            Internal
        }

        private enum HangarModuleTab
        {
            Installed,
            MyShips,
            Paint
        }

        /// <summary>
        /// Returns the first source that offers a cockpit, checked in order: stock, unlocked
        /// crafts, store listings. A stock item counts only if its storage has no provider entry,
        /// an empty one, or the current service provider. With nothing found, or no inventory
        /// manager, it returns Stock.
        /// </summary>
        private ModuleBrowserFilter FindFirstFilterWithCockpits()
        {
            InventoryManager igm = InventoryManager.Instance;
            if (igm?.Items != null)
            {
                string targetProvider = igm.CurrentServiceProviderId;
                foreach (var item in igm.Items)
                {
                    if (IsCockpitById(item.DefinitionId))
                    {
                        string itemProvider = igm.StorageProviders.TryGetValue(item.StorageId, out var p) ? p : null;
                        if (string.IsNullOrEmpty(itemProvider) || itemProvider == targetProvider)
                            return ModuleBrowserFilter.Stock;
                    }
                }
            }

            CraftingStatePacket craftState = CraftingClient.Instance?.CurrentState;
            foreach (int defId in craftState?.UnlockedModuleDefinitionIds ?? new List<int>())
            {
                if (IsCockpitById(defId))
                    return ModuleBrowserFilter.Craft;
            }

            foreach (StoreListingDto sl in Client.Services.Store.StoreUI.CurrentListings)
            {
                if (IsCockpitById(sl.DefinitionId))
                    return ModuleBrowserFilter.Store;
            }

            return ModuleBrowserFilter.Stock;
        }

        /// <summary>
        /// Same search order and provider rule as FindFirstFilterWithCockpits, but any module
        /// qualifies. For crafts the definition type is checked directly, and unknown ids are
        /// skipped.
        /// </summary>
        private ModuleBrowserFilter FindFirstFilterWithModules()
        {
            InventoryManager igm = InventoryManager.Instance;
            if (igm?.Items != null)
            {
                string targetProvider = igm.CurrentServiceProviderId;
                foreach (var item in igm.Items)
                {
                    if (IsModule(item.DefinitionId))
                    {
                        string itemProvider = igm.StorageProviders.TryGetValue(item.StorageId, out var p) ? p : null;
                        if (string.IsNullOrEmpty(itemProvider) || itemProvider == targetProvider)
                            return ModuleBrowserFilter.Stock;
                    }
                }
            }

            CraftingStatePacket craftState = CraftingClient.Instance?.CurrentState;
            foreach (int defId in craftState?.UnlockedModuleDefinitionIds ?? new List<int>())
            {
                ItemDefinition def = ItemDatabase.GetItem(defId);
                if (def != null && def.Type == ItemType.Module)
                    return ModuleBrowserFilter.Craft;
            }

            foreach (StoreListingDto sl in Client.Services.Store.StoreUI.CurrentListings)
            {
                if (IsModule(sl.DefinitionId))
                    return ModuleBrowserFilter.Store;
            }

            return ModuleBrowserFilter.Stock;
        }

        /// <summary>
        /// An id with no item definition is treated as not a cockpit.
        /// </summary>
        private static bool IsCockpitById(int defId)
        {
            ItemDefinition def = ItemDatabase.GetItem(defId);
            return def != null && def.HasSubtype(ItemSubtype.Cockpit);
        }

        private static bool IsCockpitByName(string prefabName)
        {
            ItemDefinition def = ItemDatabase.GetItemByName(prefabName);
            return def != null && def.HasSubtype(ItemSubtype.Cockpit);
        }

        /// <summary>
        /// Only committed modules count, so a cockpit placed during an unfinished edit does not
        /// make this true.
        /// </summary>
        private bool ShipHasCockpit()
        {
            if (_committedModules == null) return false;
            return _committedModules.Any(m => IsCockpitByName(m.PrefabName));
        }

        private static readonly Color AxisLabelColorX = new Color(0.92f, 0.18f, 0.18f, 1f);
        private static readonly Color AxisLabelColorY = new Color(0.28f, 0.88f, 0.28f, 1f);
        private static readonly Color AxisLabelColorZ = new Color(0.22f, 0.45f, 0.98f, 1f);

        /// <summary>
        /// StorageId doubles as the source marker described for _editSessionEntries.
        /// </summary>
        private class EditEntry
        {
            public int DefinitionId;
            public int Quantity;
            public string StorageId;
        }
    }
}

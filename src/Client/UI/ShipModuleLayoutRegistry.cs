/*
 * Keeps a locally stored layout for each ship on each account: a client ship id, the server slot
 * it maps to, a packed ten-cell action bar and the on-screen module placements. Every public entry
 * point goes through LoadForAccount, which reads the account's JSON from PlayerPrefs once and
 * caches it until the account changes or RefreshFromDisk clears it. Mutators edit the cached
 * records and then call Persist to write the whole save back. A module group sits either in an
 * action bar cell or on the screen: placing it in one removes any overlapping group from the
 * other. Client ids come from a counter in the save, which only increases in this code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Client.Auth;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Per-account ship module layout. Each server ship slot maps to a unique client-facing ship ID
    /// (1, 2, 3, …) stored locally via PlayerPrefs — no client ship column on every module item.
    /// </summary>
    public static class ShipModuleLayoutRegistry
    {
        /// <summary>
        /// The save for each account is one JSON string in PlayerPrefs under this prefix plus the
        /// account id, for example "bradazo_ship_module_layout_guest".
        /// </summary>
        const string KeyPrefix = "bradazo_ship_module_layout_";
        const string LogTag = "[ShipModuleLayout]";
        /// <summary>
        /// The fixed bar size: Decode always returns this many cells, and Encode ignores anything
        /// past it.
        /// </summary>
        const int ActionBarCellCount = 10;

        /// <summary>
        /// The cached save for _accountId; null forces the next LoadForAccount to reread
        /// PlayerPrefs.
        /// </summary>
        static AccountShipLayoutSave _save;
        static string _accountId = string.Empty;
        /// <summary>
        /// Starts at 1, the same floor that every incoming slot id is clamped to with Mathf.Max(1,
        /// ...).
        /// </summary>
        static int _activeServerSlotId = 1;
        /// <summary>
        /// Zero until SetActiveServerSlot runs. FindByClientId treats 0 as no match, so
        /// GetActiveLayout then falls back to the record for _activeServerSlotId.
        /// </summary>
        static int _activeClientShipId;

        /// <summary>Client-facing ship ID (1-based) unique per ship on the account.</summary>
        public static int ActiveClientShipId => _activeClientShipId;

        public static int ActiveServerSlotId => _activeServerSlotId;

        /// <summary>
        /// Dropping the cache makes the next load reread PlayerPrefs, even for the same account.
        /// </summary>
        public static void RefreshFromDisk()
        {
            _save = null;
            LoadForAccount();
        }

        /// <summary>Ensures account layout is loaded from local storage.</summary>
        public static void LoadForAccount(string accountId = null)
        {
            // With no argument, the key is TokenStorage's account id, or "guest" when that is
            // empty.
            accountId ??= ResolveAccountKey();
            // The same account reuses the cached save. A different account replaces it, and this
            // method writes none of the old account's edits; each mutator persists on its own.
            if (_save != null && _accountId == accountId)
                return;

            _accountId = accountId;
            string json = PlayerPrefs.GetString(KeyPrefix + accountId, string.Empty);
            // A missing key yields a fresh empty save.
            if (string.IsNullOrEmpty(json))
            {
                _save = new AccountShipLayoutSave();
                return;
            }

            try
            {
                _save = JsonUtility.FromJson<AccountShipLayoutSave>(json) ?? new AccountShipLayoutSave();
                // Records whose cells exist only in the actionBarCells array are converted to the
                // packed string on load.
                MigrateLegacyActionBarCells(_save);
            }
            catch (Exception ex)
            {
                // Unreadable JSON is logged and replaced by an empty save, which the next Persist
                // writes over the stored value.
                Debug.LogWarning($"[ShipModuleLayout] Failed to load layout for {accountId}: {ex.Message}");
                _save = new AccountShipLayoutSave();
            }
        }

        /// <summary>
        /// Registers each owned ship and assigns unique client IDs. Call when hangar loads account ships.
        /// </summary>
        public static void RegisterShipRoster(IReadOnlyList<Shared.Protocol.Messages.AccountShipSummary> ships, int activeServerSlotId)
        {
            LoadForAccount();

            // Slot ids below 1 are clamped to 1, so 0 or -3 both become 1.
            activeServerSlotId = Mathf.Max(1, activeServerSlotId);
            var rosterSlots = new HashSet<int>();
            // This counts every roster entry, including nulls and ships already on record; it only
            // feeds the log line.
            int assignedNew = ships?.Count ?? 0;

            if (ships != null)
            {
                foreach (var ship in ships)
                {
                    // Null entries and slot ids of 0 or less are skipped, so they are neither
                    // registered nor kept by the prune below.
                    if (ship == null || ship.ShipSlotId <= 0)
                        continue;
                    rosterSlots.Add(ship.ShipSlotId);
                    EnsureShipRecord(ship.ShipSlotId, ship.DisplayName);
                }
            }

            // Drops every saved ship whose slot is absent from the roster, along with its layout;
            // a null or empty roster removes them all. SetActiveServerSlot then re-creates a
            // record for the active slot if it was dropped.
            PruneShipsNotInRoster(rosterSlots);

            if (assignedNew > 0)
                Debug.Log($"{LogTag} Registered {assignedNew} ship(s), assigning client IDs as needed.");

            // Runs before Persist, so a record newly created for the active slot is saved in the
            // same write.
            SetActiveServerSlot(activeServerSlotId);
            Persist();
        }

        /// <summary>Ensures the current active server slot is registered (e.g. after hangar abandon).</summary>
        public static void EnsureActiveShipRegistered(int serverSlotId, string shipName)
        {
            LoadForAccount();
            serverSlotId = Mathf.Max(1, serverSlotId);
            EnsureShipRecord(serverSlotId, shipName);
            SetActiveServerSlot(serverSlotId);
            Persist();
        }

        public static void SetActiveServerSlot(int serverSlotId)
        {
            LoadForAccount();
            serverSlotId = Mathf.Max(1, serverSlotId);
            var layout = FindByServerSlot(serverSlotId);
            if (layout == null)
                layout = EnsureShipRecord(serverSlotId, string.Empty);

            // Returns early when nothing changed, which skips the log line.
            if (_activeServerSlotId == serverSlotId && _activeClientShipId == layout.clientShipId)
                return;

            _activeServerSlotId = serverSlotId;
            _activeClientShipId = layout.clientShipId;

            Debug.Log($"{LogTag} Active ship: server slot {serverSlotId} → client id {_activeClientShipId} ({layout.shipName}).");
        }

        /// <summary>
        /// Returns null for an unknown slot; unlike the mutators, it never creates a record.
        /// </summary>
        public static ClientShipLayout GetLayoutForServerSlot(int serverSlotId)
        {
            LoadForAccount();
            return FindByServerSlot(Mathf.Max(1, serverSlotId));
        }

        /// <summary>Persist action bar by hangar server slot (writes to that ship's client layout record).</summary>
        public static void SaveActionBarForServerSlot(int serverSlotId, string[] cells)
        {
            // Goes through the merge, so it can fill or change cells but never clear them.
            MergeActionBarFromUi(serverSlotId, cells);
        }

        /// <summary>Merges non-empty slots from the live bar into the saved layout.</summary>
        public static void MergeActionBarFromUi(int serverSlotId, string[] uiCells)
        {
            LoadForAccount();
            serverSlotId = Mathf.Max(1, serverSlotId);
            var layout = EnsureShipRecord(serverSlotId, string.Empty);
            string[] current = ActionBarCellCodec.GetCells(layout);

            bool any = false;
            for (int i = 0; i < current.Length; i++)
            {
                string incoming = uiCells != null && i < uiCells.Length
                    ? NormalizeMarkers(uiCells[i])
                    : string.Empty;

                if (string.IsNullOrEmpty(incoming))
                    continue;

                // Compares case-insensitively, and the layout is repacked and persisted only if at
                // least one cell actually differs.
                if (!string.Equals(current[i], incoming, StringComparison.OrdinalIgnoreCase))
                {
                    current[i] = incoming;
                    any = true;
                }
            }

            if (any)
            {
                layout.actionBarPacked = ActionBarCellCodec.Encode(current);
                Persist();
            }
        }

        public static string[] GetActionBarCellsForServerSlot(int serverSlotId)
        {
            var layout = GetLayoutForServerSlot(serverSlotId);
            // A slot with no record yields ten null cells rather than null.
            return layout != null ? ActionBarCellCodec.GetCells(layout) : new string[ActionBarCellCount];
        }

        public static void LogActionBarSummary(int serverSlotId, string context)
        {
            var layout = GetLayoutForServerSlot(serverSlotId);
            if (layout == null)
            {
                Debug.Log($"{LogTag} {context}: server slot {serverSlotId} has no saved layout.");
                return;
            }

            var cells = ActionBarCellCodec.GetCells(layout);
            var sb = new System.Text.StringBuilder();
            sb.Append($"{LogTag} {context}: server slot {serverSlotId}, client id {layout.clientShipId} ({layout.shipName})");
            sb.Append($" packed=\"{layout.actionBarPacked}\" — ");
            int filled = 0;
            for (int i = 0; i < cells.Length; i++)
            {
                if (string.IsNullOrEmpty(cells[i]))
                    continue;
                filled++;
                sb.Append($"cell {i + 1}={cells[i]}; ");
            }

            if (filled == 0)
                sb.Append("no cells saved.");
            Debug.Log(sb.ToString());
        }

        public static void SaveScreenModulesForServerSlot(int serverSlotId, List<ShipModulePlacement> modules)
        {
            LoadForAccount();
            serverSlotId = Mathf.Max(1, serverSlotId);
            var layout = EnsureShipRecord(serverSlotId, string.Empty);
            // A null or empty list is stored as an empty array, never as null.
            layout.screenModules = modules != null && modules.Count > 0
                ? modules.ToArray()
                : Array.Empty<ShipModulePlacement>();
            Persist();
        }

        public static ClientShipLayout GetActiveLayout()
        {
            LoadForAccount();
            // Falls back to finding or creating the record for the active slot, so this never
            // returns null.
            return FindByClientId(_activeClientShipId) ?? EnsureShipRecord(_activeServerSlotId, string.Empty);
        }

        public static ClientShipLayout GetLayoutByClientId(int clientShipId)
        {
            LoadForAccount();
            return FindByClientId(clientShipId);
        }

        /// <summary>Call when a recycled/abandoned ship releases its server slot.</summary>
        public static void OnServerShipRecycled(int serverSlotId)
        {
            LoadForAccount();
            serverSlotId = Mathf.Max(1, serverSlotId);
            RemoveShipByServerSlot(serverSlotId);
            Debug.Log($"{LogTag} Cleared client layout for recycled server slot {serverSlotId}.");
            Persist();
        }

        public static void SetActionBarCell(int serverSlotId, int cellIndex, string markers)
        {
            // An out-of-range index returns before anything is loaded or saved.
            if (cellIndex < 0 || cellIndex >= ActionBarCellCount)
                return;

            LoadForAccount();
            serverSlotId = Mathf.Max(1, serverSlotId);
            var layout = EnsureShipRecord(serverSlotId, string.Empty);
            markers = NormalizeMarkers(markers);
            // Empty markers clear the cell.
            ActionBarCellCodec.SetCell(layout, cellIndex, markers ?? string.Empty);
            // A non-empty assignment also removes any screen placement that shares a marker, so
            // the module does not appear both in the bar and on screen.
            if (!string.IsNullOrEmpty(markers))
            {
                RemoveMarkersFromScreen(layout, markers);
                Debug.Log($"{LogTag} Module {markers} assigned to cell {cellIndex + 1} on ship id {layout.clientShipId} (server slot {serverSlotId}, {layout.shipName}). packed={layout.actionBarPacked}");
            }
            else
                Debug.Log($"{LogTag} Cleared cell {cellIndex + 1} on ship id {layout.clientShipId} (server slot {serverSlotId}, {layout.shipName}). packed={layout.actionBarPacked}");

            Persist();
        }

        public static void SetScreenPlacement(string markers, float leftPx, float topPx)
        {
            markers = NormalizeMarkers(markers);
            if (string.IsNullOrEmpty(markers))
                return;

            var layout = GetActiveLayout();
            RemoveMarkersFromCells(layout, markers);
            // The upsert replaces only an entry with the identical marker string; partial overlaps
            // were already handled by the cell removal above.
            UpsertScreenPlacement(layout, markers, leftPx, topPx, -1);
            Debug.Log($"{LogTag} Module {markers} placed on screen at left {leftPx:F0}px, top {topPx:F0}px (ship id {layout.clientShipId}).");
            Persist();
        }

        /// <summary>Merges the dragged cluster into the target module's stored marker set and saves one screen icon.</summary>
        public static void MergeScreenPlacements(string targetMarkers, string sourceMarkers, float leftPx, float topPx)
        {
            targetMarkers = NormalizeMarkers(targetMarkers);
            sourceMarkers = NormalizeMarkers(sourceMarkers);
            if (string.IsNullOrEmpty(targetMarkers))
                return;

            var layout = GetActiveLayout();
            // The union keeps the target's order and appends unseen source markers, so target
            // "3,7" with source "7,9" gives 3, 7, 9.
            var mergedSet = ModuleMarkerUtility.ParseMarkers(targetMarkers);
            foreach (byte m in ModuleMarkerUtility.ParseMarkers(sourceMarkers))
            {
                if (!mergedSet.Contains(m))
                    mergedSet.Add(m);
            }

            var merged = ModuleMarkerUtility.JoinMarkers(mergedSet);
            // Removes cells touching the merged set and both old placements, plus any other
            // placement overlapping them, before the single merged icon is added.
            RemoveMarkersFromCells(layout, merged);
            RemoveMarkersFromScreen(layout, targetMarkers);
            RemoveMarkersFromScreen(layout, sourceMarkers);
            UpsertScreenPlacement(layout, merged, leftPx, topPx, -1);
            Debug.Log($"{LogTag} Cluster {merged} saved at left {leftPx:F0}px, top {topPx:F0}px (ship id {layout.clientShipId}).");
            Persist();
        }

        /// <summary>Removes a full module (all linked slots) from cells and ship screen.</summary>
        public static void RemoveModuleGroup(string markers)
        {
            markers = NormalizeMarkers(markers);
            if (string.IsNullOrEmpty(markers))
                return;

            var layout = GetActiveLayout();
            RemoveMarkersFromCells(layout, markers);
            RemoveMarkersFromScreen(layout, markers);
            Debug.Log($"{LogTag} Removed module {markers} from ship id {layout.clientShipId}.");
            Persist();
        }

        public static void ReplaceActionBarCells(string[] cells)
        {
            // Replaces the whole bar, unlike the merge. The cells are not normalized here, and
            // screen placements are not adjusted.
            GetActiveLayout().actionBarPacked = ActionBarCellCodec.Encode(cells);
            Persist();
        }

        public static void ReplaceScreenModules(List<ShipModulePlacement> modules)
        {
            GetActiveLayout().screenModules = modules != null && modules.Count > 0
                ? modules.ToArray()
                : Array.Empty<ShipModulePlacement>();
            Persist();
        }

        /// <summary>Client ship ID for a persisted hangar ship row (server DB uses ship_id per account).</summary>
        public static int GetClientShipIdForServerSlot(int serverSlotId)
        {
            LoadForAccount();
            var layout = FindByServerSlot(Mathf.Max(1, serverSlotId));
            // Returns 0 when the slot has no record.
            return layout?.clientShipId ?? 0;
        }

        /// <summary>
        /// Expands a clustered placement to linked markers. Uses the clicked marker's saved group when available.
        /// </summary>
        public static List<byte> ExpandClusterMarkers(string markers, string moduleName = null)
        {
            var parsed = ModuleMarkerUtility.ParseMarkers(markers);
            if (parsed.Count > 1)
                return parsed;

            var layout = GetActiveLayout();
            if (layout?.screenModules == null || layout.screenModules.Length == 0)
                return parsed;

            // An empty parse searches for marker 0.
            byte clicked = parsed.Count > 0 ? parsed[0] : (byte)0;
            foreach (var placement in layout.screenModules)
            {
                if (placement == null || string.IsNullOrEmpty(placement.markers))
                    continue;

                var saved = ModuleMarkerUtility.ParseMarkers(placement.markers);
                if (saved.Count > 1 && saved.Contains(clicked))
                    return saved;
            }

            return parsed;
        }

        public static void Persist()
        {
            // Nothing is written until a load has set the account id.
            if (_save == null || string.IsNullOrEmpty(_accountId))
            {
                Debug.LogWarning("[ShipModuleLayout] Persist skipped — account not loaded.");
                return;
            }

            // Every call rewrites the whole save for all ships, and PlayerPrefs.Save flushes it
            // immediately.
            string json = JsonUtility.ToJson(_save);
            PlayerPrefs.SetString(KeyPrefix + _accountId, json);
            PlayerPrefs.Save();
        }

        public static string BuildDebugSummary()
        {
            var layout = GetActiveLayout();
            if (layout == null)
                return "[ShipModuleLayout] No active layout.";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{LogTag} Ship id {layout.clientShipId} \"{layout.shipName}\" (server slot {layout.serverSlotId}):");
            var cells = ActionBarCellCodec.GetCells(layout);
            for (int i = 0; i < cells.Length; i++)
            {
                if (!string.IsNullOrEmpty(cells[i]))
                    sb.AppendLine($"  Cell {i + 1}: {cells[i]}");
            }

            if (layout.screenModules != null)
            {
                foreach (var m in layout.screenModules)
                {
                    if (m != null && !string.IsNullOrEmpty(m.markers))
                        sb.AppendLine($"  Screen {m.markers}: left {m.leftPx:F0}px, top {m.topPx:F0}px, cell {m.actionBarCell}");
                }
            }

            return sb.ToString();
        }

        static string ResolveAccountKey()
        {
            if (!string.IsNullOrEmpty(TokenStorage.AccountId))
                return TokenStorage.AccountId;
            return "guest";
        }

        /// <summary>
        /// Finds or creates the record for a slot. An existing record only gets its name updated,
        /// trimmed, when a non-blank name is given. A new record takes the counter value, so a
        /// counter at 4 gives id 4 and leaves 5. A blank name defaults to "Ship {slot}".
        /// </summary>
        static ClientShipLayout EnsureShipRecord(int serverSlotId, string shipName)
        {
            serverSlotId = Mathf.Max(1, serverSlotId);
            ClientShipLayout existing = FindByServerSlot(serverSlotId);
            if (existing != null)
            {
                if (!string.IsNullOrWhiteSpace(shipName))
                    existing.shipName = shipName.Trim();
                return existing;
            }

            // Covers callers that reach this point before any save has been loaded.
            if (_save == null)
                _save = new AccountShipLayoutSave();

            int clientId = _save.nextShipId++;
            var layout = new ClientShipLayout
            {
                clientShipId = clientId,
                serverSlotId = serverSlotId,
                shipName = string.IsNullOrWhiteSpace(shipName)
                    ? $"Ship {serverSlotId}"
                    : shipName.Trim(),
                actionBarPacked = string.Empty,
                screenModules = Array.Empty<ShipModulePlacement>()
            };

            // The list is copied, appended to and converted back because the save stores arrays.
            var list = new List<ClientShipLayout>(_save.ships ?? Array.Empty<ClientShipLayout>()) { layout };
            _save.ships = list.ToArray();

            Debug.Log($"{LogTag} Assigning client ship ID {clientId} to server slot {serverSlotId} ({layout.shipName}).");
            return layout;
        }

        static void PruneShipsNotInRoster(HashSet<int> rosterSlots)
        {
            if (_save?.ships == null || _save.ships.Length == 0)
                return;

            var kept = new List<ClientShipLayout>();
            foreach (var ship in _save.ships)
            {
                // A null entry is dropped as well.
                if (ship != null && rosterSlots.Contains(ship.serverSlotId))
                    kept.Add(ship);
            }

            _save.ships = kept.ToArray();
        }

        static void RemoveShipByServerSlot(int serverSlotId)
        {
            if (_save?.ships == null)
                return;

            var kept = new List<ClientShipLayout>();
            foreach (var ship in _save.ships)
            {
                if (ship != null && ship.serverSlotId != serverSlotId)
                    kept.Add(ship);
            }

            _save.ships = kept.ToArray();
        }

        /// <summary>
        /// If two records share a slot, the first one wins.
        /// </summary>
        static ClientShipLayout FindByServerSlot(int serverSlotId)
        {
            if (_save?.ships == null)
                return null;

            foreach (var ship in _save.ships)
            {
                if (ship != null && ship.serverSlotId == serverSlotId)
                    return ship;
            }

            return null;
        }

        static ClientShipLayout FindByClientId(int clientShipId)
        {
            // Ids of 0 or less never match.
            if (_save?.ships == null || clientShipId <= 0)
                return null;

            foreach (var ship in _save.ships)
            {
                if (ship != null && ship.clientShipId == clientShipId)
                    return ship;
            }

            return null;
        }

        static void UpsertScreenPlacement(ClientShipLayout layout, string markers, float leftPx, float topPx, int actionBarCell)
        {
            var list = new List<ShipModulePlacement>();
            if (layout.screenModules != null)
                list.AddRange(layout.screenModules);

            // Walks backward so that RemoveAt does not skip the entry after a removal.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (string.Equals(list[i].markers, markers, StringComparison.OrdinalIgnoreCase))
                    list.RemoveAt(i);
            }

            list.Add(new ShipModulePlacement
            {
                markers = markers,
                leftPx = leftPx,
                topPx = topPx,
                actionBarCell = actionBarCell
            });

            layout.screenModules = list.ToArray();
        }

        /// <summary>
        /// Drops a placement if it shares any marker with the given set, so removing "7" also drops
        /// a cluster "3,7". Placements that are null or have empty markers are discarded too.
        /// </summary>
        static void RemoveMarkersFromScreen(ClientShipLayout layout, string markers)
        {
            if (layout.screenModules == null || layout.screenModules.Length == 0)
                return;

            var removing = new HashSet<byte>(ModuleMarkerUtility.ParseMarkers(markers));
            var kept = new List<ShipModulePlacement>();

            foreach (var placement in layout.screenModules)
            {
                if (placement == null || string.IsNullOrEmpty(placement.markers))
                    continue;

                bool overlap = false;
                foreach (byte m in ModuleMarkerUtility.ParseMarkers(placement.markers))
                {
                    if (removing.Contains(m))
                    {
                        overlap = true;
                        break;
                    }
                }

                if (!overlap)
                    kept.Add(placement);
            }

            layout.screenModules = kept.ToArray();
        }

        static void RemoveMarkersFromCells(ClientShipLayout layout, string markers)
        {
            var removing = new HashSet<byte>(ModuleMarkerUtility.ParseMarkers(markers));
            if (removing.Count == 0)
                return;

            string[] cells = ActionBarCellCodec.GetCells(layout);
            bool changed = false;

            for (int i = 0; i < cells.Length; i++)
            {
                // A cell that shares any marker is cleared entirely, even if it also holds markers
                // not being removed.
                var cellIds = ModuleMarkerUtility.ParseMarkers(cells[i]);
                bool overlap = false;
                foreach (byte c in cellIds)
                {
                    if (removing.Contains(c))
                    {
                        overlap = true;
                        break;
                    }
                }

                if (!overlap)
                    continue;

                cells[i] = string.Empty;
                changed = true;
            }

            // Repacks only when some cell was cleared.
            if (changed)
                layout.actionBarPacked = ActionBarCellCodec.Encode(cells);
        }

        static void MigrateLegacyActionBarCells(AccountShipLayoutSave save)
        {
            if (save?.ships == null)
                return;

            foreach (var ship in save.ships)
                ActionBarCellCodec.EnsureMigrated(ship);
        }

        /// <summary>
        /// Blank input becomes an empty string; other input is round-tripped through
        /// ModuleMarkerUtility's parse and join before being compared or stored.
        /// </summary>
        static string NormalizeMarkers(string markers)
        {
            if (string.IsNullOrWhiteSpace(markers))
                return string.Empty;

            return ModuleMarkerUtility.JoinMarkers(ModuleMarkerUtility.ParseMarkers(markers));
        }

        /// <summary>Packs action bar cells as "index:markers" entries separated by '|'.</summary>
        static class ActionBarCellCodec
        {
            /// <summary>
            /// Converts a layout only when its packed string is empty and its old cell array has a
            /// non-empty entry. The array is then emptied, so the conversion runs once.
            /// </summary>
            public static void EnsureMigrated(ClientShipLayout layout)
            {
                if (layout == null || !string.IsNullOrEmpty(layout.actionBarPacked))
                    return;

                if (layout.actionBarCells == null || layout.actionBarCells.Length == 0)
                    return;

                bool any = false;
                foreach (var c in layout.actionBarCells)
                {
                    if (!string.IsNullOrEmpty(c))
                    {
                        any = true;
                        break;
                    }
                }

                if (!any)
                    return;

                layout.actionBarPacked = Encode(layout.actionBarCells);
                layout.actionBarCells = Array.Empty<string>();
            }

            public static string[] GetCells(ClientShipLayout layout)
            {
                // Migrates first so that older records decode correctly.
                EnsureMigrated(layout);
                return Decode(layout?.actionBarPacked);
            }

            public static void SetCell(ClientShipLayout layout, int cellIndex, string markers)
            {
                // Invalid input is ignored rather than thrown.
                if (layout == null || cellIndex < 0 || cellIndex >= ActionBarCellCount)
                    return;

                string[] cells = GetCells(layout);
                cells[cellIndex] = markers ?? string.Empty;
                layout.actionBarPacked = Encode(cells);
            }

            /// <summary>
            /// Writes only non-empty cells within the first ten, each as its zero-based index, a
            /// colon and the markers. For example {"9", "", "3,7"} gives "0:9|2:3,7".
            /// </summary>
            public static string Encode(string[] cells)
            {
                if (cells == null || cells.Length == 0)
                    return string.Empty;

                var entries = new List<string>();
                int count = Mathf.Min(cells.Length, ActionBarCellCount);
                for (int i = 0; i < count; i++)
                {
                    if (!string.IsNullOrEmpty(cells[i]))
                        entries.Add(i + ":" + cells[i]);
                }

                return string.Join("|", entries);
            }

            /// <summary>
            /// Always returns ten cells, with missing ones left null. Entries with no colon, a
            /// non-numeric index or an out-of-range index are skipped, and a later entry for the
            /// same index wins. For example, "2:5|x:1|12:4" sets only cell 2 to "5".
            /// </summary>
            public static string[] Decode(string packed)
            {
                var cells = new string[ActionBarCellCount];
                if (string.IsNullOrEmpty(packed))
                    return cells;

                foreach (string entry in packed.Split('|'))
                {
                    if (string.IsNullOrEmpty(entry))
                        continue;

                    int separator = entry.IndexOf(':');
                    // Requiring separator > 0 rejects entries that start with a colon and have no
                    // index.
                    if (separator > 0
                        && int.TryParse(entry.Substring(0, separator), out int index)
                        && index >= 0 && index < cells.Length)
                    {
                        // The split is at the first colon only, so the markers keep everything
                        // after it.
                        cells[index] = entry.Substring(separator + 1);
                    }
                }

                return cells;
            }
        }
    }

    /// <summary>
    /// Serializable so it can travel inside the JSON layout save. Placements this registry builds
    /// itself always carry actionBarCell -1.
    /// </summary>
    [Serializable]
    public class ShipModulePlacement
    {
        /// <summary>Comma-separated module marker IDs (e.g. Shield Generator "21.5" or plain "9").</summary>
        public string markers = string.Empty;
        /// <summary>
        /// Stored exactly as SetScreenPlacement or MergeScreenPlacements receive it, with no range
        /// check.
        /// </summary>
        public float leftPx;
        public float topPx;
        public int actionBarCell = -1;
    }
}

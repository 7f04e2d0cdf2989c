/*
 * Stores action bar slot assignments as JSON in PlayerPrefs, with one key per account and ship.
 * Load and Save first turn a null account into the signed-in account id or "guest", and raise any
 * ship id below 1 to 1. Load reads the per-ship key. For ship 1 only, it also falls back to an
 * older account-wide key. A missing, empty, unparsable or zero-length layout is replaced by
 * defaults built from the ship's DNA. Save writes the list through a wrapper object and flushes at
 * once, and Clear is a Save of an empty list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Auth;

namespace VelteDor.Client.UI
{
    [Serializable]
    public class AccountShipLayoutSave
    {
        public int nextShipId = 10001;
        public ClientShipLayout[] ships = System.Array.Empty<ClientShipLayout>();
    }

    [Serializable]
    public class ActionBarSlotAssignment
    {
        public int barSlot;
        public string moduleName = string.Empty;
        /// <summary>
        /// Module slot indices as text. JoinSlots and ParseSlots convert to and from this form, and
        /// BuildDefaultAssignments writes a single DnaModuleIndex here.
        /// </summary>
        public string slotKeys = string.Empty;
    }

    [Serializable]
    public class ActionBarLayoutSaveWrapper
    {
        /// <summary>
        /// JsonUtility cannot take a bare list as its root, so the list travels inside this object.
        /// </summary>
        public List<ActionBarSlotAssignment> slots = new List<ActionBarSlotAssignment>();
    }

    /// <summary>
    /// Saves action bar assignments in PlayerPrefs, scoped per account and ship.
    /// </summary>
    public static class ActionBarLayoutStorage
    {
        public const int SlotCount = 10;
        private const string KeyPrefix = "bradazo_actionbar_";

        /// <summary>
        /// An empty or null account id falls back to "guest", so every signed-out player on this
        /// device shares one set of keys.
        /// </summary>
        public static string ResolveAccountKey()
        {
            if (!string.IsNullOrEmpty(TokenStorage.AccountId))
            {
                return TokenStorage.AccountId;
            }

            return "guest";
        }

        private static string BuildPrefKey(string accountId, int shipSlotId)
        {
            // Ship ids below 1 are clamped to 1, giving keys like "bradazo_actionbar_guest_ship1"
            // for an id of 0.
            return KeyPrefix + accountId + "_ship" + Mathf.Max(1, shipSlotId);
        }

        /// <summary>
        /// This key has no ship suffix. Load reads it for ship 1 only, and nothing here writes it.
        /// </summary>
        private static string LegacyPrefKey(string accountId)
        {
            return KeyPrefix + accountId;
        }

        public static List<ActionBarSlotAssignment> Load(string accountId, int shipSlotId, string shipDna = null)
        {
            if (accountId == null)
            {
                accountId = ResolveAccountKey();
            }

            // The clamp is done before building the key, so the legacy check and the warning
            // message use the same id as the key.
            shipSlotId = Mathf.Max(1, shipSlotId);
            string key = BuildPrefKey(accountId, shipSlotId);
            bool hasKey = PlayerPrefs.HasKey(key);
            string json = hasKey ? PlayerPrefs.GetString(key, string.Empty) : string.Empty;
            // The legacy key is consulted only when ship 1 has no key of its own. Other ship ids
            // go straight to defaults.
            if (!hasKey && shipSlotId == 1)
            {
                string legacyKey = LegacyPrefKey(accountId);
                if (PlayerPrefs.HasKey(legacyKey))
                {
                    json = PlayerPrefs.GetString(legacyKey, string.Empty);
                    // A present but empty legacy value counts as no save.
                    hasKey = !string.IsNullOrEmpty(json);
                }
            }

            if (!hasKey || string.IsNullOrEmpty(json))
            {
                return BuildDefaultAssignments(shipDna);
            }

            try
            {
                ActionBarLayoutSaveWrapper wrapper = JsonUtility.FromJson<ActionBarLayoutSaveWrapper>(json);
                List<ActionBarSlotAssignment> loaded = wrapper?.slots ?? new List<ActionBarSlotAssignment>();
                // An empty saved list, which is what Clear writes, also yields defaults. So a
                // cleared bar comes back with defaults on the next Load.
                return loaded.Count > 0 ? loaded : BuildDefaultAssignments(shipDna);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ActionBarLayoutStorage] Failed to load ship {shipSlotId} for {accountId}: {ex.Message}");
                return BuildDefaultAssignments(shipDna);
            }
        }

        /// <summary>
        /// Produces at most two entries: the first miner at bar slot 0 and the first blaster at bar
        /// slot 1. Each is skipped if absent or if it has no definition name. For example, a miner
        /// at DNA module index 5 becomes barSlot 0 with slotKeys "5".
        /// </summary>
        public static List<ActionBarSlotAssignment> BuildDefaultAssignments(string shipDna)
        {
            var assignments = new List<ActionBarSlotAssignment>();

            if (string.IsNullOrEmpty(shipDna))
            {
                // A built-in ship DNA is used when the caller passes none, so defaults can still
                // be derived.
                shipDna = "~s:S|Shuttle One,0,0,0,0,0,0|Phoenix Wing,-1.5,-0.4,-1.23,1,-15,0|Phoenix Wing,1.5,-0.4,-1.21,1,15,-180|Basic Engine,0,0,-1,0,0,0|Basic Blaster,0,-0.5583064,1.567213,0,0,180|Basic Miner,0,0.6039768,-0.261411,0,0,0|Basic Heat Control Unit,0,0,0,0,0,0|Basic Energy Reactor,0,0,0,0,0,0";
            }

            List<Gameplay.ActiveSkillEntry> entries = Gameplay.ShipActiveSkills.CollectEntriesFromDna(shipDna);

            if (Gameplay.ShipActiveSkills.TryFindFirstMiner(entries, out Gameplay.ActiveSkillEntry miner)
                && miner.Definition != null && !string.IsNullOrEmpty(miner.Definition.Name))
            {
                assignments.Add(new ActionBarSlotAssignment
                {
                    barSlot = 0,
                    moduleName = miner.Definition.Name,
                    slotKeys = miner.DnaModuleIndex.ToString()
                });
            }

            if (Gameplay.ShipActiveSkills.TryFindFirstBlaster(entries, out Gameplay.ActiveSkillEntry blaster)
                && blaster.Definition != null && !string.IsNullOrEmpty(blaster.Definition.Name))
            {
                assignments.Add(new ActionBarSlotAssignment
                {
                    barSlot = 1,
                    moduleName = blaster.Definition.Name,
                    slotKeys = blaster.DnaModuleIndex.ToString()
                });
            }

            return assignments;
        }

        public static void Save(string accountId, int shipSlotId, IReadOnlyList<ActionBarSlotAssignment> slots)
        {
            if (accountId == null)
            {
                accountId = ResolveAccountKey();
            }

            shipSlotId = Mathf.Max(1, shipSlotId);
            // A null list is saved as an empty one, which Load later treats as "use defaults".
            var wrapper = new ActionBarLayoutSaveWrapper
            {
                slots = slots != null
                    ? new List<ActionBarSlotAssignment>(slots)
                    : new List<ActionBarSlotAssignment>()
            };

            PlayerPrefs.SetString(BuildPrefKey(accountId, shipSlotId), JsonUtility.ToJson(wrapper));
            // Flushing here means the layout is persisted even if the game exits before Unity's
            // normal save.
            PlayerPrefs.Save();
        }

        public static void Clear(string accountId, int shipSlotId)
        {
            if (accountId == null)
            {
                accountId = ResolveAccountKey();
            }

            Save(accountId, shipSlotId, new List<ActionBarSlotAssignment>());
        }

        public static string JoinSlots(IReadOnlyList<byte> slots)
        {
            return ToolboxLayoutStorage.JoinSlots(slots);
        }

        public static List<byte> ParseSlots(string slotKeys)
        {
            return ToolboxLayoutStorage.ParseSlots(slotKeys);
        }
    }
}

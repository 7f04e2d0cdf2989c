using System;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Auth;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Saves the toolbox's floating module icons in PlayerPrefs, per account. Also owns the
    /// slot-index string format shared by the action bar and blaster ammo layouts.
    /// </summary>
    public static class ToolboxLayoutStorage
    {
        private const string KeyPrefix = "bradazo_toolbox_layout_";
        private const char SlotSeparator = ',';

        /// <summary>JsonUtility cannot serialize a bare list at the top level.</summary>
        [Serializable]
        private class SaveWrapper
        {
            public List<ToolboxModuleLayoutEntry> modules = new List<ToolboxModuleLayoutEntry>();
        }

        /// <summary>
        /// An empty account id falls back to "guest", so signed-out play shares one layout.
        /// </summary>
        public static string ResolveAccountKey()
        {
            if (!string.IsNullOrEmpty(TokenStorage.AccountId))
                return TokenStorage.AccountId;
            return "guest";
        }

        /// <summary>Slot indices joined as "3,7,12"; null or empty gives an empty string.</summary>
        public static string JoinSlots(IReadOnlyList<byte> slots)
        {
            if (slots == null || slots.Count == 0)
                return string.Empty;

            var parts = new string[slots.Count];
            for (int i = 0; i < slots.Count; i++)
                parts[i] = slots[i].ToString();
            return string.Join(SlotSeparator.ToString(), parts);
        }

        /// <summary>Inverse of <see cref="JoinSlots"/>; parts that are not a byte are skipped.</summary>
        public static List<byte> ParseSlots(string slotKeys)
        {
            var result = new List<byte>();
            if (string.IsNullOrEmpty(slotKeys))
                return result;

            foreach (string part in slotKeys.Split(SlotSeparator))
            {
                if (byte.TryParse(part.Trim(), out byte slot))
                    result.Add(slot);
            }

            return result;
        }

        /// <summary>Returns an empty list when nothing (or nothing readable) is saved.</summary>
        public static List<ToolboxModuleLayoutEntry> Load(string accountKey)
        {
            accountKey = string.IsNullOrEmpty(accountKey) ? ResolveAccountKey() : accountKey;
            string json = PlayerPrefs.GetString(KeyPrefix + accountKey, string.Empty);
            if (string.IsNullOrEmpty(json))
                return new List<ToolboxModuleLayoutEntry>();

            try
            {
                SaveWrapper wrapper = JsonUtility.FromJson<SaveWrapper>(json);
                return wrapper?.modules ?? new List<ToolboxModuleLayoutEntry>();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ToolboxLayoutStorage] Failed to load for {accountKey}: {ex.Message}");
                return new List<ToolboxModuleLayoutEntry>();
            }
        }

        public static void Save(string accountKey, List<ToolboxModuleLayoutEntry> layout)
        {
            accountKey = string.IsNullOrEmpty(accountKey) ? ResolveAccountKey() : accountKey;
            var wrapper = new SaveWrapper
            {
                modules = layout ?? new List<ToolboxModuleLayoutEntry>()
            };
            PlayerPrefs.SetString(KeyPrefix + accountKey, JsonUtility.ToJson(wrapper));
            PlayerPrefs.Save();
        }

        /// <summary>Deletes the account's layout; the next Load returns an empty list.</summary>
        public static void Clear(string accountKey)
        {
            accountKey = string.IsNullOrEmpty(accountKey) ? ResolveAccountKey() : accountKey;
            PlayerPrefs.DeleteKey(KeyPrefix + accountKey);
            PlayerPrefs.Save();
        }
    }
}

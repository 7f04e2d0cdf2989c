/*
 * Keeps, per account, which ammo definition id is loaded for a module's slot layout, stored as one
 * JSON list in PlayerPrefs. Save reads the account's whole list, drops entries matching the module
 * name and slot key, appends a fresh entry when the id is positive, then writes the list back.
 * Load scans the same list for the first match. When no account id is passed, both resolve one
 * through ResolveAccountKey.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.Auth;

namespace VelteDor.Client.UI;

/// <summary>
/// One saved record, serializable so JsonUtility can write it inside the account's list.
/// </summary>
[Serializable]
public class BlasterAmmoLayoutEntry
{
    public string moduleName = string.Empty;
    public string slotKeys = string.Empty;
    public int loadedAmmoDefinitionId;
}

/// <summary>Persists loaded blaster ammo per module slot layout (PlayerPrefs, per account).</summary>
public static class BlasterAmmoStorage
{
    private const string KeyPrefix = "bradazo_blaster_ammo_";

    /// <summary>
    /// Every signed-out session shares the single "guest" key, so their saved ammo choices overlap.
    /// </summary>
    public static string ResolveAccountKey()
    {
        if (!string.IsNullOrEmpty(TokenStorage.AccountId))
            return TokenStorage.AccountId;
        return "guest";
    }

    /// <summary>
    /// Returns 0 when the module name is empty or no stored entry matches.
    /// </summary>
    public static int Load(string moduleName, IReadOnlyList<byte> slotIndices, string? accountId = null)
    {
        if (string.IsNullOrEmpty(moduleName))
            return 0;

        string key = BuildEntryKey(moduleName, slotIndices);
        foreach (BlasterAmmoLayoutEntry entry in LoadAll(accountId))
        {
            if (string.Equals(entry.moduleName, moduleName, StringComparison.Ordinal)
                && string.Equals(entry.slotKeys, key, StringComparison.Ordinal))
            {
                return entry.loadedAmmoDefinitionId;
            }
        }

        return 0;
    }

    public static void Save(string moduleName, IReadOnlyList<byte> slotIndices, int loadedAmmoDefinitionId,
        string? accountId = null)
    {
        if (string.IsNullOrEmpty(moduleName))
            return;

        accountId ??= ResolveAccountKey();
        string key = BuildEntryKey(moduleName, slotIndices);
        BlasterAmmoSaveWrapper wrapper = LoadWrapper(accountId);

        // Walks backwards so RemoveAt does not shift entries still to be visited, and removes
        // every duplicate, not just the first.
        for (int i = wrapper.entries.Count - 1; i >= 0; i--)
        {
            BlasterAmmoLayoutEntry entry = wrapper.entries[i];
            if (string.Equals(entry.moduleName, moduleName, StringComparison.Ordinal)
                && string.Equals(entry.slotKeys, key, StringComparison.Ordinal))
            {
                wrapper.entries.RemoveAt(i);
            }
        }

        // A zero or negative id clears the slot layout instead of storing it.
        if (loadedAmmoDefinitionId > 0)
        {
            wrapper.entries.Add(new BlasterAmmoLayoutEntry
            {
                moduleName = moduleName,
                slotKeys = key,
                loadedAmmoDefinitionId = loadedAmmoDefinitionId
            });
        }

        // The whole list is rewritten under one key per account on each save.
        PlayerPrefs.SetString(KeyPrefix + accountId, JsonUtility.ToJson(wrapper));
        PlayerPrefs.Save();
    }

    private static List<BlasterAmmoLayoutEntry> LoadAll(string? accountId = null)
    {
        return LoadWrapper(accountId).entries ?? new List<BlasterAmmoLayoutEntry>();
    }

    private static BlasterAmmoSaveWrapper LoadWrapper(string? accountId = null)
    {
        accountId ??= ResolveAccountKey();
        string json = PlayerPrefs.GetString(KeyPrefix + accountId, string.Empty);
        if (string.IsNullOrEmpty(json))
            return new BlasterAmmoSaveWrapper();

        try
        {
            return JsonUtility.FromJson<BlasterAmmoSaveWrapper>(json) ?? new BlasterAmmoSaveWrapper();
        }
        catch (Exception ex)
        {
            // A parse failure yields an empty list, so a later Save overwrites the stored string
            // with only its own entry.
            Debug.LogWarning($"[BlasterAmmoStorage] Failed to load for {accountId}: {ex.Message}");
            return new BlasterAmmoSaveWrapper();
        }
    }

    /// <summary>
    /// The key is built from the slot indices alone; the module name is matched as a separate
    /// field.
    /// </summary>
    private static string BuildEntryKey(string moduleName, IReadOnlyList<byte> slotIndices)
    {
        return ToolboxLayoutStorage.JoinSlots(slotIndices);
    }
}

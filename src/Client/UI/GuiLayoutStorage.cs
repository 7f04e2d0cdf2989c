/*
 * Stores the radar layout for each account as one JSON string in PlayerPrefs. The key joins a
 * fixed prefix with the account id, or with "guest" when there is no id. Loading returns a
 * default-valued layout when nothing is stored or parsing throws, so every path gives the caller
 * an object.
 */
using VelteDor.Client.Auth;
using UnityEngine;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Marked Serializable so JsonUtility can write and read its public fields.
    /// </summary>
    [System.Serializable]
    public class RadarLayoutData
    {
        public float offsetX;
        public float offsetY;
        public float gridOffsetX;
        public float gridOffsetY;
        public float combatOffsetX;
        public float combatOffsetY;
        public bool combatOffsetSet;
        public bool isExpanded;
    }

    public static class GuiLayoutStorage
    {
        const string RadarKeyPrefix = "bradazo_radar_layout_";

        public static string ResolveAccountKey()
        {
            if (!string.IsNullOrEmpty(TokenStorage.AccountId))
                return TokenStorage.AccountId;
            return "guest";
        }

        public static RadarLayoutData LoadRadar(string accountId = null)
        {
            accountId ??= ResolveAccountKey();
            string json = PlayerPrefs.GetString(RadarKeyPrefix + accountId, string.Empty);
            if (string.IsNullOrEmpty(json))
                return new RadarLayoutData();

            // A malformed entry is logged and replaced by defaults instead of being thrown to the
            // caller. The bad entry stays stored until a save or ClearRadar replaces it.
            try { return JsonUtility.FromJson<RadarLayoutData>(json) ?? new RadarLayoutData(); }
            catch (System.Exception e)
            {
                Debug.LogWarning("[GuiLayoutStorage] Failed to load radar layout for " + accountId + ": " + e.Message);
                return new RadarLayoutData();
            }
        }

        public static void SaveRadarLayout(RadarLayoutData data, string accountId = null)
        {
            accountId ??= ResolveAccountKey();
            data ??= new RadarLayoutData();
            PlayerPrefs.SetString(RadarKeyPrefix + accountId, JsonUtility.ToJson(data));
            PlayerPrefs.Save();
        }

        public static void SaveRadar(Vector2 offset, bool isExpanded, string accountId = null)
        {
            // This reads, changes and writes back the stored layout, so the combat offset fields
            // keep their stored values. The one offset passed in is written to both the offset
            // pair and the grid offset pair.
            var data = LoadRadar(accountId);
            data.offsetX = offset.x;
            data.offsetY = offset.y;
            data.gridOffsetX = offset.x;
            data.gridOffsetY = offset.y;
            data.isExpanded = isExpanded;
            SaveRadarLayout(data, accountId);
        }

        public static void ClearRadar(string accountId = null)
        {
            accountId ??= ResolveAccountKey();
            // After the key is deleted, LoadRadar returns a default layout for this account.
            PlayerPrefs.DeleteKey(RadarKeyPrefix + accountId);
            PlayerPrefs.Save();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// Tiny local history of servers this player has connected to.
    /// Kept on the device (PlayerPrefs), nothing is sent anywhere.
    /// Two lists: recently played, and servers the player pinned as favourites.
    /// </summary>
    public static class ServerBookmarks
    {
        /// <summary>
        /// JsonUtility cannot serialize a bare list at the top level, so both lists are stored
        /// inside this wrapper's public Items field.
        /// </summary>
        [Serializable]
        private class ServerList
        {
            public List<RememberedServer> Items = new();
        }

        private const string RecentKey = "BradaZo.Servers.Recent";
        private const string SavedKey = "BradaZo.Servers.Saved";
        /// <summary>
        /// Only MarkPlayed enforces this cap, so GetRecent can return more rows if older data held
        /// more.
        /// </summary>
        public const int MaxRecent = 20;

        public static List<RememberedServer> GetRecent()
        {
            List<RememberedServer> raw = Load(RecentKey);
            List<RememberedServer> items = Collapse(raw);
            // The collapsed list is written back only when rows were merged, so a plain read never
            // writes to PlayerPrefs.
            if (items.Count != raw.Count) Save(RecentKey, items); // drop duplicate rows
            return items.OrderByDescending(s => s.LastPlayedUtcTicks).ToList();
        }

        /// <summary>
        /// Merges rows the same server saved under different URL shapes (e.g. "host:7780" and "http://host:7780")
        /// into one row, keeping the newest row and filling its empty fields from older ones.
        /// </summary>
        private static List<RememberedServer> Collapse(List<RememberedServer> items)
        {
            List<RememberedServer> result = new();
            // Rows are visited newest first, so the first row kept for a server is its newest, and
            // older duplicates only fill its blank fields.
            foreach (RememberedServer item in items.OrderByDescending(s => s.LastPlayedUtcTicks))
            {
                RememberedServer existing = result.FirstOrDefault(k => IsSameServer(k, item));
                if (existing == null)
                {
                    result.Add(item);
                    continue;
                }

                if (string.IsNullOrEmpty(existing.Url)) existing.Url = item.Url;
                if (string.IsNullOrEmpty(existing.Code)) existing.Code = item.Code;
                if (string.IsNullOrEmpty(existing.Name)) existing.Name = item.Name;
                if (existing.Tags == null || existing.Tags.Length == 0) existing.Tags = item.Tags;
            }

            return result;
        }

        public static List<RememberedServer> GetSaved()
        {
            return Load(SavedKey).OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static bool IsSaved(string code)
        {
            string key = Normalize(code);
            // The length check stops a blank code from matching saved rows whose code also
            // normalizes to empty.
            return key.Length > 0 && Load(SavedKey).Any(s => Normalize(s.Code) == key);
        }

        /// <summary>Records a connection.</summary>
        public static void MarkPlayed(string code, string name, string[] tags, string url = null)
        {
            string key = Normalize(code);
            string urlKey = NormalizeUrl(url);
            // A call with neither a usable code nor a URL records nothing.
            if (key.Length == 0 && urlKey.Length == 0) return;

            // Collapsing first leaves at most one row per server, so the lookup below finds the
            // only match.
            List<RememberedServer> items = Collapse(Load(RecentKey));
            RememberedServer probe = new RememberedServer { Code = code, Url = url };
            RememberedServer existing = items.FirstOrDefault(s => IsSameServer(s, probe));
            if (existing == null)
            {
                existing = new RememberedServer { Code = code, Url = url };
                items.Add(existing);
            }

            // Empty arguments keep the stored values. Tags differ: only null keeps the old tags,
            // and an empty array replaces them.
            existing.Name = string.IsNullOrEmpty(name) ? existing.Name : name;
            existing.Tags = tags ?? existing.Tags;
            if (!string.IsNullOrEmpty(code)) existing.Code = code;
            if (!string.IsNullOrEmpty(url)) existing.Url = url;
            existing.LastPlayedUtcTicks = DateTime.UtcNow.Ticks;

            // The row just marked has the current time, so it always survives when the list is
            // trimmed to the 20 newest rows.
            if (items.Count > MaxRecent)
                items = items.OrderByDescending(s => s.LastPlayedUtcTicks).Take(MaxRecent).ToList();

            Save(RecentKey, items);

            // Favourites are keyed by code, so a connection made by URL alone never updates them.
            if (key.Length == 0) return;

            List<RememberedServer> saved = Load(SavedKey);
            RememberedServer favourite = saved.FirstOrDefault(s => Normalize(s.Code) == key);
            if (favourite != null)
            {
                favourite.Name = existing.Name;
                favourite.Tags = existing.Tags;
                favourite.LastPlayedUtcTicks = existing.LastPlayedUtcTicks;
                Save(SavedKey, saved);
            }
        }

        public static bool ToggleSaved(string code, string name, string[] tags)
        {
            string key = Normalize(code);
            // Returns true only when a favourite was added. Removal and a blank code both return
            // false.
            if (key.Length == 0) return false;

            List<RememberedServer> saved = Load(SavedKey);
            RememberedServer existing = saved.FirstOrDefault(s => Normalize(s.Code) == key);
            if (existing != null)
            {
                saved.Remove(existing);
                Save(SavedKey, saved);
                return false;
            }

            // The recent list is searched by code without collapsing, so the first matching row
            // supplies the time. A server with no history gets 0, and no URL is stored on
            // favourites.
            RememberedServer history = Load(RecentKey).FirstOrDefault(s => Normalize(s.Code) == key);
            saved.Add(new RememberedServer
            {
                Code = code,
                Name = name,
                Tags = tags,
                LastPlayedUtcTicks = history != null ? history.LastPlayedUtcTicks : 0
            });
            Save(SavedKey, saved);
            return true;
        }

        private static string Normalize(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return string.Empty;
            // Keeps only letters and digits and upper-cases them. For example "nova-abc123"
            // becomes "NOVAABC123", length 10, so the leading "NOVA" is cut, leaving "ABC123". A
            // result of six characters or fewer keeps the prefix.
            string stripped = new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (stripped.Length > 6 && stripped.StartsWith("NOVA", StringComparison.Ordinal))
                stripped = stripped.Substring(4);
            return stripped;
        }

        private static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            string normalized = url.Trim().ToLowerInvariant();
            int scheme = normalized.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) normalized = normalized.Substring(scheme + 3);
            int slash = normalized.IndexOf('/');
            if (slash >= 0) normalized = normalized.Substring(0, slash);
            return normalized;
        }

        private static bool IsSameServer(RememberedServer a, RememberedServer b)
        {
            string codeA = Normalize(a.Code);
            string codeB = Normalize(b.Code);
            // The code is tried first, and a match on it is enough. Two empty values never count
            // as equal.
            if (codeA.Length > 0 && codeA == codeB) return true;

            string urlA = NormalizeUrl(a.Url);
            string urlB = NormalizeUrl(b.Url);
            return urlA.Length > 0 && urlA == urlB;
        }

        private static List<RememberedServer> Load(string key)
        {
            try
            {
                string json = PlayerPrefs.GetString(key, string.Empty);
                // A missing key, an empty string, a null parse or a read error all yield a fresh
                // empty list, so callers can add to it.
                if (string.IsNullOrEmpty(json)) return new List<RememberedServer>();
                ServerList list = JsonUtility.FromJson<ServerList>(json);
                return list?.Items ?? new List<RememberedServer>();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ServerBookmarks] Could not read '{key}': {e.Message}");
                return new List<RememberedServer>();
            }
        }

        private static void Save(string key, List<RememberedServer> items)
        {
            try
            {
                PlayerPrefs.SetString(key, JsonUtility.ToJson(new ServerList { Items = items }));
                // Writes PlayerPrefs to storage right away. A failure is only logged, so the
                // caller never learns that the data was not kept.
                PlayerPrefs.Save();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ServerBookmarks] Could not save '{key}': {e.Message}");
            }
        }
    }
}

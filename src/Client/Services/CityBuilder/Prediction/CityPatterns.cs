using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.Services.CityBuilder.Prediction
{
    /// <summary>Per-block metadata entry of CityPatterns.json.</summary>
    [Serializable]
    public class CityBlockMetaDto
    {
        /// <summary>
        /// JsonUtility binds these fields to JSON keys by name. A renamed field silently keeps its
        /// default.
        /// </summary>
        public string name;
        public string category;
        /// <summary>
        /// Cast straight to CityBuildRole, so the numbers in the file must follow the enum's order.
        /// </summary>
        public int role;
        public Vector3 footprint;
        public Vector3 pivotToCenter;
    }

    [Serializable]
    public class CityNeighborDto
    {
        public string neighbor;
        public int neighborRole;
        public int count;
        public Vector3 relPos;
        public Vector3 relEuler;
    }

    /// <summary>
    /// One adjacency group. <c>anchor</c> is a prefab NAME for specific-anchor groups, or a "@RoleName"
    /// key for role-wide groups (any block with that role).
    /// </summary>
    [Serializable]
    public class CityAdjacencyDto
    {
        public string anchor;
        public List<CityNeighborDto> neighbors = new List<CityNeighborDto>();
    }

    [Serializable]
    public class CityBlockHintDto
    {
        public string name;
        public string tag;
    }

    [Serializable]
    public class CityPatternsDto
    {
        public string sourceScene;
        public int sampleBlockCount;
        public List<CityBlockMetaDto> blocks = new List<CityBlockMetaDto>();
        public List<CityAdjacencyDto> adjacency = new List<CityAdjacencyDto>();
        public List<CityBlockHintDto> hints = new List<CityBlockHintDto>();
    }

    /// <summary>
    /// Read-time access to a CityPatterns.json. Loads lazily from
    /// <c>Resources/CityBuilder/CityPatterns.json</c>, caches a per-name lookup, and degrades to
    /// "no pattern data" (Unknown role, empty neighbor list) if the asset is missing — never a hard
    /// failure; the suggester then falls back to role rules.
    /// </summary>
    public static class CityPatterns
    {
        public const string ResourcePath = "CityBuilder/CityPatterns";
        public const string RolePrefix = "@";

        private static bool _loaded;
        private static CityPatternsDto _data;
        private static readonly Dictionary<string, CityBlockMetaDto> _metaByName = new Dictionary<string, CityBlockMetaDto>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, CityAdjacencyDto> _adjByKey = new Dictionary<string, CityAdjacencyDto>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _hintByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// False before the first lookup, since this does not trigger loading. It also stays false
        /// after a missing or unparsable asset.
        /// </summary>
        public static bool IsLoaded => _loaded && _data != null;

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before loading, so a missing or broken asset is tried and logged only once until
            // Invalidate.
            _loaded = true;

            var asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null)
            {
                Debug.LogWarning($"[CityPatterns] No pattern asset at Resources/{ResourcePath}. Run Tools/NORROTEC/Mine City Patterns. Suggester will use role rules only.");
                return;
            }

            // If parsing fails, _data stays null and every lookup falls back to Unknown, null or
            // empty.
            try { _data = JsonUtility.FromJson<CityPatternsDto>(asset.text); }
            catch (Exception ex)
            {
                Debug.LogError($"[CityPatterns] Failed to parse pattern asset: {ex.Message}");
                return;
            }
            if (_data == null) return;

            // Duplicate names or anchors keep the last entry. Entries with no name are dropped.
            foreach (var m in _data.blocks)
                if (m != null && !string.IsNullOrEmpty(m.name)) _metaByName[m.name] = m;
            foreach (var a in _data.adjacency)
                if (a != null && !string.IsNullOrEmpty(a.anchor)) _adjByKey[a.anchor] = a;
            foreach (var h in _data.hints)
                if (h != null && !string.IsNullOrEmpty(h.name)) _hintByName[h.name] = h.tag;

            Debug.Log($"[CityPatterns] Loaded {_metaByName.Count} block metas, " +
                      $"{_adjByKey.Count} adjacency groups from sample of {_data.sampleBlockCount}.");
        }

        public static CityBlockMetaDto Meta(string prefabName)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(prefabName)) return null;
            _metaByName.TryGetValue(prefabName, out var m);
            return m;
        }

        public static CityBuildRole RoleOf(string prefabName)
        {
            var m = Meta(prefabName);
            return m == null ? CityBuildRole.Unknown : (CityBuildRole)m.role;
        }

        public static Vector3 Footprint(string prefabName)
        {
            var m = Meta(prefabName);
            // Unknown prefabs get a 1x1x1 footprint, not zero.
            return m == null ? Vector3.one : m.footprint;
        }

        /// <summary>Semantic tag for a prefab from the pattern data's hint list, or null.</summary>
        public static string Hint(string prefabName)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(prefabName)) return null;
            _hintByName.TryGetValue(prefabName, out var t);
            return t;
        }

        /// <summary>First prefab whose hint matches <paramref name="tag"/>, optionally constrained by
        /// role (Unknown means any role). Returns null when no prefab carries the tag.</summary>
        public static string FindByHint(string tag, CityBuildRole role)
        {
            EnsureLoaded();
            // "First" follows Dictionary enumeration order, not file order.
            foreach (var kvp in _hintByName)
            {
                if (!string.Equals(kvp.Value, tag, StringComparison.OrdinalIgnoreCase)) continue;
                if (role != CityBuildRole.Unknown && RoleOf(kvp.Key) != role) continue;
                return kvp.Key;
            }
            return null;
        }

        /// <summary>Specific-anchor neighbor group. Empty when the prefab never co-occurred or is not
        /// in the pattern data.</summary>
        public static IReadOnlyList<CityNeighborDto> NeighborsOf(string prefabName)
        {
            EnsureLoaded();
            if (!string.IsNullOrEmpty(prefabName) && _adjByKey.TryGetValue(prefabName, out var g))
                return g.neighbors;
            return Array.Empty<CityNeighborDto>();
        }

        public static IReadOnlyList<CityNeighborDto> NeighborsOfRole(CityBuildRole role)
        {
            EnsureLoaded();
            // An enum value with no name formats as its number, e.g. "@12", which normally finds
            // no group.
            if (_adjByKey.TryGetValue(RolePrefix + role, out var g)) return g.neighbors;
            return Array.Empty<CityNeighborDto>();
        }

        /// <summary>Walk every block meta.</summary>
        public static IEnumerable<CityBlockMetaDto> AllMeta()
        {
            EnsureLoaded();
            return _metaByName.Values;
        }

        /// <summary>Blow the cache so the next call re-fetches from Resources.</summary>
        public static void Invalidate()
        {
            // Clearing _loaded makes the next accessor reload from Resources and rebuild all three
            // lookups.
            _loaded = false;
            _data = null;
            _metaByName.Clear();
            _adjByKey.Clear();
            _hintByName.Clear();
        }
    }
}

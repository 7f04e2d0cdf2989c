/*
 * Keeps an editable list of key-to-SVG-path entries in a ScriptableObject asset and answers
 * lookups from a dictionary built lazily from that list. The dictionary is thrown away when
 * SetEntries replaces the list or the asset is enabled. It is rebuilt on the next
 * TryGetSvgResourcePath call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.UI.Icons
{
    /// <summary>
    /// Logical icon key → vendored Font Awesome SVG under Assets/Resources.
    /// Use Create → BradaZo → Font Awesome Icon Catalog to author optional overrides.
    /// </summary>
    [CreateAssetMenu(fileName = "FaIconCatalog", menuName = "BradaZo/Font Awesome Icon Catalog")]
    public class FaIconCatalog : ScriptableObject
    {
        [SerializeField] private List<FaIconEntry> entries = new List<FaIconEntry>();

        private Dictionary<string, string> _lookup;

        public IReadOnlyList<FaIconEntry> Entries => entries;

        public bool TryGetSvgResourcePath(string key, out string svgResourcePath)
        {
            svgResourcePath = string.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            EnsureLookup();
            return _lookup.TryGetValue(key.Trim(), out svgResourcePath);
        }

        public void SetEntries(IEnumerable<FaIconEntry> newEntries)
        {
            entries.Clear();
            if (newEntries != null)
            {
                entries.AddRange(newEntries);
            }
            _lookup = null;
        }

        private void EnsureLookup()
        {
            if (_lookup != null)
            {
                return;
            }

            // Keys are case-insensitive and both key and path are trimmed, so " UI.Store " finds
            // an entry keyed "ui.store". Entries with a blank key or path are skipped, and a later
            // duplicate key overwrites an earlier one.
            _lookup = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Key) || string.IsNullOrWhiteSpace(entry.SvgResourcePath))
                {
                    continue;
                }

                _lookup[entry.Key.Trim()] = entry.SvgResourcePath.Trim();
            }
        }

        private void OnEnable()
        {
            // Dropping the lookup here makes the next query rebuild it from the entries as they
            // were deserialized.
            _lookup = null;
        }
    }

    [System.Serializable]
    public class FaIconEntry
    {
        public string Key = string.Empty;
        public string SvgResourcePath = string.Empty;
    }
}

/*
 * Catalog entry for one item kind, sent with MessagePack under fixed integer keys, with its module
 * stats carried as a JSON string. The ModuleStats property parses that JSON on first read with
 * System.Text.Json and caches the object; setting ModuleStatsJson drops the cache so the next read
 * parses again. Members marked IgnoreMember are left out of the MessagePack form.
 */
using System;
using System.Text.Json;
using MessagePack;

namespace VelteDor.Shared.Items
{
    /// <summary>
    /// One item kind from the server's catalog. ModuleStats is parsed from ModuleStatsJson on first use.
    /// </summary>
    [MessagePackObject]
    public class ItemDefinition
    {
        /// <summary>
        /// Case-insensitive property names and numbers written as strings let loosely written stats
        /// JSON still parse.
        /// </summary>
        private static readonly JsonSerializerOptions StatsJsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
        };

        private string _moduleStatsJson;
        private ModuleStats _moduleStats;

        /// <summary>
        /// These key numbers fix the wire layout; renumbering or reusing one breaks reading data
        /// written with the old keys.
        /// </summary>
        [Key(0)] public int Id { get; set; }
        [Key(1)] public string Name { get; set; }
        [Key(2)] public string Description { get; set; }
        [Key(3)] public ItemType Type { get; set; }
        [Key(4)] public int MaxStack { get; set; }
        [Key(5)] public float BaseValue { get; set; }
        [Key(6)] public string IconPath { get; set; }
        [Key(7)] public bool IsCraftable { get; set; }
        [Key(8)] public float ResearchValue { get; set; }
        [Key(9)] public float CraftingTime { get; set; }
        [Key(10)] public string StorageId { get; set; }
        [Key(11)] public bool RequiresDNA { get; set; }

        [Key(12)]
        public string ModuleStatsJson
        {
            get => _moduleStatsJson;
            set
            {
                _moduleStatsJson = value;
                // Clearing the cache keeps ModuleStats matching the current JSON.
                _moduleStats = null;
            }
        }

        [Key(13)] public ItemSubtype[] Subtypes { get; set; } = Array.Empty<ItemSubtype>();

        /// <summary>Null when the definition has no (or unreadable) module stats JSON.</summary>
        [IgnoreMember]
        public ModuleStats ModuleStats
        {
            get
            {
                // Parsing is tried again on every read while the cache is null, so unreadable JSON
                // is parsed anew each time, and a JSON literal null also yields null.
                if (_moduleStats == null && !string.IsNullOrWhiteSpace(_moduleStatsJson))
                {
                    try
                    {
                        // Only JsonException is caught; any other exception from deserializing
                        // reaches the caller.
                        _moduleStats = JsonSerializer.Deserialize<ModuleStats>(_moduleStatsJson, StatsJsonOptions);
                    }
                    catch (JsonException)
                    {
                        _moduleStats = null;
                    }
                }
                return _moduleStats;
            }
        }

        /// <summary>The first subtype, or None.</summary>
        [IgnoreMember]
        public ItemSubtype Subtype => Subtypes != null && Subtypes.Length > 0 ? Subtypes[0] : ItemSubtype.None;

        /// <summary>Cubic metres one unit takes in a storage; 0 when the catalog does not say.</summary>
        [IgnoreMember] public float VolumePerUnit { get; set; }

        public bool HasSubtype(ItemSubtype subtype)
        {
            // The subtype is searched across the whole array, not just the first entry that
            // Subtype returns; a null array gives false.
            return Subtypes != null && Array.IndexOf(Subtypes, subtype) >= 0;
        }
    }
}

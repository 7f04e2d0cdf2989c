// Stand-in for the game's servers: the item definitions and sector contents read from data.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelteDor.Shared.Items;

namespace VelteDor.Stubs.GameServer
{
    public sealed class ItemUnits
    {
        public int Id { get; set; }
        public int Units { get; set; }
    }

    public sealed class ItemData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public int[] Subtypes { get; set; }
        public int MaxStack { get; set; }
        public float BaseValue { get; set; }
        public float Volume { get; set; }
        public bool Craftable { get; set; }
        public float ResearchValue { get; set; }
        public float CraftingTime { get; set; }
        public bool RequiresDna { get; set; }
        public JsonObject Stats { get; set; }
    }

    public sealed class StationData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public float[] Position { get; set; }
        public float Radius { get; set; }
        public List<string> Services { get; set; } = new List<string>();
    }

    public sealed class StoreData
    {
        public int Id { get; set; }
        public int Price { get; set; }
        public int Units { get; set; } = 1;
    }

    public sealed class RecipeData
    {
        public int Id { get; set; }
        public List<ItemUnits> Ingredients { get; set; } = new List<ItemUnits>();
    }

    public sealed class NpcData
    {
        public string TemplateId { get; set; }
        public string Name { get; set; }
        public string Dna { get; set; }
        public float[] Position { get; set; }
        public float Structure { get; set; }
        public float Shield { get; set; }
        public string DropTableId { get; set; }
        public string Faction { get; set; }
    }

    public sealed class StructureData
    {
        public string Prefab { get; set; }
        public float[] Position { get; set; }
        public float Structure { get; set; }
        public float Shield { get; set; }
        public float RespawnSeconds { get; set; }
    }

    public sealed class LootBoxData
    {
        public float[] Position { get; set; }
        public List<ItemUnits> Items { get; set; } = new List<ItemUnits>();
    }

    public sealed class DropEntryData
    {
        public int ItemId { get; set; }
        public float Chance { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
    }

    public sealed class DropTableData
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public int RollCount { get; set; } = 1;
        public List<DropEntryData> Entries { get; set; } = new List<DropEntryData>();
    }

    /// <summary>The whole data file; field names follow data.json (case-insensitive).</summary>
    public sealed class GameData
    {
        public int SectorId { get; set; } = 1;
        /// <summary>Seeds the asteroid field (the client generates the same field from it).</summary>
        public int SectorSeed { get; set; }
        public float[] SpawnPosition { get; set; } = new float[3];
        public float[] SpawnRotation { get; set; } = new float[] { 0, 0, 0, 1 };
        public string StarterDna { get; set; }
        public List<ItemUnits> StarterItems { get; set; } = new List<ItemUnits>();
        public float ShipCargoCapacity { get; set; } = 50;
        public float StationStorageCapacity { get; set; } = 500;
        public int StoragePrice { get; set; } = 50;
        public List<ItemData> Items { get; set; } = new List<ItemData>();
        public List<StationData> Stations { get; set; } = new List<StationData>();
        public List<StoreData> Store { get; set; } = new List<StoreData>();
        public int RepairPrice { get; set; } = 1;
        public List<RecipeData> Recipes { get; set; } = new List<RecipeData>();
        public List<int> StartUnlocked { get; set; } = new List<int>();
        public List<NpcData> Npcs { get; set; } = new List<NpcData>();
        public List<StructureData> Structures { get; set; } = new List<StructureData>();
        public List<LootBoxData> LootBoxes { get; set; } = new List<LootBoxData>();
        public List<DropTableData> DropTables { get; set; } = new List<DropTableData>();
        /// <summary>Seconds a depleted field asteroid stays gone.</summary>
        public float AsteroidRespawnSeconds { get; set; } = VelteDor.Shared.Gameplay.HarvestConstants.AsteroidRespawnSeconds;
        /// <summary>Seconds between dynamic asteroids drifting in near a pilot (0: never), and how long each stays.</summary>
        public float DynamicAsteroidIntervalSeconds { get; set; } = 90;
        public float DynamicAsteroidLifetimeSeconds { get; set; } = 120;

        /// <summary>The item definitions as the client's ItemDatabase takes them.</summary>
        public List<ItemDefinition> Definitions { get; private set; } = new List<ItemDefinition>();
        private Dictionary<int, ItemDefinition> _byId = new Dictionary<int, ItemDefinition>();
        private Dictionary<string, ItemDefinition> _byName = new Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<int, float> _volume = new Dictionary<int, float>();

        public static GameData Load(string path)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            var data = JsonSerializer.Deserialize<GameData>(File.ReadAllText(path), options);
            data.Index();
            data.LoadRecipes(Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "craft_recipes.json"));
            return data;
        }

        private void Index()
        {
            foreach (var item in Items)
            {
                Enum.TryParse(item.Type ?? "Resource", true, out ItemType type);
                var def = new ItemDefinition
                {
                    Id = item.Id,
                    Name = item.Name,
                    Description = item.Description ?? string.Empty,
                    Type = type,
                    MaxStack = item.MaxStack <= 0 ? 1 : item.MaxStack,
                    BaseValue = item.BaseValue,
                    IconPath = "Icons/Items/" + (item.Name ?? "").Replace(' ', '_'),
                    IsCraftable = item.Craftable,
                    ResearchValue = item.ResearchValue,
                    CraftingTime = item.CraftingTime,
                    StorageId = string.Empty,
                    RequiresDNA = item.RequiresDna,
                    ModuleStatsJson = item.Stats?.ToJsonString() ?? string.Empty,
                    Subtypes = (item.Subtypes ?? Array.Empty<int>()).Select(s => (ItemSubtype)s).ToArray(),
                    VolumePerUnit = item.Volume,
                };
                Definitions.Add(def);
                _byId[def.Id] = def;
                if (!string.IsNullOrEmpty(def.Name)) _byName[def.Name] = def;
                _volume[def.Id] = item.Volume;
            }
        }

        /// <summary>The recipes come from the client's recipe file (CraftRecipeCatalog's format); materials name an item by id or by name.</summary>
        private void LoadRecipes(string path)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            var file = JsonSerializer.Deserialize<VelteDor.Shared.Crafting.CraftRecipesFileDto>(File.ReadAllText(path), options);
            Recipes = file.Recipes.Select(r => new RecipeData
            {
                Id = r.ModuleDefinitionId,
                Ingredients = r.Materials.Select(m => new ItemUnits { Id = m.DefinitionId > 0 ? m.DefinitionId : ItemByName(m.ItemName)?.Id ?? 0, Units = m.Quantity }).ToList(),
            }).ToList();
        }

        public ItemDefinition Item(int id) => _byId.TryGetValue(id, out var d) ? d : null;
        public ItemDefinition ItemByName(string name) => name != null && _byName.TryGetValue(name.Trim(), out var d) ? d : null;
        public float VolumeOf(int id) => _volume.TryGetValue(id, out var v) ? v : 0f;
        public StationData Station(string id) => Stations.FirstOrDefault(s => s.Id == id) ?? (string.IsNullOrEmpty(id) ? Stations.FirstOrDefault() : null);

        public static string DefaultPath()
        {
            string beside = Path.Combine(AppContext.BaseDirectory, "data.json");
            return beside;
        }
    }
}

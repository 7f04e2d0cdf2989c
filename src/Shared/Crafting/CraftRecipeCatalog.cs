/*
 * Holds module fabrication recipes as lists of material definition ids and quantities, keyed by
 * module definition id and filled from a JSON document. LoadFromFile reads the file and hands its
 * text to LoadFromJson. LoadFromJson clears all state, parses the text, and converts each entry
 * into materials. A material given by name that cannot yet be matched against ItemDatabase is
 * parked in a pending list. ResolvePendingNameMaterials attaches those materials to their recipes
 * once the database is initialized. GetMaterials and HasRecipe read the resulting dictionary;
 * every load replaces it completely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Crafting
{
    /// <summary>
    /// JSON-backed catalog of Trade Station module fabrication recipes.
    /// Keyed by module <see cref="VelteDor.Shared.Items.ItemDefinition.Id"/>.
    /// </summary>
    public static class CraftRecipeCatalog
    {
        /// <summary>
        /// Maps a module definition id to its materials. GetMaterials hands out these same list
        /// instances, typed as read-only.
        /// </summary>
        private static readonly Dictionary<int, List<CraftRecipeMaterial>> RecipesByModuleId = new();
        /// <summary>
        /// Name-based materials whose item could not be found while loading, because ItemDatabase
        /// was not initialized or had no match. Each one keeps its module id so the material can be
        /// appended to that module's recipe later.
        /// </summary>
        private static readonly List<PendingNameMaterial> PendingNameMaterials = new();
        /// <summary>
        /// Lenient parsing: property names match in any case, JSON comments are skipped and
        /// trailing commas are accepted.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Set only after the JSON parses, even when it holds no recipes; Clear and a parse failure
        /// leave it false.
        /// </summary>
        public static bool IsLoaded { get; private set; }
        public static int RecipeCount => RecipesByModuleId.Count;

        public static void LoadFromFile(string path)
        {
            // A missing or blank path empties the catalog and leaves it unloaded instead of
            // keeping recipes from an earlier load.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                Console.WriteLine($"[CraftRecipeCatalog] Recipe file not found: {path ?? "(null)"}");
                Clear();
                return;
            }

            LoadFromJson(File.ReadAllText(path));
            Console.WriteLine($"[CraftRecipeCatalog] Loaded {RecipeCount} recipe(s) from {path}");
        }

        public static void LoadFromJson(string json)
        {
            // Each load starts from empty state, so an empty string leaves the catalog cleared and
            // IsLoaded false.
            Clear();
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            CraftRecipesFileDto file;
            try
            {
                file = ParseRecipesFile(json);
            }
            catch (Exception ex)
            {
                // Parse errors are logged and swallowed; the catalog stays empty and IsLoaded
                // stays false.
                Console.WriteLine($"[CraftRecipeCatalog] Failed to parse recipes JSON: {ex.Message}");
                return;
            }

            // A file with no recipes still counts as loaded.
            if (file.Recipes == null || file.Recipes.Count == 0)
            {
                IsLoaded = true;
                return;
            }

            foreach (CraftRecipeEntryDto? entry in file.Recipes)
            {
                if (entry == null || entry.ModuleDefinitionId <= 0)
                {
                    continue;
                }

                if (entry.Materials == null || entry.Materials.Count == 0)
                {
                    Console.WriteLine($"[CraftRecipeCatalog] Recipe for module {entry.ModuleDefinitionId} has no materials; skipped.");
                    continue;
                }

                List<CraftRecipeMaterial> materials = new();
                foreach (CraftRecipeMaterialDto? material in entry.Materials)
                {
                    // Null materials and quantities of zero or less are dropped without a log
                    // line.
                    if (material == null || material.Quantity <= 0)
                    {
                        continue;
                    }

                    // When both a positive id and a name are given, the id wins and the name is
                    // ignored.
                    if (material.DefinitionId > 0)
                    {
                        materials.Add(new CraftRecipeMaterial
                        {
                            DefinitionId = material.DefinitionId,
                            Quantity = material.Quantity
                        });
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(material.ItemName))
                    {
                        if (TryResolveItemName(material.ItemName, out int resolvedId))
                        {
                            materials.Add(new CraftRecipeMaterial
                            {
                                DefinitionId = resolvedId,
                                Quantity = material.Quantity
                            });
                        }
                        else
                        {
                            // The name is trimmed before it is stored so a later lookup uses the
                            // same key that TryResolveItemName would use.
                            PendingNameMaterials.Add(new PendingNameMaterial
                            {
                                ModuleDefinitionId = entry.ModuleDefinitionId,
                                ItemName = material.ItemName.Trim(),
                                Quantity = material.Quantity
                            });
                        }
                    }
                }

                // An entry whose materials are all pending is still stored, with an empty list, so
                // that resolution has a recipe to fill. For example, a recipe with only "ItemName"
                // materials loaded before ItemDatabase is ready is stored as an empty list, with
                // one pending row per material. The Any check matches pending rows from any entry
                // with this module id.
                if (materials.Count == 0 && !PendingNameMaterials.Any(p => p.ModuleDefinitionId == entry.ModuleDefinitionId))
                {
                    continue;
                }

                // The first entry for a module id wins. A later duplicate's resolved materials are
                // discarded.
                if (RecipesByModuleId.ContainsKey(entry.ModuleDefinitionId))
                {
                    Console.WriteLine($"[CraftRecipeCatalog] Duplicate recipe for module {entry.ModuleDefinitionId}; keeping first.");
                    continue;
                }

                RecipesByModuleId[entry.ModuleDefinitionId] = materials;
            }

            // Retried immediately so that name-based materials resolve during the load when
            // ItemDatabase is already initialized.
            ResolvePendingNameMaterials();
            IsLoaded = true;
        }

        /// <summary>Call after <see cref="ItemDatabase"/> is loaded if recipes may include name-based materials.</summary>
        public static void ResolvePendingNameMaterials()
        {
            // Pending rows are kept when the database is not ready, so this method can be called
            // again after the database loads.
            if (PendingNameMaterials.Count == 0 || !ItemDatabase.IsInitialized)
            {
                return;
            }

            bool changed = false;
            // The loop runs backwards so that RemoveAt(i) shifts only entries already visited.
            // Resolved materials are therefore appended in reverse pending order.
            for (int i = PendingNameMaterials.Count - 1; i >= 0; i--)
            {
                PendingNameMaterial pending = PendingNameMaterials[i];
                if (!TryResolveItemName(pending.ItemName, out int definitionId))
                {
                    continue;
                }

                // Creates the recipe if it is missing, which happens when pending rows are
                // resolved for a module that has no stored list.
                if (!RecipesByModuleId.TryGetValue(pending.ModuleDefinitionId, out List<CraftRecipeMaterial>? materials))
                {
                    materials = new List<CraftRecipeMaterial>();
                    RecipesByModuleId[pending.ModuleDefinitionId] = materials;
                }

                materials.Add(new CraftRecipeMaterial
                {
                    DefinitionId = definitionId,
                    Quantity = pending.Quantity
                });
                PendingNameMaterials.RemoveAt(i);
                changed = true;
            }

            if (changed)
            {
                Console.WriteLine($"[CraftRecipeCatalog] Resolved pending name-based materials; {RecipeCount} recipe(s) total.");
            }
        }

        public static IReadOnlyList<CraftRecipeMaterial> GetMaterials(int moduleDefinitionId)
        {
            if (moduleDefinitionId <= 0)
            {
                return Array.Empty<CraftRecipeMaterial>();
            }

            // Unknown ids and ids of zero or less return an empty array rather than null.
            if (!RecipesByModuleId.TryGetValue(moduleDefinitionId, out List<CraftRecipeMaterial>? materials)
                || materials == null)
            {
                return Array.Empty<CraftRecipeMaterial>();
            }

            return materials;
        }

        /// <summary>
        /// Requires at least one material, so a recipe whose materials are all still pending
        /// reports false.
        /// </summary>
        public static bool HasRecipe(int moduleDefinitionId)
        {
            return moduleDefinitionId > 0
                && RecipesByModuleId.TryGetValue(moduleDefinitionId, out List<CraftRecipeMaterial>? m)
                && m != null
                && m.Count > 0;
        }

        private static void Clear()
        {
            RecipesByModuleId.Clear();
            PendingNameMaterials.Clear();
            IsLoaded = false;
        }

        private static bool TryResolveItemName(string itemName, out int definitionId)
        {
            definitionId = 0;
            if (!ItemDatabase.IsInitialized || string.IsNullOrWhiteSpace(itemName))
            {
                return false;
            }

            // The lookup uses the trimmed name, so surrounding whitespace in the JSON does not
            // affect matching.
            ItemDefinition? def = ItemDatabase.GetItemByName(itemName.Trim());
            if (def == null)
            {
                return false;
            }

            definitionId = def.Id;
            return true;
        }

        private static CraftRecipesFileDto ParseRecipesFile(string json)
        {
            // A JSON literal null deserializes to null and is replaced by an empty file object,
            // which is then treated as loaded with no recipes.
            return JsonSerializer.Deserialize<CraftRecipesFileDto>(json, JsonOptions) ?? new CraftRecipesFileDto();
        }

        /// <summary>
        /// A name-based material that is waiting for ItemDatabase to resolve its definition id.
        /// </summary>
        private sealed class PendingNameMaterial
        {
            public int ModuleDefinitionId { get; set; }
            public string ItemName { get; set; } = string.Empty;
            public int Quantity { get; set; }
        }
    }

    public class CraftRecipesFileDto
    {
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("_note")]
        public string Note { get; set; } = string.Empty;

        [JsonPropertyName("recipes")]
        public List<CraftRecipeEntryDto> Recipes { get; set; } = new();
    }

    public class CraftRecipeEntryDto
    {
        [JsonPropertyName("moduleDefinitionId")]
        public int ModuleDefinitionId { get; set; }

        /// <summary>Optional display name of the module.</summary>
        [JsonPropertyName("moduleName")]
        public string ModuleName { get; set; } = string.Empty;

        [JsonPropertyName("materials")]
        public List<CraftRecipeMaterialDto> Materials { get; set; } = new();
    }
}

/*
 * Turns a module's catalog recipe into material quantities for a chosen craft size and renders
 * them as a display line. GetScaledMaterials reads the base list from CraftRecipeCatalog and
 * multiplies each quantity by the install cost multiplier of the scale index. FormatMaterialsLine
 * names each material through ItemDatabase, so the names shown depend on the item catalog having
 * been initialized.
 */
using System.Collections.Generic;
using System.Text;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Crafting
{
    /// <summary>
    /// Recipe materials from CraftRecipeCatalog, scaled by craft size: a module of scale index N
    /// needs N times the scale-1 quantities.
    /// </summary>
    public static class CraftRecipeUtility
    {
        public static bool HasRecipe(int moduleDefinitionId) => CraftRecipeCatalog.HasRecipe(moduleDefinitionId);

        public static IReadOnlyList<CraftRecipeMaterial> GetScaledMaterials(int moduleDefinitionId, int scaleIndex)
        {
            // An out-of-range size falls back to the smallest scale instead of failing, e.g. 0 or
            // 7 is treated as 1.
            if (!ModuleCraftScaleUtility.TryNormalizeScaleIndex(scaleIndex, out int normalized))
                normalized = ModuleCraftScaleUtility.MinScaleIndex;
            int multiplier = ModuleVisualSizeUtility.GetInstallCostMultiplier(normalized);

            // New material objects are built, so scaling never changes the quantities in the
            // catalog's own list.
            var scaled = new List<CraftRecipeMaterial>();
            foreach (CraftRecipeMaterial material in CraftRecipeCatalog.GetMaterials(moduleDefinitionId))
            {
                scaled.Add(new CraftRecipeMaterial
                {
                    DefinitionId = material.DefinitionId,
                    Quantity = material.Quantity * multiplier
                });
            }
            return scaled;
        }

        /// <summary>"4x Iron Ore, 2x Stone"; an unknown item shows as "#id"; no materials shows "-".</summary>
        public static string FormatMaterialsLine(IReadOnlyList<CraftRecipeMaterial> materials)
        {
            if (materials == null || materials.Count == 0)
                return "-";
            var sb = new StringBuilder();
            foreach (CraftRecipeMaterial material in materials)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                // An id missing from ItemDatabase falls back to "#" plus the id, e.g. "3x #42".
                string name = ItemDatabase.GetItem(material.DefinitionId)?.Name ?? "#" + material.DefinitionId;
                sb.Append(material.Quantity).Append("x ").Append(name);
            }
            return sb.ToString();
        }

        public static string FormatScaledMaterialsLine(int moduleDefinitionId, int scaleIndex)
        {
            return FormatMaterialsLine(GetScaledMaterials(moduleDefinitionId, scaleIndex));
        }
    }
}

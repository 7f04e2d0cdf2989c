using VelteDor.Shared.Gameplay;

namespace VelteDor.Shared.Crafting
{
    /// <summary>
    /// Craft sizes S, M, L, XL are scale indices 1 to 4 (the module visual size) and size dropdown
    /// entries 0 to 3.
    /// </summary>
    public static class ModuleCraftScaleUtility
    {
        public const int MinScaleIndex = 1;
        public const int MaxScaleIndex = 4;

        public static bool TryNormalizeScaleIndex(int scaleIndex, out int normalized)
        {
            normalized = scaleIndex;
            return scaleIndex >= MinScaleIndex && scaleIndex <= MaxScaleIndex;
        }

        public static string ToDisplayCode(ModuleCraftSizeClass sizeClass) => sizeClass.ToString();

        public static ModuleCraftSizeClass FromDropdownIndex(int dropdownIndex)
        {
            if (dropdownIndex < (int)ModuleCraftSizeClass.S) return ModuleCraftSizeClass.S;
            if (dropdownIndex > (int)ModuleCraftSizeClass.XL) return ModuleCraftSizeClass.XL;
            return (ModuleCraftSizeClass)dropdownIndex;
        }

        public static int GetScaleIndexFromDropdown(int dropdownIndex) => (int)FromDropdownIndex(dropdownIndex) + 1;

        public static float GetVisualMultiplier(int scaleIndex) => ModuleVisualSizeUtility.GetVisualMultiplier(scaleIndex);

        /// <summary>The MetaTag a crafted module of this size carries, e.g. "size:2".</summary>
        public static string BuildMetaTag(int scaleIndex)
        {
            if (!TryNormalizeScaleIndex(scaleIndex, out int normalized))
                normalized = MinScaleIndex;
            return "size:" + normalized;
        }
    }
}

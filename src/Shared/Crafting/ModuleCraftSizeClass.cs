namespace VelteDor.Shared.Crafting
{
    /// <summary>
    /// Crafting cost bucket for ship modules.
    /// </summary>
    public enum ModuleCraftSizeClass
    {
        /// <summary>
        /// Numbers ordered from smallest to largest size bucket.
        /// </summary>
        S = 0,
        M = 1,
        L = 2,
        XL = 3
    }
}

namespace VelteDor.Shared.Items
{
    /// <summary>
    /// No numbers are set, so values follow declaration order; add new kinds only at the end.
    /// </summary>
    public enum ItemType
    {
        Resource,
        Module,
        Ship,
        Blueprint,
        /// <summary>In-game currency (e.g. credits). Stacking/selling may differ from resources.</summary>
        Currency,
        /// <summary>Consumable items (repair kits, ammo, fuel). Stackable, deleted on use.</summary>
        Consumable,
        /// <summary>In-game props that occupy slots and can be placed in crafting city zones. Equippable.</summary>
        Prop,
        /// <summary>
        /// Ammunition exists both as a type here and as an ItemSubtype.
        /// </summary>
        Ammunition
    }
}

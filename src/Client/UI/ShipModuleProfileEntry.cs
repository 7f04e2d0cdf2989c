using VelteDor.Shared.Items;

namespace VelteDor.Client.UI
{
    /// <summary>Installed module row for Ship Control — stats + skill state only (no name-parsing).</summary>
    public sealed class ShipModuleProfileEntry
    {
        public ItemDefinition Item { get; set; }
        public ModuleStats Stats { get; set; }
        public bool IsActiveSkill { get; set; }
        public string PrefabName { get; set; } = "";
        /// <summary>
        /// 0 stands for a row that has no item definition.
        /// </summary>
        public int ItemId => Item != null ? Item.Id : 0;
        /// <summary>
        /// The prefab name is used when there is no item or the item has no name.
        /// </summary>
        public string DisplayName => Item?.Name ?? PrefabName;
    }
}

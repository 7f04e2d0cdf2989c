/*
 * Decides whether an item or an item definition can be researched: a null item is rejected;
 * otherwise its DefinitionId is looked up in ItemDatabase and the result is judged by
 * CraftingConstants.IsResearchableModule.
 */
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Items;

namespace VelteDor.Client.Services.Crafting
{
    public static class CraftingModuleUtility
    {
        public static bool IsResearchableModule(ItemInstance item)
        {
            if (item == null)
                return false;
            return IsResearchableDefinition(item.DefinitionId);
        }

        public static bool IsResearchableDefinition(int defId)
        {
            return CraftingConstants.IsResearchableModule(ItemDatabase.GetItem(defId));
        }
    }
}

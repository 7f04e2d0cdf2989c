/*
 * Runs the crafting terminal through the Game helpers, then checks the crafting rules directly.
 * Each UI test starts with OpenCrafting, which enters the sector, waits for the service icon and
 * the starting ore, skips the tutorial and forces the Craft tab; the window is then checked
 * through object names such as CraftRow_<id>, and requests go through CraftingClient.Instance. The
 * rule tests load CraftRecipeCatalog from literal JSON and must restore the game's recipes in a
 * finally through ReloadRecipes, because the catalog is shared with the running client.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Services.Crafting;
using VelteDor.Client.UI;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// The crafting terminal at the server stand-in's station: the recipes of StreamingAssets/craft_recipes.json
    /// (Phoenix Wing: 10 Iron Ore + 5 Stone at size S), a new pilot's 25 Iron Ore, 40 Stone, 100 credits and one
    /// Basic Rocket Launcher (not unlocked; research value 5, so its research takes 5 s).
    /// </summary>
    public class CraftingTests
    {
        private const int IronOre = 19, Stone = 18, PhoenixWing = 101, RocketLauncher = 107;

        private static InventoryManager Inventory => InventoryManager.Instance;

        /// <summary>In the sector inside the station's range, the tutorial skipped, the crafting window open on its state.</summary>
        private static void OpenCrafting()
        {
            // Set before EnterSector, since the wait below expects the crafting icon once the ship
            // is inside the station's range.
            GameSettings.SetOpenToolboxOnServiceArea(true);
            Game.EnterSector();
            // Waiting for Iron Ore as well as the icon ensures the inventory has loaded before any
            // counts are compared.
            Assert.True(Game.WaitFor(() => Game.Active("Item_Crafting") != null && Game.Units(IronOre) > 0), "the crafting service did not show");
            if (Game.Active("SkipTutorial") != null) Game.Do("click SkipTutorial");
            // The window keeps the tab it was left on.
            Game.Do("click Item_Crafting", "click Tab_Craft");
            Game.Shown("CraftRow_101/CraftBtn");
        }

        private static string[] RowTexts(string row) =>
            Game.Active(row).GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject.name == "Text").Select(t => t.text).ToArray();

        // ───────────────────────── jobs ─────────────────────────

        [Fact]
        public void Open_ListsTheUnlockedRecipesWithTheirMaterials_TheResearchableModules_AndAShipBuildsLine()
        {
            OpenCrafting();
            // A row's texts are the module name, then its size-S materials.
            Assert.Equal(new[] { "Phoenix Wing", "10x Iron Ore, 5x Stone" }, RowTexts("CraftRow_101"));
            // A recipe without materials shows "-".
            Assert.Equal(new[] { "Shuttle One", "-" }, RowTexts("CraftRow_100"));
            // The rocket launcher is not unlocked yet, so it has no craft row.
            Assert.Null(Game.Active("CraftRow_107"));
            Assert.True(Game.Shows("7 recipes unlocked"));

            Game.Do("click Tab_Research");
            Game.Shown("ResearchSlot");
            Assert.True(Game.Shows("Drop a module here to research it"));
            // The locked launcher has research value 5, so it appears on the Research tab.
            Assert.NotNull(Game.Active("Module_107"));
            // Only modules with a research value are offered, and not those already unlocked.
            Assert.Null(Game.Active("Module_101"));

            // While a ship is built the Craft tab shows the build's line instead of the recipes, and the recipes once it ends.
            Game.Do("click Tab_Craft");
            try
            {
                // The build ends 90 s from now, so the countdown reads 01:xx.
                ShipManufactureSession.Restore("Crafted Hauler", System.DateTime.UtcNow.AddSeconds(90).Ticks, "Countdown", string.Empty);
                Assert.True(Game.Shows("Manufacturing Crafted Hauler: 01:"));
                Assert.True(Game.WaitFor(() => Game.Active("CraftRow_101") == null), "the recipes stayed during the build");
            }
            finally
            {
                // Cleared in finally so a running build never leaks into the next test's Craft
                // tab.
                ShipManufactureSession.Clear();
            }
            Game.Shown("CraftRow_101/CraftBtn");
            Assert.True(Game.Shows("7 recipes unlocked"));
        }

        [Fact]
        public void Craft_AtSizeM_TakesTwiceTheMaterialsAndGivesTheSizedModule_ThenRefusesWithoutMaterialsOrStation()
        {
            OpenCrafting();
            Game.Do("click CraftRow_101/CraftBtn");
            Game.Shown("CraftSizeDropdown");
            Assert.True(Game.Shows("10x Iron Ore, 5x Stone"));
            Assert.True(Game.Shows("Craft time: 0:10"));
            // Dropdown entry 1 is size M, scale index 2 (see the mapping fact below).
            Game.Do("click CraftSizeDropdown", "click \"Item 1: M\"");
            // At scale 2 each size-S quantity doubles: 10 and 5 become 20 and 10.
            Assert.True(Game.Shows("20x Iron Ore, 10x Stone"));
            Assert.True(Game.Shows("Size M · model scale x"));
            Assert.True(Game.Shows("tag size:2"));
            // The size changes materials, not the craft time.
            Assert.True(Game.Shows("Craft time: 0:10"));

            Game.Do("click CraftConfirmBtn");
            Assert.True(Game.WaitFor(() => Game.Shows("Module crafted") && Game.Units(PhoenixWing) == 1), "the craft did not succeed");
            // 25 − 20 leaves 5 Iron Ore and 40 − 10 leaves 30 Stone.
            Assert.Equal(5, Game.Units(IronOre));
            Assert.Equal(30, Game.Units(Stone));
            Assert.Equal("size:2", Inventory.Items.Single(i => i.DefinitionId == PhoenixWing).MetaTag);
            // A successful craft closes the size dialog.
            Assert.Null(Game.Active("CraftSizeDropdown"));

            // Again at M: 20 Iron Ore wanted, 5 left.
            Game.Do("click CraftRow_101/CraftBtn", "click CraftSizeDropdown", "click \"Item 1: M\"");
            Game.Do("click CraftConfirmBtn");
            // 20 wanted minus 5 held gives 15 missing, and nothing is consumed.
            Assert.True(Game.WaitFor(() => Game.Shows("Missing 15 Iron Ore.")), "the missing materials did not show");
            Assert.Equal(5, Game.Units(IronOre));
            Assert.Equal(1, Game.Units(PhoenixWing));

            // A request naming no crafting station is refused.
            CraftModuleResponse answer = null;
            // "nowhere" names no service provider, so the server must refuse before touching
            // materials.
            CraftingClient.Instance.CraftModule(PhoenixWing, 1, "nowhere", r => answer = r);
            Assert.True(Game.WaitFor(() => answer != null), "no answer");
            Assert.False(answer.Success);
            Assert.Equal("This station has no crafting service.", answer.ErrorMessage);
            Assert.Equal(5, Game.Units(IronOre));
        }

        [Fact]
        public void Research_DroppedModuleIsDestroyedAndCountsDown_ThenThePushedStateUnlocksItsRecipe()
        {
            OpenCrafting();
            // The module is dragged into the slot before Research, which asks for confirmation.
            Game.Do("click Tab_Research", "drag Module_107 ResearchSlot", "click ResearchBtn");
            Assert.True(Game.Shows("The module will be destroyed to research its recipe. Continue?"));
            Game.Do("click AcceptBtn");
            Assert.True(Game.WaitFor(() => Game.Active("CraftRow_107/ResearchStatusCol") != null), "the researching row did not show");
            Assert.True(Game.Shows("7 recipes unlocked, research in progress"));
            // The module is taken when research starts, not when it ends.
            Assert.True(Game.WaitFor(() => Game.Units(RocketLauncher) == 0), "the module was not taken");
            CraftingStatePacket state = CraftingClient.Instance.CurrentState;
            Assert.Equal(RocketLauncher, state.ActiveResearchModuleDefinitionId);
            // Remaining time is the completion stamp minus the client's estimate of server time; a
            // 5 s research less the round trip leaves between 1 and 5 s.
            long left = state.ActiveResearchCompletionMsUtc - CraftingClient.Instance.GetEstimatedServerTimeMsUtc();
            Assert.InRange(left, 1000, 5000);
            // Under ten seconds the countdown reads 0:0x.
            Assert.True(Game.Shows("0:0"));

            // The server pushes the state when the research ends; the window lists the recipe ready to craft.
            Assert.True(Game.WaitFor(() => Game.Active("CraftRow_107/CraftBtn") != null, 10f), "the recipe was not unlocked");
            Assert.True(Game.Shows("8 recipes unlocked"));
            // The newly unlocked recipe lists its materials from the game's recipe file.
            Assert.Equal(new[] { "Basic Rocket Launcher", "20x Iron Ore, 8x Copper Ore" }, RowTexts("CraftRow_107"));
            Assert.Contains(RocketLauncher, CraftingClient.Instance.CurrentState.UnlockedModuleDefinitionIds);
        }

        // ───────────────────────── rules ─────────────────────────

        [Fact]
        public void ScaledMaterials_AreTheSizeSQuantitiesTimesTheScaleIndex_AndDropdownEntriesMapToSizes()
        {
            try
            {
                // One recipe for module 500: 10 Iron Ore and 5 Stone at size S.
                CraftRecipeCatalog.LoadFromJson("{ \"recipes\": [ { \"moduleDefinitionId\": 500, \"materials\": [ { \"definitionId\": 19, \"quantity\": 10 }, { \"definitionId\": 18, \"quantity\": 5 } ] } ] }");
                // Each size multiplies the size-S quantities by its scale index, e.g. XL (4) gives
                // 40 and 20.
                foreach (int scale in new[] { 1, 2, 3, 4 })
                    Assert.Equal(new[] { 10 * scale, 5 * scale }, CraftRecipeUtility.GetScaledMaterials(500, scale).Select(m => m.Quantity));
                // A size outside S..XL counts as S.
                Assert.Equal(new[] { 10, 5 }, CraftRecipeUtility.GetScaledMaterials(500, 7).Select(m => m.Quantity));
                // An id with no recipe gives no materials, shown as "-".
                Assert.Empty(CraftRecipeUtility.GetScaledMaterials(501, 2));
                Assert.Equal("-", CraftRecipeUtility.FormatScaledMaterialsLine(501, 2));

                // Dropdown indexes 0–3 map to scales 1–4; below the range gives 1 and above gives
                // 4, unlike materials, where an out-of-range size counts as S.
                Assert.Equal(new[] { 1, 2, 3, 4, 1, 4 }, new[] { 0, 1, 2, 3, -1, 9 }.Select(ModuleCraftScaleUtility.GetScaleIndexFromDropdown));
                Assert.Equal("size:3", ModuleCraftScaleUtility.BuildMetaTag(3));
                // A zero scale is tagged as size 1.
                Assert.Equal("size:1", ModuleCraftScaleUtility.BuildMetaTag(0));
            }
            finally
            {
                // Restores the game's recipes so later tests and the running client see them
                // again.
                ReloadRecipes();
            }
        }

        [Fact]
        public void CraftDuration_AndResearchableModules()
        {
            // Crafting time in seconds becomes milliseconds: 12.5 s gives 12500.
            Assert.Equal(12500, CraftingConstants.GetCraftDurationMs(new ItemDefinition { CraftingTime = 12.5f }));
            Assert.Equal(0, CraftingConstants.GetCraftDurationMs(new ItemDefinition { CraftingTime = 0f }));
            Assert.Equal(0, CraftingConstants.GetCraftDurationMs(null));

            // Only a module with a positive research value is researchable; a resource, a zero
            // value or null is not.
            Assert.True(CraftingConstants.IsResearchableModule(new ItemDefinition { Type = ItemType.Module, ResearchValue = 5f }));
            Assert.False(CraftingConstants.IsResearchableModule(new ItemDefinition { Type = ItemType.Module, ResearchValue = 0f }));
            Assert.False(CraftingConstants.IsResearchableModule(new ItemDefinition { Type = ItemType.Resource, ResearchValue = 5f }));
            Assert.False(CraftingConstants.IsResearchableModule(null));
        }

        [Fact]
        public void RecipeCatalog_ParsesIdsAndNames_KeepsTheFirstDuplicate_AndEmptiesOnBadJson()
        {
            // Material names are resolved through the item database, so it is filled from the
            // server's definitions unless already initialised.
            if (!ItemDatabase.IsInitialized)
                ItemDatabase.Initialize(Game.Server.Data.Definitions.ToList());
            try
            {
                // Module 500 appears twice and only the first entry counts, so its 9 units of item
                // 3 are ignored; recipe 501's name matches no item, and 502 has no materials.
                CraftRecipeCatalog.LoadFromJson(@"{
                  // comments and trailing commas are allowed
                  ""recipes"": [
                    { ""moduleDefinitionId"": 500, ""materials"": [ { ""definitionId"": 19, ""itemName"": ""Stone"", ""quantity"": 3 }, { ""itemName"": "" stone "", ""quantity"": 2 }, { ""definitionId"": 20, ""quantity"": 0 } ] },
                    { ""moduleDefinitionId"": 500, ""materials"": [ { ""definitionId"": 3, ""quantity"": 9 } ] },
                    { ""moduleDefinitionId"": 501, ""materials"": [ { ""itemName"": ""No Such Ore"", ""quantity"": 1 } ] },
                    { ""moduleDefinitionId"": 502, ""materials"": [] },
                    { ""moduleDefinitionId"": 0, ""materials"": [ { ""definitionId"": 19, ""quantity"": 1 } ] },
                  ],
                }");
                // The lenient JSON with comments and trailing commas still loads.
                Assert.True(CraftRecipeCatalog.IsLoaded);
                // The id wins over the name; a name resolves case-insensitively and trimmed; a zero quantity is dropped.
                Assert.Equal(new[] { (19, 3), (18, 2) }, CraftRecipeCatalog.GetMaterials(500).Select(m => (m.DefinitionId, m.Quantity)));
                // A name that resolves to no item leaves the recipe pending, so it is not craftable.
                Assert.False(CraftRecipeCatalog.HasRecipe(501));
                // A recipe with no materials is not craftable.
                Assert.False(CraftRecipeCatalog.HasRecipe(502));

                // Truncated JSON leaves the catalog unloaded and empty, so recipe 500 from the
                // previous load is gone too.
                CraftRecipeCatalog.LoadFromJson("{ \"recipes\": [ oops");
                Assert.False(CraftRecipeCatalog.IsLoaded);
                Assert.False(CraftRecipeCatalog.HasRecipe(500));
            }
            finally
            {
                ReloadRecipes();
            }
        }

        /// <summary>The catalog is shared with the running client: put the game's recipes back.</summary>
        private static void ReloadRecipes()
        {
            // Reloads the shipped recipe file from StreamingAssets.
            CraftRecipeCatalog.LoadFromFile(Path.Combine(Application.streamingAssetsPath, "craft_recipes.json"));
            // Name-only materials are resolved after loading, turning pending recipes into
            // craftable ones once their names match items.
            CraftRecipeCatalog.ResolvePendingNameMaterials();
        }
    }
}

using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Store;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Tutorial;
using VelteDor.Shared.Items;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// The new-player tutorial: its 22 steps through the real windows (radar, miner, menu, location book,
    /// store, blaster, loot box), progress kept per account, Skip, Restart and the sell step's abort, against
    /// the server stand-in (tutorial asteroid 501, the Practice Target and the sector's loot box).
    /// </summary>
    public class TutorialTests : IDisposable
    {
        private const int Stone = 18, BlasterCharge = 110;

        private static Transform Ship => PlayerTracker.Instance.LocalPlayer.transform;

        private static InventoryManager Inventory => InventoryManager.Instance;

        /// <summary>The last step and Skip turn the (process-wide) tutorial setting off; a new start has it on.</summary>
        public void Dispose() => GameSettings.SetPlayTutorialEnabled(true);

        /// <summary>The step the tutorial waits for: the signed-in account's first step not done.</summary>
        private static TutorialStepId? Step => TutorialCatalog.GetFirstIncompleteStep(TutorialProgress.ResolveAccountKey());

        private static void Reached(TutorialStepId step, float seconds = 10f) =>
            Assert.True(Game.WaitFor(() => Step == step, seconds), $"the tutorial did not reach {step} (waits for {Step})");

        /// <summary>Marks the steps before <paramref name="step"/> done for the signed-in account, as a pilot who played them.</summary>
        private static void DoneUpTo(TutorialStepId step)
        {
            foreach (TutorialStepId done in TutorialCatalog.GetOrderedSteps().TakeWhile(s => s != step))
                TutorialProgress.MarkStepComplete(done);
        }

        /// <summary>
        /// Clicks the radar cell the radar maps the contact to and waits for the lock; again if the grid
        /// was re-sorted under the click (the tutorial moves its contact to the top once its step begins).
        /// </summary>
        private static void Lock(Transform contact)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                RectTransform cell = null;
                Assert.True(Game.WaitFor(() => RadarUI.Instance.TryGetGridCellRectTransform(EntityInfo.FindForTransform(contact), out cell)
                    && cell.gameObject.activeInHierarchy), "the contact has no radar cell");
                Game.Do("click Grid/" + cell.name);
                if (Game.WaitFor(() => EntityInfo.IsSameContact(RadarUI.Instance.GetLockedTarget(), contact), 1f)) return;
            }
            Assert.Fail("the contact was not locked");
        }

        /// <summary>Drags a stack in the inventory window onto a drop target.</summary>
        private static void Drag(ItemInstance stack, string target) =>
            Game.Do($"drag Storage_{stack.StorageId}/Items/Item_{stack.DefinitionId} {target}");

        /// <summary>Leaves a sector entity of the server stand-in with this much structure, for a short fight.</summary>
        private static void SetServerStructure(int entityId, float structure)
        {
            Type world = typeof(VelteDor.Stubs.GameServer.GameWorld);
            lock (world.GetField("_gate", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game.Server.World))
            {
                object entity = ((IDictionary)world.GetField("_entities", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game.Server.World))[entityId];
                entity.GetType().GetField("Structure").SetValue(entity, structure);
            }
        }

        [Fact]
        public void NewPilot_PlaysAllStepsInOrder_ThroughTheWindows_ThenTheTutorialSwitchesOff()
        {
            Game.EnterSector();
            try
            {
                // Movement: the video's key checklist, six directions.
                Assert.True(Game.WaitFor(() => Game.Active("KeyChecklist/Key_RollLeft") != null), "the movement checklist did not show");
                Assert.Equal(TutorialStepId.ShipMovement, Step);
                Game.Do("key A", "key D", "key UpArrow", "key DownArrow", "key LeftArrow", "key RightArrow");
                Reached(TutorialStepId.ThrusterCruise);
                Assert.True(Game.WaitFor(() => Game.Active("KeyChecklist/Key_ThrustIncrease") != null), "the thrust checklist did not show");
                Game.Do("key W", "key S");
                Reached(TutorialStepId.ToolboxOpen);
                // After a short pause the closed toolbox is spotlit and the ship held still.
                Assert.True(Game.WaitFor(() => GameSettings.TutorialMovementFrozen && Game.Active("ToolboxMenu/Closed") != null, 8f), "the toolbox spotlight did not show");
                Game.Do("click ToolboxMenu/Closed");
                Reached(TutorialStepId.RadarTapped);
                Assert.False(GameSettings.TutorialMovementFrozen);
                Game.Do("click Item_Radar");

                // Mining: the server's asteroid 501, the miner, the approach, ten stones.
                Reached(TutorialStepId.AsteroidSelected);
                Assert.True(Game.WaitFor(() => TutorialAsteroidSpawner.AsteroidTransform != null), "the tutorial asteroid did not come");
                Assert.Single(UnityEngine.Object.FindObjectsByType<TutorialAsteroid>(FindObjectsSortMode.None));
                Lock(TutorialAsteroidSpawner.AsteroidTransform);
                Reached(TutorialStepId.MiningLaserClicked);
                Game.Do("click ActionBar_M6");
                Reached(TutorialStepId.RadarApproachClicked);
                int stones = Game.Units(Stone);
                Game.Do("click ABtn");
                Reached(TutorialStepId.TutorialStonesCollected);
                Assert.StartsWith("Collect stones", Game.Text("TutorialStoneCollectionHud/Text"));
                Reached(TutorialStepId.MenuTapped, 20f);
                Assert.True(Game.WaitFor(() => Game.Units(Stone) == stones + 10), "the ten stones did not reach the inventory");
                Assert.Null(TutorialAsteroidSpawner.AsteroidTransform);

                // The menu, the location book and its Platform link, the store's sell tab.
                Game.Do("click Item_Menu");
                Reached(TutorialStepId.LocationBookOpened);
                Game.Do("click LocationBookButton");
                Reached(TutorialStepId.PlatformLinkClicked);
                Game.Do("click Location_Platform/Link");
                Reached(TutorialStepId.StoreServiceClicked);
                Assert.True(Game.WaitFor(() => Game.Active("Item_Store") != null, 20f), "the store did not come in reach");
                Game.Do("click Item_Store");
                Reached(TutorialStepId.StoreSellTabClicked);
                Game.Do("click Tab_Sell");
                Reached(TutorialStepId.TutorialSellStones);
                Game.Do("click Item_Inventory");
                foreach (ItemInstance stack in Inventory.Items.Where(i => i.DefinitionId == Stone).ToList())
                    Drag(stack, "SellDropZone");
                Game.Do("click SellBtn");

                // The Practice Target: fly there, lock it, load and fire the blaster.
                Reached(TutorialStepId.PracticeTargetLinkClicked);
                Assert.True(LocationBook.IsVisible);
                // An approach that stops short shows the book again, and the pilot clicks the link once more.
                for (int attempt = 0; attempt < 3 && Step != TutorialStepId.PracticeTargetRadarSelected; attempt++)
                {
                    if (LocationBook.IsVisible) Game.Do("click \"Location_Practice Target/Link\"", "wait 1");
                    Game.WaitFor(() => Step == TutorialStepId.PracticeTargetRadarSelected || LocationBook.IsVisible, 30f);
                }
                Reached(TutorialStepId.PracticeTargetRadarSelected);
                Assert.True(TutorialPracticeTarget.TryFindNearbyPracticeTarget(out EntityInfo target, out float meters));
                Assert.True(meters <= 100.5f);
                Lock(target.transform);
                Reached(TutorialStepId.PracticeTargetBlasterClicked);
                ItemInstance charges = Inventory.Items.First(i => i.DefinitionId == BlasterCharge);
                Drag(charges, "Storage_" + Inventory.GetShipCargoStorageId());
                Game.Do("click MaxButton", "click ConfirmButton");
                Assert.True(Game.WaitFor(() => Inventory.Items.Any(i => i.DefinitionId == BlasterCharge && i.StorageId == Inventory.GetShipCargoStorageId())), "the charges did not reach the cargo");
                Drag(Inventory.Items.First(i => i.DefinitionId == BlasterCharge && i.StorageId == Inventory.GetShipCargoStorageId()), "ActionBar_M5");
                SetServerStructure(target.GetCombatEntityId(), 60f);
                Game.Do("click ActionBar_M5");
                Reached(TutorialStepId.PracticeTargetDestroyed);
                Assert.Equal("Target must stay in the circle", Game.Text("KeyChecklist/Subtitle"));
                // Keeping the target in the circle: the approach turns the nose onto it.
                Game.Do("click ABtn");

                // The loot box near it: lock, approach, open, loot all.
                Reached(TutorialStepId.TutorialLootBoxRadarSelected, 15f);
                Assert.True(TutorialLootBox.TryFindNearbyLootBox(out EntityInfo box, out _));
                Lock(box.transform);
                Reached(TutorialStepId.TutorialLootBoxApproachClicked);
                Game.Do("click ABtn");
                Reached(TutorialStepId.TutorialLootBoxOpened);
                Assert.True(Game.WaitFor(() => TutorialLootBox.IsWithinLootReach(box.transform), 20f), "the ship did not reach the box");
                Game.Do("click LBtn");
                Reached(TutorialStepId.TutorialLootBoxLootClicked);
                Assert.True(Game.WaitFor(() => Game.Active("LootAllButton") != null), "the loot window did not show");
                Game.Do("click LootAllButton");
                Assert.True(Game.WaitFor(() => !GameSettings.PlayTutorialEnabled), "the tutorial did not switch itself off");
                Assert.True(TutorialCatalog.AreAllStepsComplete(TokenStorage.AccountId));
                Assert.Null(Game.Active("ToolboxMenu/SkipTutorial"));
            }
            finally
            {
                GameSettings.SetPlayTutorialEnabled(true);
            }
        }

        [Fact]
        public void Progress_ResumesPerAccount_AtTheStoneStepWithANewAsteroid_AtTheSellStepOnceTheInventoryIsIn()
        {
            // A pilot who stopped at the stone step: the asteroid is asked for again.
            Game.EnterSector(() => DoneUpTo(TutorialStepId.TutorialStonesCollected));
            string first = TokenStorage.AccountId;
            Assert.Equal(TutorialStepId.TutorialStonesCollected, Step);
            Assert.True(Game.WaitFor(() => TutorialAsteroidSpawner.AsteroidTransform != null), "the tutorial asteroid did not come back");

            // Another pilot on the same device, who stopped at the sell step: it opens the store once the
            // inventory has come.
            Game.EnterSector(() => DoneUpTo(TutorialStepId.TutorialSellStones), keepData: true);
            Assert.True(Game.WaitFor(() => StoreUI.IsOpen), "the sell step did not open the store");
            Assert.Equal(TutorialStepId.TutorialSellStones, Step);
            Assert.True(GameSettings.PlayTutorialEnabled);
            Assert.Equal(TutorialStepId.TutorialStonesCollected, TutorialCatalog.GetFirstIncompleteStep(first));
        }

        [Fact]
        public void Skip_FinishesEveryStep_AndLiftsTheSpotlightFreeze()
        {
            Game.EnterSector(() => DoneUpTo(TutorialStepId.ToolboxOpen));
            Assert.True(Game.WaitFor(() => GameSettings.TutorialMovementFrozen && Game.Active("ToolboxMenu/Closed") != null, 8f), "the toolbox spotlight did not hold the ship");

            Game.Do("click ToolboxMenu/SkipTutorial");
            Assert.True(TutorialCatalog.AreAllStepsComplete(TokenStorage.AccountId));
            Assert.False(GameSettings.TutorialMovementFrozen);
            Assert.False(GameSettings.PlayTutorialEnabled);
            Assert.Null(Game.Active("ToolboxMenu/SkipTutorial"));
            Game.Do("hold W 0.5");
            Assert.True(GameSettings.ThrustPercent > 0f);
        }

        [Fact]
        public void Restart_WithUnderTenCubicMetresFree_WarnsAndKeepsProgress_WithRoom_StartsAtStepOne()
        {
            Game.EnterSector(() => DoneUpTo(TutorialStepId.RadarTapped));
            Assert.True(Game.WaitFor(() => Inventory != null && !string.IsNullOrEmpty(Inventory.DefaultStorageId)), "the inventory did not come");
            Game.Server.World.FillShipCargo(NetClient.Instance.PlayerId, 9.5f);
            Assert.True(Game.WaitFor(() => Inventory.GetActiveShipCargoFreeVolumeM3() < TutorialRestart.RequiredCargoFreeVolumeM3), "the cargo did not fill");

            Assert.True(Game.WaitFor(() => Game.Active("Item_Menu") != null), "the toolbox did not show the menu");
            Game.Do("click Item_Menu", "click RestartTutorialButton");
            Assert.Equal("Make sure to have at least 10 Cubic meters of free space on the cargohold for this tutorial", Game.Text("TutorialCargoWarningCanvas/WarningPanel/Text"));
            Assert.Equal(TutorialStepId.RadarTapped, Step);
            Game.Do("click AcceptBtn");
            Assert.True(Game.WaitFor(() => Game.Active("TutorialCargoWarningCanvas") == null), "the warning stayed");

            ItemInstance stones = Inventory.Items.First(i => i.DefinitionId == Stone && i.StorageId == Inventory.GetShipCargoStorageId());
            Inventory.SendMoveItemRequest(stones.InstanceId, Inventory.DefaultStorageId);
            Assert.True(Game.WaitFor(() => Inventory.GetActiveShipCargoFreeVolumeM3() >= TutorialRestart.RequiredCargoFreeVolumeM3), "the cargo did not empty");
            if (Game.Active("RestartTutorialButton") == null) Game.Do("click Item_Menu");
            Game.Do("click RestartTutorialButton");
            Assert.Null(Game.Active("TutorialCargoWarningCanvas"));
            Assert.Equal(TutorialStepId.ShipMovement, Step);
            Assert.True(Game.WaitFor(() => Game.Active("KeyChecklist/Key_RollLeft") != null), "the first step's checklist did not show");
        }

        [Fact]
        public void SellStep_WithFewerThanTenStones_WipesTheProgressAndSwitchesTheTutorialOff()
        {
            Game.EnterSector(() => DoneUpTo(TutorialStepId.StoreSellTabClicked));
            Assert.True(Game.WaitFor(() => StoreUI.IsOpen && Inventory.Items.Any(i => i.DefinitionId == Stone)), "the store or the inventory did not come");
            // Only five stones are left when the sell tab is opened.
            Inventory.SendConsumeItemRequest(Stone, Game.Units(Stone) - 5);
            Assert.True(Game.WaitFor(() => Game.Units(Stone) == 5), "the stones were not taken");

            Game.Do("click Tab_Sell");
            Assert.True(Game.WaitFor(() => !GameSettings.PlayTutorialEnabled), "the tutorial did not stop");
            Assert.False(TutorialProgress.IsStepComplete(TutorialStepId.ShipMovement));
            Assert.True(TutorialCatalog.RequiresTutorial(TokenStorage.AccountId));
            Assert.Null(Game.Active("ToolboxMenu/SkipTutorial"));
        }
    }
}

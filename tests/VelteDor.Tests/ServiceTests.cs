/*
 * Tests the station's services end to end: each test enters the sector at the spawn point, waits
 * for the service icons and the inventory, then drives the toolbox, store and repair windows
 * through clicks, drags and direct calls. AtStation is the common start. It turns on the
 * open-toolbox-at-services setting before entering, so the toolbox opens by itself, and it skips
 * the tutorial if that shows. The store tests then call OpenStore, which waits for the stone
 * listing (definition 18) before any row is read. Server replies arrive later than the click, so
 * results are polled with Game.WaitFor, and text assertions match the exact status strings the
 * windows write.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Repair;
using VelteDor.Client.Services.Store;
using VelteDor.Client.UI;
using VelteDor.Shared.Items;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Station services: the sector's service areas, the toolbox's service icons while the ship is in
    /// range, the store (buy and sell by drop) and repair, against the server stand-in's station near
    /// the spawn point (Store, Crafting, Hangar, Repair, CityBuilder, Storage, Trading; radius 400).
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// These are the services that get a toolbox icon. The station also offers Storage and
        /// Trading, which the toolbox leaves out, as the first test checks.
        /// </summary>
        private static readonly string[] ToolboxServices = { "Store", "Crafting", "Hangar", "Repair", "CityBuilder" };

        private static InventoryManager Inventory => InventoryManager.Instance;

        private static Transform Ship => PlayerTracker.Instance.LocalPlayer.transform;

        /// <summary>
        /// Icons are named "Item_" plus the service name. The two checks need all five icons
        /// present, or all five absent, so a half-built toolbox matches neither.
        /// </summary>
        private static bool ServiceIconsShown() => ToolboxServices.All(s => Game.Active("Item_" + s) != null);

        private static bool ServiceIconsGone() => ToolboxServices.All(s => Game.Active("Item_" + s) == null);

        private static string StoreStatus => Text("StorePanel/Text");

        /// <summary>
        /// Returns null when the object is not active or carries no TMP_Text, so a polled
        /// comparison simply stays false until the text exists.
        /// </summary>
        private static string Text(string name) => Game.Active(name)?.GetComponent<TMPro.TMP_Text>()?.text;

        /// <summary>The texts a row shows (name, then price), in order.</summary>
        private static string[] RowTexts(string row) =>
            Game.Active(row).GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.gameObject.name == "Text").Select(t => t.text).ToArray();

        /// <summary>In the sector at the spawn point, inside the station's range, the tutorial skipped, the inventory in.</summary>
        private static void AtStation()
        {
            // Set before entering, so the toolbox opens as soon as the ship is found inside the
            // station's range.
            GameSettings.SetOpenToolboxOnServiceArea(true);
            Game.EnterSector();
            // The inventory count is waited for too, since the store and sell tests read
            // Inventory.Items right after this returns.
            Assert.True(Game.WaitFor(() => ServiceIconsShown() && Inventory.Items.Count > 0), "the station's services did not show");
            // The tutorial may or may not be showing, so it is skipped only when its button is
            // active.
            if (Game.Active("SkipTutorial") != null) Game.Do("click SkipTutorial");
        }

        private static void OpenStore()
        {
            Game.Do("click Item_Store");
            // Waits for the stone row's action button, which exists only once the listings have
            // been built.
            Game.Shown("ListingScroll/Viewport/Content/Row_18/ActionBtn");
        }

        // ───────────────────────── service areas ─────────────────────────

        [Fact]
        public void ServiceArea_InRangeShowsTheIconsAndOpensTheToolbox_FlyingOutHidesThemAndClosesTheWindows()
        {
            AtStation();
            // Exactly one service area object exists for the station.
            Assert.Single(Object.FindObjectsByType<BuildingServices>(FindObjectsSortMode.None));
            // Inside the range, the inventory records the station's provider id; leaving resets it
            // to an empty string, as checked at the end.
            Assert.Equal("station-velte-1", Inventory.CurrentServiceProviderId);
            Assert.True(ToolboxMenuUI.IsOpen);
            Assert.Null(Game.Active("Item_Storage"));
            Assert.Null(Game.Active("Item_Trading"));

            OpenStore();
            Game.Do("click Item_Repair");
            // Both the store and the repair window are open here, so the later checks see that
            // leaving closes each of them.
            Game.Shown("AcceptBtn");

            // Straight ahead from the spawn point through the station and out of its 400 m.
            Game.Do("hold W 6");
            // Six seconds of thrust is expected to carry the ship past 400 m; the icons get up to
            // 20 s to disappear.
            Assert.True(Game.WaitFor(ServiceIconsGone, 20f), "the service icons stayed after leaving");
            Assert.True(Vector3.Distance(Ship.position, Vector3.zero) > 400f);
            Assert.False(StoreUI.IsOpen);
            Assert.False(RepairUI.IsOpen);
            Assert.Equal(string.Empty, Inventory.CurrentServiceProviderId);
            // The inventory icon is not a station service and stays in the toolbox after the
            // service icons go.
            Assert.NotNull(Game.Active("Item_Inventory"));
        }

        [Fact]
        public void ServiceArea_ToolboxListLeavesOutTradingAndStorage_EnteringAgainRegistersOnce()
        {
            AtStation();
            // This is the order the toolbox lists its service types in, which differs from the
            // order of ToolboxServices. Trading and Storage are absent although the station has
            // them.
            Assert.Equal(new List<ServiceType> { ServiceType.Hangar, ServiceType.Crafting, ServiceType.Store, ServiceType.Repair, ServiceType.CityBuilder },
                ServiceUIManager.GetToolboxServiceTypes());

            // Asking again (the handler is registered again) spawns no second area.
            BuildingServices.RequestAllServices();
            Game.Do("wait 0.5");
            Assert.Single(Object.FindObjectsByType<BuildingServices>(FindObjectsSortMode.None));

            // Out of range and back in: the areas go and come as the ship crosses the radius.
            Ship.position = new Vector3(0f, 0f, -1000f);
            Assert.True(Game.WaitFor(ServiceIconsGone), "the icons stayed out of range");
            Assert.Empty(ServiceUIManager.GetToolboxServiceTypes());
            ToolboxMenuUI.Close();
            // The setting is off for the way back in, so the toolbox must stay closed even though
            // the services return.
            GameSettings.SetOpenToolboxOnServiceArea(false);
            // 399 m is just inside the 400 m radius, so all five toolbox services come back.
            Ship.position = new Vector3(0f, 0f, -399f);
            Assert.True(Game.WaitFor(() => ServiceUIManager.GetToolboxServiceTypes().Count == 5), "the services did not come back in range");
            // The short wait gives any automatic opening time to happen before the closed state is
            // asserted.
            Game.Do("wait 0.2");
            Assert.False(ToolboxMenuUI.IsOpen);
            GameSettings.SetOpenToolboxOnServiceArea(true);
            ToolboxMenuUI.Open();
            Assert.True(Game.WaitFor(ServiceIconsShown), "the icons did not show in the opened toolbox");

            // Trading has no window of its own here.
            ServiceUIManager.OpenServiceWindow(ServiceType.Trading);
            Game.Do("wait 0.1");
            // Asking for Trading's window creates no TradingCanvas.
            Assert.Null(Game.Active("TradingCanvas"));
        }

        // ───────────────────────── store ─────────────────────────

        [Fact]
        public void Store_BuyTabListsTheCatalog_BuyingChargesAndFillsTheInventory()
        {
            AtStation();
            OpenStore();
            Assert.False(StoreUI.IsOnSellTab);
            // The buy tab shows one listing per entry in the server's store data.
            Assert.Equal(Game.Server.Data.Store.Count, StoreUI.CurrentListings.Count);
            // The stone listing sells a stack of 10 for 3 credits, so one click should add 10
            // units and take 3 credits.
            Assert.Equal(new[] { "Stone x10", "3 Cr" }, RowTexts("ListingScroll/Viewport/Content/Row_18"));
            int credits = Inventory.GetTotalCredits(), stones = Game.Units(18);

            Game.Do("click ListingScroll/Viewport/Content/Row_18/ActionBtn");
            // The status text and the unit count are polled together, because the server's reply
            // updates both.
            Assert.True(Game.WaitFor(() => StoreStatus == "Bought 10 x Stone." && Game.Units(18) == stones + 10), "the purchase did not land");
            Assert.Equal(credits - 3, Inventory.GetTotalCredits());
        }

        [Fact]
        public void Store_NotEnoughCredits_BuyIsDisabledAndTheServerRefuses()
        {
            AtStation();
            OpenStore();
            int credits = Inventory.GetTotalCredits();
            var anchor = Game.Active("ListingScroll/Viewport/Content/Row_267/ActionBtn").GetComponent<Button>();
            // Row 267 costs 1200, more than the credits held, so its button is disabled and the
            // click below changes nothing.
            Assert.False(anchor.interactable);
            Game.Do("click ListingScroll/Viewport/Content/Row_267/ActionBtn", "wait 0.3");
            Assert.Equal(0, Game.Units(267));

            // Sending the purchase directly skips the disabled button, so the refusal comes from
            // the server. The status then shows the credits held against the 1200 price.
            Inventory.SendPurchaseStoreItem(267, 1);
            Assert.True(Game.WaitFor(() => StoreStatus == $"Not enough credits ({credits} of 1200)."), "no refusal shown: " + StoreStatus);
            Assert.Equal(credits, Inventory.GetTotalCredits());
            Assert.Equal(0, Game.Units(267));
        }

        [Fact]
        public void Store_SellTab_DroppedStonesArePricedAndSold()
        {
            AtStation();
            OpenStore();
            // The inventory window is opened so its item cells can be dragged onto the sell zone.
            Game.Do("click Tab_Sell", "click Item_Inventory");
            Assert.True(StoreUI.IsOnSellTab);
            var stone = Inventory.Items.First(i => i.DefinitionId == 18);
            // Stone is priced at 2 credits per unit, so a stack of 25 would total 50.
            int credits = Inventory.GetTotalCredits(), price = 2 * stone.Quantity;
            string cell = "Storage_" + stone.StorageId + "/Items/Item_18";
            Game.Shown(cell);

            // Dropping the whole stack stages one row showing the name and quantity, and the panel
            // total updates before anything is sent.
            Game.Do("drag " + cell + " SellDropZone");
            Assert.Equal(new[] { $"Stone x{stone.Quantity}" }, RowTexts("StagedScroll/Viewport/Content/Row_18"));
            Assert.Equal($"Total: {price} Cr", Text("SellPanel/Text"));

            Game.Do("click SellBtn");
            // After the sale the staged row is removed and the total drops back to 0.
            Assert.True(Game.WaitFor(() => StoreStatus == $"Sold 1 stack(s) for {price} Cr." && Game.Units(18) == 0), "the sale did not land: " + StoreStatus);
            Assert.Equal(credits + price, Inventory.GetTotalCredits());
            Assert.Null(Game.Active("StagedScroll/Viewport/Content/Row_18"));
            Assert.Equal("Total: 0 Cr", Text("SellPanel/Text"));
        }

        [Fact]
        public void Store_SellZoneRefusesCreditsAndItemsOutOfReach()
        {
            AtStation();
            OpenStore();
            Game.Do("click Tab_Sell", "click Item_Inventory");
            var credit = Inventory.Items.First(i => i.DefinitionId == InventoryManager.GalacticCreditDefinitionId);
            // The credit stack is dragged onto the zone, and neither the staged list nor the
            // sellable list gains a row for it.
            Game.Do("drag Storage_" + credit.StorageId + "/Items/Item_1 SellDropZone");
            Assert.Null(Game.Active("StagedScroll/Viewport/Content/Row_1"));
            Assert.Null(Game.Active("SellableScroll/Viewport/Content/Row_1"));

            var zone = Game.Active("SellDropZone").GetComponent<StoreSellDropZone>();
            var stone = Inventory.Items.First(i => i.DefinitionId == 18);
            Assert.True(zone.CanAcceptItem(stone));
            // This is a stone stack in a storage that the player's inventory does not hold; the
            // zone refuses it even though stones are sellable.
            var elsewhere = new ItemInstance { InstanceId = "far-stack", DefinitionId = 18, Quantity = 5, StorageId = "stor-elsewhere" };
            Assert.False(zone.CanAcceptItem(elsewhere));
            // Calling the drop handler directly, without CanAcceptItem in front, still stages
            // nothing.
            zone.OnItemDropped(elsewhere);
            Assert.Null(Game.Active("StagedScroll/Viewport/Content/Row_18"));
        }

        // ───────────────────────── repair ─────────────────────────

        [Fact]
        public void Repair_AcceptAfterDamage_ChargesTheFeeClosesAndRefillsTheStructure()
        {
            AtStation();
            var combat = PlayerTracker.Instance.LocalPlayer.GetComponent<CombatLogic>();
            // The damage is dealt on the server's world for this client's player id; a positive
            // return means it landed.
            Assert.True(Game.Server.World.DamagePlayer(NetClient.Instance.PlayerId, 300f) > 0f);
            Assert.True(Game.WaitFor(() => combat.CurrentStructure < combat.TotalStructure), "the damage did not reach the ship");
            int credits = Inventory.GetTotalCredits();

            Game.Do("click Item_Repair");
            // The offer shows the fee, 1 credit for this damage.
            Assert.True(Game.WaitFor(() => Game.Shows("Repair your ship for 1 credits?")), "no repair offer shown");
            Game.Do("click AcceptBtn");
            Assert.True(Game.WaitFor(() => !RepairUI.IsOpen && combat.CurrentStructure == combat.TotalStructure), "the repair did not land");
            Assert.True(Game.WaitFor(() => Inventory.GetTotalCredits() == credits - 1), "the fee was not charged");
            // The structure bar shows both values without decimals, for example "450 / 450" for a
            // total of 450.
            Assert.True(Game.WaitFor(() => Game.Shows($"{combat.TotalStructure:0} / {combat.TotalStructure:0}")), "the structure bar did not refill");
        }

        [Fact]
        public void Repair_Refused_ShowsTheErrorAndStaysOpen()
        {
            AtStation();
            // An undamaged ship goes straight to accept.
            Game.Do("click Item_Repair", "click AcceptBtn");
            Assert.True(Game.WaitFor(() => Game.Shows("Your ship needs no repair.")), "no refusal shown");
            Assert.True(RepairUI.IsOpen);
            // After the refusal the window stays open and accept stays usable, so the player can
            // cancel or try again.
            Assert.True(Game.Active("AcceptBtn").GetComponent<Button>().interactable);
            Game.Do("click CancelBtn");
            Assert.False(RepairUI.IsOpen);
        }
    }
}

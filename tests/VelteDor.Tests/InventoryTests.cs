/*
 * Drives the inventory window end to end through the Game helper. Each test enters the sector with
 * OpenInventory, then clicks, drags and types on UI paths. It then watches InventoryManager's item
 * list and storage names, which the server fills. Units, Cell and Input read state back.
 * Transfers, renames and purchases go to the server and come back later. So checks on their
 * results mostly poll with Game.WaitFor, while checks that nothing changed wait a fixed time and
 * then assert.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// The inventory window on the server's storages: each test enters the sector as a new pilot, whose
    /// station storage holds the starter items (100 credits, 40 stone, 25 iron ore, 1 rocket launcher...)
    /// and whose ship cargo (50 m³) is empty.
    /// </summary>
    public class InventoryTests
    {
        /// <summary>
        /// Common prefix of the scrolled storage list's content. Cells plus a storage or module
        /// path, such as Storage_{id}/Header/NameInput, reaches an element inside the list.
        /// </summary>
        private const string Cells = "StorageUI/StorageCanvas/StoragePanel/StorageList/Viewport/Content/";

        /// <summary>
        /// Read through the singleton on every access, so the shortcuts below follow whatever
        /// inventory the server last sent.
        /// </summary>
        private static InventoryManager Inv => InventoryManager.Instance;
        /// <summary>
        /// The storage Inv treats as default, which these tests use as the station storage holding
        /// the starter items.
        /// </summary>
        private static string Station => Inv.DefaultStorageId;
        /// <summary>
        /// The active ship's cargo storage, the 50 m³ hold that starts empty.
        /// </summary>
        private static string Cargo => Inv.ActiveShipCargoStorageId;

        /// <summary>Enters the sector as a new pilot and opens the inventory from the toolbox.</summary>
        private static void OpenInventory(int role = 0)
        {
            // The callback sets the account's role on the server only when a non-zero role is
            // asked for, so role 0 leaves the new pilot as it is. The give-item tests pass
            // GameMaster here.
            Game.EnterSector(() => { if (role != 0) Game.Server.Accounts.SetRole(VelteDor.Client.Auth.TokenStorage.Username, role); });
            // Requires both items and a service provider before opening, so the window has stacks
            // to drag and the station storage counts as reachable.
            Assert.True(Game.WaitFor(() => Inv.Items.Count > 0 && !string.IsNullOrEmpty(Inv.CurrentServiceProviderId)), "the inventory did not arrive");
            // Item_Inventory is the toolbox entry that opens the window.
            Game.Do("click Item_Inventory");
            Assert.True(StorageUI.IsOpen);
        }

        /// <summary>
        /// Sums every stack of the definition in that storage and gives 0 when there is none.
        /// Units(19, Cargo) is 0 at the start and 3 after moving 3 of the 25 ore.
        /// </summary>
        private static int Units(int definitionId, string storageId) =>
            Inv.Items.Where(i => i.DefinitionId == definitionId && i.StorageId == storageId).Sum(i => i.Quantity);

        /// <summary>
        /// Path of a stack's cell below a storage. Definition 19 is the iron ore, 18 the stone, 107
        /// the rocket launcher, 1 the credits and 267 the anchor, as the tests' messages show.
        /// </summary>
        private static string Cell(string storageId, int definitionId) => $"Storage_{storageId}/Items/Item_{definitionId}";

        /// <summary>
        /// Reads the field's current text, so after a submit it shows what the UI kept rather than
        /// what was typed.
        /// </summary>
        private static string Input(string path) => Game.Active(path).GetComponent<TMP_InputField>().text;

        [Fact]
        public void InventoryListsTheServersStoragesAndItems()
        {
            OpenInventory();

            // The starter 100 credits in the station storage are what the panel totals.
            Assert.Equal("Credits: 100", Game.Text("StorageUI/StorageCanvas/StoragePanel/Credits"));
            Assert.EndsWith(" Storage", Inv.StorageNames[Station]);
            // The header's editable name field starts with the name the server gave the storage.
            Assert.Equal(Inv.StorageNames[Station], Input(Cells + $"Storage_{Station}/Header/NameInput"));
            // Used volume over capacity: 0 used of the cargo's 50 m³.
            Assert.True(Game.Shows("Shuttle One Cargo") && Game.Shows("0 / 50 m³"), "the ship cargo and its capacity are listed");
            Assert.NotNull(Game.Active(Cell(Station, 19)));
            Assert.True(Game.Shows("Iron Ore") && Game.Shows("25"), "a stack shows its name and quantity");
            Assert.True(Game.Shows("Empty"), "the empty cargo says so");

            // The OpenInventory key (C) closes and opens it again.
            Game.Do("key C");
            // The same key toggles the window, so one press closes it and the next opens it again.
            Assert.False(StorageUI.IsOpen);
            Game.Do("key C");
            Assert.True(StorageUI.IsOpen);
        }

        [Fact]
        public void DraggingASingleUnitOntoAnotherStorageMovesIt()
        {
            OpenInventory();

            // The launcher is a stack of one, so the drop sends the move at once without the
            // quantity dialog.
            Game.Do($"drag {Cell(Station, 107)} Storage_{Cargo}");
            Assert.False(TransferQuantityDialog.IsOpen, "a single unit moves without asking");
            Assert.True(Game.WaitFor(() => Units(107, Cargo) == 1), "the launcher did not reach the cargo");
            Assert.Equal(0, Units(107, Station));
            Assert.NotNull(Game.Active(Cell(Cargo, 107)));
        }

        [Fact]
        public void MovingPartOfAStackAsksTheAmount()
        {
            OpenInventory();

            // A 25-unit stack opens the quantity dialog instead, starting at 1.
            Game.Do($"drag {Cell(Station, 19)} Storage_{Cargo}");
            Assert.True(TransferQuantityDialog.IsOpen);
            Assert.Equal("1", Input("QuantityInput"));
            // Two Plus clicks raise 1 to 3 before confirming.
            Game.Do("click PlusButton", "click PlusButton", "click ConfirmButton");
            Assert.True(Game.WaitFor(() => Units(19, Cargo) == 3), "3 of the 25 did not move");
            // The move takes units off the source stack: 25 - 3 = 22 remain in the station.
            Assert.Equal(22, Units(19, Station));
            // Three ore units show as 0.3 m³, so ore weighs in at 0.1 m³ a unit here.
            Assert.True(Game.WaitFor(() => Game.Shows("0.3 / 50 m³")), "the cargo's used volume did not follow");

            // Cancel moves nothing; Max moves the whole stack (0 units: all of it), onto the existing one.
            Game.Do($"drag {Cell(Station, 19)} Storage_{Cargo}", "click CancelButton");
            Assert.False(TransferQuantityDialog.IsOpen);
            Game.Do($"drag {Cell(Station, 19)} Storage_{Cargo}", "click MaxButton", "click ConfirmButton");
            // The 22 left join the 3 already in the cargo, giving 25 there and none in the
            // station.
            Assert.True(Game.WaitFor(() => Units(19, Cargo) == 25 && Units(19, Station) == 0));
        }

        [Fact]
        public void AStorageOutOfReachIsNotListedAndRefusesDrops()
        {
            OpenInventory();
            // While docked at the provider, both the station storage and the ship cargo are
            // reachable.
            Assert.True(Inv.IsStorageAccessible(Station) && Inv.IsStorageAccessible(Cargo));

            // Away from the station only the ship cargo can be reached.
            Inv.SetCurrentServiceProvider(null);
            // The station storage depends on the current provider, so with none it is out of
            // reach, while the cargo stays reachable; a null id is refused.
            Assert.False(Inv.IsStorageAccessible(Station));
            Assert.True(Inv.IsStorageAccessible(Cargo));
            Assert.False(Inv.IsStorageAccessible(null));
            // Closing and reopening rebuilds the list, which now leaves out the unreachable
            // storage and the PurchaseRow.
            Game.Do("key C", "key C");
            Assert.Null(Game.Active($"Storage_{Station}"));
            Assert.Null(Game.Active("PurchaseRow"));
            Assert.NotNull(Game.Active($"Storage_{Cargo}"));

            IItemDropTarget cargoTarget = Game.Active($"Storage_{Cargo}").GetComponent<IItemDropTarget>();
            var ore = Inv.Items.First(i => i.DefinitionId == 19);
            Assert.True(cargoTarget.CanAcceptItem(ore));
            // A fresh ItemInstance already marked as in the cargo is refused by the cargo, while
            // the ore from the station storage is accepted.
            Assert.False(cargoTarget.CanAcceptItem(new VelteDor.Shared.Items.ItemInstance { DefinitionId = 19, Quantity = 1, StorageId = Cargo }), "a stack is not dropped where it already is");
        }

        [Fact]
        public void RenamingAStationStorageRenamesItOnTheServer()
        {
            OpenInventory();
            string field = Cells + $"Storage_{Station}/Header/NameInput";

            // Cleared first so the typed text is the whole new name.
            Game.Active(field).GetComponent<TMP_InputField>().text = string.Empty;
            Game.Do($"type {field} Ore Locker", $"submit {field}");
            // Polls until the server's rename has come back into StorageNames.
            Assert.True(Game.WaitFor(() => Inv.StorageNames[Station] == "Ore Locker"), "the server did not rename the storage");
            Assert.Equal("Ore Locker", Input(field));

            // A blank name asks nothing and puts the name back.
            Game.Active(field).GetComponent<TMP_InputField>().text = string.Empty;
            // Types only spaces and submits; after the short wait both the stored name and the
            // field still read the earlier name.
            Game.Do($"type {field}  ", $"submit {field}", "wait 0.3");
            Assert.Equal("Ore Locker", Inv.StorageNames[Station]);
            Assert.Equal("Ore Locker", Input(field));
        }

        [Fact]
        public void BuyingAStoragePaysFromTheStationStorageCredits()
        {
            OpenInventory();

            // With the credits in the cargo the station storage cannot pay the 50: nothing is bought.
            Game.Do($"drag {Cell(Station, 1)} Storage_{Cargo}", "click MaxButton", "click ConfirmButton");
            Assert.True(Game.WaitFor(() => Units(1, Cargo) == 100));
            Assert.Equal(100, Inv.GetTotalCredits());
            // GetTotalCredits counts every storage, while GetCreditsInDefaultContainer counts only
            // the station storage, so they read 100 against 0.
            Assert.Equal(0, Inv.GetCreditsInDefaultContainer());
            // The fixed wait is used because a refusal gives nothing to poll for.
            Game.Do("type BoxNameInput Spare", "click BuyStorageButton", "wait 2");
            // Only the station storage and the cargo are still listed, so nothing was bought,
            // though the name field is cleared anyway.
            Assert.Equal(2, Inv.StorageNames.Count);
            Assert.Equal(string.Empty, Input("BoxNameInput"));

            // Moving the 100 credits back lets the station storage pay.
            Game.Do($"drag {Cell(Cargo, 1)} Storage_{Station}", "click MaxButton", "click ConfirmButton");
            Assert.True(Game.WaitFor(() => Inv.GetCreditsInDefaultContainer() == 100));
            Game.Do("type BoxNameInput Spare", "click BuyStorageButton");
            // A third storage appears, and 100 less the 50 price leaves 50 credits.
            Assert.True(Game.WaitFor(() => Inv.StorageNames.Count == 3 && Inv.GetTotalCredits() == 50), "the storage was not bought");
            string bought = Inv.StorageNames.First(kv => kv.Value == "Spare").Key;
            // The bought storage is tied to the provider the pilot is docked at.
            Assert.Equal(Inv.CurrentServiceProviderId, Inv.StorageProviders[bought]);
            Assert.True(Game.WaitFor(() => Game.Text("StorageUI/StorageCanvas/StoragePanel/Credits") == "Credits: 50"));
            Assert.Equal("Spare", Input(Cells + $"Storage_{bought}/Header/NameInput"));
            Assert.NotNull(ShipInventoryManager.Instance);
        }

        [Fact]
        public void DoubleClickUsesOneUnitOfAConsumableAndToastsNewItems()
        {
            // The creative give request needs the GameMaster role.
            OpenInventory(role: (int)UserRole.GameMaster);
            NetClient.Instance.Send(NetMsgId.GmCreativeGiveItemRequest, new GmCreativeGiveItemRequest { DefinitionId = 267, Units = 2, RequestId = Guid.NewGuid() });
            // The given anchors land in the station storage.
            Assert.True(Game.WaitFor(() => Units(267, Station) == 2), "the anchors were not given");
            // The toast reads the count, two spaces, then the item name.
            Assert.True(Game.WaitFor(() => Game.Shows("+2  Gravitational Anchor")), "no acquisition toast");

            // Two quick clicks on the same cell count as a double click and use one of the two
            // anchors.
            Game.Do($"click {Cell(Station, 267)}", $"click {Cell(Station, 267)}");
            Assert.True(Game.WaitFor(() => Units(267, Station) == 1), "a double click did not use one anchor");

            // A single click uses nothing, nor does a double click on what is not consumable.
            Game.Do($"click {Cell(Station, 267)}", "wait 0.5", $"click {Cell(Station, 19)}", $"click {Cell(Station, 19)}", "wait 0.5");
            // After the half-second pauses, the lone click has left the remaining anchor in place,
            // and the double click on ore has used nothing.
            Assert.Equal(1, Units(267, Station));
            Assert.Equal(25, Units(19, Station));
        }

        [Fact]
        public void UninstallingAModulePutsItInTheStationStorage()
        {
            OpenInventory();
            // On the starter ship, module slot 5 holds the Basic Miner.
            Assert.Equal("Basic Miner", Game.Text(Cells + "InstalledModules/Module_5/Text"));

            Game.Do("click InstalledModules/Module_5/UninstallButton");
            // The uninstalled miner comes back as definition 104 in the station storage.
            Assert.True(Game.WaitFor(() => Units(104, Station) == 1), "the miner did not reach the station storage");
            // The ship's DNA string no longer names the miner once the server has applied the
            // change.
            Assert.True(Game.WaitFor(() => !ActionBarUI.ResolveLocalShipDna().Contains("Basic Miner")), "the miner is still on the ship");
            // Slot 5 then shows a different module, so the listing is rebuilt after the uninstall.
            Assert.Equal("Basic Heat Control Unit", Game.Text(Cells + "InstalledModules/Module_5/Text"));
        }

        [Fact]
        public void ItemInfoShowsTheDefinitionAndDeploysAnAnchor()
        {
            OpenInventory(role: (int)UserRole.GameMaster);

            // A right click opens the item info window for that stack.
            Game.Do($"rclick {Cell(Station, 107)}");
            Assert.True(Game.Shows("Fires guided rockets from a magazine."));
            Assert.Equal("Basic Rocket Launcher", Game.Text("ItemInfoCanvas/ItemInfoPanel/TitleBar/Title"));
            Assert.True(Game.Shows("Mass: 250"));
            // The launcher gets no deploy button, which does appear for the anchor below.
            Assert.Null(Game.Active("DeployBtn"));

            NetClient.Instance.Send(NetMsgId.GmCreativeGiveItemRequest, new GmCreativeGiveItemRequest { DefinitionId = 267, Units = 1, RequestId = Guid.NewGuid() });
            Assert.True(Game.WaitFor(() => Units(267, Station) == 1));
            Game.Do($"rclick {Cell(Station, 267)}");
            Assert.Equal("Gravitational Anchor", Game.Text("ItemInfoCanvas/ItemInfoPanel/TitleBar/Title"));
            Game.Do("click DeployBtn");
            // Deploying closes the info window at once.
            Assert.Null(Game.Active("ItemInfoCanvas"));
            // The server takes the deployed anchor out of the station storage.
            Assert.True(Game.WaitFor(() => Units(267, Station) == 0), "the anchor was not deployed");
        }

        [Fact]
        public void CargoFreeVolumeDecidesAFullHold()
        {
            OpenInventory();
            // Nothing in the cargo leaves the full 50 m³ free, so a 5 m³ yield fits.
            Assert.Equal(50f, Inv.GetActiveShipCargoFreeVolumeM3());
            Assert.False(Inv.IsActiveShipCargoFullForHarvest(5f));

            // 40 stone at 0.1 m³ each leave 46 m³ free.
            Game.Do($"drag {Cell(Station, 18)} Storage_{Cargo}", "click MaxButton", "click ConfirmButton");
            Assert.True(Game.WaitFor(() => Units(18, Cargo) == 40));
            // The third argument compares to 3 decimal places, since sums of 0.1 carry float
            // error.
            Assert.Equal(46f, Inv.GetActiveShipCargoFreeVolumeM3(), 3);
            // The yield is rounded to whole m³ before comparing with the 46 free: 46.6 becomes 47
            // and does not fit, while 46.4 becomes 46 and fits.
            Assert.True(Inv.IsActiveShipCargoFullForHarvest(46.6f), "a yield rounding above the free volume does not fit");
            Assert.False(Inv.IsActiveShipCargoFullForHarvest(46.4f));
            Assert.False(Inv.IsActiveShipCargoFullForHarvest(0.2f), "a tiny yield counts as 1 m³, which fits");
        }
    }
}

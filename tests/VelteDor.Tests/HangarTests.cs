/*
 * Drives the hangar end to end through the Game helpers. Each job test first calls OpenHangar,
 * then clicks, types and drags along named UI paths. It waits for state the server confirms:
 * inventory units, NetClient.PendingShipDNA and the rows of the ship list. Row turns a visible
 * label into a "#N" path among rows that share one name; Texts, Listed and ModuleObjects read back
 * what is shown and what is built. The rule tests call the planner, colour codec, DNA and name
 * rules directly, with no UI. WithAQuickHullBuild changes shared server item data and puts it back
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.Crafting;
using VelteDor.Client.Services.Hangar;
using VelteDor.Client.Services.Store;
using VelteDor.Client.UI;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// The hangar at the server stand-in's station: a new pilot flies "Shuttle One" (hull, two Phoenix Wings, engine,
    /// blaster, miner, heat control unit, reactor) and holds one Basic Rocket Launcher, one Empty Blueprint, 25 Iron
    /// Ore, 40 Stone and 100 credits; a new ship is a bare hull; a recycled ship's modules go to station storage.
    /// </summary>
    public class HangarTests
    {
        /// <summary>
        /// Item definition ids compared against Game.Units; ShuttleOne counts hulls held in stock,
        /// not the ship being flown.
        /// </summary>
        private const int ShuttleOne = 100, Engine = 102, Miner = 104, HeatControl = 105, RocketLauncher = 107, EmptyBlueprint = 467;
        /// <summary>
        /// Content roots of the scroll lists; Row appends a row name and a "#N" index to these
        /// paths.
        /// </summary>
        private const string Installed = "InstalledScroll/Scroll/Viewport/Content", Sources = "InventoryScroll/Scroll/Viewport/Content",
            ShipList = "MyShipsListScroll/Scroll/Viewport/Content", PaintList = "PaintList/Viewport/Content";

        /// <summary>
        /// Read on each access, so every call goes through InventoryManager.Instance.
        /// </summary>
        private static InventoryManager Inventory => InventoryManager.Instance;

        /// <summary>
        /// Looked up on every access, so after Game.EnterSector swaps in a new pilot this returns
        /// that pilot's ship, which the end of the module-edit test relies on.
        /// </summary>
        private static ShipController Ship => PlayerTracker.Instance.LocalPlayer.GetComponent<ShipController>();

        /// <summary>The module objects of the local ship, in order.</summary>
        private static string[] ModuleObjects()
        {
            // Each built module is a child of VisualRoot; the "(Clone)" suffix is stripped so
            // names compare directly with PrefabName values, e.g. "Basic Miner(Clone)" becomes
            // "Basic Miner".
            Transform root = Ship.transform.Find("BankingWrapper/VisualRoot");
            return Enumerable.Range(0, root.childCount).Select(i => root.GetChild(i).name.Replace("(Clone)", "")).ToArray();
        }

        /// <summary>In range of the station (a new pilot, or the live session), the tutorial skipped, the hangar open with the crafting state and listings in.</summary>
        private static void OpenHangar(bool newPilot = true)
        {
            // Both settings are reset because other tests toggle the HUD's hidden state and this
            // must not leak into the next one.
            GameSettings.SetOpenToolboxOnServiceArea(true);
            ShipHudVisibility.SetUserHidden(false);
            // A new pilot gets a fresh session; otherwise the live session and whatever ships it
            // already holds are kept.
            if (newPilot) Game.EnterSector();
            else Game.InSector();
            // The inventory of an earlier session stays until the new one arrives.
            Assert.True(!newPilot || Game.WaitFor(NewPilotInventory), "the new pilot's inventory did not arrive");
            // A ship more than 300 units from the origin is moved back to (0, 0, -150), e.g. after
            // the range test left it at z = -1000.
            if (Vector3.Distance(Ship.transform.position, Vector3.zero) > 300f) Ship.transform.position = new Vector3(0f, 0f, -150f);
            // Item names come from ItemDatabase, so Row lookups by label need it initialised as
            // well as the Hangar service offered.
            Assert.True(Game.WaitFor(() => ServiceUIManager.GetToolboxServiceTypes().Contains(ServiceType.Hangar) && ItemDatabase.IsInitialized), "not in the hangar's range");
            ToolboxMenuUI.Open();
            Assert.True(Game.WaitFor(() => Game.Active("Item_Hangar") != null), "the hangar service did not show");
            // The tutorial prompt is skipped only when it actually shows.
            if (Game.Active("SkipTutorial") != null) Game.Do("click SkipTutorial");
            // Any hangar left open is hidden first, so the click below opens it afresh.
            HangarUI.Hide();
            Game.Do("click Item_Hangar");
            // Store listings and the crafting state must be in before tests use the Store and
            // Craft filters or their prices and times.
            Assert.True(Game.WaitFor(() => HangarUI.IsOpen && StoreUI.CurrentListings.Count > 0 && CraftingClient.Instance.CurrentState != null), "the hangar did not open");
        }

        /// <summary>
        /// Also requires no Shuttle One in stock, since the starter hull is flown rather than held.
        /// </summary>
        private static bool NewPilotInventory() => Game.Units(RocketLauncher) == 1 && Game.Units(EmptyBlueprint) == 1 && Game.Units(ShuttleOne) == 0 && Game.Units(1) == 100;

        /// <summary>The row of a grid or list showing <paramref name="label"/>: rows share one name, the start's "#N" picks among them.</summary>
        private static string Row(string content, string rowName, string label)
        {
            // Waits up to 5 s for the label anywhere under the content root before searching row
            // by row.
            Assert.True(Game.WaitFor(() => Game.Active(content) != null && Game.Active(content).GetComponentsInChildren<TMP_Text>().Any(t => t.text == label), 5f), label + " is not listed");
            Transform list = Game.Active(content).transform;
            // n is the 1-based index among active rows named rowName; hidden and differently named
            // children do not advance it.
            int n = 0;
            for (int i = 0; i < list.childCount; i++)
            {
                Transform row = list.GetChild(i);
                if (row.name != rowName || !row.gameObject.activeInHierarchy) continue;
                n++;
                // E.g. if the label sits in the third active "ModuleCell", this returns the
                // content path plus "/ModuleCell#3".
                if (row.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label)) return content + "/" + rowName + "#" + n;
            }
            // Reached when the label exists under the content root but in no active row of that
            // name.
            throw new Xunit.Sdk.XunitException(label + " is not listed in " + content);
        }

        /// <summary>The non-empty texts shown right under <paramref name="parent"/>.</summary>
        private static string[] Texts(string parent) =>
            Game.Active(parent).GetComponentsInChildren<TMP_Text>().Where(t => t.transform.parent.name == parent.Split('/').Last() && t.text.Length > 0).Select(t => t.text).ToArray();

        /// <summary>
        /// True when any text in the ship list equals the label exactly; it reads only the list as
        /// currently shown.
        /// </summary>
        private static bool Listed(string label) => Game.Active(ShipList).GetComponentsInChildren<TMP_Text>().Any(t => t.text == label);

        private static void MyShips()
        {
            // The tab name is quoted because it contains a space.
            Game.Do("click \"Tab_My Ships\"");
            // The Add Ship button showing marks the My Ships tab as open.
            Game.Shown("AddShipBtn");
        }

        private static void AddShip(string name)
        {
            MyShips();
            Game.Do("click AddShipBtn", "type AddShipNameInput " + name, "click CreateShipBtn");
            // Success needs the popup closed as well as the name listed; a refused name leaves the
            // popup open, which the duplicate-name test then types into again.
            Assert.True(Game.WaitFor(() => Game.Active("AddShipPopupCanvas") == null && Listed(name)), name + " was not added");
        }

        /// <summary>Makes the listed ship <paramref name="name"/> the active one.</summary>
        private static void SwitchTo(string name)
        {
            // The active ship's row has no switch button, so this waits up to 5 s for it to appear
            // on the target row.
            Assert.True(Game.WaitFor(() => Game.Active(Row(ShipList, "ShipRow", name) + "/SwitchActiveShipBtn") != null, 5f), name + " cannot be switched to");
            Game.Do("click " + Row(ShipList, "ShipRow", name) + "/SwitchActiveShipBtn");
            // For Shuttle One, a rebuild with more than one module object also counts, because the
            // bare hulls switched from have only one.
            Assert.True(Game.WaitFor(() => ShipVisualDNA.GetShipName(Ship.CurrentDNA) == name || name == "Shuttle One" && ModuleObjects().Length > 1), "no switch to " + name);
        }

        /// <summary>A blueprint of a new bare-hull ship "Spare" (saved while flying it), then Spare recycled, so its hull is in stock.</summary>
        private static ItemInstance SpareBlueprintAndHullInStock()
        {
            AddShip("Spare");
            // The blueprint is saved while flying Spare, so it holds Spare's bare-hull DNA rather
            // than the starter ship's.
            SwitchTo("Spare");
            Game.Do("click BlueprintSlot", "click SaveCurrent");
            Game.Shown("BlueprintInsertRow/BuildShip");
            // Shuttle One is flown again before Spare is recycled.
            SwitchTo("Shuttle One");
            Game.Do("click " + Row(ShipList, "ShipRow", "Spare") + "/RecycleShipBtn", "click RecycleBtn");
            // Recycling Spare returns its hull, taking Shuttle One units in stock from 0 to 1.
            Assert.True(Game.WaitFor(() => !Listed("Spare") && Game.Units(ShuttleOne) == 1), "Spare was not recycled");
            // The saved blueprint keeps the Empty Blueprint definition id, so Single finds the one
            // item a new pilot holds.
            return Inventory.Items.Single(i => i.DefinitionId == EmptyBlueprint);
        }

        // ───────────────────────── jobs ─────────────────────────

        [Fact]
        public void Open_TabsAndHangarCamera_UnsavedEditsWarnBeforeClosing_F1AndLeavingTheRangeClose()
        {
            OpenHangar();
            Assert.NotNull(Game.Active("Tab_Modules"));
            Assert.NotNull(Game.Active("Tab_Paint"));
            // Opening the hangar both locks the hangar camera and puts the ship in HangarMode.
            Assert.True(ShipCamera.Active.IsHangarCameraLocked);
            Assert.True(Ship.HangarMode);

            Game.Do("click EditModePlusBtn", "click FilterStock");
            // A stock launcher is placed and confirmed with Done but not finished, so closing must
            // warn about unsaved module changes.
            Game.Do("click " + Row(Sources, "ModuleCell", "Basic Rocket Launcher"), "click EditorDoneBtn", "click HangarPanel/TitleBar/CloseButton");
            Assert.True(HangarUI.IsOpen);
            Assert.True(Game.Shows("You have unsaved module changes."));
            Game.Do("click DiscardBtn");
            Assert.False(HangarUI.IsOpen);
            Assert.False(Ship.HangarMode);
            // Discarding drops the placed launcher, so it is never built on the ship.
            Assert.DoesNotContain("Basic Rocket Launcher", ModuleObjects());

            Game.Do("click Item_Hangar");
            Assert.True(HangarUI.IsOpen);
            // The first F1 closes the hangar; after the second one the toolbox is opened again
            // before the hangar is clicked.
            Game.Do("key F1");
            Assert.False(HangarUI.IsOpen);
            Game.Do("key F1");
            ToolboxMenuUI.Open();
            Game.Do("click Item_Hangar");
            Assert.True(HangarUI.IsOpen);

            // Out of the station's range the hangar closes.
            Ship.transform.position = new Vector3(0f, 0f, -1000f);
            Assert.True(Game.WaitFor(() => !HangarUI.IsOpen), "the hangar stayed open out of range");
        }

        [Fact]
        public void ModuleEdit_AddMoveAndRemove_FinishAppliesItOnTheServer_TheConfirmedDnaIsTheNewBaseline()
        {
            OpenHangar();
            Game.Do("click EditModePlusBtn", "click FilterStock");
            // The launcher's Y is typed as 1.5 and submitted, then a short wait before the gizmo
            // is dragged.
            Game.Do("click " + Row(Sources, "ModuleCell", "Basic Rocket Launcher"), "type InputY 1.5", "submit InputY", "wait 0.1");
            // The move gizmo: its X arrow dragged one metre further out.
            Transform launcher = Ship.transform.Find("BankingWrapper/VisualRoot").GetChild(8);
            Camera cam = ShipCamera.Active.Camera;
            // Points 0.6 m and 1.6 m along the launcher's right axis, projected to screen, so the
            // drag moves it about 1 m along X.
            Vector3 from = cam.WorldToScreenPoint(launcher.position + launcher.right * 0.6f), to = cam.WorldToScreenPoint(launcher.position + launcher.right * 1.6f);
            // Invariant formatting keeps the drag command's coordinates free of culture-specific
            // digits or separators.
            Game.Do(System.FormattableString.Invariant($"mousedrag {from.x:F0},{from.y:F0} {to.x:F0},{to.y:F0}"));
            // Parsed with the invariant culture; the 0.8 to 1.2 range allows for drag rounding
            // around the 1 m move.
            Assert.InRange(float.Parse(Game.Active("InputX").GetComponent<TMP_InputField>().text, System.Globalization.CultureInfo.InvariantCulture), 0.8f, 1.2f);
            Game.Do("click EditorDoneBtn", "click FilterInstalled");
            // The installed miner is removed, and a Phoenix Wing is added from the Craft filter
            // rather than from stock.
            Game.Do("click " + Row(Installed, "ModuleCell", "Basic Miner"), "click EditorRemoveBtn", "click FilterCraft");
            Game.Do("click " + Row(Sources, "ModuleCell", "Phoenix Wing"), "click EditorDoneBtn");
            // The footer shows only the wing's 10 s craft and no credit cost.
            Assert.Equal(new[] { "Craft: 10s" }, Texts("FinishEditFooter"));

            Game.Do("click FinishEditBtn");
            // Removing the miner puts it in stock (0 to 1), while placing the launcher takes it
            // out (1 to 0, checked below).
            Assert.True(Game.WaitFor(() => Game.Active("EditModePlusBtn") != null && Game.Units(Miner) == 1), "the edit was not applied");
            Assert.Equal(0, Game.Units(RocketLauncher));
            // PendingShipDNA holds the DNA confirmed after the finish, which the checks below
            // treat as the new baseline.
            var confirmed = ShipVisualDNA.DecodeModules(NetClient.Instance.PendingShipDNA);
            var placed = confirmed.Single(m => m.PrefabName == "Basic Rocket Launcher");
            Assert.Equal(1.5f, placed.PosY);
            Assert.InRange(placed.PosX, 0.8f, 1.2f);
            Assert.DoesNotContain(confirmed, m => m.PrefabName == "Basic Miner");
            // The two starter wings plus the crafted one make three.
            Assert.Equal(3, confirmed.Count(m => m.PrefabName == "Phoenix Wing"));
            // The built module objects match the confirmed DNA's modules in the same order.
            Assert.Equal(confirmed.Select(m => m.PrefabName), ModuleObjects());

            // The crafted wing locks module edits for its crafting time.
            Game.Do("click EditModePlusBtn");
            // No Stock filter means module edits are locked while the wing's crafting time runs.
            Assert.Null(Game.Active("FilterStock"));
            Assert.StartsWith("Module edits unlock in 0:", Texts("FinishEditFooter").Single());

            // The next pilot's ship stays their own when hiding the GUI closes the hangar they never opened.
            Game.EnterSector();
            // The new pilot's DNA is captured before the HUD is hidden and reset, so the check can
            // show the hangar did not push an earlier ship onto it.
            string own = Ship.CurrentDNA;
            ShipHudVisibility.ToggleUserHidden();
            ShipHudVisibility.ResetUserHidden();
            Assert.Equal(own, Ship.CurrentDNA);
        }

        [Fact]
        public void ModuleEdit_ARefusedFinishKeepsTheSessionForARetry()
        {
            OpenHangar();
            Game.Do("click EditModePlusBtn", "click FilterStore");
            Game.Do("click " + Row(Sources, "ModuleCell", "Basic Blaster"), "click EditorDoneBtn");
            // The expected footer text includes its two trailing spaces exactly.
            Assert.Equal(new[] { "Cost: 350 Cr  " }, Texts("FinishEditFooter"));
            Game.Do("click FinishEditBtn");
            // The blaster costs 350 credits against the new pilot's 100, so the server refuses the
            // finish.
            Assert.True(Game.WaitFor(() => Game.Shows("This edit costs 350 credits.")), "no refusal");
            Assert.NotNull(Game.Active("FilterStore"));
            // The refused session stays open: the Store filter still shows, the added blaster
            // stays built beside the starter's, and Finish can be pressed again.
            Assert.Equal(2, ModuleObjects().Count(m => m == "Basic Blaster"));
            Assert.True(Game.Active("FinishEditBtn").GetComponent<UnityEngine.UI.Button>().interactable);
        }

        [Fact]
        public void MyShips_AddAShip_ItIsListed_ATakenNameIsRefused_BadCharactersAreNotTaken()
        {
            OpenHangar(newPilot: false);
            // Six hex characters from a new Guid keep the name apart from ships left by earlier
            // runs in the live session.
            string name = "Add " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            AddShip(name);
            // The same name is entered again in a reopened popup.
            Game.Do("click AddShipBtn", "type AddShipNameInput " + name, "click CreateShipBtn");
            Assert.True(Game.WaitFor(() => Game.Shows("You already have a ship with that name.")), "a second ship of that name was not refused");
            // Characters a name may not hold are not taken, and 30 characters at most.
            Game.Do("type AddShipNameInput Bad<name>" + new string('x', 30));
            // '<' and '>' are dropped and the rest is cut at 30: "Badname" is 7 characters,
            // leaving room for 23 x's.
            Assert.Equal("Badname" + new string('x', 23), Game.Active("AddShipNameInput").GetComponent<TMP_InputField>().text);
            Game.Do("click AddShipPopupCanvas/Panel/CancelBtn");
            // The popup is cancelled, so the trimmed name is never created.
            Assert.False(Listed("Badname" + new string('x', 23)));
        }

        [Fact]
        public void MyShips_SwitchActiveShip_TheShipIsRebuiltFromItsDna()
        {
            OpenHangar();
            AddShip("Scout");
            // The starter ship builds 8 module objects: the hull plus the seven modules it
            // carries.
            Assert.Equal(8, ModuleObjects().Length);
            SwitchTo("Scout");
            // A new ship is a bare hull, so its only module object is the Shuttle One hull.
            Assert.Equal(new[] { "Shuttle One" }, ModuleObjects());
            // The active ship's row offers no switch button.
            Assert.Null(Game.Active(Row(ShipList, "ShipRow", "Scout") + "/SwitchActiveShipBtn"));
            SwitchTo("Shuttle One");
            Assert.Equal(8, ModuleObjects().Length);
        }

        [Fact]
        public void MyShips_RecycleAfterItsConfirm_ItsModulesGoToStorage()
        {
            OpenHangar(newPilot: false);
            string name = "Old " + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            AddShip(name);
            // Hull count taken before recycling, since the live session may already hold hulls.
            int hulls = Game.Units(ShuttleOne);
            Game.Do("click " + Row(ShipList, "ShipRow", name) + "/RecycleShipBtn");
            Assert.True(Game.Shows($"Recycle \"{name}\"?"));
            // Cancelling the confirm leaves the ship listed.
            Game.Do("click RecycleShipConfirmCanvas/Panel/CancelBtn");
            Assert.True(Listed(name));

            Game.Do("click " + Row(ShipList, "ShipRow", name) + "/RecycleShipBtn", "click RecycleBtn");
            // Confirming removes the row and returns the ship's hull, adding exactly one to stock.
            Assert.True(Game.WaitFor(() => !Listed(name) && Game.Units(ShuttleOne) == hulls + 1), "the ship was not recycled");
        }

        [Fact]
        public void MyShips_RenameInline_TheNewNameIsListedAndFlown()
        {
            OpenHangar(newPilot: false);
            // A '|' in the name stays in it, though the DNA separates its segments with '|'.
            string name = "Ren|" + System.Guid.NewGuid().ToString("N").Substring(0, 6);
            // Names stop at 30 characters.
            name += new string('x', 20);
            // The typed name is 33 characters (4 + 6 + 20, plus "yyy"), so the last three are cut
            // off at 30.
            Game.Do("click Tab_Modules", "click ShipNameEditBtn", "type ShipNameInput " + name + "yyy", "submit ShipNameInput");
            // The row shows the new name at once, before the server confirms it below.
            Assert.Equal(new[] { name }, Texts("ShipNameRow"));
            // The confirmation is read from the name inside PendingShipDNA.
            Assert.True(Game.WaitFor(() => ShipVisualDNA.GetShipName(NetClient.Instance.PendingShipDNA) == name), "the server did not confirm the name");
            MyShips();
            Assert.True(Game.WaitFor(() => Listed(name)), "the new name is not listed");
        }

        [Fact]
        public void Blueprint_SaveCurrent_TheBlueprintItemCarriesTheShipsDna()
        {
            OpenHangar();
            MyShips();
            Game.Do("click BlueprintSlot");
            Game.Shown("SaveCurrent");
            Game.Do("click SaveCurrent");
            Game.Shown("BlueprintInsertRow/BuildShip");
            // The saved blueprint also enables the Build Ship and Preview buttons, checked here
            // and below.
            Assert.True(Game.Shows("Blueprint saved."));
            ItemInstance saved = Inventory.Items.Single(i => i.DefinitionId == EmptyBlueprint);
            Assert.True(HangarBlueprintUtility.TryGetBlueprintDna(saved, out string dna));
            // The blueprint's DNA equals the currently confirmed ship DNA.
            Assert.Equal(NetClient.Instance.PendingShipDNA, dna);
            // Saving also gives the blueprint a positive registry id.
            Assert.True(HangarBlueprintUtility.TryGetBlueprintRegistryId(saved, out int id) && id > 0);
            Assert.NotNull(Game.Active("PreviewBlueprint"));
        }

        [Fact]
        public void Blueprint_Preview_ShowsTheBlueprintsShip_ASecondClickRestoresTheShip()
        {
            OpenHangar();
            SpareBlueprintAndHullInStock();
            Assert.Equal(8, ModuleObjects().Length);
            Game.Do("click PreviewBlueprint");
            // Spare's blueprint is a bare hull, so the preview shows one module object.
            Assert.True(Game.WaitFor(() => ModuleObjects().Length == 1), "no preview");
            Assert.True(Game.Shows("Previewing Spare"));
            Game.Do("click PreviewBlueprint");
            // A second click restores the starter ship's 8 module objects.
            Assert.True(Game.WaitFor(() => ModuleObjects().Length == 8), "the ship was not restored");
        }

        /// <summary>Runs a build with the hull's crafting time at 2 s on the server, restored afterwards.</summary>
        private static void WithAQuickHullBuild(Action build)
        {
            // This is the server's item data, shared by every later test, so the change below must
            // be reverted.
            var hull = Game.Server.Data.Item(ShuttleOne);
            float craftingTime = hull.CraftingTime;
            hull.CraftingTime = 2f;
            // The finally block restores the crafting time even when an assertion inside the build
            // throws.
            try { build(); }
            finally { hull.CraftingTime = craftingTime; }
        }

        [Fact]
        public void Blueprint_BuildShip_CountdownThenBuilding_TheNewShipIsListed()
        {
            OpenHangar();
            SpareBlueprintAndHullInStock();
            WithAQuickHullBuild(() =>
            {
                Game.Do("click BuildShip");
                Assert.True(Game.WaitFor(() => ShipManufactureSession.Phase == ShipManufactureTrackPhase.Countdown), "the build did not start");
                // With a 2 s hull build, the countdown reads 00:01 or 00:02 in the row's second
                // text.
                Assert.Matches("^00:0[12]$", Game.Active("PendingManufactureRow").GetComponentsInChildren<TMP_Text>()[1].text);
                // Starting the build consumes the hull from stock.
                Assert.Equal(0, Game.Units(ShuttleOne));
                Assert.Null(Game.Active("BlueprintInsertRow/BuildShip"));
                // The building phase must follow within 4 s, and the new ship must be listed with
                // the pending row gone within 8 s.
                Assert.True(Game.WaitFor(() => ShipManufactureSession.Phase == ShipManufactureTrackPhase.Building, 4f), "no building phase");
                Assert.True(Game.WaitFor(() => Listed("Spare") && Game.Active("PendingManufactureRow") == null, 8f),
                    $"the built ship was not listed ({ShipManufactureSession.Phase}, listed: {Listed("Spare")})");
                Assert.False(ShipManufactureSession.HasPendingManufacture);
            });
        }

        [Fact]
        public void Blueprint_BuildFailsWhenItsNameIsTakenMeanwhile_TheFailedRowIsDismissed()
        {
            OpenHangar();
            SpareBlueprintAndHullInStock();
            WithAQuickHullBuild(() =>
            {
                Game.Do("click BuildShip");
                Game.Shown("PendingManufactureRow");
                // Creating a ship named Spare while the build is pending takes its name, so the
                // build fails when it completes.
                AddShip("Spare");
                Assert.True(Game.WaitFor(() => Game.Active("DismissFailedManufactureBtn") != null, 8f), "the build did not fail");
                Assert.True(Game.Shows("You already have a ship with that name."));
                Game.Do("click DismissFailedManufactureBtn");
                Assert.True(Game.WaitFor(() => Game.Active("PendingManufactureRow") == null), "the failed row stayed");
                // Dismissing the failed row also clears the pending manufacture.
                Assert.False(ShipManufactureSession.HasPendingManufacture);
            });
        }

        [Fact]
        public void Paint_PickAColour_PriceShown_SaveChargesAndTheConfirmedDnaEndsTheWait()
        {
            OpenHangar(newPilot: false);
            Game.Do("click Tab_Paint");
            // Module art is a blank placeholder here; the hull gets the single-colour material a real model has.
            Ship.transform.Find("BankingWrapper/VisualRoot").GetChild(0).gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            Game.Do("click Tab_Modules", "click Tab_Paint");
            Game.Do("click " + Row(PaintList, "ModuleCell", "Shuttle One"));
            Assert.Equal("Shuttle One", Game.Text("PaintDetail/Text"));
            // A single-colour material leaves only one colour tab, so no second tab exists.
            Assert.Null(Game.Active("PaintColorTab#2"));

            // The colour picked on the strip and field is copied to the system clipboard as hex.
            Game.Do("click HueStrip", "click SvField", "click CopyHex");
            Assert.Equal("#408080", GUIUtility.systemCopyBuffer);
            // Pasting reads the system clipboard, so it is set directly here.
            GUIUtility.systemCopyBuffer = "#FF8000";
            Game.Do("click PasteHex");
            Assert.Equal("#FF8000", Game.Text("HexDisplay/Text"));
            // The save cluster shows 1, and saving takes exactly 1 credit, as checked below.
            Assert.Equal("1", Game.Text("PaintSaveCluster/Text"));
            int credits = Inventory.GetTotalCredits();

            Game.Do("click PaintSaveBtn");
            // The wait ends only when the confirmed DNA carries the new primary colour on module 0
            // and the credits have dropped.
            Assert.True(Game.WaitFor(() => ShipVisualDNA.DecodeModules(NetClient.Instance.PendingShipDNA)[0].ColorPrimary == 0xFF8000
                && Inventory.GetTotalCredits() == credits - 1), "the paint was not saved");
            // After confirmation the cluster reads 0 and the Save button is disabled.
            Assert.Equal("0", Game.Text("PaintSaveCluster/Text"));
            Assert.False(Game.Active("PaintSaveBtn").GetComponent<UnityEngine.UI.Button>().interactable);
        }

        // ───────────────────────── rules ─────────────────────────

        [Fact]
        public void Planner_StockThenCraftThenStore_ElseUnavailable_CanStartNeedsMaterialsCreditsAndAName()
        {
            // A moderator, who may give himself items.
            Game.EnterSector(() => Game.Server.Accounts.SetRole(VelteDor.Client.Auth.TokenStorage.Username, (int)UserRole.Moderator));
            // Game.EnterSector is called directly here, so the inventory wait that OpenHangar
            // would do is done first.
            Assert.True(Game.WaitFor(NewPilotInventory), "the new pilot's inventory did not arrive");
            OpenHangar(newPilot: false);
            // A new pilot owns one launcher, no engine and no heat control unit.
            Assert.Equal((1, 0, 0), (Game.Units(RocketLauncher), Game.Units(Engine), Game.Units(HeatControl)));
            // An engine, two launchers and a heat control unit, against one launcher in stock.
            var mods = new List<ShipModuleData>
            {
                new ShipModuleData { PrefabName = "Basic Engine" }, new ShipModuleData { PrefabName = "Basic Rocket Launcher" },
                new ShipModuleData { PrefabName = "Basic Rocket Launcher" }, new ShipModuleData { PrefabName = "Basic Heat Control Unit" },
            };
            var listings = new List<StoreListingDto> { new StoreListingDto { DefinitionId = RocketLauncher, PriceCredits = 600 } };
            // RocketLauncher + 1000 is not the launcher's id, so only the engine is craftable and
            // the heat control unit can come from nowhere.
            var crafting = new CraftingStatePacket { UnlockedModuleDefinitionIds = new List<int> { Engine, RocketLauncher + 1000 } };
            var plan = ShipManufacturePlanner.Build(ShipVisualDNA.Encode(mods), listings, crafting);

            // One launcher comes from stock and the second is bought for 600.
            Assert.Equal((RocketLauncher, 1), (plan.InStock.Single().DefinitionId, plan.InStock.Single().Quantity));
            Assert.Equal((RocketLauncher, 1, 600), (plan.ToPurchase.Single().DefinitionId, plan.ToPurchase.Single().Quantity, plan.ToPurchase.Single().StorePriceCredits));
            // The engine's recipe needs 15 Iron Ore and 5 of item 20, which a new pilot lacks.
            Assert.Equal((Engine, false), (plan.ToCraft.Single().DefinitionId, plan.ToCraft.Single().HasCraftMaterials));
            Assert.False(plan.AllCraftMaterialsAvailable);
            // The total is 600, plus 1 when BetaCraftMode is on.
            Assert.Equal(600 + (VelteDor.Shared.Crafting.CraftingConstants.BetaCraftMode ? 1 : 0), plan.TotalCostCredits);
            // The new pilot's 100 credits do not cover 600.
            Assert.False(plan.CanAffordPurchases);
            Assert.Equal("Basic Heat Control Unit", plan.Unavailable.Single().DisplayName);
            Assert.True(plan.HasBlockingGaps);
            // The asserted total craft duration is 75,000 ms.
            Assert.Equal(15_000L + 2 * 25_000L + 10_000L, plan.TotalCraftDurationMs);
            // Gaps, unaffordable purchases or missing materials each block the start.
            Assert.False(plan.CanStart("Ship"));

            plan.HasBlockingGaps = false;
            plan.CanAffordPurchases = true;
            plan.AllCraftMaterialsAvailable = true;
            // With all three flags clear, CanStart still requires a valid name: 31 characters are
            // refused.
            Assert.True(plan.CanStart("Ship"));
            Assert.False(plan.CanStart(new string('x', 31)));
            plan.AllCraftMaterialsAvailable = false;
            Assert.False(plan.CanStart("Ship"));
            // An empty DNA counts as a blocking gap.
            Assert.True(ShipManufacturePlanner.Build("", listings, crafting).HasBlockingGaps);

            // A new pilot's 25 Iron Ore cover an engine (15) or a miner (12), not both: the second craft lacks them.
            NetClient.Instance.Send(NetMsgId.GmCreativeGiveItemRequest, new GmCreativeGiveItemRequest { DefinitionId = 20, Units = 5, RequestId = Guid.NewGuid() });
            Assert.True(Game.WaitFor(() => Game.Units(20) == 5), "the engine's other material was not given");
            crafting.UnlockedModuleDefinitionIds.Add(Miner);
            mods = new List<ShipModuleData> { new ShipModuleData { PrefabName = "Basic Engine" }, new ShipModuleData { PrefabName = "Basic Miner" } };
            plan = ShipManufacturePlanner.Build(ShipVisualDNA.Encode(mods), listings, crafting);
            // Materials are shared in list order: the engine takes 15 of the 25 Iron Ore, leaving
            // 10, short of the miner's 12.
            Assert.Equal(new[] { true, false }, plan.ToCraft.Select(l => l.HasCraftMaterials));
            Assert.False(plan.AllCraftMaterialsAvailable);
        }

        [Fact]
        public void PaintColours_RoundTripThroughTheDnaAndHex_LowerSlotsAreFilledBeforeAHigherOne()
        {
            var orange = new Color(1f, 0.5f, 0f);
            // 0.5 × 255 = 127.5 rounds to 128, i.e. 0x80, so orange encodes as 0xFF8000.
            Assert.Equal(0xFF8000, ModulePaintUtility.FromColor(orange));
            Assert.Equal(0xFF8000, ModulePaintUtility.FromColor(ModulePaintUtility.ToColor(0xFF8000)));
            Assert.True(ModuleColorCodec.TryParseHex("#ff8000", out int rgb) && rgb == 0xFF8000);
            // The three-digit short form is refused.
            Assert.False(ModuleColorCodec.TryParseHex("#FFF", out _));

            var module = new ShipModuleData { PrefabName = "Phoenix Wing", PosX = 1.5f, RotY = 15f };
            ModulePaintUtility.WriteColor(module, 2, orange, new GameObject("wing"));
            // Writing slot 2 fills the unset lower slots with white 0xFFFFFF, so the chain has no
            // gap.
            Assert.Equal(new[] { 0xFFFFFF, 0xFFFFFF, 0xFF8000 }, new[] { module.ColorPrimary, module.ColorSecondary, module.ColorAccent });
            Assert.True(ModuleColorCodec.TryValidateColorChain(module.ColorPrimary, module.ColorSecondary, module.ColorAccent, out _));
            // A set secondary with unset primary and accent breaks the chain and is refused.
            Assert.False(ModuleColorCodec.TryValidateColorChain(ModuleColorCodec.Unset, 0x123456, ModuleColorCodec.Unset, out _));

            var back = ShipVisualDNA.DecodeModules(ShipVisualDNA.Encode(new List<ShipModuleData> { module })).Single();
            // The colours survive encoding and decoding unchanged.
            Assert.Equal((0xFFFFFF, 0xFFFFFF, 0xFF8000), (back.ColorPrimary, back.ColorSecondary, back.ColorAccent));

            // Only a recolour is priced; a change of modules is not a paint job.
            var plain = new List<ShipModuleData> { new ShipModuleData { PrefabName = "Phoenix Wing", PosX = 1.5f, RotY = 15f } };
            // The same wing with new colours counts as one painted module.
            Assert.True(ShipPaintPricing.TryCountPaintedModules(plain, new List<ShipModuleData> { back }, out int painted) && painted == 1);
            // A different module list is not priced as paint.
            Assert.False(ShipPaintPricing.TryCountPaintedModules(plain, new List<ShipModuleData>(), out _));
        }

        [Fact]
        public void ShipDna_TheEditorsChanges_NameScaleMovesAndAddedModulesSurviveEncoding()
        {
            string dna = ShipVisualDNA.ResolveStartingDna(Game.Server.Data.StarterDna);
            var modules = ShipVisualDNA.DecodeModules(dna);
            modules.Add(new ShipModuleData { PrefabName = "Basic Rocket Launcher", PosY = 1.5f, RotZ = 90f });
            modules.RemoveAll(m => m.PrefabName == "Basic Miner");
            // The edited ship is encoded with a new name but the starter DNA's scale.
            string edited = ShipVisualDNA.Encode(modules, "Scout Mk2", ShipVisualDNA.GetShipScale(dna));

            Assert.Equal("Scout Mk2", ShipVisualDNA.GetShipName(edited));
            Assert.Equal(ShipVisualDNA.GetShipScale(dna), ShipVisualDNA.GetShipScale(edited));
            var back = ShipVisualDNA.DecodeModules(edited);
            Assert.Equal(modules.Select(m => m.PrefabName), back.Select(m => m.PrefabName));
            // The added launcher comes back last, keeping its Y position and Z rotation.
            Assert.Equal((1.5f, 90f), (back.Last().PosY, back.Last().RotZ));
            // Installed counts reflect the edits: one launcher added, no miner left.
            Assert.Equal(1, ShipVisualDNA.CountInstalledModules(edited, "Basic Rocket Launcher"));
            Assert.Equal(0, ShipVisualDNA.CountInstalledModules(edited, "Basic Miner"));
        }

        [Fact]
        public void ShipNames_TrimmedAndSpacesCollapsed_At30Characters_OnlyAllowedCharacters()
        {
            // Leading and trailing spaces are trimmed and inner runs collapse to one space.
            Assert.True(ShipNameRules.TryNormalize("  Scout   Mk2 ", out string name, out _));
            Assert.Equal("Scout Mk2", name);
            Assert.True(ShipNameRules.TryNormalize(new string('a', 30), out _, out _));
            // 30 characters pass; 31 fail with this exact message.
            Assert.False(ShipNameRules.TryNormalize(new string('a', 31), out _, out string error));
            Assert.Equal("Ship name must be 30 characters or fewer.", error);
            Assert.False(ShipNameRules.TryNormalize("Bad<name>", out _, out _));
            // Apostrophe, hyphen, dot, plus, slash, asterisk, pipe and underscore are all
            // accepted.
            Assert.True(ShipNameRules.TryNormalize("O'Neil-1.2+3/4*5|6_7", out _, out _));
            // A blank owner name falls back to "Player", giving "Player's New ship".
            Assert.Equal("Player's New ship", ShipNameRules.BuildDefaultNewShipName("  "));
            // A 40-character owner name still yields a default name of exactly 30 characters.
            Assert.Equal(30, ShipNameRules.BuildDefaultNewShipName(new string('p', 40)).Length);
        }
    }
}

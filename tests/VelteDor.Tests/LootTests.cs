/*
 * Exercises loot boxes and ship destruction by driving the client's own UI. Each test enters the
 * sector through Game and raises the pilot's role on the server, then works through console
 * commands, radar clicks and key presses. It polls the resulting UI and inventory state with
 * Game.WaitFor. The helpers are chained in a fixed order: Wreck destroys and rebuilds the ship and
 * finds the new box by its entity id, JumpNextTo teleports beside it, and Lock clicks the radar
 * cell whose distance matches. Only then does the loot window open on the locked box.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Tutorial;
using VelteDor.Shared.DropDestruction;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Loot boxes (the sector's own box, and the wreck a destroyed ship leaves with its modules) and being
    /// destroyed and rebuilt. The pilot is a game master, so the debug console's "hurt" and "tp" reach the server.
    /// </summary>
    public class LootTests
    {
        /// <summary>
        /// Expression-bodied, so it is evaluated on every access and follows whatever PlayerTracker
        /// reports as the local player at that moment, including after a rebuild.
        /// </summary>
        private static Transform Ship => PlayerTracker.Instance.LocalPlayer.transform;

        /// <summary>A fresh game-master pilot in the sector, with the radar open.</summary>
        private static void EnterAsGameMaster(Action signedIn = null)
        {
            Game.EnterSector(() =>
            {
                // The role is changed inside the entry callback, so it is already set when the
                // radar step below runs. The caller's optional action runs right after it, which
                // is where the tutorial tests mark their steps.
                Game.Server.Accounts.SetRole(TokenStorage.Username, 11);
                signedIn?.Invoke();
            });
            Game.Do("key X");
            // The first grid cell appearing is the sign that the radar is up; Lock depends on
            // these Grid/Cell_n paths.
            Assert.True(Game.WaitFor(() => Game.Active("Grid/Cell_0") != null), "the radar did not open");
        }

        /// <summary>Types a command into the debug console and closes it.</summary>
        private static void Command(string command)
        {
            // Order matters: Slash opens the console, the command goes into ConsoleInput, submit
            // sends it, and Escape closes the console again.
            Game.Do("key Slash", "type ConsoleInput " + command, "submit ConsoleInput", "key Escape");
            // The closed console's field stays selected and keeps blocking the game's keys until a click
            // lands elsewhere, as a click on empty space would.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>Locks the contact through the radar cell showing its distance.</summary>
        private static void Lock(Transform contact)
        {
            // Captured by the lambda, so a cell found on one poll survives to the click below.
            string cell = null;
            Assert.True(Game.WaitFor(() =>
            {
                // Recomputed on each poll, because the ship and the box can both be moving while
                // the radar refreshes.
                float meters = Vector3.Distance(Ship.position, contact.position);
                // Scans at most 20 cells and stops at the first one with no text, which marks the
                // end of the visible list. The condition on cell also stops the scan once a match
                // is found.
                for (int i = 0; i < 20 && cell == null; i++)
                {
                    string text = Game.Text("Grid/Cell_" + i + "/Text");
                    if (text == null) break;
                    // Cell text is the distance followed by "m". For example, with the box 40.2 m
                    // away, "40.0m" parses to 40.0 and differs by 0.2 < 1.5, so that cell is
                    // chosen. Invariant culture keeps "." as the decimal point.
                    if (Math.Abs(float.Parse(text.TrimEnd('m'), CultureInfo.InvariantCulture) - meters) < 1.5f) cell = "Grid/Cell_" + i;
                }
                return cell != null;
            }), "the contact has no radar cell");
            Game.Do("click " + cell);
            // The click alone proves nothing; only RadarUI's locked target being the same contact
            // does.
            Assert.True(Game.WaitFor(() => EntityInfo.IsSameContact(RadarUI.Instance.GetLockedTarget(), contact)), "the contact was not locked");
        }

        /// <summary>
        /// Collects the root of every object with EntityInfo whose name starts with "LootBox_".
        /// Distinct collapses a root that is reached through more than one EntityInfo.
        /// </summary>
        private static Transform[] LootBoxes() => UnityEngine.Object.FindObjectsByType<EntityInfo>(FindObjectsSortMode.None)
            .Select(e => e.transform.root).Where(t => t.name.StartsWith("LootBox_", StringComparison.Ordinal)).Distinct().ToArray();

        /// <summary>A loot box within the given metres of a point, newer than the given entity id.</summary>
        private static Transform LootBoxNear(Vector3 point, float meters, int newerThan = 0)
        {
            Transform found = null;
            // A larger combat entity id counts as newer. With newerThan 0, any positive id
            // qualifies; Wreck passes the highest id seen before the destruction, so the seeded
            // box and older wrecks are excluded.
            Assert.True(Game.WaitFor(() => (found = LootBoxes().FirstOrDefault(t => Vector3.Distance(t.position, point) < meters
                && EntityInfo.ResolveCombatEntityId(t) > newerThan)) != null), "no loot box there");
            return found;
        }

        /// <summary>Jumps (console "tp") to a few metres from the box.</summary>
        private static void JumpNextTo(Transform box)
        {
            // Puts the target point 4 m along x from the box, inside the 6 m the wait below
            // accepts.
            Vector3 to = box.position + new Vector3(4f, 0f, 0f);
            // F1 with invariant culture always writes a dot and one decimal; a box at x = 100
            // gives "104.0".
            Command(string.Format(CultureInfo.InvariantCulture, "tp {0:F1} {1:F1} {2:F1}", to.x, to.y, to.z));
            Assert.True(Game.WaitFor(() => Vector3.Distance(Ship.position, box.position) < 6f), "the ship did not jump to the box");
        }

        /// <summary>Blows the ship up with the console, rebuilds it, and returns the wreck's loot box.</summary>
        private static Transform Wreck()
        {
            // Remembered before the destruction, because the rebuild moves the ship to the station
            // and the wreck stays here.
            Vector3 died = Ship.position;
            // DefaultIfEmpty(0) keeps Max from throwing when the sector has no loot boxes, so any
            // new box then qualifies.
            int newest = LootBoxes().Select(EntityInfo.ResolveCombatEntityId).DefaultIfEmpty(0).Max();
            Command("hurt 100000");
            Assert.True(Game.WaitFor(() => Game.Active("ReconstructButton") != null), "the destroyed overlay did not show");
            Game.Do("click ReconstructButton");
            // The wreck is looked for only after the rebuild is done, so the ship is already back
            // at the station.
            Assert.True(Game.WaitFor(() => !DestroyedOverlayUI.Instance.IsAwaitingReconstruct), "the ship was not rebuilt");
            // The wreck appears within the spawn offset of the death point; the extra metre
            // absorbs rounding.
            return LootBoxNear(died, LootBoxConstants.SpawnOffsetDistanceMeters + 1f, newest);
        }

        /// <summary>
        /// Sums quantities over every inventory stack whose definition name matches. An unknown
        /// definition id yields null through ?., which never equals the name, so it is skipped. The
        /// sum is 0 when nothing matches.
        /// </summary>
        private static int Units(string itemName) =>
            InventoryManager.Instance.Items.Where(i => VelteDor.Shared.Items.ItemDatabase.GetItem(i.DefinitionId)?.Name == itemName).Sum(i => i.Quantity);

        [Fact]
        public void LKey_OpensTheLockedLootBox_AndListsItsStacks()
        {
            EnterAsGameMaster();
            // The first loot box in the server's data; its position is an array of x, y, z,
            // matched below within 1 m.
            var seeded = Game.Server.Data.LootBoxes[0];
            Transform box = LootBoxNear(new Vector3(seeded.Position[0], seeded.Position[1], seeded.Position[2]), 1f);
            JumpNextTo(box);
            Lock(box);

            Game.Do("key L");
            Assert.True(LootBoxUI.IsOpen);
            Assert.True(Game.WaitFor(() => Game.Active("Stack_0") != null), "the contents were not listed");
            for (int i = 0; i < seeded.Items.Count; i++)
                Assert.Equal($"{Game.Server.Data.Item(seeded.Items[i].Id).Name}  ×{seeded.Items[i].Units:N0}", Game.Text($"Stack_{i}/Text"));
            // The absence of a row just past the last item proves there are no extra rows.
            Assert.Null(Game.Active("Stack_" + seeded.Items.Count));
            Game.Do("click LootBoxPanel/TitleBar/CloseButton");
            Assert.False(LootBoxUI.IsOpen);
        }

        [Fact]
        public void Take_MovesOneStackIntoTheInventory_AndTheRestStays()
        {
            EnterAsGameMaster();
            Transform box = Wreck();
            JumpNextTo(box);
            Lock(box);
            Game.Do("click LBtn");
            // A fresh wreck lists "Phoenix Wing ×2" first, so that row is the one taken below.
            Assert.True(Game.WaitFor(() => Game.Text("Stack_0/Text") == "Phoenix Wing  ×2"), "the wreck's stacks were not listed");
            // Taken before the take, so the inventory check can be relative to whatever the pilot
            // already held.
            int wings = Units("Phoenix Wing");

            Game.Do("click Stack_0/TakeButton");
            Assert.True(Game.WaitFor(() => Game.Text("LootBoxPanel/Status") == "Looted Phoenix Wing  ×2"), "the looted stack was not named");
            // The next stack moves up into the first row.
            Assert.Equal("Basic Engine  ×1", Game.Text("Stack_0/Text"));
            // Only active Stack_ children are counted, so inactive rows under the content do not
            // inflate the count of five remaining.
            Assert.Equal(5, Game.Active("Contents/Viewport/Content").transform.Cast<Transform>().Count(t => t.gameObject.activeSelf && t.name.StartsWith("Stack_")));
            Assert.True(Game.WaitFor(() => Units("Phoenix Wing") == wings + 2), "the inventory did not get the stack");
            Assert.True(LootBoxUI.IsOpen);
        }

        [Fact]
        public void LootAll_TakesEverything_TheBoxGoesAndTheWindowCloses_AndTellsTheTutorial()
        {
            // The tutorial waits for the loot-all click: every step before it is done.
            EnterAsGameMaster(() =>
            {
                // Every step in catalog order before the loot-click step is marked done inside the
                // entry callback, so the tutorial is waiting on exactly that click.
                foreach (TutorialStepId step in TutorialCatalog.GetOrderedSteps().TakeWhile(s => s != TutorialStepId.TutorialLootBoxLootClicked))
                    TutorialProgress.MarkStepComplete(step);
            });
            Transform box = Wreck();
            JumpNextTo(box);
            Lock(box);
            Game.Do("key L");
            // Stack_5 means six rows, the whole wreck, before Loot All is pressed.
            Assert.True(Game.WaitFor(() => Game.Active("Stack_5") != null), "the wreck's stacks were not listed");
            int engines = Units("Basic Engine"), reactors = Units("Basic Energy Reactor");

            try
            {
                Game.Do("click LootAllButton");
                Assert.True(Game.WaitFor(() => !LootBoxUI.IsOpen), "the window stayed open");
                // Unity's overloaded == makes the destroyed box's Transform compare equal to null.
                Assert.True(Game.WaitFor(() => box == null), "the emptied box stayed in the sector");
                // Removing the box also clears the radar lock on it.
                Assert.Null(RadarUI.Instance.GetLockedTarget());
                Assert.True(Game.WaitFor(() => Units("Basic Engine") == engines + 1 && Units("Basic Energy Reactor") == reactors + 1), "the inventory did not get the stacks");
                Assert.True(TutorialProgress.IsStepComplete(TutorialStepId.TutorialLootBoxLootClicked));
            }
            finally
            {
                // The last step ends the tutorial and turns it off; the next pilots play it again.
                GameSettings.SetPlayTutorialEnabled(true);
            }
        }

        [Fact]
        public void Destroyed_OverlayNamesTheStation_ControlsStop_RebuildRespawnsThereWithFreshVitals()
        {
            EnterAsGameMaster();
            // Damage short of the hull's structure leaves the ship flying.
            Command("hurt 100");
            // Either a lower structure or a lower shield counts as the damage having landed.
            Assert.True(Game.WaitFor(() => Ship.GetComponent<CombatLogic>().CurrentStructure < Ship.GetComponent<CombatLogic>().TotalStructure ||
                Ship.GetComponent<CombatLogic>().CurrentShield < Ship.GetComponent<CombatLogic>().TotalShield), "the damage did not land");
            // The overlay instance may not exist yet, hence the null check before reading it.
            Assert.False(DestroyedOverlayUI.Instance != null && DestroyedOverlayUI.Instance.IsAwaitingReconstruct);

            Command("hurt 100000");
            Assert.True(Game.WaitFor(() => Game.Active("ReconstructButton") != null), "the destroyed overlay did not show");
            Assert.Equal("Your ship will be rebuilt at Platform.", Game.Text("DestroyedOverlayCanvas/Backdrop/Station"));
            Assert.True(DestroyedOverlayUI.Instance.IsAwaitingReconstruct);
            Vector3 wreck = Ship.position;
            // Throttle is held for half a second; a destroyed ship must move less than 1 cm.
            Game.Do("hold W 0.5");
            Assert.True(Vector3.Distance(wreck, Ship.position) < 0.01f, "the destroyed ship still flew");

            Game.Do("click ReconstructButton");
            Assert.True(Game.WaitFor(() => !DestroyedOverlayUI.Instance.IsAwaitingReconstruct), "the ship was not rebuilt");
            Assert.Null(Game.Active("ReconstructButton"));
            var station = Game.Server.Data.Stations.Single(s => s.Name == "Platform");
            // The expected respawn point is the station's position moved half its radius back
            // along z. A station at (0, 0, 100) with radius 40 gives (0, 0, 80), matched within 1
            // m.
            Assert.True(Game.WaitFor(() => Vector3.Distance(Ship.position, new Vector3(station.Position[0], station.Position[1], station.Position[2] - station.Radius * 0.5f)) < 1f),
                "the ship was not rebuilt at the station");
            CombatLogic combat = Ship.GetComponent<CombatLogic>();
            Assert.True(combat.CurrentStructure > 0f);
            // Structure and energy are both back at their totals, not just above zero.
            Assert.Equal(combat.TotalStructure, combat.CurrentStructure);
            Assert.Equal(combat.TotalEnergyCapacity, combat.CurrentEnergy);

            // Rebuild pressed after the watchdog dropped a silent link (the player id is zeroed) is sent once the server accepts again.
            Command("hurt 100000");
            Assert.True(Game.WaitFor(() => Game.Active("ReconstructButton") != null), "the destroyed overlay did not show");
            try
            {
                Game.Server.World.Silent = true;
                // PlayerId returns to 0 once the watchdog drops the silent link; the wait allows
                // up to 15 s.
                Assert.True(Game.WaitFor(() => NetClient.Instance.PlayerId == 0, 15f), "the watchdog kept a silent link");
                // The click happens while no session exists, so the request must be held until the
                // link is back.
                Game.Do("click ReconstructButton");
                // Game.Logged captures the log written while the server answers again and the
                // client rejoins, including the delayed reconstruct request.
                string log = Game.Logged(() =>
                {
                    Game.Server.World.Silent = false;
                    Assert.True(Game.WaitFor(() => NetClient.Instance.PlayerId != 0, 15f), "the server was not rejoined");
                    Game.Do("wait 0.5");
                });
                Assert.Contains("[NetClient] Reconstruct requested", log);
                // The stand-in's new session holds a whole ship and lets that request go; destroyed there too, it is rebuilt.
                Command("hurt 100000");
                // An empty status line identifies the new destruction overlay.
                Assert.True(Game.WaitFor(() => Game.Text("DestroyedOverlayCanvas/Backdrop/Status") == string.Empty), "the second destruction did not show");
                Game.Do("click ReconstructButton");
                Assert.True(Game.WaitFor(() => !DestroyedOverlayUI.Instance.IsAwaitingReconstruct), "the ship was not rebuilt");
            }
            finally
            {
                // The server is always unsilenced, even on failure, so later tests do not start
                // against a silent server.
                Game.Server.World.Silent = false;
            }
        }

        [Fact]
        public void Errors_OutOfReachOpensNothing_AGoneBoxSaysSo()
        {
            EnterAsGameMaster();
            // The wreck stays at the death point while the rebuild moves the ship to the station.
            Transform box = Wreck();
            // Rebuilt at the station, the wreck is out of the window's reach.
            Lock(box);
            Assert.True(Vector3.Distance(Ship.position, box.position) > 20f);
            Game.Do("click LBtn");
            Assert.False(LootBoxUI.IsOpen);
            // Out of reach, the L button opens no window and only shows this notice.
            Assert.True(Game.Shows("LOOT OUT OF REACH"));

            JumpNextTo(box);
            Game.Do("click LBtn");
            Assert.True(Game.WaitFor(() => Game.Active("Stack_0") != null), "the wreck's stacks were not listed");
            // Someone else empties the box while the window shows it.
            int id = EntityInfo.ResolveCombatEntityId(box);
            bool emptied = false;
            // Empties the box directly through the client call, outside the open window, which
            // keeps showing its old rows. The callback sets emptied when the server reports
            // success.
            LootBoxInteractClient.TryLoot(id, true, -1, 900, r => emptied = r.Success);
            Assert.True(Game.WaitFor(() => emptied), "the box was not emptied");

            Game.Do("click Stack_0/TakeButton");
            // Taking a row of a box that no longer exists reports it in the status line and leaves
            // the window open.
            Assert.True(Game.WaitFor(() => Game.Text("LootBoxPanel/Status") == "That loot box is gone."), "the error did not show");
            Assert.True(LootBoxUI.IsOpen);
        }
    }
}

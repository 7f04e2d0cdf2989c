/*
 * Covers radar listing, target lock, autopilot approach and orbit, the location book, and
 * server-driven contact changes against the live sector. Contacts are found by their root object
 * name prefix. Radar cells are read as text paths Grid/Cell_n showing distances in metres, and a
 * contact's cell is the one whose distance is closest to the real one. Lock depends on Cells and
 * CellOf and retries because the grid can re-sort between reading and clicking. Autopilot and the
 * local ship are looked up through PlayerTracker on each access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Tutorial;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Radar, target lock and autopilot, and the location book, against the sector the server stand-in fills
    /// (an NPC ship, the "Practice Target", a loot box, the "Platform" station, and other pilots when connected).
    /// </summary>
    public class RadarTests
    {
        /// <summary>
        /// Evaluated on every access, so it always reads PlayerTracker's current local player.
        /// </summary>
        private static Transform Ship => PlayerTracker.Instance.LocalPlayer.transform;

        /// <summary>
        /// Also fetched fresh on each use; it is the ShipAutopilot component on the local player.
        /// </summary>
        private static ShipAutopilot Autopilot => PlayerTracker.Instance.LocalPlayer.GetComponent<ShipAutopilot>();

        private static Transform Contact(string namePrefix)
        {
            Transform found = null;
            // Returns the root of the first EntityInfo found whose name starts with the prefix.
            // FindObjectsSortMode.None gives no order, so with several matches any one of them may
            // come back.
            Assert.True(Game.WaitFor(() => (found = UnityEngine.Object.FindObjectsByType<EntityInfo>(FindObjectsSortMode.None)
                .Select(e => e.transform.root).FirstOrDefault(t => t.name.StartsWith(namePrefix, StringComparison.Ordinal))) != null), "no contact " + namePrefix);
            return found;
        }

        private static float Meters(Transform a, Transform b) => Vector3.Distance(a.position, b.position);

        /// <summary>The radar's visible cells in grid order: path and the metres they show.</summary>
        private static List<(string Path, float Meters)> Cells()
        {
            // At most 20 cells are read, stopping at the first whose text is null, taken as the
            // end of the visible list.
            var cells = new List<(string, float)>();
            for (int i = 0; i < 20; i++)
            {
                string text = Game.Text("Grid/Cell_" + i + "/Text");
                if (text == null) break;
                // The trailing "m" is trimmed and the rest parsed with invariant culture; "87.4m"
                // becomes 87.4.
                cells.Add(("Grid/Cell_" + i, float.Parse(text.TrimEnd('m'), CultureInfo.InvariantCulture)));
            }
            return cells;
        }

        /// <summary>The cell showing the contact's distance.</summary>
        private static string CellOf(Transform contact)
        {
            float meters = Meters(Ship, contact);
            // Picks the cell whose distance is closest to the contact's current distance. First
            // throws when the grid shows no cells.
            return Cells().OrderBy(c => Math.Abs(c.Meters - meters)).First().Path;
        }

        private static void OpenRadar(int contacts)
        {
            Game.Do("key X");
            // At least, not exactly, the given count, since other contacts may also be listed.
            Assert.True(Game.WaitFor(() => Cells().Count >= contacts), "the radar did not list the contacts");
        }

        private static void Lock(Transform contact)
        {
            // Waits until some cell is within 3 m of the contact's distance before clicking
            // anything.
            Assert.True(Game.WaitFor(() => Cells().Any(c => Math.Abs(c.Meters - Meters(Ship, contact)) < 3f)), "the contact has no cell");
            // GetLockedTarget is checked for null before IsSameContact is asked.
            Func<bool> locked = () => RadarUI.Instance.GetLockedTarget() != null && EntityInfo.IsSameContact(RadarUI.Instance.GetLockedTarget(), contact);
            // The grid re-sorts when a contact comes or goes (a dynamic asteroid), so a click may land on the next cell: try again.
            for (int attempt = 0; attempt < 3 && !locked(); attempt++)
            {
                Game.Do("click " + CellOf(contact));
                Game.WaitFor(locked, 2f);
            }
            Assert.True(locked(), "the contact was not locked");
        }

        /// <summary>
        /// Reads the colour of the cell's Tint child Image; the tests use it for the targeted and
        /// hostile states.
        /// </summary>
        private static Color Tint(string cell) => Game.Active(cell + "/Tint").GetComponent<Image>().color;

        [Fact]
        public void Radar_ListsTheSnapshotContacts_ClickLocksAndShowsTheCard_KMultiLocks_XReleases_BOpensTheBook()
        {
            Game.EnterSector();
            Transform npc = Contact("GmEntity_"), loot = Contact("LootBox_"), target = Contact("Practice Target_");
            OpenRadar(3);

            // One cell per contact within range, nearest first.
            var cells = Cells();
            // Comparing the listed distances with their sorted copy checks nearest-first order.
            Assert.Equal(cells.Select(c => c.Meters).OrderBy(m => m), cells.Select(c => c.Meters));
            foreach (Transform contact in new[] { npc, loot, target })
                Assert.Contains(cells, c => Math.Abs(c.Meters - Meters(Ship, contact)) < 6f);

            Lock(npc);
            int npcId = EntityInfo.ResolveCombatEntityId(npc);
            // The snapshot must hold exactly one entity with this id; Single throws otherwise.
            EntityState state = NetClient.Instance.LatestSnapshot.Entities.Single(e => e.EntityId == npcId);
            Assert.Equal(EntityTypes.Npc, state.EntityType);
            Assert.True(Game.WaitFor(() => Game.Text("RadarContactPanel/TitleBar/Title") == "NPC #" + npcId));
            Assert.False(string.IsNullOrEmpty(state.FactionDisplayName));
            Assert.True(Game.Shows(state.FactionDisplayName));
            // The card shows the snapshot's structure values rounded with F0.
            Assert.True(Game.Shows($"HP: {state.StructureCurrent:F0}/{state.StructureMax:F0}"));
            Assert.True(Game.Shows(" m · "));
            Assert.Equal(npcId, PlayerTracker.Instance.CurrentTargetId);
            // The targeted colour is recognised by a blue channel above 0.9.
            Assert.True(Game.WaitFor(() => Tint(CellOf(npc)).b > 0.9f), "the locked cell is not in its targeted colour");

            Game.Do("click KBtn");
            Assert.True(RadarUI.Instance.IsMultiLocked(npc));

            // X releases both the single lock and the multi-lock, and clears the tracked target
            // id.
            Game.Do("click XBtn");
            Assert.Null(RadarUI.Instance.GetLockedTarget());
            Assert.False(RadarUI.Instance.IsMultiTargetLockActive);
            Assert.Null(PlayerTracker.Instance.CurrentTargetId);

            // B (LocationBook) opens and closes the book of the sector's places.
            Game.Do("key B");
            Assert.True(LocationBook.IsVisible);
            Assert.NotNull(Game.Active("Location_Platform"));
            Assert.NotNull(Game.Active("Location_Practice Target"));
            Game.Do("key B");
            Assert.False(LocationBook.IsVisible);

            // X (ToggleRadar) docks the radar again.
            Game.Do("key X");
            Assert.False(RadarUI.Instance.IsExpanded);
            // Closing the radar disables the canvas that holds the grid panel.
            Assert.True(Game.WaitFor(() => !Game.Active("RadarGridPanel").GetComponentInParent<Canvas>().enabled), "X did not close the radar");
        }

        [Fact]
        public void Approach_FliesToTheLootBoxAndStopsAtItsApproachDistance()
        {
            Game.EnterSector();
            Transform loot = Contact("LootBox_");
            OpenRadar(3);
            Lock(loot);

            Game.Do("click ABtn");
            Assert.True(Autopilot.IsApproaching);
            // The target line runs from the ship to the target while it flies.
            LineRenderer line = Ship.Find("TargetLine").GetComponent<LineRenderer>();
            Game.Do("wait 1");
            Assert.True(line.enabled);
            // The line's end point is exactly the box's position; its start is within 1 m of the
            // ship.
            Assert.Equal(loot.position, line.GetPosition(1));
            Assert.True(Vector3.Distance(Ship.position, line.GetPosition(0)) < 1f);
            // The approach has up to 30 s to finish on its own.
            Assert.True(Game.WaitFor(() => !Autopilot.IsApproaching, 30f), "the approach did not end");
            // The ship ends no closer than 6 m and no farther than the loot box approach distance
            // plus 0.1 m.
            Assert.InRange(Meters(Ship, loot), 6f, AutopilotApproachDistance.LootBoxMeters + 0.1f);
        }

        [Fact]
        public void Orbit_CirclesThePracticeTargetAtItsRadius()
        {
            Game.EnterSector();
            Transform target = Contact("Practice Target_");
            OpenRadar(3);
            Lock(target);
            // Inside its 300 m stop distance, an approach brakes while it turns; an orbit started then still flies.
            Game.Do("hold LeftArrow 0.5", "click ABtn");
            Assert.True(Game.WaitFor(() => Ship.GetComponent<ShipController>().AutopilotBraking, 5f), "the approach did not brake");

            Game.Do("click OBtn");
            Assert.True(Autopilot.IsOrbiting);
            // Up to 20 s for the ship to come within 160 m of the target.
            Assert.True(Game.WaitFor(() => Meters(Ship, target) < 160f, 20f), "the ship did not reach its orbit");
            Vector3 from = Ship.position;
            float nearest = float.MaxValue, farthest = 0f;
            // The lambda always returns false, so it samples the distance for the full 3 s and
            // records the nearest and farthest values.
            Game.WaitFor(() =>
            {
                float d = Meters(Ship, target);
                nearest = Math.Min(nearest, d);
                farthest = Math.Max(farthest, d);
                return false;
            }, 3f);
            // Both extremes stay within 70 to 170 m, so the ship holds a ring around the target.
            Assert.InRange(nearest, 70f, 170f);
            Assert.InRange(farthest, 70f, 170f);
            // Moving more than 20 m while keeping that distance shows the ship is circling, not
            // parked.
            Assert.True(Vector3.Distance(from, Ship.position) > 20f, "the ship is not circling");
            Assert.True(Autopilot.IsOrbiting);
        }

        [Fact]
        public void Disengage_OnTheKeyAndOnManualInput()
        {
            Game.EnterSector();
            Transform npc = Contact("GmEntity_");
            OpenRadar(3);
            Lock(npc);

            Game.Do("click ABtn");
            Assert.True(Autopilot.IsApproaching);
            // O cancels the approach and clears the autopilot's target.
            Game.Do("key O");
            Assert.False(Autopilot.IsApproaching);
            Assert.Null(Autopilot.CurrentTarget);

            // The short wait lets the orbit start before manual input is tried.
            Game.Do("click OBtn", "wait 0.6");
            Assert.True(Autopilot.IsOrbiting);
            Game.Do("key W");
            Assert.False(Autopilot.IsOrbiting);
            // Manual W input ends the orbit and leaves the controller's input override off.
            Assert.False(Ship.GetComponent<ShipController>().InputOverride);
        }

        [Fact]
        public void LocationBook_EntryNavigatesThereAndTellsTheTutorial()
        {
            // The tutorial waits for the practice-target link: every step before it is done.
            Game.EnterSector(() =>
            {
                // Every step before the practice-target link is marked done, so the tutorial is
                // waiting on that link.
                foreach (TutorialStepId step in TutorialCatalog.GetOrderedSteps().TakeWhile(s => s != TutorialStepId.PracticeTargetLinkClicked))
                    TutorialProgress.MarkStepComplete(step);
            });

            // The tutorial's step opens the book.
            Assert.True(Game.WaitFor(() => LocationBook.IsVisible), "the book did not open for the tutorial step");
            Assert.True(Game.WaitFor(() => Game.Text("Location_Practice Target/Link/Label") == "Practice Target"), "the book does not list the Practice Target");

            // Quoted because the path contains a space.
            Game.Do("click \"Location_Practice Target/Link\"");
            Assert.True(Autopilot.IsApproaching);
            Assert.True(LocationBook.IsPracticeTargetNavigationTarget(Autopilot.CurrentTarget));
            Assert.False(LocationBook.IsVisible); // the tutorial took the click and put the book away
            Assert.True(Game.WaitFor(() => TutorialProgress.IsStepComplete(TutorialStepId.PracticeTargetLinkClicked), 30f),
                "the ship did not arrive at the practice target");
            // Arrival is within the default approach distance plus 0.5 m of the book's practice
            // target position.
            Assert.InRange(Vector3.Distance(Ship.position, LocationBook.PracticeTargetPosition), 0f, AutopilotApproachDistance.DefaultMeters + 0.5f);
        }

        [Fact]
        public void LocationBook_KeepsItsPlace()
        {
            Game.EnterSector();
            Game.Do("key B");
            // Where its title bar's drag would leave it (the engine stand-in starts no drag on a press nothing takes).
            var moved = new Vector2(-300f, 120f);
            // Set directly on the panel's RectTransform in place of a drag.
            Game.Active("LocationBookPanel").GetComponent<RectTransform>().anchoredPosition = moved;

            // The book is saved where it is when it goes (OnDestroy, as at the session's end); the next one opens there.
            UnityEngine.Object.DestroyImmediate(LocationBook.Instance.gameObject);
            // The new book must restore the saved position when it opens with B.
            new GameObject("LocationBook_AutoCreated").AddComponent<LocationBook>();
            Game.Do("key B");
            Assert.True(LocationBook.IsVisible);
            Assert.Equal(moved, Game.Active("LocationBookPanel").GetComponent<RectTransform>().anchoredPosition);
        }

        [Fact]
        public void ServerNotices_AttackerCellTurnsRed_DestroyedTargetDropsTheLock()
        {
            Game.EnterSector();
            // The wingman is disposed at the end of the method through using var.
            using var attacker = new Wingman("Raider");
            OpenRadar(4);
            Transform raider = Contact("RemotePlayer_" + attacker.PlayerId);
            // A remote pilot resolves to the other-player approach distance.
            Assert.Equal(AutopilotApproachDistance.OtherPlayerMeters, AutopilotApproachDistance.ResolveStopDistance(raider));
            Lock(raider);
            Assert.True(Game.WaitFor(() => Game.Text("RadarContactPanel/TitleBar/Title") == "Raider"));
            Assert.True(Game.Shows("No faction"));

            // The wingman fires on the local player's id.
            attacker.Fire(NetClient.Instance.PlayerId, 1);
            // The hostile tint means strong red, little green, and a visible alpha.
            Assert.True(Game.WaitFor(() => { Color c = Tint(CellOf(raider)); return c.r > 0.8f && c.g < 0.2f && c.a > 0f; }),
                "the attacker's cell did not turn red");

            using var other = new Wingman("Hunter");
            // A second wingman fires on the first, so the locked ship is destroyed by someone
            // else.
            other.Fire(attacker.PlayerId, 30);
            // The lock and the tracked target id both clear when the locked ship is destroyed.
            Assert.True(Game.WaitFor(() => RadarUI.Instance.GetLockedTarget() == null), "the lock stayed on a destroyed ship");
            Assert.Null(PlayerTracker.Instance.CurrentTargetId);
        }

        [Fact]
        public void ApproachDistance_ByTargetKind()
        {
            Game.EnterSector();
            Transform npc = Contact("GmEntity_"), loot = Contact("LootBox_"), target = Contact("Practice Target_");

            // The radar approach resolver gives loot boxes and the practice target their own
            // distances.
            Assert.Equal(AutopilotApproachDistance.LootBoxMeters, AutopilotApproachDistance.ResolveRadarApproachStopDistance(loot));
            Assert.Equal(AutopilotApproachDistance.PracticeTargetMeters, AutopilotApproachDistance.ResolveRadarApproachStopDistance(target));
            // The general resolver gives the practice target the default distance, unlike the
            // radar resolver above.
            Assert.Equal(AutopilotApproachDistance.DefaultMeters, AutopilotApproachDistance.ResolveStopDistance(target));
            Assert.Equal(AutopilotApproachDistance.DefaultMeters, AutopilotApproachDistance.ResolveRadarApproachStopDistance(npc));
            Assert.Equal(AutopilotApproachDistance.DefaultMeters, AutopilotApproachDistance.ResolveStopDistance(null));
            // The own ship is never "another player".
            Assert.Equal(AutopilotApproachDistance.DefaultMeters, AutopilotApproachDistance.ResolveStopDistance(Ship));
        }

        [Fact]
        public void Radar_ShowsTheFifteenNearest_LockedContactFirst()
        {
            Game.EnterSector();
            OpenRadar(3);
            var buoys = new List<GameObject>();
            try
            {
                // Buoy i sits 200 − 9i metres along x from the ship: i = 0 is at 200 m and i = 19
                // at 29 m.
                for (int i = 0; i < 20; i++)
                {
                    var buoy = new GameObject("Buoy_" + i);
                    buoy.transform.position = Ship.position + Vector3.right * (200f - i * 9f);
                    // An EntityInfo with a radar icon is enough for the radar to list an object.
                    buoy.AddComponent<EntityInfo>().RadarIconKey = "ui.radar.structure";
                    buoys.Add(buoy);
                }
                // Forces a scan instead of waiting for the next periodic one.
                RadarUI.Instance.RequestImmediateScan();
                // The grid caps at 15 cells; a first cell under 30 m is the 29 m buoy.
                Assert.True(Game.WaitFor(() => Cells().Count == 15 && Cells()[0].Meters < 30f), "the grid did not fill");
                var cells = Cells();
                Assert.Equal(cells.Select(c => c.Meters).OrderBy(m => m), cells.Select(c => c.Meters));
                // The 15 nearest are buoys 19 down to 5, and buoy 5 is at 200 − 45 = 155 m.
                Assert.True(cells[14].Meters < 156f); // buoys at 29, 38, ... 200 m: the 15th nearest is at most 155 m away

                Game.Do("click " + cells[14].Path);
                RadarUI.Instance.RequestImmediateScan();
                float locked = cells[14].Meters;
                // After the lock and a rescan, the locked contact is listed first, within 1.5 m of
                // its old distance.
                Assert.True(Game.WaitFor(() => Math.Abs(Cells()[0].Meters - locked) < 1.5f), "the locked contact did not move to the front");
                // Moving the lock to the front keeps the 15-cell cap; it does not add a row.
                Assert.Equal(15, Cells().Count);
            }
            finally
            {
                // The buoys are always destroyed, even when an assertion fails.
                foreach (GameObject buoy in buoys) UnityEngine.Object.Destroy(buoy);
            }
        }
    }
}

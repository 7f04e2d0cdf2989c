/*
 * Drives the running client and the test server reached through Game.Server: each UI test enters a
 * sector, arranges city data on the server side, waits for CityBuilderClient and CityRenderer to
 * reflect it, then clicks through the city manager by object name. Client state is static and
 * shared across tests, so event subscriptions are removed in finally blocks and cities are placed
 * far from the spawn point. The later facts call the layout code directly (the DNA codec, the
 * placement suggester and completers, the seeded generator) and check worked positions and counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.Services.CityBuilder;
using VelteDor.Client.Services.CityBuilder.Prediction;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Issue 15: the own city rendered from the server's state, deploying the anchor, the city manager
    /// (rename, edit and save the layout), visited cities; then the layout rules they rest on.
    /// </summary>
    public class CityBuilderTests
    {
        /// <summary>
        /// An "S:" record opens a sector and each following record is prefab,x,y,z then three
        /// rotation angles, so Main holds floors at x 0 and 10 and Dock holds a fence at (10, 0,
        /// 5): three blocks in two sectors, as the first fact asserts.
        /// </summary>
        private const string ThreeBlocks = "S:Main|FloatCity_Block021,0,0,0,0,0,0|FloatCity_Block021,10,0,0,0,0,0|S:Dock|FloatCity_Fence00a,10,0,5,0,0,0";

        /// <summary>Blocks under a rendered city root (one child per sector).</summary>
        private static int Blocks(Transform root) => Enumerable.Range(0, root.childCount).Sum(i => root.GetChild(i).childCount);

        /// <summary>The manager's status line: the panel's last own text (the first is the city's info).</summary>
        private static string Status => Game.Active("CityManagerPanel").GetComponentsInChildren<TMPro.TextMeshProUGUI>()
            .Last(t => t.name == "Text" && t.transform.parent.name == "CityManagerPanel").text;

        /// <summary>
        /// A new pilot whose account already has a city with <paramref name="dna"/>; returns the city id. The city lies
        /// far from the spawn point, so the later tests' pilots are not sent it as a nearby city.
        /// </summary>
        private static int EnterWithCity(string name, string dna, int role = 0)
        {
            // Assigned inside the setup callback, so it is captured in a local and returned only
            // after the client has caught up.
            int id = 0;
            Game.EnterSector(() =>
            {
                // Zero leaves the account's role as it is; only a nonzero role is written.
                if (role != 0) Game.Server.Accounts.SetRole(TokenStorage.Username, role);
                id = Game.Server.World.PlaceCity(TokenStorage.Username, name, dna, 0, 0, 30000);
            });
            // Matching the CityId, not just HasCity, keeps an earlier state from passing;
            // IsRendered makes CityRenderer.Root usable by the caller.
            Assert.True(Game.WaitFor(() => CityBuilderClient.HasCity && CityBuilderClient.CurrentCity.CityId == id && CityRenderer.IsRendered), "the city state did not arrive");
            // Callers click Item_CityBuilder next, so the icon must exist before returning.
            Assert.True(Game.WaitFor(() => Game.Active("Item_CityBuilder") != null), "the station's city builder icon did not show");
            return id;
        }

        [Fact]
        public void OwnCityIsRenderedFromTheServersStateOnConnect()
        {
            int heard = 0;
            // OnCityState is a static event, so the finally below must unsubscribe or the counter
            // would outlive this test.
            Action<CityStateResponse> listener = s => heard++;
            CityBuilderClient.OnCityState += listener;
            try
            {
                int id = EnterWithCity("Test Town", ThreeBlocks);
                Assert.True(heard > 0);
                Transform root = CityRenderer.Root;
                Assert.Equal("OwnCity_" + id, root.name);
                Assert.Equal(new Vector3(0, 0, 30000), root.position);
                // Blocks sums each sector child's children: Main's two floors plus Dock's one
                // fence give 3.
                Assert.Equal(3, Blocks(root));
                // Sector objects are named "Sector_" plus the sector name, and a prop's
                // localPosition is the x,y,z from its DNA record.
                Assert.Equal(new Vector3(10, 0, 5), root.Find("Sector_Dock").GetChild(0).localPosition);
                Assert.Equal("Test Town (" + TokenStorage.Username + ")", root.GetComponent<EntityInfo>().ContactDisplayName);

                Game.Do("click Item_CityBuilder");
                Assert.True(CityManagerUI.IsOpen);
                // The info line lists sector names in DNA order and the total block count across
                // all sectors.
                Assert.True(Game.Shows("Sectors: Main, Dock  Blocks: 3"));
            }
            finally { CityBuilderClient.OnCityState -= listener; }
        }

        [Fact]
        public void DeployingTheAnchorFoundsTheCityAndShowsTheNotice()
        {
            Game.EnterSector(() => Game.Server.Accounts.SetRole(TokenStorage.Username, (int)UserRole.GameMaster));
            var inv = InventoryManager.Instance;
            // Waiting for the state, the inventory and a service provider id means HasCity being
            // false below reflects the server's answer, not a state still in flight.
            Assert.True(Game.WaitFor(() => !CityBuilderClient.AwaitingState && inv.Items.Count > 0 && !string.IsNullOrEmpty(inv.CurrentServiceProviderId)));
            Assert.False(CityBuilderClient.HasCity);

            // Without an anchor the server refuses and its error shows.
            CityBuilderClient.SendDeployRequest();
            // The refused deploy must leave the client without a city.
            Assert.True(Game.WaitFor(() => Game.Shows("You need a Gravitational Anchor.")), "the server's error did not show");
            Assert.False(CityBuilderClient.HasCity);

            NetClient.Instance.Send(NetMsgId.GmCreativeGiveItemRequest, new GmCreativeGiveItemRequest { DefinitionId = 267, Units = 1, RequestId = Guid.NewGuid() });
            Assert.True(Game.WaitFor(() => inv.CountItemUnits(CityBuilderClient.GravitationalAnchorItemId) == 1), "the anchor was not given");
            // The short wait lets the inventory open before the right-click brings up the item's
            // info panel with its deploy button.
            Game.Do("click Item_Inventory", "wait 0.5", "rclick Item_267", "click ItemInfoCanvas/ItemInfoPanel/DeployBtn");
            Assert.True(Game.WaitFor(() => Game.Shows("City anchor deployed")), "no deployed notice");
            Assert.True(CityBuilderClient.HasCity && CityRenderer.IsRendered);
            // A successful deploy consumes the single anchor unit.
            Assert.Equal(0, inv.CountItemUnits(CityBuilderClient.GravitationalAnchorItemId));
            // A deployed city starts named after its owner with "'s City".
            Assert.Equal(TokenStorage.Username + "'s City", CityBuilderClient.CurrentCity.CityName);

            // The notice goes after 4 s.
            Game.Do("wait 4.2");
            // 4.2 s is just past the notice's 4 s lifetime.
            Assert.False(Game.Shows("City anchor deployed"));
        }

        [Fact]
        public void RenamingKeepsTheSanitisedName()
        {
            EnterWithCity("Old Name", ThreeBlocks);
            // "|,|" sanitises to an empty name, so the client refuses it with a status line before
            // anything is sent.
            Game.Do("click Item_CityBuilder", "type CityNameInput |,|", "click RenameBtn");
            Assert.Equal("Enter a city name.", Status);

            // The pipe and comma are DNA separators and are stripped, so "Nova|Haven," is stored
            // as "NovaHaven".
            Game.Do("type CityNameInput Nova|Haven,", "click RenameBtn");
            Assert.True(Game.WaitFor(() => CityBuilderClient.CurrentCity.CityName == "NovaHaven"), "the city was not renamed");
            Assert.Equal("NovaHaven (" + TokenStorage.Username + ")", CityRenderer.Root.GetComponent<EntityInfo>().ContactDisplayName);
            // The manager's info text shows the new name above the owner.
            Assert.True(Game.Shows("NovaHaven\nOwner: " + TokenStorage.Username));

            // Inspecting holds the ship's steering; an attack closes the manager, ends the inspection and says why.
            Game.Do("click InspectBtn");
            Assert.True(CityInspectionController.IsActive);
            Assert.Equal("Stop inspecting", Game.Text("InspectBtn/Label"));
            // Any damage counts as an attack here; one point is enough to trigger the close.
            Game.Server.World.DamagePlayer(NetClient.Instance.PlayerId, 1f);
            Assert.True(Game.WaitFor(() => !CityManagerUI.IsOpen), "the attack did not close the manager");
            Assert.False(CityInspectionController.IsActive);
            Assert.True(Game.Shows("Under attack — city manager closed."));
        }

        [Fact]
        public void EditedLayoutIsSavedAndComesBackFromTheServer()
        {
            // An empty DNA gives a city with no blocks, so the manager starts with nothing picked.
            EnterWithCity("Builder", string.Empty);
            Game.Do("click Item_CityBuilder");
            Assert.Equal("No blocks yet", Game.Text("PickedBlock"));

            // First block, a floor beside it, a fence on its edge: each from the suggestions.
            Game.Do("click SuggestBtn0", "click SuggestBtn0");
            // The first suggestion on an empty layout places a floor at the origin; the second
            // puts the next floor one 10 m footprint along +X and picks it as block #2.
            Assert.Equal("#2 FloatCity_Block021 (10, 0, 0)", Game.Text("PickedBlock"));
            // The fence is offered at z 5, half a floor's width from the picked floor's centre, on
            // its edge.
            Assert.StartsWith("FloatCity_Fence00a at (10, 0, 5)", Game.Text("SuggestBtn1/Label"));
            Game.Do("click SuggestBtn1", "click PerimeterBtn");
            // Two straight segments on each of four sides plus four corner pieces make 12; with
            // two floors and the picked fence the layout holds 15.
            Assert.Equal("Perimeter: 12 block(s) added.", Status);
            Assert.Equal(15, Blocks(CityRenderer.Root));

            // The revert drops unsaved edits; the generator's layout for a typed seed replaces them.
            Game.Do("click RevertLayoutBtn");
            // Revert goes back to the last saved DNA, which was empty, so every unsaved block is
            // gone.
            Assert.Equal(0, Blocks(CityRenderer.Root));
            Game.Do("click SuggestBtn0", "click SuggestBtn0", "click NextBlockBtn");
            // NextBlockBtn cycles the pick from block #2 back to #1, the floor at the origin.
            Assert.Equal("#1 FloatCity_Block021 (0, 0, 0)", Game.Text("PickedBlock"));
            Game.Do("click PerimeterBtn");
            // The perimeter needs a fence or border wall picked; a floor gives this status
            // instead.
            Assert.Equal("Pick a fence or border wall on a floor first.", Status);
            Game.Do("type SeedInput 42", "click GenerateBtn");
            // The generator is deterministic per seed (see the last fact), so calling it here
            // predicts the client's block count.
            int generated = RandomStructureGenerator.Generate(42).Count;
            Assert.Equal($"Generated layout #42: {generated} block(s).", Status);

            Game.Do("click SaveLayoutBtn");
            // Builds the DNA the save should produce: one "Main" sector holding the seed-42
            // layout; the Select only fills the sector and passes it on.
            string expected = CityDnaCodec.Serialize(new List<CitySector> { new CitySector { Name = "Main" } }.Select(s => { s.Props.AddRange(RandomStructureGenerator.Generate(42)); return s; }).ToList());
            // Waits for the server to send the saved layout back, proving it round-tripped rather
            // than just updating locally.
            Assert.True(Game.WaitFor(() => CityBuilderClient.CurrentCity.CityDna == expected), "the saved layout did not come back");
            Assert.Equal(generated, Blocks(CityRenderer.Root));
            Assert.True(Game.Shows($"Blocks: {generated}") && !Game.Shows("unsaved layout"));
        }

        [Fact]
        public void VisitedCityIsRenderedInRangeAndRemovedBeyondIt()
        {
            Game.EnterSector(() => Game.Server.Accounts.SetRole(TokenStorage.Username, (int)UserRole.GameMaster));
            // A fresh ten-character owner per run keeps these cities apart from other accounts.
            string owner = "v" + Guid.NewGuid().ToString("N").Substring(0, 10);
            // Far from the spawn point, so the later tests' pilots are not sent them.
            int near = Game.Server.World.PlaceCity(owner, "Near Harbor", ThreeBlocks, 0, 0, -30400);
            int far = Game.Server.World.PlaceCity(owner + "f", "Far Harbor", ThreeBlocks, 0, 0, -39000);
            Game.Do("wait 1");
            // The ship is still at the spawn point, far from both cities, so neither is rendered
            // yet.
            Assert.Null(Game.Active("VisitingCity_" + near));
            // Teleports to z -30000: 400 m from the near city and 9000 m from the far one.
            NetClient.Instance.Send(NetMsgId.ConsoleCommand, new ConsoleCommandPacket { Command = "tp 0 0 -30000" });
            Assert.True(Game.WaitFor(() => Game.Active("VisitingCity_" + near) != null), "the nearby city was not rendered");
            GameObject root = Game.Active("VisitingCity_" + near);
            Assert.Equal(3, Blocks(root.transform));
            Assert.Equal("Near Harbor (" + owner + ")", root.GetComponent<EntityInfo>().ContactDisplayName);
            Assert.Null(Game.Active("VisitingCity_" + far));

            // 7600 m from the near city and 1000 m from the far one.
            NetClient.Instance.Send(NetMsgId.ConsoleCommand, new ConsoleCommandPacket { Command = "tp 0 0 -38000" });
            // Together with the earlier teleport, the client's range shows cities at 400 and 1000
            // m and removes them at 7600 and 9000 m.
            Assert.True(Game.WaitFor(() => Game.Active("VisitingCity_" + near) == null && Game.Active("VisitingCity_" + far) != null), "the cities did not follow the ship");
        }

        // ───────────────────────── rules ─────────────────────────

        [Fact]
        public void DnaCodecRoundTripsAndSanitises()
        {
            // Records with too few fields or a non-numeric field are dropped, an empty record is
            // skipped, "S:" with no name falls back to the default "Main", and extra trailing
            // fields are ignored.
            var sectors = CityDnaCodec.Parse("FloatCity_Block021,1.23456,0,2,0,90,0|short,1,2|bad,a,0,0,0,0,0||S:|S:Dock|FloatCity_Fence00a,10,0,5,0,0,0,extra", "Main");
            Assert.Equal(new[] { "Main", "Main", "Dock" }, sectors.Select(s => s.Name));
            // The nameless "S:" still opens its own sector, which stays empty.
            Assert.Equal(new[] { 1, 0, 1 }, sectors.Select(s => s.Props.Count));
            // The last three numbers of a prop record are its Euler angles, here a 90° yaw.
            Assert.Equal(new Vector3(0, 90, 0), sectors[0].Props[0].EulerRotation);

            sectors[2].Name = " Civic|Hub, ";
            string dna = CityDnaCodec.Serialize(sectors);
            // Positions are written with three decimals (1.23456 becomes 1.235), every sector gets
            // an "S:" record including the first, and sector names are trimmed and stripped of
            // separators.
            Assert.Equal("S:Main|FloatCity_Block021,1.235,0,2,0,90,0|S:Main|S:CivicHub|FloatCity_Fence00a,10,0,5,0,0,0", dna);
            // Parsing and re-serialising canonical DNA gives the same string.
            Assert.Equal(dna, CityDnaCodec.Serialize(CityDnaCodec.Parse(dna, "Main")));
            Assert.Empty(CityDnaCodec.Parse(null, "Main"));
            // A lone record that is neither a sector header nor a full prop gives no sectors, not
            // an empty default one.
            Assert.Empty(CityDnaCodec.Parse("S-not-a-record", "Main"));
            Assert.Equal(string.Empty, CityDnaCodec.SanitizeName(" |, "));
        }

        /// <summary>
        /// Props sit at height 0 and turn only about Y, matching the flat layouts below.
        /// </summary>
        private static CityProp Prop(string name, float x, float z, float yaw = 0f) =>
            new CityProp { PrefabName = name, Position = new Vector3(x, 0, z), EulerRotation = new Vector3(0, yaw, 0) };

        /// <summary>
        /// Each spot is written as short name@x,y,z/yaw and the list is sorted ordinally, so
        /// expected strings do not depend on the order a builder returns.
        /// </summary>
        private static string Spots(IEnumerable<PlacementSuggestion> s) =>
            string.Join(" ", s.Select(p => $"{p.PrefabName.Replace("FloatCity_", "")}@{p.LocalPosition.x:0.#},{p.LocalPosition.y:0.##},{p.LocalPosition.z:0.#}/{Mathf.RoundToInt(p.LocalEuler.y) % 360}").OrderBy(x => x, StringComparer.Ordinal));

        [Fact]
        public void SuggestionsAndCompletersFollowThePatternData()
        {
            const string Floor = "FloatCity_Block021";
            var layout = new List<CityProp> { Prop(Floor, 0, 0), Prop(Floor, 10, 0) };

            // Pair data, best free spot first; occupied spots are never offered; a turned anchor turns its offsets.
            var next = PlacementSuggester.Suggest(layout[0], layout);
            // With (10, 0, 0) already occupied, the floor's best free pair spot moves to (0, 0,
            // 10).
            Assert.Equal((Floor, new Vector3(0, 0, 10)), (next[0].PrefabName, next[0].LocalPosition));
            Assert.DoesNotContain(next, s => s.LocalPosition == new Vector3(10, 0, 0));
            var turned = PlacementSuggester.Suggest(Prop(Floor, 0, 0, 90), new List<CityProp>());
            // The unturned best offset (10, 0, 0), rotated 90° about Y, lands at (0, 0, -10).
            Assert.True((turned[0].LocalPosition - new Vector3(0, 0, -10)).sqrMagnitude < 1e-6f);
            // A block without pair data gets its role's follow-ups, one footprint along +X.
            var unknown = PlacementSuggester.Suggest(Prop("Nobody", 0, 0), new List<CityProp>());
            // An unknown prefab falls back to floor follow-ups with a 1 m footprint, so the first
            // spot is (1, 0, 0).
            Assert.Equal((CityBuildRole.Floor, "fits here", new Vector3(1, 0, 0)), (CityPatterns.RoleOf(unknown[0].PrefabName), unknown[0].Reason, unknown[0].LocalPosition));

            // Skirt and railing on the exposed sides only, not between the two floors; an existing wall is kept.
            Assert.Equal("Block009@0,0,0/0 Block009@0,0,0/180 Block009@0,0,0/90 Block009@10,0,0/0 Block009@10,0,0/180 Block009@10,0,0/270",
                Spots(BorderWallCompleter.BuildSkirt(layout)));
            // A wall already at (0, 0) facing yaw 90 matches one of the six skirt spots, leaving
            // five to add.
            Assert.Equal(5, BorderWallCompleter.BuildSkirt(layout.Append(Prop(BorderWallCompleter.Wall, 0, 0, 90)).ToList()).Count);
            var rails = RailingCompleter.BuildRailing(layout);
            // Six exposed sides with two railing segments each give 12.
            Assert.Equal(12, rails.Count);
            // No railing lands on the shared edge at x 5.
            Assert.DoesNotContain(rails, r => r.LocalPosition.x == 5f && r.LocalEuler.y == 90f);
            // Each floor gets four quarter underblocks at ±2.5 m, 2.75 m below; the first sorted
            // spot is the origin floor's (-2.5, -2.75, -2.5).
            Assert.Equal("Underblock00@-2.5,-2.75,-2.5/", Spots(UnderblockCompleter.BuildUnderside(layout)).Split(' ')[0].Split('/')[0] + "/");
            Assert.Equal(8, UnderblockCompleter.BuildUnderside(layout).Count);

            // The perimeter of the floor under a picked fence: two segments a side and a corner piece at each corner.
            var fence = Prop(RailingCompleter.StraightFence, 10, 5);
            // The fence at (10, 0, 5) lies on the edge of the floor at x 10, so that floor's four
            // corners are (5 or 15, 0, ±5).
            var perimeter = PlacementSuggester.CompletePerimeter(fence, layout.Append(fence).ToList());
            Assert.Equal(8, perimeter.Count(s => s.PrefabName == RailingCompleter.StraightFence));
            Assert.Equal("Fence00b@15,0,-5/90 Fence00b@15,0,5/0 Fence00b@5,0,-5/180 Fence00b@5,0,5/270",
                Spots(perimeter.Where(s => s.PrefabName != RailingCompleter.StraightFence)));
            // On a floor 2 m up, the perimeter stands at the picked fence's height.
            var raised = new List<CityProp> { Prop(Floor, 0, 0), Prop(RailingCompleter.StraightFence, 0, 5) };
            raised.ForEach(p => p.Position += Vector3.up * 2f);
            // Three decimal places of tolerance absorb float error in the 2 m lift.
            Assert.All(PlacementSuggester.CompletePerimeter(raised[1], raised), s => Assert.Equal(2f, s.LocalPosition.y, 3));
            // A picked floor is not a fence, so there is no perimeter to complete.
            Assert.Empty(PlacementSuggester.CompletePerimeter(layout[0], layout));
            // A fence standing on no floor has no perimeter either.
            Assert.Empty(PlacementSuggester.CompletePerimeter(Prop(RailingCompleter.StraightFence, 50, 50), layout));

            // Corners of an L: a round quarter with three quarter fills, or one diagonal tile.
            var l = new List<CityProp> { Prop(Floor, 0, 0), Prop(Floor, 10, 0), Prop(Floor, 0, 10) };
            // The L's open inner corner is at (10, 10): a round Block003 fills it, turned 180°,
            // with three Block002 quarter fills between it and the floors.
            Assert.Equal("Block002@10,0,5/0 Block002@5,0,10/0 Block002@5,0,5/0 Block003@10,0,10/180", Spots(PlacementSuggester.BuildRoundCorners(l)));
            Assert.Equal("Block006@10,0,10/0", Spots(PlacementSuggester.BuildDiagonalCorners(l)));
            // Two floors in a line have no inner corner, so no diagonal tile is offered.
            Assert.Empty(PlacementSuggester.BuildDiagonalCorners(layout));
        }

        [Fact]
        public void GeneratorIsDeterministicPerSeed()
        {
            // Builds DNA the same way the client saves it, so equal strings mean identical
            // layouts.
            string Dna(int seed) => CityDnaCodec.Serialize(new List<CitySector> { new CitySector { Name = "Main" } }.Select(s => { s.Props.AddRange(RandomStructureGenerator.Generate(seed)); return s; }).ToList());
            string a = Dna(42);
            Assert.Equal(a, Dna(42));
            Assert.NotEqual(a, Dna(43));
            Assert.Contains("FloatCity_Block021", a);
            // A shorter build is the same walk stopped at its phase.
            var shape = RandomStructureGenerator.Generate(42, 0, BuildPhase.Shape);
            // The shape phase yields some blocks but fewer than the full build for the same seed.
            Assert.True(shape.Count > 0 && shape.Count < RandomStructureGenerator.Generate(42).Count);
        }
    }
}

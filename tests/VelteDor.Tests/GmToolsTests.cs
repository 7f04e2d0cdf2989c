/*
 * Drives the client through the typed commands of the shared Game helper (key, click, type, drag)
 * to open the developer tools, the creative panel and the game master panel, then checks both the
 * client's status text and the server's own state in its World and Accounts. Each test first gets
 * its role through As, which reuses the live Sector1 session when it already holds that role and
 * otherwise signs a new pilot in and raises that account's role on the server before the sector
 * loads. Status lines are polled through StatusIs, and the spawn tests read entity ids back out of
 * that text. Dispose closes any of the three windows a test left open, so the next test starts
 * with a clear screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// Developer tools (F9), the creative panel (N) and the game master panel (V), each behind its role
    /// on the client and in the server stand-in.
    /// </summary>
    public class GmToolsTests : IDisposable
    {
        /// <summary>The windows left open would cover the screen's middle for the tests after these.</summary>
        public void Dispose()
        {
            // Only buttons that are currently active get clicked, so a test that opened one panel,
            // or none, still disposes cleanly. xUnit builds a new instance for each test and
            // disposes it afterwards, so this runs after every test.
            foreach (string close in new[] { "DeveloperToolsPanel/TitleBar/CloseButton", "GameMasterPanel/TitleBar/CloseButton", "GmCreativePanel/GmCreativeCanvas/GmCreativePanel/TitleBar/CloseButton" })
                if (Game.Active(close) != null) Game.Do("click " + close);
        }

        /// <summary>
        /// Full path prefixes of the two panels' tab areas; StatusIs appends "TabStatus" or
        /// "GmStatus" to them, and field checks append a tab-relative path.
        /// </summary>
        private const string Dev = "DeveloperToolsUI/DeveloperToolsCanvas/DeveloperToolsPanel/TabContent/";
        private const string Gm = "GameMasterPanelUI/GameMasterCanvas/GameMasterPanel/TabContent/";

        /// <summary>In the sector with the role: the live session when it already has it, else a new pilot.</summary>
        private static void As(UserRole role)
        {
            // Reuse needs all of these at once: the client's stored role matches, the game
            // connection is live, a local ship exists, and the scene is Sector1. If any one fails,
            // a new pilot is made.
            var net = NetClient.Instance;
            // The callback runs after sign-in and before Multiplayer is clicked, so the role is
            // set on the server for the name the client just registered, ahead of the sector join.
            if (TokenStorage.CurrentRole != role || net == null || !net.IsConnected || PlayerTracker.Instance?.LocalPlayer == null
                || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Sector1")
                Game.EnterSector(() => Game.Server.Accounts.SetRole(TokenStorage.Username, (int)role));
            // Confirms that the client really holds the role, whether the session was reused or
            // new.
            Assert.Equal(role, TokenStorage.CurrentRole);
        }

        private static void OpenDevTab(string tab)
        {
            As(UserRole.Developer);
            // F9 is pressed only when no developer panel is active, so a panel left open earlier
            // in the same test is used as it is.
            if (Game.Active("DeveloperToolsPanel") == null) Game.Do("key F9");
            // The tab path is quoted because some tab names hold a space, such as "Proj Test" and
            // "City Rock".
            Game.Do($"click \"DeveloperToolsPanel/TabStrip/Tab_{tab}\"");
        }

        private static void OpenGmTab(string tab)
        {
            // Unlike OpenDevTab, this does not set a role; each caller runs
            // As(UserRole.GameMaster) first.
            if (Game.Active("GameMasterPanel") == null) Game.Do("key V");
            Game.Do($"click GameMasterPanel/TabStrip/Tab_{tab}");
        }

        /// <summary>
        /// Polls for up to WaitFor's default ten seconds until either status label under the prefix
        /// starts with the text. The label that is absent reads as null and does not match, so one
        /// helper works for both panels.
        /// </summary>
        private static bool StatusIs(string prefix, string text) => Game.WaitFor(() => Game.Text(prefix + "TabStatus")?.StartsWith(text) == true
            || Game.Text(prefix + "GmStatus")?.StartsWith(text) == true);

        /// <summary>The one active button under <paramref name="under"/> whose label reads <paramref name="label"/>.</summary>
        private static GameObject Labelled(string under, string label) =>
            Game.Active(under).GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>()?.text == label).gameObject;

        /// <summary>
        /// False while no snapshot has arrived or it has no entity list, as well as when the id is
        /// not listed.
        /// </summary>
        private static bool InSnapshot(int entityId) => NetClient.Instance.LatestSnapshot?.Entities?.Any(e => e.EntityId == entityId) == true;

        [Fact]
        public void DropsTabSavesAndDeletesADropTable()
        {
            OpenDevTab("Drops");
            Assert.True(Game.WaitFor(() => Game.Shows("raider-drops")), "the server's drop tables are not listed");

            // A new id for each run, "t" plus six hex characters, so runs never collide with
            // tables already saved on the server.
            string id = "t" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Game.Do("click DropTablesTab/New", $"type DropTablesTab/DropTableId {id}", "type DropTablesTab/Description Test loot", "click AddEntry");
            // Typing goes into the first entry row's input fields by position. Their order here is
            // item id, drop chance, min quantity, max quantity and one more field, which matches
            // the values below.
            var fields = Game.Active(Dev + "DropTablesTab/EntryList/Viewport/Content/Entry").GetComponentsInChildren<TMP_InputField>();
            string[] values = { "19", "0.25", "2", "4", "Loot" };
            // Game.Type is used because these fields were found as objects rather than by a name
            // the typed command could address.
            for (int i = 0; i < values.Length; i++) Game.Type(fields[i].gameObject, values[i]);
            Game.Do("click DropTablesTab/Save");
            Assert.True(StatusIs(Dev, "Saved drop table " + id), Game.Text(Dev + "TabStatus"));
            var saved = Game.Server.World.GmDropTable(id);
            // Checks what the server stored, not only the client's status: description, item 19,
            // chance 0.25, and quantity 2 to 4.
            Assert.Equal(("Test loot", 19, 0.25f, 2, 4), (saved.Description, saved.Entries[0].ItemId, saved.Entries[0].DropChance, saved.Entries[0].MinQuantity, saved.Entries[0].MaxQuantity));

            Game.Do("click DropTablesTab/Delete");
            Assert.True(StatusIs(Dev, "Deleted drop table " + id));
            Assert.Null(Game.Server.World.GmDropTable(id));
            // The list row is labelled "id — description", so its absence shows that the client's
            // list was refreshed after the delete.
            Assert.False(Game.Shows(id + " — Test loot"));
        }

        [Fact]
        public void DropsTabRefusesBadEntries()
        {
            OpenDevTab("Drops");
            Game.Do("click DropTablesTab/New", "type DropTablesTab/DropTableId bad-table", "click AddEntry");
            var fields = Game.Active(Dev + "DropTablesTab/EntryList/Viewport/Content/Entry").GetComponentsInChildren<TMP_InputField>();
            // Only min quantity gets 5, so the item id and max stay empty; the client refuses this
            // before anything is sent.
            Game.Type(fields[2].gameObject, "5");
            Game.Do("click DropTablesTab/Save");
            Assert.True(StatusIs(Dev, "Every entry needs an item id and a max quantity not below its min."), "the client let a min above max through");

            // An item the server does not know is refused there.
            Game.Type(fields[0].gameObject, "99999");
            // Max becomes 5, equal to min, and the item id becomes 99999, so the client check
            // passes and the refusal has to come from the server.
            Game.Type(fields[3].gameObject, "5");
            Game.Do("click DropTablesTab/Save");
            Assert.True(StatusIs(Dev, "A drop entry names an unknown item."), Game.Text(Dev + "TabStatus"));
            // Neither refusal left a table saved under that id.
            Assert.Null(Game.Server.World.GmDropTable("bad-table"));
        }

        [Fact]
        public void EntitiesTabSavesSpawnsAndDeletesATemplate()
        {
            OpenDevTab("Entities");
            Assert.True(Game.WaitFor(() => Game.Shows("(npc-raider)")), "the server's templates are not listed");

            string id = "e" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The "Template id" field name holds a space, so the path is quoted.
            Game.Do("click EntityTemplatesTab/New", $"type \"TemplateForm/Viewport/Content/Template id\" {id}", "type TemplateForm/Viewport/Content/Name Test Drone", "click EntityTemplatesTab/Save");
            Assert.True(StatusIs(Dev, "Saved entity template " + id), Game.Text(Dev + "TabStatus"));
            Assert.True(Game.Shows($"Test Drone ({id})"));

            // 0.02 minutes is 1.2 seconds of life, short enough that the entity both appears and
            // disappears within WaitFor's ten seconds.
            Game.Do("type LifeMinutes 0.02", "click EntityTemplatesTab/Spawn");
            Assert.True(StatusIs(Dev, $"Spawned {id} as entity "), Game.Text(Dev + "TabStatus"));
            // The id is the status text's last word with its full stop trimmed: "Spawned e1a2b3c
            // as entity 42." gives "42." and then 42.
            int entity = int.Parse(Game.Text(Dev + "TabStatus").Split(' ').Last().TrimEnd('.'));
            Assert.True(Game.WaitFor(() => InSnapshot(entity)), "the spawned entity is not in the world");
            Assert.True(Game.WaitFor(() => !InSnapshot(entity)), "the entity outlived its life cycle");

            // Delete asks for confirmation, so both clicks go in one call.
            Game.Do("click EntityTemplatesTab/Delete", "click Confirm");
            Assert.True(StatusIs(Dev, "Deleted entity template " + id));
            Assert.False(Game.Shows($"Test Drone ({id})"));
        }

        [Fact]
        public void TriggersTabListsTheServersCatalog()
        {
            OpenDevTab("Triggers");
            // The server's catalog is expected to hold exactly three triggers.
            Assert.True(StatusIs(Dev, "3 trigger(s) configured."), Game.Text(Dev + "TabStatus"));
            Assert.True(Game.Shows("Spawns a hostile ship when a pilot opens fire."));
            // Firing any weapon turns Shooting on for a while, so an earlier test's shots may still show.
            Assert.Equal(SpawnTriggerState.IsActive("Shooting") ? "ON" : "OFF", Game.Text(Dev + "SpawnTriggersTab/TriggerList/Viewport/Content/Trigger_Shooting/Text"));
        }

        [Fact]
        public void ProjTestTabFiresBoltsForTheChosenAmmo()
        {
            OpenDevTab("Proj Test");
            Game.Do("click Fire1");
            Assert.True(StatusIs(Dev, "No bolt spawned"), "the laser has no bolt prefab to fire");

            // Single throws unless exactly one button under the ammo list is labelled this way, so
            // a duplicate row fails the test here.
            Game.Click(Labelled(Dev + "ProjectileTestTab/AmmoList", "Blaster Charge (#110)"));
            Assert.True(Game.Shows("Selected: Blaster Charge"));
            Game.Do("click Fire5");
            Assert.True(StatusIs(Dev, "Fired 5 bolt(s)"), Game.Text(Dev + "TabStatus"));
        }

        [Fact]
        public void CityRockTabLandsACityAndWritesItsReport()
        {
            // The engine's asteroid model stands in here as a readable sphere mesh on the placeholder prefab.
            var rock = Resources.Load<GameObject>("Asteroids/Asteroid1");
            // The component is added to the loaded prefab asset itself, so every instance built
            // from it in this test carries the sphere mesh.
            var filter = rock.AddComponent<MeshFilter>();
            filter.sharedMesh = Sphere();
            try
            {
                OpenDevTab("City Rock");
                // The field name holds a space and a '#', so it is quoted; 0 picks the first
                // asteroid prefab.
                Game.Do("type \"AsteroidCityTab/Asteroid prefab #\" 0", "click BuildRock");
                Assert.True(StatusIs(Dev, "City rock #"), Game.Text(Dev + "TabStatus"));
                Assert.True(Game.WaitFor(() => Game.Shows("site valid")), "no valid landing site was reported");
                // Accepts the rock under the name CityRock_1 or under any name that starts with
                // CityRock_.
                Assert.NotNull(GameObject.Find("CityRock_1") ?? UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name.StartsWith("CityRock_"))?.gameObject);

                Game.Do("type ReviewNote looks fine", "click Review");
                Assert.True(StatusIs(Dev, "Review written to "), Game.Text(Dev + "TabStatus"));
                // The status text is the prefix followed by the file path, so cutting the prefix
                // away leaves the path to read.
                string path = Game.Text(Dev + "TabStatus").Substring("Review written to ".Length);
                Assert.Contains("looks fine", File.ReadAllText(path));
                // Removes the built rock so it does not stay in the sector for later tests.
                Game.Do("click ClearRock");
            }
            finally
            {
                // Removes the mesh filter from the prefab even when an assertion fails, so later
                // loads of Asteroid1 do not carry it.
                UnityEngine.Object.DestroyImmediate(filter);
            }
        }

        private static Mesh Sphere()
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Builds a unit sphere from 13 rings of 17 vertices each, for 221 vertices. The first
            // and last column repeat at the seam, and each pole ring collapses to a single point.
            const int rings = 12, segments = 16;
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= segments; s++)
                {
                    // th runs from 0 to π, pole to pole, and ph runs from 0 to 2π around the axis.
                    // For example r = 6 gives th = π/2, the equator, where y = 0.
                    float th = Mathf.PI * r / rings, ph = 2f * Mathf.PI * s / segments;
                    verts.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)));
                }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    // a is vertex s on ring r, and b is the same column on the next ring. Each
                    // ring holds segments + 1 vertices, so with r = 1 and s = 0, a = 17 and b =
                    // 34.
                    int a = r * (segments + 1) + s, b = a + segments + 1;
                    // Two triangles for each quad, giving 12 × 16 × 2 = 384 triangles and 1152
                    // indices.
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            return new Mesh { vertices = verts.ToArray(), triangles = tris.ToArray() };
        }

        [Fact]
        public void CreativePanelGivesTheItemDroppedOnAStorage()
        {
            // The creative panel opens for a moderator, the lowest role this file expects it to
            // open for.
            As(UserRole.Moderator);
            var inv = InventoryManager.Instance;
            // Waits for at least one inventory item, so the default storage id and the starting
            // count are read from loaded data.
            Assert.True(Game.WaitFor(() => inv.Items.Count > 0), "the inventory did not arrive");
            string station = inv.DefaultStorageId;
            // Only item 267 in the default storage is counted, so units of it held elsewhere do
            // not disturb the later before + 3 check.
            int before = inv.Items.Where(i => i.DefinitionId == 267 && i.StorageId == station).Sum(i => i.Quantity);

            Game.Do("key N");
            Assert.NotNull(Game.Active("GmCreativePanel/GmCreativeCanvas/GmCreativePanel"));
            Assert.True(StorageUI.IsOpen, "the inventory opens beside the creative panel");
            // Dragging the item's slot onto the storage asks for a quantity, and confirming sends
            // the give request.
            Game.Do($"drag Slot_267 Storage_{station}", "type QuantityInput 3", "click ConfirmButton");
            Assert.True(Game.WaitFor(() => inv.Items.Where(i => i.DefinitionId == 267 && i.StorageId == station).Sum(i => i.Quantity) == before + 3), "the item did not arrive");
            Assert.True(Game.WaitFor(() => Game.Shows("Gave Gravitational Anchor x3.")));
            // N again closes the creative panel; after the C key as well, the inventory must no
            // longer be open.
            Game.Do("key N", "key C");
            Assert.False(StorageUI.IsOpen);
        }

        [Fact]
        public void GmPanelSetsCheatsAndTheClientAppliesThem()
        {
            As(UserRole.GameMaster);
            OpenGmTab("Cheats");
            Assert.True(Game.WaitFor(() => Game.Shows("UnlimitedAmmunition: OFF")));
            Game.Do("click Cheat_UnlimitedAmmunition");
            // The flag is polled because it changes only once the server's reply is applied.
            Assert.True(Game.WaitFor(() => GmCheatsState.UnlimitedAmmunition), "the reply's flags were not applied");
            Assert.True(Game.Shows("UnlimitedAmmunition: ON"));
            Game.Do("click Cheat_UnlimitedAmmunition");
            Assert.True(Game.WaitFor(() => !GmCheatsState.UnlimitedAmmunition));
        }

        [Fact]
        public void GmPanelSpawnsAndDespawnsAStructure()
        {
            As(UserRole.GameMaster);
            OpenGmTab("Structures");
            // Picks the list row named Item in the prefab list, then spawns it; the status expects
            // it to be the Practice Target.
            Game.Do("click PrefabList/Viewport/Content/Item", "click SpawnStructure");
            Assert.True(StatusIs(Gm, "Spawned Practice Target as structure "), Game.Text(Gm + "GmStatus"));
            int id = int.Parse(Game.Text(Gm + "GmStatus").Split(' ').Last().TrimEnd('.'));
            Assert.True(Game.WaitFor(() => InSnapshot(id)), "the structure is not in the world");
            // The structure list does not update on its own here, so it is refreshed before the
            // row is looked for.
            Game.Do("click RefreshStructures");
            Assert.NotNull(Game.Active($"StructureList/Viewport/Content/Structure_{id}"));

            Game.Do($"click Structure_{id}/Despawn");
            Assert.True(StatusIs(Gm, $"Despawned structure {id}."));
            // Both the world snapshot and the list row must drop the structure.
            Assert.True(Game.WaitFor(() => !InSnapshot(id) && Game.Active($"Structure_{id}") == null), "the structure is still there");

            // Despawning what is gone is refused by the server.
            GmStructureDespawnResponse again = null;
            // Calls the client API directly, because the list no longer has a row to click for
            // this id.
            GmStructureSpawnClient.TryDespawn(id, r => again = r);
            Assert.True(Game.WaitFor(() => again != null));
            Assert.Equal((false, "No such structure."), (again.Success, again.Error));
        }

        [Fact]
        public void GmPanelSpawnsAnEntityFromATemplate()
        {
            As(UserRole.GameMaster);
            OpenGmTab("Entities");
            // Same 1.2-second life as in the developer tab, so the entity both appears and leaves
            // within the waits.
            Game.Do("type SpawnTemplateId npc-raider", "type SpawnLifeMinutes 0.02", "click SpawnEntity");
            Assert.True(StatusIs(Gm, "Spawned npc-raider as entity "), Game.Text(Gm + "GmStatus"));
            int id = int.Parse(Game.Text(Gm + "GmStatus").Split(' ').Last().TrimEnd('.'));
            Assert.True(Game.WaitFor(() => InSnapshot(id)), "the entity is not in the world");
            Assert.True(Game.WaitFor(() => !InSnapshot(id)), "the entity outlived its life cycle");

            // An unknown template id gets the server's refusal in the status.
            Game.Do("type SpawnTemplateId no-such-template", "click SpawnEntity");
            Assert.True(StatusIs(Gm, "No such template."));
        }

        [Fact]
        public void GmPanelSearchesUsersAndBansOne()
        {
            As(UserRole.GameMaster);
            string other = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Registers and confirms a second account straight on the server, so the game master
            // has someone other than themself to find.
            Game.Server.Accounts.BeginRegistration(other, other + "@example.com", "Passw0rd!x", out string code);
            Assert.NotNull(Game.Server.Accounts.ConfirmRegistration(other + "@example.com", code, out _));
            OpenGmTab("Users");
            Game.Do($"type UserQuery {other}", "click UserSearch");
            // The row shows the name with the account's role in brackets; a fresh account reads
            // User1.
            Assert.True(Game.WaitFor(() => Game.Shows($"{other} (User1)")), "the account was not found");
            Game.Do("type UserReason testing", $"click User_{other}/Ban");
            Assert.True(StatusIs(Gm, $"{other} is banned."), Game.Text(Gm + "GmStatus"));
            Assert.True(Game.Server.Accounts.Find(other).Banned);

            // Setting account levels and deleting accounts are above a game master.
            Game.Do("type UserRole 10", $"click User_{other}/SetRole");
            Assert.True(StatusIs(Gm, "Your role does not allow this."));
            Game.Do($"click User_{other}/Delete");
            Assert.True(StatusIs(Gm, "Your role does not allow this."));
            // The refused role change left the account's stored role at 0.
            Assert.Equal(0, Game.Server.Accounts.Find(other).Role);
        }

        [Fact]
        public void GmPanelAppliesServerSettings()
        {
            As(UserRole.GameMaster);
            // Keeps a reference to the live settings object, so the changes made through the panel
            // can be read straight back from it.
            var settings = Game.Server.World.Settings;
            string name = settings.Name;
            try
            {
                OpenGmTab("Server");
                // Waits until the form shows the server's current name, so the typing below does
                // not race the settings loading in.
                Assert.True(Game.WaitFor(() => Game.Active(Gm + "ServerTab/ServerName").GetComponent<TMP_InputField>().text == name), "the settings did not load");
                Game.Do("type ServerName GM Test", "type ServerMaxPlayers 7", "click ServerApply");
                Assert.True(StatusIs(Gm, "Server settings: GM Test"));
                Assert.Equal(("GM Test", 7), (settings.Name, settings.MaxPlayers));
                Assert.True(Game.Shows("/7"), "the capacity shows the new limit");

                // 49 characters is one over the 48-character limit, so the server refuses it and
                // keeps the earlier name.
                Game.Do("type ServerName " + new string('x', 49), "click ServerApply");
                Assert.True(StatusIs(Gm, "Server names are 1 to 48 characters."));
                Assert.Equal("GM Test", settings.Name);
            }
            finally
            {
                // Puts the name back and sets the player limit to 32, so later tests see those
                // settings and not this test's values.
                settings.Name = name;
                settings.MaxPlayers = 32;
            }
        }

        [Fact]
        public void GmPanelShowsTheServersUpdateStatus()
        {
            As(UserRole.GameMaster);
            OpenGmTab("Update");
            // The status is expected to report the version of the assembly that holds the server's
            // GameWorld.
            string version = typeof(VelteDor.Stubs.GameServer.GameWorld).Assembly.GetName().Version.ToString();
            Assert.True(StatusIs(Gm, "Update status: " + version), Game.Text(Gm + "GmStatus"));
            Assert.True(Game.Shows("This local server does not check for updates."));
        }

        [Fact]
        public void EachToolOpensOnlyForItsRoleAndTheServerDeniesBelowIt()
        {
            // A plain pilot: no panel opens, and the server refuses each kind of request.
            As(UserRole.User1);
            // The short wait gives any panel that the keys would open time to appear before the
            // null checks run.
            Game.Do("key V", "key F9", "key N", "wait 0.2");
            Assert.Null(Game.Active("GameMasterPanel"));
            Assert.Null(Game.Active("DeveloperToolsPanel"));
            Assert.Null(Game.Active("GmCreativePanel/GmCreativeCanvas"));
            GmCheatsResponse cheats = null;
            // A local handler is used so it can be removed in finally; otherwise later replies
            // would keep writing into this test's variable.
            void Got(GmCheatsResponse r) => cheats = r;
            GmCheatsClient.ResponseReceived += Got;
            try
            {
                GmCheatsClient.TrySet(new GmCheatsSetRequest { EnabledFlags = GmCheatFlags.UnlimitedAmmunition });
                Assert.True(Game.WaitFor(() => cheats != null));
            }
            finally { GmCheatsClient.ResponseReceived -= Got; }
            Assert.True(cheats.Denied);
            // A denied reply must not switch the cheat on in the client.
            Assert.False(GmCheatsState.UnlimitedAmmunition);
            GmCreativeGiveItemResponse give = null;
            GmCreativeItemsClient.SendGiveItem(267, 1, InventoryManager.Instance.DefaultStorageId, r => give = r);
            Assert.True(Game.WaitFor(() => give != null));
            Assert.True(give.Denied);
            GmStructureSpawnResponse spawn = null;
            // A plain pilot's structure spawn request must be denied as well.
            GmStructureSpawnClient.TrySend(GmStructureSpawner.BuildRequest("Practice Target", Vector3.zero, 100, 0, 0, 0, 0, 0, false, 0), r => spawn = r);
            Assert.True(Game.WaitFor(() => spawn != null));
            Assert.True(spawn.Denied);

            // A game master: the GM panel opens, the developer tools do not, and drop tables are refused.
            As(UserRole.GameMaster);
            // Both keys are pressed in one call; only the GM panel should open for this role.
            Game.Do("key F9", "key V");
            Assert.Null(Game.Active("DeveloperToolsPanel"));
            Assert.NotNull(Game.Active("GameMasterPanel"));
            GmDropTablesGetResponse tables = null;
            // A game master may not read drop tables; that is left to the developer role.
            GmDropDestructionClient.RequestDropTables(r => tables = r);
            Assert.True(Game.WaitFor(() => tables != null));
            Assert.True(tables.Denied);
        }
    }
}

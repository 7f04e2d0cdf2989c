/*
 * Tests the in-sector controls through a full client, acting with the same click, key, drag and
 * hold commands a player would use. EnterSector signs in a new pilot and waits until the toolbox
 * exists and action bar slot 1 holds a skill. Layouts are saved per account to PlayerPrefs through
 * ToolboxLayoutStorage and ActionBarLayoutStorage, so the tests read them back after each drag.
 * EnterSectorAgain checks that a layout survives a log out and a second sign in. Tests that change
 * settings, keybinds or PlayerPrefs restore them in a finally block, and the rules tests at the
 * end call GameKeybinds and ToolboxLayoutStorage directly after Game.FreshLogin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Tutorial;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// The in-sector controls: the toolbox and its saved layout, the action bar, the game menu (log out,
    /// restart tutorial), settings with key capture, and the console, against the server stand-in.
    /// </summary>
    public class ToolboxTests
    {
        /// <summary>The skill icon an action bar slot holds ("Slot3" → its icon's path), or null.</summary>
        private static string IconIn(string slot)
        {
            // Returns null when the slot is not active or holds no icon. Otherwise it returns the
            // path under the bar that the drag command needs, for example "Bar/Slot3/" plus the
            // icon's name.
            ToolboxSkillIcon icon = Game.Active(slot)?.GetComponent<ActionBarSlot>()?.SkillIcon;
            return icon == null ? null : "Bar/" + slot + "/" + icon.name;
        }

        /// <summary>
        /// Unlike IconIn, this expects the slot to be active.
        /// </summary>
        private static ActionBarSlot Slot(int number) => Game.Active("Slot" + number).GetComponent<ActionBarSlot>();

        /// <summary>Into the sector with a new pilot; returns once the toolbox and the bar hold the ship's skills.</summary>
        private static void EnterSector()
        {
            Game.EnterSector();
            // Slot 1 getting an assignment shows the ship's skills have been placed on the bar. On
            // a timeout, the message counts the active slots to tell a missing bar from an empty
            // one.
            Assert.True(Game.WaitFor(() => ToolboxMenuUI.Instance != null && Game.Active("Slot1")?.GetComponent<ActionBarSlot>()?.HasAssignment == true),
                "the toolbox and action bar did not fill (active action bar slots: "
                + UnityEngine.Object.FindObjectsByType<ActionBarSlot>(FindObjectsSortMode.None).Count(x => x.isActiveAndEnabled) + ")");
            // A short pause after the bar fills, before the test starts acting.
            Game.Do("wait 0.2");
        }

        /// <summary>The next start: the remembered pilot's quick login card, then the same server again.</summary>
        private static void EnterSectorAgain()
        {
            // The next start offers the account remembered from the earlier sign in as quick login
            // card 0.
            Game.NextStart();
            Game.Do("click QuickLoginCard0");
            Assert.True(Game.WaitFor(() => Game.Active("MultiplayerButton") != null), "the mode choice did not show");
            Game.Do("click MultiplayerButton");
            Assert.True(Game.WaitFor(() => Game.Active("CodeInput") != null), "the server browser did not show");
            // Joins the same local server again through its game port.
            Game.Do("type CodeInput localhost:" + Game.Server.GamePort, "click JoinButton");
            // The sector load gets up to 20 s.
            Assert.True(Game.WaitFor(() => PlayerTracker.Instance?.LocalPlayer != null && ToolboxMenuUI.Instance != null, 20f), "the sector did not load");
        }

        private static void OpenToolbox()
        {
            // At a station the toolbox may open on its own ("open toolbox at services") once the ship is in range.
            Assert.True(Game.WaitFor(() => ToolboxMenuUI.IsOpen || Game.Active("ToolboxMenu/Closed") != null), "the toolbox button did not show");
            // The pause lets a pending automatic opening happen first, so the button is clicked
            // only if the toolbox is still closed.
            Game.Do("wait 0.3");
            if (!ToolboxMenuUI.IsOpen) Game.Do("click ToolboxMenu/Closed");
            Assert.True(ToolboxMenuUI.IsOpen);
        }

        [Fact]
        public void Toolbox_OpensItsWindows_AndAFloatingSkillIsRestoredOnTheNextSignIn()
        {
            EnterSector();
            OpenToolbox();
            // The collapse button closes the toolbox, so the second OpenToolbox has to open it
            // with the button.
            Game.Do("click ToolboxMenu/Open/CollapseButton");
            Assert.False(ToolboxMenuUI.IsOpen);
            OpenToolbox();

            Game.Do("click Item_Inventory");
            Assert.True(StorageUI.IsOpen);
            Game.Do("click Item_Inventory");
            Assert.False(StorageUI.IsOpen);
            Game.Do("click Item_Menu");
            Assert.True(GameMenuUI.IsMenuOpen);
            Game.Do("click Item_Menu");
            Assert.False(GameMenuUI.IsMenuOpen);
            // The radar's starting state is not fixed, so each click is checked as a flip against
            // it.
            bool radarExpanded = RadarUI.Instance.IsExpanded;
            Game.Do("click Item_Radar");
            Assert.NotEqual(radarExpanded, RadarUI.Instance.IsExpanded);
            Game.Do("click Item_Radar");
            Assert.Equal(radarExpanded, RadarUI.Instance.IsExpanded);
            Game.Do("click Item_Designs");
            Assert.True(FleetFeedUI.IsOpen);
            // The fleet feed and the store are closed by calls rather than by their icons, since
            // these clicks only check opening.
            FleetFeedUI.Hide();
            // The station's services in range have their icons too.
            Game.Do("click Item_Store");
            Assert.True(VelteDor.Client.Services.Store.StoreUI.IsOpen);
            VelteDor.Client.Services.Store.StoreUI.Hide();

            // The blaster (slot 2 by default) dragged off the bar floats in the middle and is saved so.
            string blaster = Slot(2).AssignedModuleName;
            Game.Do("drag " + IconIn("Slot2") + " ToolboxFloatLayer");
            Assert.False(Slot(2).HasAssignment);
            // Single asserts that the drag leaves exactly one saved entry for the account: the
            // floating blaster.
            var saved = ToolboxLayoutStorage.Load(TokenStorage.AccountId).Single();
            Assert.True(saved.isFloating);
            Assert.Equal(blaster, saved.moduleName);

            // Logging out keeps it for the account; the next start signs in again with the remembered pilot.
            Game.Do("key Escape", "click LogoutButton");
            Assert.True(Game.WaitFor(() => Game.Active("UsernameInput") != null), "the login screen did not show");
            EnterSectorAgain();
            // After the second sign in, the icon is restored into the float layer, not back onto
            // slot 2.
            Assert.True(Game.WaitFor(() => Game.Active("ToolboxFloatLayer")?.GetComponentInChildren<ToolboxSkillIcon>() != null), "nothing restored");
            var floating = Game.Active("ToolboxFloatLayer").GetComponentsInChildren<ToolboxSkillIcon>().Single();
            Assert.Equal(blaster, floating.ModuleName);
            Assert.False(Slot(2).HasAssignment);

            // Docked back on the open bar it leaves the saved layout.
            OpenToolbox();
            // Dropping onto the toolbox's inventory icon docks the skill into the toolbox row.
            Game.Do("drag ToolboxFloatLayer/" + floating.name + " Item_Inventory");
            // Docking removes the only saved entry, so the layout is empty.
            Assert.Empty(ToolboxLayoutStorage.Load(TokenStorage.AccountId));
            Assert.Contains(Game.Active("ItemRow").GetComponentsInChildren<ToolboxSkillIcon>(), i => i.ModuleName == blaster);
        }

        [Fact]
        public void Toolbox_TwoSkillsOfOneModuleDraggedTogetherMerge()
        {
            EnterSector();
            OpenToolbox();
            // A second blaster fitted (module 9), as the ship's DNA refresh reports it.
            var entries = new List<ActiveSkillEntry>(ShipActiveSkills.CollectEntriesFromDna(ActionBarUI.ResolveLocalShipDna()));
            ActiveSkillEntry blaster = entries.Single(e => e.Definition.Name == Slot(2).AssignedModuleName);
            entries.Add(new ActiveSkillEntry(9, blaster.Definition));
            ToolboxMenuUI.RefreshActiveSkills(entries);
            Game.Do("wait 0.1");
            // Finds the new icon by the DNA index it holds, 9, since both icons share one module
            // name.
            string second = Game.Active("ItemRow").GetComponentsInChildren<ToolboxSkillIcon>().Single(i => i.ContainsSlot(9)).name;

            Game.Do("drag " + IconIn("Slot2") + " ToolboxFloatLayer");
            ToolboxSkillIcon floating = Game.Active("ToolboxFloatLayer").GetComponentsInChildren<ToolboxSkillIcon>().Single();
            // Dropping the toolbox icon onto the floating one merges them into a single icon.
            Game.Do("drag ItemRow/" + second + " ToolboxFloatLayer/" + floating.name, "wait 0.1");

            ToolboxSkillIcon merged = Game.Active("ToolboxFloatLayer").GetComponentsInChildren<ToolboxSkillIcon>().Single();
            // The merged icon keeps the floating blaster's index first and the dropped one's
            // second. With a blaster at index 4 that is [4, 9], saved as "4,9".
            Assert.Equal(new byte[] { (byte)blaster.DnaModuleIndex, 9 }, merged.SlotIndices.ToArray());
            Assert.Equal(2, merged.StackCount);
            Assert.Equal(blaster.DnaModuleIndex + ",9", ToolboxLayoutStorage.Load(TokenStorage.AccountId).Single().slotKeys);
            // After the merge, no icon of that module is left in the toolbox row.
            Assert.DoesNotContain(Game.Active("ItemRow").GetComponentsInChildren<ToolboxSkillIcon>(), i => i.ModuleName == blaster.Definition.Name);
        }

        [Fact]
        public void ActionBar_SkillDraggedToSlot3_Key3TriggersIt_LayoutKeptPerShip()
        {
            EnterSector();
            OpenToolbox();
            string miner = Slot(1).AssignedModuleName;
            Game.Do("drag " + IconIn("Slot1") + " Slot3");
            // Moving the icon empties the slot it came from.
            Assert.False(Slot(1).HasAssignment);
            Assert.Equal(miner, Slot(3).AssignedModuleName);

            // Digit3 belongs to slot 3. Each press toggles the skill's combat state, so two
            // presses leave it off again.
            Game.Do("key Digit3");
            Assert.True(Slot(3).SkillIcon.IsCombatActive);
            Game.Do("key Digit3");
            Assert.False(Slot(3).SkillIcon.IsCombatActive);

            // Kept for this account and ship; another ship has its own (the defaults), and coming back reloads it.
            Assert.Contains(ActionBarLayoutStorage.Load(TokenStorage.AccountId, 1), a => a.barSlot == 2 && a.moduleName == miner);
            // Ship slot 2 has no saved layout and loads the defaults, with the miner in slot 1.
            ActionBarUI.NotifyActiveShipSlotChanged(2, true);
            Assert.Equal(miner, Slot(1).AssignedModuleName);
            ActionBarUI.NotifyActiveShipSlotChanged(1, true);
            // Switching back to ship slot 1 reloads its saved layout: the miner in slot 3 and slot
            // 1 empty.
            Game.Do("wait 0.1");
            Assert.False(Slot(1).HasAssignment);
            Assert.Equal(miner, Slot(3).AssignedModuleName);

            // Dropped on the toolbox it leaves the bar and shows in the toolbox again.
            Game.Do("drag " + IconIn("Slot3") + " Item_Inventory");
            Assert.False(Slot(3).HasAssignment);
            // Dropping onto the toolbox also removes the skill from the bar's saved layout.
            Assert.DoesNotContain(ActionBarLayoutStorage.Load(TokenStorage.AccountId, 1), a => a.moduleName == miner);
            ToolboxSkillIcon docked = Game.Active("ItemRow").GetComponentsInChildren<ToolboxSkillIcon>().Single(i => i.ModuleName == miner);

            // From the toolbox onto a slot: the icon now lives on the bar and survives the toolbox's next rebuild.
            Game.Do("drag ItemRow/" + docked.name + " Slot5");
            Assert.Equal(miner, Slot(5).AssignedModuleName);
            // Once on the bar, the skill has no toolbox layout entry.
            Assert.DoesNotContain(ToolboxLayoutStorage.Load(TokenStorage.AccountId), e => e.moduleName == miner);
            // Rebuilding the toolbox must not take the icon back from slot 5; Digit5 then still
            // fires it.
            ToolboxMenuUI.RefreshAvailableServices();
            Game.Do("wait 0.1", "key Digit5");
            Assert.True(Slot(5).HasAssignment);
            Assert.True(Slot(5).SkillIcon.IsCombatActive);
        }

        [Fact]
        public void HideGui_ClosesTheToolboxAndMenu_TheBarIgnoresItsKeysUntilShownAgain()
        {
            EnterSector();
            OpenToolbox();
            // The menu is open before hiding, so the hide is seen closing both it and the toolbox.
            Game.Do("key Escape");
            Assert.True(GameMenuUI.IsMenuOpen);
            try
            {
                // What the ToggleHideGui key (F1) calls.
                ShipHudVisibility.ToggleUserHidden();
                Assert.False(ToolboxMenuUI.IsOpen);
                Assert.False(GameMenuUI.IsMenuOpen);
                // While the HUD is hidden, bar keys do nothing.
                Game.Do("key Digit1");
                Assert.False(Slot(1).SkillIcon.IsCombatActive);
            }
            finally
            {
                // Runs even when an assertion fails, so later tests do not start with the HUD
                // hidden.
                ShipHudVisibility.ResetUserHidden();
            }
            Game.Do("key Digit1");
            Assert.True(Slot(1).SkillIcon.IsCombatActive);
            // The second press turns the skill off again, leaving the ship idle.
            Game.Do("key Digit1");
        }

        [Fact]
        public void Settings_RebindThrustIncreaseByCapture_FlightKeysUseIt()
        {
            EnterSector();
            try
            {
                // Clicking the key cell of the Increase thrust row starts key capture. The quotes
                // keep the row name, which contains a space, as one argument.
                Game.Do("key Escape", "click SettingsButton", "click Tab_Controls", "click \"Row_Increase thrust/Key\"");
                Assert.True(GameSettingsUI.IsKeybindConfigurationActive);
                // While capture is active, gameplay shortcuts are blocked, so the pressed T
                // becomes the new binding rather than triggering an action.
                Assert.True(UiInputBlocker.ShouldBlockGameplayShortcuts());
                Game.Do("key T");
                Assert.Equal(Key.T, GameKeybinds.GetKey(GameKeybindAction.ThrustIncrease));
                Assert.Equal("T", Game.Text("Row_Increase thrust/Key/Label"));
                // The binding is stored as the Key enum's integer under the action's PlayerPrefs
                // key.
                Assert.Equal((int)Key.T, PlayerPrefs.GetInt("ogna_keybind_ThrustIncrease"));
                Game.Do("click GameSettingsPanel/TitleBar/CloseButton");

                ShipController ship = PlayerTracker.Instance.LocalPlayer.GetComponent<ShipController>();
                Game.Do("hold W 0.3");
                // Once T holds the action, W no longer raises the throttle, and T does.
                Assert.Equal(0f, ship.Throttle01);
                Game.Do("hold T 0.3");
                Assert.True(ship.Throttle01 > 0f);
            }
            finally
            {
                GameSettingsUI.Hide();
                // Restores the default W after the test.
                GameKeybinds.Assign(GameKeybindAction.ThrustIncrease, Key.W);
            }
        }

        [Fact]
        public void Settings_GeneralValuesAreKeptInPlayerPrefs()
        {
            EnterSector();
            float music = GameSettings.MusicLevel01;
            try
            {
                Game.Do("key Escape", "click SettingsButton", "click Tab_General", "click \"Row_Music/Minus\"");
                // One press of Minus lowers the level by 0.1, compared to three decimals. The
                // row's label shows the level as a rounded percent, for example 0.7 as "70 %".
                Assert.Equal(music - 0.1f, GameSettings.MusicLevel01, 3);
                Assert.Equal(GameSettings.MusicLevel01, PlayerPrefs.GetFloat("ogna_setting_music_level"), 3);
                Assert.Contains(Game.Active("Row_Music").GetComponentsInChildren<TMPro.TMP_Text>(),
                    t => t.text == Mathf.RoundToInt(GameSettings.MusicLevel01 * 100f) + " %");
            }
            finally
            {
                GameSettingsUI.Hide();
                // Puts the level back to its value from before the test.
                GameSettings.SetMusicLevel01(music);
            }
        }

        [Fact]
        public void GameMenu_LogOut_ReturnsToLoginWithTheSessionCleared()
        {
            EnterSector();
            Game.Do("key Escape");
            Assert.True(GameMenuUI.IsMenuOpen);
            // A second Escape closes the menu again, so Escape toggles it.
            Game.Do("key Escape");
            Assert.False(GameMenuUI.IsMenuOpen);

            Game.Do("key Escape", "click LogoutButton");
            Assert.True(Game.WaitFor(() => Game.Active("UsernameInput") != null), "the login screen did not show");
            Assert.Equal("Login", SceneManager.GetActiveScene().name);
            // Logging out removes the access token and empties the account id, and the sector's
            // toolbox is gone.
            Assert.False(TokenStorage.HasAccessToken);
            Assert.Equal(string.Empty, TokenStorage.AccountId);
            Assert.Null(ToolboxMenuUI.Instance);
        }

        [Fact]
        public void Console_SlashOpensIt_CommandsRoundTrip_TypingBlocksShortcuts()
        {
            EnterSector();
            var replies = new List<(bool ok, string text)>();
            Action<bool, string> onReply = (ok, text) => replies.Add((ok, text));
            // Console replies arrive as NetClient events. They are collected in order so each
            // reply can be matched to the command sent.
            NetClient.ConsoleResponseReceived += onReply;
            try
            {
                Game.Do("key Slash");
                Assert.True(ScreenLogger.IsVisible);
                Assert.True(ScreenLogger.IsTyping);
                // While typing in the console, gameplay shortcuts are blocked.
                Assert.True(UiInputBlocker.ShouldBlockGameplayShortcuts());

                Game.Do("type ConsoleInput help", "submit ConsoleInput");
                Assert.True(Game.WaitFor(() => replies.Count == 1), "no reply to help");
                Assert.True(replies[0].ok);
                Assert.StartsWith("Commands: help", replies[0].text);
                // The console prints the reply with a "[Command] " prefix.
                Assert.True(Game.WaitFor(() => Game.Shows("[Command] Commands: help")), "the console did not print the reply");

                Game.Do("type ConsoleInput bogus", "submit ConsoleInput");
                Assert.True(Game.WaitFor(() => replies.Count == 2), "no reply to bogus");
                // An unknown command gets a failing reply that names it.
                Assert.Equal((false, "Unknown or not allowed: bogus"), replies[1]);

                // Escape closes the console; the next Escape reaches the game again.
                Game.Do("key Escape");
                Assert.False(ScreenLogger.IsVisible);
                // This Escape only closes the console; the game menu stays shut until the next
                // Escape.
                Assert.False(GameMenuUI.IsMenuOpen);
                Assert.False(UiInputBlocker.ShouldBlockGameplayShortcuts());
                Game.Do("key Escape");
                Assert.True(GameMenuUI.IsMenuOpen);
            }
            finally
            {
                // Unsubscribes even after a failure, so later tests do not add replies to this
                // list, and hides the menu for the same reason.
                NetClient.ConsoleResponseReceived -= onReply;
                GameMenuUI.Hide();
            }
        }

        // ---------------- rules ----------------

        private static void ReloadKeybinds() =>
            typeof(GameKeybinds).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        [Fact]
        public void Keybinds_DefaultsAndSchemaMigration()
        {
            Game.FreshLogin();
            try
            {
                // GameKeybinds.Load is private, so ReloadKeybinds calls it by reflection to
                // re-read PlayerPrefs as a new start would. If that method is renamed, GetMethod
                // returns null and the call throws.
                ReloadKeybinds();
                Assert.Equal(Key.W, GameKeybinds.GetKey(GameKeybindAction.ThrustIncrease));
                Assert.Equal(Key.Escape, GameKeybinds.GetKey(GameKeybindAction.OpenMenu));
                Assert.Equal(Key.Slash, GameKeybinds.GetKey(GameKeybindAction.DebugConsole));
                Assert.Equal(Key.Digit0, GameKeybinds.GetKey(GameKeybindAction.ActionBarSlot10));
                // Loading stamps the current schema, 5, into PlayerPrefs.
                Assert.Equal(5, PlayerPrefs.GetInt("ogna_keybind_schema"));

                // A schema-1 save: the loot box on E moves to L, a console on L to Slash; schema 5 pins the zoom keys.
                PlayerPrefs.DeleteAll();
                PlayerPrefs.SetInt("ogna_keybind_schema", 1);
                PlayerPrefs.SetInt("ogna_keybind_OpenLootBox", (int)Key.E);
                PlayerPrefs.SetInt("ogna_keybind_DebugConsole", (int)Key.L);
                ReloadKeybinds();
                Assert.Equal(Key.L, GameKeybinds.GetKey(GameKeybindAction.OpenLootBox));
                Assert.Equal(Key.Slash, GameKeybinds.GetKey(GameKeybindAction.DebugConsole));
                // The migration writes PageUp for the zoom-in key even though the old save had no
                // entry for it.
                Assert.Equal((int)Key.PageUp, PlayerPrefs.GetInt("ogna_keybind_InspectZoomIn"));
                Assert.Equal(5, PlayerPrefs.GetInt("ogna_keybind_schema"));

                // Stamped saves are not migrated again: a player's later choice of E stays.
                PlayerPrefs.SetInt("ogna_keybind_OpenLootBox", (int)Key.E);
                ReloadKeybinds();
                Assert.Equal(Key.E, GameKeybinds.GetKey(GameKeybindAction.OpenLootBox));
            }
            finally
            {
                // Clears and reloads so later tests start from the default bindings.
                PlayerPrefs.DeleteAll();
                ReloadKeybinds();
            }
        }

        [Fact]
        public void Keybinds_AssignSwapsConflicts_NoneIsIgnored_GamepadToo()
        {
            Game.FreshLogin();
            try
            {
                // S was on ThrustDecrease, so assigning it to ThrustIncrease gives ThrustDecrease
                // the old W. The swap is also saved to PlayerPrefs.
                GameKeybinds.Assign(GameKeybindAction.ThrustIncrease, Key.S);
                Assert.Equal(Key.S, GameKeybinds.GetKey(GameKeybindAction.ThrustIncrease));
                Assert.Equal(Key.W, GameKeybinds.GetKey(GameKeybindAction.ThrustDecrease));
                Assert.Equal((int)Key.W, PlayerPrefs.GetInt("ogna_keybind_ThrustDecrease"));

                // Key.None is ignored, and the earlier key stays.
                GameKeybinds.Assign(GameKeybindAction.ThrustIncrease, Key.None);
                Assert.Equal(Key.S, GameKeybinds.GetKey(GameKeybindAction.ThrustIncrease));

                // Without swapping both actions keep the key.
                GameKeybinds.Assign(GameKeybindAction.RollLeft, Key.S, swapConflicts: false);
                Assert.Equal(Key.S, GameKeybinds.GetKey(GameKeybindAction.RollLeft));
                Assert.Equal(Key.S, GameKeybinds.GetKey(GameKeybindAction.ThrustIncrease));

                // Gamepad buttons swap the same way; a cleared button stays cleared on the next load.
                GameKeybinds.AssignGamepad(GameKeybindAction.LocationBook, 3);
                Assert.Equal("Triangle", GameKeybinds.GetGamepadBindingLabel(GameKeybindAction.LocationBook));
                Assert.Equal("Square", GameKeybinds.GetGamepadBindingLabel(GameKeybindAction.OpenInventory));
                // After clearing OpenInventory and reloading, its label is "—", while
                // ThrustIncrease keeps its stick axis label.
                GameKeybinds.ClearGamepad(GameKeybindAction.OpenInventory);
                ReloadKeybinds();
                Assert.Equal("—", GameKeybinds.GetGamepadBindingLabel(GameKeybindAction.OpenInventory));
                Assert.Equal("L.Stick Y", GameKeybinds.GetGamepadBindingLabel(GameKeybindAction.ThrustIncrease));
            }
            finally
            {
                PlayerPrefs.DeleteAll();
                ReloadKeybinds();
            }
        }

        [Fact]
        public void ToolboxLayoutStorage_SlotStringsAndUnreadableSaves()
        {
            Game.FreshLogin();
            // Slot indices are joined with commas and no spaces; null joins to an empty string.
            Assert.Equal("3,7,12", ToolboxLayoutStorage.JoinSlots(new List<byte> { 3, 7, 12 }));
            Assert.Equal(string.Empty, ToolboxLayoutStorage.JoinSlots(null));
            // Parsing trims spaces and drops entries that are not numbers or do not fit a byte, so
            // " 3,x,300, 7" gives 3 and 7.
            Assert.Equal(new List<byte> { 3, 7 }, ToolboxLayoutStorage.ParseSlots(" 3,x,300, 7"));
            Assert.Empty(ToolboxLayoutStorage.ParseSlots(null));

            // Saved per account; "guest" stands in for no account; an unreadable save loads as empty.
            ToolboxLayoutStorage.Save("acct-a", new List<ToolboxModuleLayoutEntry>
            {
                new ToolboxModuleLayoutEntry { moduleName = "Basic Blaster", isFloating = true, slotKeys = "4", posX = 0.25f, posY = 0.75f }
            });
            ToolboxModuleLayoutEntry entry = ToolboxLayoutStorage.Load("acct-a").Single();
            Assert.Equal(("Basic Blaster", "4", 0.25f, 0.75f), (entry.moduleName, entry.slotKeys, entry.posX, entry.posY));
            Assert.Empty(ToolboxLayoutStorage.Load("acct-b"));
            // After FreshLogin the account key resolves to "guest".
            Assert.Equal("guest", ToolboxLayoutStorage.ResolveAccountKey());
            // The save key is the prefix plus the account id, so writing broken JSON there makes
            // Load for acct-b return an empty list rather than throw.
            PlayerPrefs.SetString("bradazo_toolbox_layout_acct-b", "{not json");
            Assert.Empty(ToolboxLayoutStorage.Load("acct-b"));
            // Clear removes the account's save, so a later load is empty.
            ToolboxLayoutStorage.Clear("acct-a");
            Assert.Empty(ToolboxLayoutStorage.Load("acct-a"));
        }
    }
}

/*
 * Keeps one keyboard key and one gamepad button id for each GameKeybindAction in two static arrays
 * indexed by the action's integer value. It loads them from PlayerPrefs before the first scene and
 * answers per-frame input queries against them. Load first migrates old keyboard prefs, then reads
 * each action's stored key with a built-in default as fallback, then does the same for gamepad
 * buttons. Gameplay code calls WasPressedThisFrame or IsPressed, which try the keyboard binding
 * and then the gamepad binding. The settings screen uses the capture, assign and label methods to
 * rebind actions and show their bindings, and every assign or clear saves at once and raises
 * Changed.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VelteDor.Client.UI
{
    public static class GameKeybinds
    {
        /// <summary>
        /// Keyboard prefs keys are this prefix plus the enum member name, e.g.
        /// "ogna_keybind_OpenInventory", so renaming a member orphans its stored value and that
        /// action falls back to its default.
        /// </summary>
        const string PrefsPrefix = "ogna_keybind_";
        /// <summary>
        /// Holds the last keyboard schema version applied by MigrateSchemaIfNeeded; when absent it
        /// reads as 0, which runs every migration step.
        /// </summary>
        const string SchemaVersionKey = "ogna_keybind_schema";

        /// <summary>
        /// Raised after Assign, AssignGamepad and ClearGamepad have written and saved; Load does
        /// not raise it.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Current key per action, indexed by (int)action; sizing by the member count relies on the
        /// enum's values running from zero without gaps.
        /// </summary>
        static readonly Key[] Bindings = new Key[Enum.GetValues(typeof(GameKeybindAction)).Length];

        /// <summary>
        /// Raising this makes MigrateSchemaIfNeeded run again for any player whose stored schema is
        /// lower.
        /// </summary>
        const int BindingsSchemaVersion = 5;

        const string GamepadPrefsPrefix = "ogna_gpbind_";
        const string GamepadSchemaKey = "ogna_gpbind_schema";
        /// <summary>
        /// LoadGamepadBindings only stamps this version after reading; there are no gamepad
        /// migration steps.
        /// </summary>
        const int GamepadSchemaVersion = 1;

        // DualShock-style button values (-1 = unset)
        const int GpNone = -1;
        /// <summary>
        /// These ids are what gets persisted per action, so GpButtonControl and FormatGamepadButton
        /// must keep the same mapping.
        /// </summary>
        const int GpSouth = 0, GpEast = 1, GpWest = 2, GpNorth = 3;
        const int GpL1 = 4, GpR1 = 5, GpL2 = 6, GpR2 = 7, GpSelect = 8, GpStart = 9, GpL3 = 10, GpR3 = 11;
        const int GpDpadUp = 12, GpDpadDown = 13, GpDpadLeft = 14, GpDpadRight = 15;
        /// <summary>
        /// TryCapturePressedGamepadButton scans ids from 0 up to this bound, so it must stay one
        /// past the highest id.
        /// </summary>
        const int GpButtonCount = 16;
        /// <summary>
        /// Stored button id per action, GpNone where unbound, indexed the same way as Bindings.
        /// </summary>
        static readonly int[] GamepadBindings = new int[Enum.GetValues(typeof(GameKeybindAction)).Length];

        /// <summary>
        /// Runs before the first scene loads, so both arrays are filled before scene scripts start
        /// querying input.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Initialize() => Load();

        /// <summary>
        /// Hidden actions stay bound and still respond through WasPressedThisFrame and IsPressed;
        /// they are only left out of the settings list.
        /// </summary>
        public static bool IsVisibleInSettings(GameKeybindAction action)
        {
            switch (action)
            {
                case GameKeybindAction.GameMasterPanel:
                case GameKeybindAction.CreativePanel:
                case GameKeybindAction.DeveloperToolsPanel:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Lazily yields the visible actions in the order Enum.GetValues returns them, which is
        /// ascending by underlying value.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<GameKeybindAction> SettingsActions()
        {
            foreach (GameKeybindAction a in Enum.GetValues(typeof(GameKeybindAction)))
            {
                if (!IsVisibleInSettings(a))
                    continue;
                yield return a;
            }
        }

        /// <summary>
        /// No range check: an integer cast to the enum outside the array's bounds throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static Key GetKey(GameKeybindAction action) => Bindings[(int)action];

        /// <summary>
        /// Members without a case fall through to their enum name, so a new action gets a usable
        /// label before one is written.
        /// </summary>
        public static string GetActionLabel(GameKeybindAction action)
        {
            switch (action)
            {
                case GameKeybindAction.OpenMenu: return "Open menu";
                case GameKeybindAction.LocationBook: return "Location book";
                case GameKeybindAction.InspectMode: return "Inspect mode";
                case GameKeybindAction.OpenInventory: return "Inventory";
                case GameKeybindAction.ToggleRadar: return "Radar";
                case GameKeybindAction.ToggleHideGui: return "Hide all GUI";
                case GameKeybindAction.OpenLootBox: return "Open loot box";
                case GameKeybindAction.DisengageAutopilot: return "Disengage autopilot";
                case GameKeybindAction.DebugConsole: return "Debug console";
                case GameKeybindAction.GameMasterPanel: return "Game master panel";
                case GameKeybindAction.DeveloperToolsPanel: return "Developer tools";
                case GameKeybindAction.ThrustIncrease: return "Increase thrust";
                case GameKeybindAction.ThrustDecrease: return "Decrease thrust";
                case GameKeybindAction.RollLeft: return "Roll left";
                case GameKeybindAction.RollRight: return "Roll right";
                case GameKeybindAction.PitchUp: return "Pitch up";
                case GameKeybindAction.PitchDown: return "Pitch down";
                case GameKeybindAction.YawLeft: return "Yaw left";
                case GameKeybindAction.YawRight: return "Yaw right";
                case GameKeybindAction.ActionBarSlot1: return "Action bar slot 1";
                case GameKeybindAction.ActionBarSlot2: return "Action bar slot 2";
                case GameKeybindAction.ActionBarSlot3: return "Action bar slot 3";
                case GameKeybindAction.ActionBarSlot4: return "Action bar slot 4";
                case GameKeybindAction.ActionBarSlot5: return "Action bar slot 5";
                case GameKeybindAction.ActionBarSlot6: return "Action bar slot 6";
                case GameKeybindAction.ActionBarSlot7: return "Action bar slot 7";
                case GameKeybindAction.ActionBarSlot8: return "Action bar slot 8";
                case GameKeybindAction.ActionBarSlot9: return "Action bar slot 9";
                case GameKeybindAction.ActionBarSlot10: return "Action bar slot 10";
                case GameKeybindAction.InspectZoomIn: return "Inspect zoom in";
                case GameKeybindAction.InspectZoomOut: return "Inspect zoom out";
                case GameKeybindAction.CreativePanel: return "Creative panel";
                default: return action.ToString();
            }
        }

        /// <summary>
        /// The mouse-wheel text is appended for display only; reading the wheel happens outside
        /// this class.
        /// </summary>
        public static string GetBindingLabel(GameKeybindAction action)
        {
            string keyPart = FormatKey(GetKey(action));
            switch (action)
            {
                case GameKeybindAction.InspectZoomIn: return keyPart + " / mouse wheel up";
                case GameKeybindAction.InspectZoomOut: return keyPart + " / mouse wheel down";
                default: return keyPart;
            }
        }

        public static string FormatKey(Key key)
        {
            // Unbound actions, such as one whose DefaultKey fell through to Key.None, display as a
            // dash.
            if (key == Key.None)
                return "—";

            switch (key)
            {
                case Key.Escape:
                    return "Esc";
                case Key.Backquote:
                    return "`";
                case Key.Slash:
                    return "/";
                case Key.LeftArrow:
                    return "Left";
                case Key.RightArrow:
                    return "Right";
                case Key.UpArrow:
                    return "Up";
                case Key.DownArrow:
                    return "Down";
                case Key.LeftShift:
                    return "Shift";
                case Key.RightShift:
                    return "RShift";
                case Key.LeftCtrl:
                    return "Ctrl";
                case Key.RightCtrl:
                    return "RCtrl";
                case Key.LeftAlt:
                    return "Alt";
                case Key.RightAlt:
                    return "RAlt";
                case Key.Space:
                    return "Space";
                case Key.Backspace:
                    return "Backspace";
                case Key.Delete:
                    return "Delete";
                case Key.Tab:
                    return "Tab";
                case Key.Enter:
                    return "Enter";
            }

            // Keys without a case fall back to their enum name: a one-character name is
            // upper-cased, "Digit7" loses its five-letter prefix and shows "7", and names such as
            // "F1" or "PageUp" pass through unchanged.
            string name = key.ToString();
            if (name.Length == 1)
                return name.ToUpperInvariant();
            if (name.StartsWith("Digit", StringComparison.Ordinal))
                return name.Substring(5);
            return name;
        }

        /// <summary>
        /// These eight flight actions count as stick-driven on a gamepad: GetGamepadBindingLabel
        /// shows an axis for them, and DefaultGamepadButton gives them no button.
        /// </summary>
        public static bool IsGamepadAxisAction(GameKeybindAction action)
        {
            switch (action)
            {
                case GameKeybindAction.ThrustIncrease:
                case GameKeybindAction.ThrustDecrease:
                case GameKeybindAction.RollLeft:
                case GameKeybindAction.RollRight:
                case GameKeybindAction.PitchUp:
                case GameKeybindAction.PitchDown:
                case GameKeybindAction.YawLeft:
                case GameKeybindAction.YawRight:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Each pair of opposite actions shares one stick axis, e.g. RollLeft and RollRight both
        /// show "L.Stick X"; any other action gets a dash.
        /// </summary>
        public static string GetGamepadAxisLabel(GameKeybindAction action)
        {
            switch (action)
            {
                case GameKeybindAction.ThrustIncrease:
                case GameKeybindAction.ThrustDecrease:
                    return "L.Stick Y";
                case GameKeybindAction.RollLeft:
                case GameKeybindAction.RollRight:
                    return "L.Stick X";
                case GameKeybindAction.PitchUp:
                case GameKeybindAction.PitchDown:
                    return "R.Stick Y";
                case GameKeybindAction.YawLeft:
                case GameKeybindAction.YawRight:
                    return "R.Stick X";
                default:
                    return "—";
            }
        }

        /// <summary>
        /// Translates a stored id into the matching control on the given pad; L2 and R2 are
        /// triggers read as buttons, and an unknown id such as GpNone yields null, which callers
        /// treat as unbound.
        /// </summary>
        static UnityEngine.InputSystem.Controls.ButtonControl GpButtonControl(Gamepad gp, int id)
        {
            switch (id)
            {
                case GpSouth: return gp.buttonSouth;
                case GpEast: return gp.buttonEast;
                case GpWest: return gp.buttonWest;
                case GpNorth: return gp.buttonNorth;
                case GpL1: return gp.leftShoulder;
                case GpR1: return gp.rightShoulder;
                case GpL2: return gp.leftTrigger;
                case GpR2: return gp.rightTrigger;
                case GpSelect: return gp.selectButton;
                case GpStart: return gp.startButton;
                case GpL3: return gp.leftStickButton;
                case GpR3: return gp.rightStickButton;
                case GpDpadUp: return gp.dpad.up;
                case GpDpadDown: return gp.dpad.down;
                case GpDpadLeft: return gp.dpad.left;
                case GpDpadRight: return gp.dpad.right;
                default: return null;
            }
        }

        /// <summary>
        /// Actions without a case, including the eight axis actions and action bar slots 7 to 10,
        /// start with no gamepad button.
        /// </summary>
        static int DefaultGamepadButton(GameKeybindAction action)
        {
            switch (action)
            {
                case GameKeybindAction.OpenMenu: return GpStart;            // Options
                case GameKeybindAction.OpenInventory: return GpNorth;       // Triangle
                case GameKeybindAction.LocationBook: return GpWest;         // Square
                case GameKeybindAction.OpenLootBox: return GpSouth;         // Cross
                case GameKeybindAction.DisengageAutopilot: return GpEast;   // Circle
                case GameKeybindAction.ToggleRadar: return GpSelect;        // Share
                case GameKeybindAction.ActionBarSlot1: return GpDpadUp;
                case GameKeybindAction.ActionBarSlot2: return GpDpadRight;
                case GameKeybindAction.ActionBarSlot3: return GpDpadDown;
                case GameKeybindAction.ActionBarSlot4: return GpDpadLeft;
                case GameKeybindAction.ActionBarSlot5: return GpL1;
                case GameKeybindAction.ActionBarSlot6: return GpR1;
                default: return GpNone;
            }
        }

        static void LoadGamepadBindings()
        {
            // Read only to decide whether to stamp the schema afterwards; the stored bindings
            // themselves are never rewritten here.
            int previous = PlayerPrefs.GetInt(GamepadSchemaKey, 0);
            foreach (GameKeybindAction action in Enum.GetValues(typeof(GameKeybindAction)))
            {
                string key = GamepadPrefsPrefix + action.ToString();
                // Defaults are not written back, so editing DefaultGamepadButton changes every
                // action the player never rebound or cleared.
                GamepadBindings[(int)action] = PlayerPrefs.GetInt(key, DefaultGamepadButton(action));
            }
            if (previous < GamepadSchemaVersion)
            {
                PlayerPrefs.SetInt(GamepadSchemaKey, GamepadSchemaVersion);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Updates memory and prefs, saves and raises Changed; with swapConflicts false two actions
        /// may share a button and both respond to it.
        /// </summary>
        public static void AssignGamepad(GameKeybindAction action, int buttonValue, bool swapConflicts = true)
        {
            int idx = (int)action;
            // Each other action already holding buttonValue receives this action's old button,
            // e.g. with Inventory on Triangle and Radar on Share, assigning Share to Inventory
            // moves Triangle to Radar.
            if (swapConflicts)
            {
                for (int i = 0; i < GamepadBindings.Length; i++)
                {
                    if (i == idx) continue;
                    if (GamepadBindings[i] == buttonValue)
                    {
                        GamepadBindings[i] = GamepadBindings[idx];
                        PlayerPrefs.SetInt(GamepadPrefsPrefix + ((GameKeybindAction)i).ToString(), GamepadBindings[i]);
                    }
                }
            }
            // Written after the loop so each swapped action received this slot's previous button
            // rather than the new one.
            GamepadBindings[idx] = buttonValue;
            PlayerPrefs.SetInt(GamepadPrefsPrefix + action.ToString(), buttonValue);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Stores GpNone explicitly instead of deleting the pref, so the action stays unbound on
        /// the next load rather than returning to its default.
        /// </summary>
        public static void ClearGamepad(GameKeybindAction action)
        {
            GamepadBindings[(int)action] = GpNone;
            PlayerPrefs.SetInt(GamepadPrefsPrefix + action.ToString(), GpNone);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns null when no pad is present, the action is unbound, or the stored id has no
        /// mapped control, so callers need a single null check.
        /// </summary>
        static UnityEngine.InputSystem.Controls.ButtonControl GetGamepadButtonControl(GameKeybindAction action)
        {
            // Only the pad reported by Gamepad.current is consulted; other connected pads are
            // ignored.
            Gamepad gp = Gamepad.current;
            if (gp == null) return null;
            int stored = GamepadBindings[(int)action];
            if (stored == GpNone) return null;
            return GpButtonControl(gp, stored);
        }

        /// <summary>
        /// Scans ids in ascending order and reports the lowest one pressed this frame, e.g. Cross
        /// (0) wins over Options (9) when both go down together; false with GpNone when no pad or
        /// nothing was pressed.
        /// </summary>
        public static bool TryCapturePressedGamepadButton(out int buttonValue)
        {
            buttonValue = GpNone;
            Gamepad gp = Gamepad.current;
            if (gp == null) return false;
            for (int id = 0; id < GpButtonCount; id++)
            {
                var ctrl = GpButtonControl(gp, id);
                if (ctrl != null && ctrl.wasPressedThisFrame)
                {
                    buttonValue = id;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Labels follow the DualShock layout; GpNone and any id without a case show a dash.
        /// </summary>
        public static string FormatGamepadButton(int stored)
        {
            switch (stored)
            {
                case GpSouth: return "Cross";
                case GpEast: return "Circle";
                case GpWest: return "Square";
                case GpNorth: return "Triangle";
                case GpL1: return "L1";
                case GpR1: return "R1";
                case GpL2: return "L2";
                case GpR2: return "R2";
                case GpSelect: return "Share";
                case GpStart: return "Options";
                case GpL3: return "L3";
                case GpR3: return "R3";
                case GpDpadUp: return "D-Up";
                case GpDpadDown: return "D-Down";
                case GpDpadLeft: return "D-Left";
                case GpDpadRight: return "D-Right";
                default: return "—";
            }
        }

        /// <summary>
        /// Axis actions report their stick label even if a button id is stored for them.
        /// </summary>
        public static string GetGamepadBindingLabel(GameKeybindAction action)
        {
            if (IsGamepadAxisAction(action))
                return GetGamepadAxisLabel(action);
            int stored = GamepadBindings[(int)action];
            return FormatGamepadButton(stored);
        }

        /// <summary>
        /// While GameSettingsUI reports keybind configuration active, every action reads as not
        /// pressed unless bypassed, so pressing a key to capture it does not also fire the action
        /// it is bound to.
        /// </summary>
        public static bool WasPressedThisFrame(GameKeybindAction action, bool bypassKeybindScreenBlock = false)
        {
            if (!bypassKeybindScreenBlock && GameSettingsUI.IsKeybindConfigurationActive)
                return false;
            var keyboard = Keyboard.current;
            var key = GetKey(action);
            // Keyboard is checked first and a hit returns at once; with no keyboard present the
            // gamepad is still checked.
            if (keyboard != null)
            {
                var control = keyboard[key];
                if (control != null && control.wasPressedThisFrame)
                    return true;
            }
            var gpCtrl = GetGamepadButtonControl(action);
            return gpCtrl != null && gpCtrl.wasPressedThisFrame;
        }

        /// <summary>
        /// Same gating and keyboard-then-gamepad order as WasPressedThisFrame, but checks held
        /// state, so it stays true on every frame the key or button is down.
        /// </summary>
        public static bool IsPressed(GameKeybindAction action, bool bypassKeybindScreenBlock = false)
        {
            if (!bypassKeybindScreenBlock && GameSettingsUI.IsKeybindConfigurationActive)
                return false;
            var keyboard = Keyboard.current;
            var key = GetKey(action);
            if (keyboard != null)
            {
                var control = keyboard[key];
                if (control != null && control.isPressed)
                    return true;
            }
            var gpCtrl = GetGamepadButtonControl(action);
            return gpCtrl != null && gpCtrl.isPressed;
        }

        /// <summary>
        /// Short-circuits on the first action pressed this frame and returns false for an empty
        /// list; these calls never bypass the configuration block.
        /// </summary>
        public static bool WasAnyPressedThisFrame(params GameKeybindAction[] actions)
        {
            for (int i = 0; i < actions.Length; i++)
            {
                if (WasPressedThisFrame(actions[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Held-state counterpart of WasAnyPressedThisFrame with the same short-circuit, empty-list
        /// and gating behaviour.
        /// </summary>
        public static bool IsAnyPressed(params GameKeybindAction[] actions)
        {
            for (int i = 0; i < actions.Length; i++)
            {
                if (IsPressed(actions[i]))
                    return true;
            }
            return false;
        }

        public static void Assign(GameKeybindAction action, Key newKey, bool swapConflicts = true)
        {
            // Key.None is ignored, so a keyboard binding cannot be cleared through this method.
            if (newKey == Key.None)
                return;

            int idx = (int)action;
            // With Inventory on C and Radar on X, assigning X to Inventory moves C to Radar; if
            // several actions hold the new key, all of them receive the old one.
            if (swapConflicts)
            {
                for (int i = 0; i < Bindings.Length; i++)
                {
                    if (i == idx)
                        continue;
                    if (Bindings[i] == newKey)
                    {
                        Bindings[i] = Bindings[idx];
                        // Concatenating the enum value directly uses its name, giving the same
                        // prefs key as the other writes.
                        PlayerPrefs.SetInt(PrefsPrefix + ((GameKeybindAction)i), (int)Bindings[i]);
                    }
                }
            }

            // Written after the loop so swapped actions received this slot's previous key rather
            // than the new one.
            Bindings[idx] = newKey;
            PlayerPrefs.SetInt(PrefsPrefix + action.ToString(), (int)newKey);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        public static bool TryCapturePressedKey(out Key key)
        {
            key = Key.None;
            var keyboard = Keyboard.current;
            if (keyboard == null)
                return false;

            // Escape cancels capture: it returns false even if other keys also went down this
            // frame, so Escape cannot be captured as a binding here.
            if (keyboard.escapeKey.wasPressedThisFrame)
                return false;

            // Takes the first pressed key in Key enum order, so simultaneous presses resolve to
            // the lowest Key value.
            foreach (Key candidate in Enum.GetValues(typeof(Key)))
            {
                if (candidate == Key.None)
                    continue;
                var control = keyboard[candidate];
                if (control != null && control.wasPressedThisFrame)
                {
                    key = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a zero-based slot index to its action, e.g. 9 to slot 10; anything outside 0 to 9,
        /// such as -1 or 10, falls back to slot 1 instead of throwing.
        /// </summary>
        public static GameKeybindAction GetActionBarSlotAction(int slotIndex)
        {
            switch (slotIndex)
            {
                case 0: return GameKeybindAction.ActionBarSlot1;
                case 1: return GameKeybindAction.ActionBarSlot2;
                case 2: return GameKeybindAction.ActionBarSlot3;
                case 3: return GameKeybindAction.ActionBarSlot4;
                case 4: return GameKeybindAction.ActionBarSlot5;
                case 5: return GameKeybindAction.ActionBarSlot6;
                case 6: return GameKeybindAction.ActionBarSlot7;
                case 7: return GameKeybindAction.ActionBarSlot8;
                case 8: return GameKeybindAction.ActionBarSlot9;
                case 9: return GameKeybindAction.ActionBarSlot10;
                default: return GameKeybindAction.ActionBarSlot1;
            }
        }

        static Key DefaultOpenMenuKey() => Key.Escape;

        /// <summary>
        /// Supplies the value used whenever no pref exists for an action; members without a case
        /// get Key.None and show as a dash.
        /// </summary>
        static Key DefaultKey(GameKeybindAction action)
        {
            switch (action)
            {
                case GameKeybindAction.OpenMenu: return DefaultOpenMenuKey();
                case GameKeybindAction.LocationBook: return Key.B;
                case GameKeybindAction.InspectMode: return Key.I;
                case GameKeybindAction.OpenInventory: return Key.C;
                case GameKeybindAction.ToggleRadar: return Key.X;
                case GameKeybindAction.ToggleHideGui: return Key.F1;
                case GameKeybindAction.OpenLootBox: return Key.L;
                case GameKeybindAction.DisengageAutopilot: return Key.O;
                case GameKeybindAction.DebugConsole: return Key.Slash;
                case GameKeybindAction.GameMasterPanel: return Key.V;
                case GameKeybindAction.DeveloperToolsPanel: return Key.F9;
                case GameKeybindAction.ThrustIncrease: return Key.W;
                case GameKeybindAction.ThrustDecrease: return Key.S;
                case GameKeybindAction.RollLeft: return Key.A;
                case GameKeybindAction.RollRight: return Key.D;
                case GameKeybindAction.PitchUp: return Key.UpArrow;
                case GameKeybindAction.PitchDown: return Key.DownArrow;
                case GameKeybindAction.YawLeft: return Key.LeftArrow;
                case GameKeybindAction.YawRight: return Key.RightArrow;
                case GameKeybindAction.ActionBarSlot1: return Key.Digit1;
                case GameKeybindAction.ActionBarSlot2: return Key.Digit2;
                case GameKeybindAction.ActionBarSlot3: return Key.Digit3;
                case GameKeybindAction.ActionBarSlot4: return Key.Digit4;
                case GameKeybindAction.ActionBarSlot5: return Key.Digit5;
                case GameKeybindAction.ActionBarSlot6: return Key.Digit6;
                case GameKeybindAction.ActionBarSlot7: return Key.Digit7;
                case GameKeybindAction.ActionBarSlot8: return Key.Digit8;
                case GameKeybindAction.ActionBarSlot9: return Key.Digit9;
                case GameKeybindAction.ActionBarSlot10: return Key.Digit0;
                case GameKeybindAction.InspectZoomIn: return Key.PageUp;
                case GameKeybindAction.InspectZoomOut: return Key.PageDown;
                case GameKeybindAction.CreativePanel: return Key.N;
                default: return Key.None;
            }
        }

        /// <summary>
        /// Rewrites stored keyboard prefs from older schemas before Load reads them, then stamps
        /// the current version.
        /// </summary>
        static void MigrateSchemaIfNeeded(int previousSchema)
        {
            if (previousSchema >= BindingsSchemaVersion)
                return;

            // Each block checks the stored version on its own, so a player at schema 0 or 1 gets
            // both blocks while one at 2 to 4 gets only the zoom keys.
            if (previousSchema < 2)
            {
                ReadStoredOrDefault(GameKeybindAction.OpenMenu);

                // The loot box moves off E onto L first, then a console still on L moves to Slash,
                // so the two do not end up sharing L; on a fresh install both reads return their
                // defaults and nothing is written.
                if (ReadStoredOrDefault(GameKeybindAction.OpenLootBox) == Key.E)
                {
                    PlayerPrefs.SetInt(PrefsPrefix + GameKeybindAction.OpenLootBox.ToString(), (int)Key.L);
                }

                if (ReadStoredOrDefault(GameKeybindAction.DebugConsole) == Key.L)
                {
                    PlayerPrefs.SetInt(PrefsPrefix + GameKeybindAction.DebugConsole.ToString(), (int)Key.Slash);
                }

                // Writes absent keys with their current defaults so they are stored explicitly; a
                // custom value already saved is left alone.
                if (!PlayerPrefs.HasKey(PrefsPrefix + GameKeybindAction.OpenInventory.ToString()))
                    PlayerPrefs.SetInt(PrefsPrefix + GameKeybindAction.OpenInventory.ToString(), (int)Key.C);
                if (!PlayerPrefs.HasKey(PrefsPrefix + GameKeybindAction.ToggleRadar.ToString()))
                    PlayerPrefs.SetInt(PrefsPrefix + GameKeybindAction.ToggleRadar.ToString(), (int)Key.X);
            }

            if (previousSchema < 5)
            {
                // Same rule for the zoom keys: only missing entries are filled, existing choices
                // stay.
                if (!PlayerPrefs.HasKey(PrefsPrefix + GameKeybindAction.InspectZoomIn.ToString()))
                    PlayerPrefs.SetInt(PrefsPrefix + GameKeybindAction.InspectZoomIn.ToString(), (int)Key.PageUp);
                if (!PlayerPrefs.HasKey(PrefsPrefix + GameKeybindAction.InspectZoomOut.ToString()))
                    PlayerPrefs.SetInt(PrefsPrefix + GameKeybindAction.InspectZoomOut.ToString(), (int)Key.PageDown);
            }

            // Stamped and saved only after every step, so each step runs once per version
            // increase.
            PlayerPrefs.SetInt(SchemaVersionKey, BindingsSchemaVersion);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns the stored key, or the default when the pref is absent, without writing
        /// anything.
        /// </summary>
        static Key ReadStoredOrDefault(GameKeybindAction action)
        {
            string key = PrefsPrefix + action.ToString();
            int fallback = (int)DefaultKey(action);
            return (Key)PlayerPrefs.GetInt(key, fallback);
        }

        static void Load()
        {
            int previous = PlayerPrefs.GetInt(SchemaVersionKey, 0);
            // Migration must run before the loop so the loop reads already migrated values.
            MigrateSchemaIfNeeded(previous);

            foreach (GameKeybindAction action in Enum.GetValues(typeof(GameKeybindAction)))
            {
                string key = PrefsPrefix + action.ToString();
                int fallback = (int)DefaultKey(action);
                // The stored int is cast straight to Key with no check that it names a real key.
                int stored = PlayerPrefs.GetInt(key, fallback);
                Bindings[(int)action] = (Key)stored;
            }

            // Gamepad bindings load last and independently of the keyboard schema version.
            LoadGamepadBindings();
        }
    }
}

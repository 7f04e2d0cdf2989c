// Stand-in for the Input System: devices (Keyboard, Mouse; Gamepad and Touchscreen exist but have no current device).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space = 1,
        Enter = 2,
        Tab = 3,
        Backquote = 4,
        Quote = 5,
        Semicolon = 6,
        Comma = 7,
        Period = 8,
        Slash = 9,
        Backslash = 10,
        LeftBracket = 11,
        RightBracket = 12,
        Minus = 13,
        Equals = 14,
        A = 15,
        B = 16,
        C = 17,
        D = 18,
        E = 19,
        F = 20,
        G = 21,
        H = 22,
        I = 23,
        J = 24,
        K = 25,
        L = 26,
        M = 27,
        N = 28,
        O = 29,
        P = 30,
        Q = 31,
        R = 32,
        S = 33,
        T = 34,
        U = 35,
        V = 36,
        W = 37,
        X = 38,
        Y = 39,
        Z = 40,
        Digit1 = 41,
        Digit2 = 42,
        Digit3 = 43,
        Digit4 = 44,
        Digit5 = 45,
        Digit6 = 46,
        Digit7 = 47,
        Digit8 = 48,
        Digit9 = 49,
        Digit0 = 50,
        LeftShift = 51,
        RightShift = 52,
        LeftAlt = 53,
        RightAlt = 54,
        LeftCtrl = 55,
        RightCtrl = 56,
        LeftMeta = 57,
        RightMeta = 58,
        ContextMenu = 59,
        Escape = 60,
        LeftArrow = 61,
        RightArrow = 62,
        UpArrow = 63,
        DownArrow = 64,
        Backspace = 65,
        PageDown = 66,
        PageUp = 67,
        Home = 68,
        End = 69,
        Insert = 70,
        Delete = 71,
        CapsLock = 72,
        NumLock = 73,
        PrintScreen = 74,
        ScrollLock = 75,
        Pause = 76,
        NumpadEnter = 77,
        NumpadDivide = 78,
        NumpadMultiply = 79,
        NumpadPlus = 80,
        NumpadMinus = 81,
        NumpadPeriod = 82,
        NumpadEquals = 83,
        Numpad0 = 84,
        Numpad1 = 85,
        Numpad2 = 86,
        Numpad3 = 87,
        Numpad4 = 88,
        Numpad5 = 89,
        Numpad6 = 90,
        Numpad7 = 91,
        Numpad8 = 92,
        Numpad9 = 93,
        F1 = 94,
        F2 = 95,
        F3 = 96,
        F4 = 97,
        F5 = 98,
        F6 = 99,
        F7 = 100,
        F8 = 101,
        F9 = 102,
        F10 = 103,
        F11 = 104,
        F12 = 105,
        OEM1 = 106,
        OEM2 = 107,
        OEM3 = 108,
        OEM4 = 109,
        OEM5 = 110,
        IMESelected = 111
    }

    public abstract class InputDevice : InputControl
    {
        private static int s_NextId;
        public int deviceId { get; } = ++s_NextId;
        public bool enabled { get; internal set; } = true;
        public bool added => true;
        /// <summary>
        /// Always the current real time here, whereas Unity gives the time of the device's last
        /// state update.
        /// </summary>
        public double lastUpdateTime => Time.realtimeSinceStartupAsDouble;
        /// <summary>
        /// Does nothing here; Unity makes the device the current one of its type.
        /// </summary>
        public void MakeCurrent() { }
        public override object ReadValueAsObject() => null;
    }

    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] m_Keys;
        /// <summary>
        /// Always holds an instance here, while Unity leaves it null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();
        public event Action<char> onTextInput;
        public ButtonControl anyKey { get; } = new ButtonControl { name = "anyKey" };

        public Keyboard()
        {
            name = "Keyboard";
            m_Keys = new KeyControl[(int)Key.IMESelected + 1];
            for (int i = 1; i < m_Keys.Length; i++)
                m_Keys[i] = new KeyControl { keyCode = (Key)i, name = ((Key)i).ToString(), device = this };
        }

        public KeyControl this[Key key] => key > Key.None && (int)key < m_Keys.Length ? m_Keys[(int)key] : null;
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(Array.FindAll(m_Keys, k => k != null));
        /// <summary>
        /// Returns the left key if it is held, else the right one, unlike Unity's single control
        /// that combines both keys. So wasPressedThisFrame and wasReleasedThisFrame read only the
        /// key returned.
        /// </summary>
        public ButtonControl shiftKey => this[Key.LeftShift].isPressed ? this[Key.LeftShift] : this[Key.RightShift];
        public ButtonControl ctrlKey => this[Key.LeftCtrl].isPressed ? this[Key.LeftCtrl] : this[Key.RightCtrl];
        public ButtonControl altKey => this[Key.LeftAlt].isPressed ? this[Key.LeftAlt] : this[Key.RightAlt];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl quoteKey => this[Key.Quote];
        public KeyControl semicolonKey => this[Key.Semicolon];
        public KeyControl commaKey => this[Key.Comma];
        public KeyControl periodKey => this[Key.Period];
        public KeyControl slashKey => this[Key.Slash];
        public KeyControl backslashKey => this[Key.Backslash];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl contextMenuKey => this[Key.ContextMenu];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl insertKey => this[Key.Insert];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl capsLockKey => this[Key.CapsLock];
        public KeyControl numLockKey => this[Key.NumLock];
        public KeyControl printScreenKey => this[Key.PrintScreen];
        public KeyControl scrollLockKey => this[Key.ScrollLock];
        public KeyControl pauseKey => this[Key.Pause];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadDivideKey => this[Key.NumpadDivide];
        public KeyControl numpadMultiplyKey => this[Key.NumpadMultiply];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl numpadPeriodKey => this[Key.NumpadPeriod];
        public KeyControl numpadEqualsKey => this[Key.NumpadEquals];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
        public KeyControl oem1Key => this[Key.OEM1];
        public KeyControl oem2Key => this[Key.OEM2];
        public KeyControl oem3Key => this[Key.OEM3];
        public KeyControl oem4Key => this[Key.OEM4];
        public KeyControl oem5Key => this[Key.OEM5];

        internal void RaiseText(char c) => onTextInput?.Invoke(c);
    }

    public abstract class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Vector2Control delta { get; } = new Vector2Control { name = "delta" };
        public ButtonControl press { get; } = new ButtonControl { name = "press" };
        /// <summary>
        /// Always the mouse here, while Unity gives the pointer used most recently.
        /// </summary>
        public static Pointer current => Mouse.current;
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; internal set; } = new Mouse();
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public ButtonControl middleButton { get; } = new ButtonControl { name = "middleButton" };
        public ButtonControl forwardButton { get; } = new ButtonControl { name = "forwardButton" };
        public ButtonControl backButton { get; } = new ButtonControl { name = "backButton" };
        public IntegerControl clickCount { get; } = new IntegerControl { name = "clickCount" };
        public Mouse() { name = "Mouse"; }
        /// <summary>
        /// Sets position at once, with no delta and no button change; Unity warps the system cursor
        /// and the new position arrives with a later input update.
        /// </summary>
        public void WarpCursorPosition(Vector2 p) => position.Set(p);
        internal ButtonControl Button(int i) => i == 0 ? leftButton : i == 1 ? rightButton : i == 2 ? middleButton : i == 3 ? backButton : forwardButton;
    }

    public class Gamepad : InputDevice
    {
        /// <summary>
        /// Always null here, and all is empty, so scripts see no gamepad; Unity returns the most
        /// recently used connected gamepad.
        /// </summary>
        public static Gamepad current => null;
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(Array.Empty<Gamepad>());
        public ButtonControl buttonSouth { get; } = new ButtonControl { name = "buttonSouth" };
        public ButtonControl buttonEast { get; } = new ButtonControl { name = "buttonEast" };
        public ButtonControl buttonWest { get; } = new ButtonControl { name = "buttonWest" };
        public ButtonControl buttonNorth { get; } = new ButtonControl { name = "buttonNorth" };
        public ButtonControl leftShoulder { get; } = new ButtonControl { name = "leftShoulder" };
        public ButtonControl rightShoulder { get; } = new ButtonControl { name = "rightShoulder" };
        public ButtonControl leftTrigger { get; } = new ButtonControl { name = "leftTrigger" };
        public ButtonControl rightTrigger { get; } = new ButtonControl { name = "rightTrigger" };
        public ButtonControl selectButton { get; } = new ButtonControl { name = "select" };
        public ButtonControl startButton { get; } = new ButtonControl { name = "start" };
        public ButtonControl leftStickButton { get; } = new ButtonControl { name = "leftStickPress" };
        public ButtonControl rightStickButton { get; } = new ButtonControl { name = "rightStickPress" };
        public StickControl leftStick { get; } = new StickControl { name = "leftStick" };
        public StickControl rightStick { get; } = new StickControl { name = "rightStick" };
        public DpadControl dpad { get; } = new DpadControl { name = "dpad" };
        public ButtonControl aButton => buttonSouth;
        public ButtonControl bButton => buttonEast;
        public ButtonControl xButton => buttonWest;
        public ButtonControl yButton => buttonNorth;
        /// <summary>
        /// Does nothing here; Unity drives the gamepad's rumble motors.
        /// </summary>
        public void SetMotorSpeeds(float low, float high) { }
    }

    public class Touchscreen : Pointer
    {
        /// <summary>
        /// Always null here, and touches stays empty, so scripts see no touchscreen.
        /// </summary>
        public static new Touchscreen current => null;
        public TouchControl primaryTouch { get; } = new TouchControl { name = "primaryTouch" };
        public ReadOnlyArray<TouchControl> touches { get; } = new ReadOnlyArray<TouchControl>(Array.Empty<TouchControl>());
    }

    /// <summary>
    /// Feeds the stand-in's keyboard and mouse. Calls made between frames take effect at the start of the next
    /// EngineLoop.Step, so wasPressedThisFrame / wasReleasedThisFrame are true during that frame.
    /// </summary>
    public static class InputFeed
    {
        private static readonly List<Action> s_Pending = new List<Action>();
        private static Vector2 s_Delta, s_Scroll;
        public static void Press(Key key) => s_Pending.Add(() => Keyboard.current[key]?.Apply(true));
        public static void Release(Key key) => s_Pending.Add(() => Keyboard.current[key]?.Apply(false));
        /// <summary>Press and release in the same frame.</summary>
        public static void Tap(Key key) { Press(key); Release(key); }
        /// <summary>Types text: raises Keyboard.onTextInput and enters it into the selected input field.</summary>
        public static void Type(string text) => s_Pending.Add(() =>
        {
            foreach (char c in text ?? "")
            {
                Keyboard.current.RaiseText(c);
                EventSystems.EventSystem.TypeIntoSelected(c);
            }
        });
        public static void MoveMouse(Vector2 screenPosition) => s_Pending.Add(() =>
        {
            var m = Mouse.current;
            s_Delta += screenPosition - m.position.ReadValue();
            m.position.Set(screenPosition);
        });
        /// <summary>Mouse button 0 = left, 1 = right, 2 = middle.</summary>
        public static void PressMouse(int button) => s_Pending.Add(() => { Mouse.current.Button(button).Apply(true); if (button == 0) Mouse.current.press.Apply(true); });
        public static void ReleaseMouse(int button) => s_Pending.Add(() => { Mouse.current.Button(button).Apply(false); if (button == 0) Mouse.current.press.Apply(false); });
        public static void Scroll(Vector2 amount) => s_Pending.Add(() => s_Scroll += amount);
        /// <summary>Releases every key and button.</summary>
        public static void ReleaseAll() => s_Pending.Add(() =>
        {
            foreach (var k in Keyboard.current.allKeys) if (k.isPressed) k.Apply(false);
            for (int i = 0; i < 5; i++) if (Mouse.current.Button(i).isPressed) Mouse.current.Button(i).Apply(false);
        });

        internal static int s_PointerHandledFrame = -1;
        private static bool s_PointerHandledPending;
        internal static void MarkPointerHandled() => s_PointerHandledPending = true;

        internal static void Apply()
        {
            if (s_PointerHandledPending) { s_PointerHandledPending = false; s_PointerHandledFrame = Time.frameCount; }
            s_Delta = Vector2.zero; s_Scroll = Vector2.zero;
            var pending = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (var a in pending)
            {
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
            Mouse.current.delta.Set(s_Delta);
            Mouse.current.scroll.Set(s_Scroll);
            bool any = false;
            foreach (var k in Keyboard.current.allKeys) any |= k.isPressed;
            if (any != Keyboard.current.anyKey.isPressed) Keyboard.current.anyKey.Apply(any);
        }
    }

    internal static class InputState
    {
        internal static void BeginFrame() => InputFeed.Apply();
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }
        /// <summary>
        /// Only sets the flag here; Unity also starts the touch tracking that Touch.activeTouches
        /// reads.
        /// </summary>
        public static void Enable() => enabled = true;
        public static void Disable() => enabled = false;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}

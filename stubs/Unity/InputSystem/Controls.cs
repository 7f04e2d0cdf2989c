// Stand-in for the Input System: controls (buttons, keys, axes, vectors, touches) whose state InputFeed sets.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        public string name { get; internal set; } = "";
        public string displayName => name;
        public InputDevice device { get; internal set; }
        public string path => device != null ? "/" + device.name + "/" + name : name;
        public abstract object ReadValueAsObject();
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public TValue value => ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }

    public class AxisControl : InputControl<float>
    {
        internal float m_Value;
        public override float ReadValue() => m_Value;
    }

    public class ButtonControl : AxisControl
    {
        internal bool m_Pressed;
        internal int m_PressedFrame = -1, m_ReleasedFrame = -1;
        /// <summary>
        /// Stored but never read: isPressed follows Apply alone, while Unity compares the control's
        /// value with this press point.
        /// </summary>
        public float pressPoint { get; set; } = 0.5f;
        public bool isPressed => m_Pressed;
        public bool wasPressedThisFrame => m_PressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_ReleasedFrame == Time.frameCount;
        internal void Apply(bool down)
        {
            if (down) { m_PressedFrame = Time.frameCount; m_Pressed = true; m_Value = 1f; }
            else { m_ReleasedFrame = Time.frameCount; m_Pressed = false; m_Value = 0f; }
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
        /// <summary>
        /// The Key value stands in for the scan code here; Unity reports the platform's own scan
        /// code.
        /// </summary>
        public int scanCode => (int)keyCode;
    }

    public class IntegerControl : InputControl<int>
    {
        internal int m_Value;
        public override int ReadValue() => m_Value;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl { name = "x" };
        public AxisControl y { get; } = new AxisControl { name = "y" };
        public override Vector2 ReadValue() => new Vector2(x.m_Value, y.m_Value);
        internal void Set(Vector2 v) { x.m_Value = v.x; y.m_Value = v.y; }
    }

    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl { name = "up" };
        public ButtonControl down { get; } = new ButtonControl { name = "down" };
        public ButtonControl left { get; } = new ButtonControl { name = "left" };
        public ButtonControl right { get; } = new ButtonControl { name = "right" };
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl { name = "up" };
        public ButtonControl down { get; } = new ButtonControl { name = "down" };
        public ButtonControl left { get; } = new ButtonControl { name = "left" };
        public ButtonControl right { get; } = new ButtonControl { name = "right" };
    }

    public class TouchPressControl : ButtonControl { }

    public class TouchControl : InputControl<Vector2>
    {
        public TouchPressControl press { get; } = new TouchPressControl { name = "press" };
        public IntegerControl touchId { get; } = new IntegerControl { name = "touchId" };
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Vector2Control delta { get; } = new Vector2Control { name = "delta" };
        public Vector2Control startPosition { get; } = new Vector2Control { name = "startPosition" };
        public ButtonControl tap { get; } = new ButtonControl { name = "tap" };
        public bool isInProgress => press.isPressed;
        public override Vector2 ReadValue() => position.ReadValue();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) { m_Array = array ?? Array.Empty<TValue>(); }
        public int Count => m_Array?.Length ?? 0;
        public TValue this[int index] => m_Array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(m_Array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public TValue[] ToArray() => (TValue[])(m_Array ?? Array.Empty<TValue>()).Clone();
        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }
}

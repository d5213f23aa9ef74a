// Stand-in for the Unity engine's Input System: a keyboard and a mouse whose state is set from
// outside (StandIn.Key, StandIn.MouseTo, StandIn.MouseClick). It draws nothing and reads no real device.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>A key or mouse button: held, and pressed in this frame.</summary>
    public class ButtonControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() { return value; }
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>Keys by the names StandIn.Key takes (field name without "Key").</summary>
        internal readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        KeyControl K(string name)
        {
            if (!keys.TryGetValue(name, out KeyControl k)) keys[name] = k = new KeyControl();
            return k;
        }

        public KeyControl wKey { get { return K("w"); } }
        public KeyControl aKey { get { return K("a"); } }
        public KeyControl sKey { get { return K("s"); } }
        public KeyControl dKey { get { return K("d"); } }
        public KeyControl qKey { get { return K("q"); } }
        public KeyControl eKey { get { return K("e"); } }
        public KeyControl zKey { get { return K("z"); } }
        public KeyControl xKey { get { return K("x"); } }
        public KeyControl mKey { get { return K("m"); } }
        public KeyControl bKey { get { return K("b"); } }
        public KeyControl tKey { get { return K("t"); } }
        public KeyControl upArrowKey { get { return K("upArrow"); } }
        public KeyControl downArrowKey { get { return K("downArrow"); } }
        public KeyControl leftArrowKey { get { return K("leftArrow"); } }
        public KeyControl rightArrowKey { get { return K("rightArrow"); } }
        public KeyControl equalsKey { get { return K("equals"); } }
        public KeyControl minusKey { get { return K("minus"); } }
        public KeyControl leftShiftKey { get { return K("leftShift"); } }
        public KeyControl rightShiftKey { get { return K("rightShift"); } }
        public KeyControl escapeKey { get { return K("escape"); } }
        public KeyControl spaceKey { get { return K("space"); } }
        public KeyControl f1Key { get { return K("f1"); } }
        public KeyControl f5Key { get { return K("f5"); } }
        public KeyControl f9Key { get { return K("f9"); } }
        public KeyControl digit1Key { get { return K("digit1"); } }
        public KeyControl digit2Key { get { return K("digit2"); } }
        public KeyControl digit3Key { get { return K("digit3"); } }
        public KeyControl digit4Key { get { return K("digit4"); } }

        internal static readonly string[] Names =
        {
            "w", "a", "s", "d", "q", "e", "z", "x", "m", "b", "t", "upArrow", "downArrow", "leftArrow", "rightArrow",
            "equals", "minus", "leftShift", "rightShift", "escape", "space", "enter", "f1", "f5", "f9",
            "digit1", "digit2", "digit3", "digit4"
        };

        /// <summary>The key with that name, or null for an unknown name.</summary>
        internal KeyControl Get(string name)
        {
            foreach (string n in Names) if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return K(n);
            return null;
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        /// <summary>Screen pixels, origin bottom-left.</summary>
        public Vector2Control position { get; } = new Vector2Control();
        /// <summary>Movement since the last frame, in pixels.</summary>
        public Vector2Control delta { get; } = new Vector2Control();
        /// <summary>Wheel movement this frame (120 per notch on some systems).</summary>
        public Vector2Control scroll { get; } = new Vector2Control();
    }
}

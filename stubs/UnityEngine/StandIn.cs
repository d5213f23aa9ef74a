// Stand-in for the Unity engine: the frame loop and the outside-facing controls used by the
// Player and by tests. Nothing is drawn or played: the GUI is read as a numbered text list, and
// keyboard, mouse and GUI input is scripted through the calls below.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class StandIn
    {
        /// <summary>One control of the text screen.</summary>
        public sealed class Control
        {
            /// <summary>Position in drawing order, from 1.</summary>
            public int Number { get; internal set; }
            /// <summary>label, button, toggle, field, slider, toolbar or grid.</summary>
            public string Kind { get; internal set; }
            /// <summary>The text without rich-text tags (for a field or slider: the label drawn before it).</summary>
            public string Text { get; internal set; }
            /// <summary>Toggle state, field text, slider value, or True on the selected toolbar/grid cell; null otherwise.</summary>
            public string Value { get; internal set; }
            /// <summary>False when drawn with GUI.enabled off (clicks are ignored).</summary>
            public bool Enabled { get; internal set; }
            internal string key, name;
            internal int occurrence;
            internal Rect? rect;

            /// <summary>"#12 [button] Играть", "#3 [toggle] Обучение = True", labels as "#1 Text".</summary>
            public override string ToString()
            {
                string s = "#" + Number + " " + (Kind == "label" ? Text : "[" + Kind + "] " + Text);
                if (Value != null) s += " = " + Value;
                if (!Enabled) s += " (disabled)";
                return s;
            }
        }

        static readonly List<PendingInput> pending = new List<PendingInput>();
        static readonly List<KeyControl> pressedKeys = new List<KeyControl>();
        static readonly HashSet<ButtonControl> heldButtons = new HashSet<ButtonControl>();
        static Vector2 mouseDelta;

        /// <summary>Frames run so far.</summary>
        public static int Frame { get; private set; }

        /// <summary>True once the game called Application.Quit.</summary>
        public static bool QuitRequested { get { return Application.quitRequested; } }

        /// <summary>The controls of the last complete frame, in drawing order.</summary>
        public static IReadOnlyList<Control> Controls { get { return GuiRecorder.screen; } }

        /// <summary>Exceptions thrown by lifecycle methods (logged and skipped, as the engine does).</summary>
        public static IReadOnlyList<Exception> Exceptions { get { return Scene.exceptions; } }

        /// <summary>
        /// Runs one frame of dt seconds: time advances; new behaviours get Start; then Update,
        /// LateUpdate and OnGUI (a Layout and an event pass per scripted GUI input, then Layout and
        /// Repaint, whose controls become the screen); then the deferred destroys; then this frame's
        /// key and mouse presses are released, but for the mouse buttons held down (MouseDown).
        /// </summary>
        public static void RunFrame(float dt)
        {
            Frame++;
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Mouse.current.delta.value = mouseDelta;
            mouseDelta = Vector2.zero;

            MonoBehaviour[] all = Scene.behaviours.ToArray();
            foreach (MonoBehaviour mb in all)
                if (!mb.destroyed && !mb.started && mb.isActiveAndEnabled) { mb.started = true; Scene.Call(mb, "Start"); }
            foreach (MonoBehaviour mb in all)
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) Scene.Call(mb, "Update");
            foreach (MonoBehaviour mb in all)
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) Scene.Call(mb, "LateUpdate");

            RunGui();
            Event.current = new Event { type = EventType.Layout };
            Scene.FlushDestroys();
            GuiRecorder.EndFrame();

            foreach (KeyControl k in pressedKeys) { k.isPressed = false; k.wasPressedThisFrame = false; }
            pressedKeys.Clear();
            Mouse m = Mouse.current;
            foreach (ButtonControl b in new[] { m.leftButton, m.rightButton, m.middleButton }) { b.isPressed = heldButtons.Contains(b); b.wasPressedThisFrame = false; }
            m.delta.value = Vector2.zero;
            m.scroll.value = Vector2.zero;
        }

        static void RunGui()
        {
            List<MonoBehaviour> guis = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in Scene.behaviours) if (Scene.Has(mb, "OnGUI")) guis.Add(mb);
            PendingInput[] todo = pending.ToArray();
            pending.Clear();
            List<PendingInput> leftover = new List<PendingInput>();
            foreach (PendingInput p in todo)
            {
                Pass(guis, EventType.Layout, null);
                Pass(guis, p.eventType, p);
                if (p.action != null && !p.done) leftover.Add(p);
            }
            Pass(guis, EventType.Layout, null);
            GuiRecorder.screen = Pass(guis, EventType.Repaint, leftover);
        }

        static List<Control> Pass(List<MonoBehaviour> guis, EventType type, object input)
        {
            Vector2 mp = Mouse.current.position.value;
            Event e = new Event { type = type, rawMouse = new Vector2(mp.x, Screen.height - mp.y) };
            List<PendingInput> inputs = new List<PendingInput>();
            if (input is PendingInput p) { e.keyCode = p.keyCode; e.button = p.button; inputs.Add(p); }
            else if (input is List<PendingInput> l) inputs = l;
            GuiRecorder.BeginPass(e, inputs);
            foreach (MonoBehaviour mb in guis)
            {
                if (mb.destroyed || !mb.started || !mb.isActiveAndEnabled) continue;
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                GUI.enabled = true;
                Scene.Call(mb, "OnGUI");
            }
            return GuiRecorder.EndPass();
        }

        /// <summary>The last frame's controls, one per line ("#12 [button] Играть").</summary>
        public static string ScreenText()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Control c in GuiRecorder.screen) sb.AppendLine(c.ToString());
            return sb.ToString().TrimEnd('\n', '\r');
        }

        static bool Clickable(Control c) { return c.Kind == "button" || c.Kind == "toggle" || c.Kind == "toolbar" || c.Kind == "grid"; }

        static void Queue(Control c, string action, EventType type, string text, float value)
        {
            pending.Add(new PendingInput { eventType = type, action = action, key = c.key, occurrence = c.occurrence, text = text, value = value });
        }

        /// <summary>
        /// Clicks the first enabled button, toggle or toolbar/grid cell whose text equals the given
        /// text (ignoring case), else the first whose text contains it; it acts in the next frame.
        /// False when there is none.
        /// </summary>
        public static bool Click(string text)
        {
            Control hit = null;
            foreach (Control c in GuiRecorder.screen)
                if (Clickable(c) && c.Enabled && string.Equals(c.Text, text.Trim(), StringComparison.OrdinalIgnoreCase)) { hit = c; break; }
            if (hit == null)
                foreach (Control c in GuiRecorder.screen)
                    if (Clickable(c) && c.Enabled && c.Text.IndexOf(text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) { hit = c; break; }
            if (hit == null) return false;
            Queue(hit, "click", EventType.MouseUp, null, 0f);
            return true;
        }

        /// <summary>Clicks control #n of the screen in the next frame; false when #n is not clickable.</summary>
        public static bool Click(int n)
        {
            if (n < 1 || n > GuiRecorder.screen.Count || !Clickable(GuiRecorder.screen[n - 1])) return false;
            Queue(GuiRecorder.screen[n - 1], "click", EventType.MouseUp, null, 0f);
            return true;
        }

        /// <summary>Text field #n returns this text in the next frame.</summary>
        public static void Type(int n, string text)
        {
            if (n < 1 || n > GuiRecorder.screen.Count || GuiRecorder.screen[n - 1].Kind != "field")
            {
                Console.Error.WriteLine("StandIn.Type: #" + n + " is not a text field");
                return;
            }
            Queue(GuiRecorder.screen[n - 1], "type", EventType.KeyDown, text, 0f);
        }

        /// <summary>Slider #n returns this value (within its range) in the next frame.</summary>
        public static void Slide(int n, float v)
        {
            if (n < 1 || n > GuiRecorder.screen.Count || GuiRecorder.screen[n - 1].Kind != "slider")
            {
                Console.Error.WriteLine("StandIn.Slide: #" + n + " is not a slider");
                return;
            }
            Queue(GuiRecorder.screen[n - 1], "slide", EventType.MouseUp, null, v);
        }

        /// <summary>
        /// Presses keyboard keys for the next frame (space, escape, b, t, m, f1, f5, f9, digit1..digit4,
        /// w a s d q e z x, equals, minus, leftShift, rightShift, upArrow, downArrow, leftArrow,
        /// rightArrow). "return" (or "enter") and "escape" also send a GUI KeyDown event.
        /// </summary>
        public static void Key(params string[] names)
        {
            foreach (string raw in names)
            {
                string name = raw.Trim();
                if (string.Equals(name, "return", StringComparison.OrdinalIgnoreCase)) name = "enter";
                KeyControl k = Keyboard.current.Get(name);
                if (k == null) { Console.Error.WriteLine("StandIn.Key: unknown key " + raw); continue; }
                k.isPressed = k.wasPressedThisFrame = true;
                pressedKeys.Add(k);
                if (name.Equals("enter", StringComparison.OrdinalIgnoreCase))
                    pending.Add(new PendingInput { eventType = EventType.KeyDown, keyCode = KeyCode.Return });
                else if (name.Equals("escape", StringComparison.OrdinalIgnoreCase))
                    pending.Add(new PendingInput { eventType = EventType.KeyDown, keyCode = KeyCode.Escape });
            }
        }

        /// <summary>Moves the mouse to screen pixels (origin bottom-left); the next frame sees the movement as delta.</summary>
        public static void MouseTo(Vector2 screenPos)
        {
            mouseDelta += screenPos - Mouse.current.position.value;
            Mouse.current.position.value = screenPos;
        }

        /// <summary>Presses mouse button 0 (left), 1 (right) or 2 (middle) for the next frame, and sends a GUI MouseDown there.</summary>
        public static void MouseClick(int button)
        {
            ButtonControl b = Button(button);
            b.isPressed = b.wasPressedThisFrame = true;
            pending.Add(new PendingInput { eventType = EventType.MouseDown, button = button });
        }

        /// <summary>
        /// Presses a mouse button as MouseClick does, but it stays held frame after frame (isPressed)
        /// until MouseUp; mouse moves in between are seen as a drag.
        /// </summary>
        public static void MouseDown(int button)
        {
            MouseClick(button);
            heldButtons.Add(Button(button));
        }

        /// <summary>Lets a held mouse button go: the next frame sees it released.</summary>
        public static void MouseUp(int button)
        {
            ButtonControl b = Button(button);
            heldButtons.Remove(b);
            // A press that no frame has seen yet still lasts its one frame, as a click.
            if (!b.wasPressedThisFrame) b.isPressed = false;
        }

        static ButtonControl Button(int button)
        {
            Mouse m = Mouse.current;
            return button == 0 ? m.leftButton : button == 1 ? m.rightButton : m.middleButton;
        }

        /// <summary>Turns the mouse wheel for the next frame (+1 a notch away from the user).</summary>
        public static void Scroll(float notches) { Mouse.current.scroll.value = new Vector2(0f, notches); }

        /// <summary>
        /// A fresh scene: destroys every object (OnDestroy runs), clears time, frame count, input,
        /// the screen, the quit flag, and the preferences held in memory (they are read again from
        /// the data folder).
        /// </summary>
        public static void Reset()
        {
            Scene.Clear();
            GuiRecorder.Clear();
            pending.Clear();
            foreach (KeyControl k in Keyboard.current.keys.Values) { k.isPressed = false; k.wasPressedThisFrame = false; }
            pressedKeys.Clear();
            Mouse m = Mouse.current;
            foreach (ButtonControl b in new[] { m.leftButton, m.rightButton, m.middleButton }) { b.isPressed = false; b.wasPressedThisFrame = false; }
            heldButtons.Clear();
            m.position.value = m.delta.value = m.scroll.value = Vector2.zero;
            mouseDelta = Vector2.zero;
            Frame = 0;
            Time.deltaTime = Time.unscaledDeltaTime = Time.time = Time.unscaledTime = 0f;
            Event.current = new Event { type = EventType.Layout };
            Application.quitRequested = false;
            PlayerPrefs.Forget();
        }
    }
}

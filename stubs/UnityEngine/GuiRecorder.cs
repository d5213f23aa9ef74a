// Stand-in for the Unity engine: the note-taker behind GUI and GUILayout. It draws nothing; it
// numbers the controls of each GUI pass and hands scripted input back to the matching control.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>One scripted GUI input waiting for its control: a click, typed text, a slider value, or a bare event.</summary>
    internal sealed class PendingInput
    {
        internal EventType eventType;
        internal KeyCode keyCode;
        internal int button;
        internal string action;      // "click", "type", "slide", or null for a bare event
        internal string key;         // the control's kind and text
        internal int occurrence;     // which control of that kind and text
        internal string text;
        internal float value;
        internal bool done;
    }

    internal static class GuiRecorder
    {
        internal static List<StandIn.Control> pass = new List<StandIn.Control>();
        internal static List<StandIn.Control> screen = new List<StandIn.Control>();
        static readonly Dictionary<string, int> occ = new Dictionary<string, int>();
        static List<PendingInput> active = new List<PendingInput>();
        static string lastLabel = "";
        internal static string nextName;
        internal static Rect lastRect;
        internal static string focusName;
        static int focusId;

        static readonly Regex tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
        internal static string StripTags(string s) { return tags.Replace(s, ""); }
        static string Clean(string s) { return StripTags(s ?? "").Replace("\r", "").Replace("\n", " / ").Trim(); }

        internal static void BeginPass(Event e, List<PendingInput> inputs)
        {
            Event.current = e;
            pass = new List<StandIn.Control>();
            occ.Clear();
            active = inputs ?? new List<PendingInput>();
            lastLabel = "";
            nextName = null;
            lastRect = new Rect();
        }

        /// <summary>Ends a pass; an empty-text GUI button takes the text of the label drawn next on the same rect.</summary>
        internal static List<StandIn.Control> EndPass()
        {
            for (int i = 0; i + 1 < pass.Count; i++)
            {
                StandIn.Control c = pass[i], n = pass[i + 1];
                if (c.Text.Length == 0 && c.rect.HasValue && n.rect.HasValue && n.Kind == "label"
                    && SameRect(c.rect.Value, n.rect.Value))
                    c.Text = n.Text;
            }
            return pass;
        }

        static bool SameRect(Rect a, Rect b)
        {
            return Math.Abs(a.x - b.x) < 0.5f && Math.Abs(a.y - b.y) < 0.5f && Math.Abs(a.width - b.width) < 0.5f && Math.Abs(a.height - b.height) < 0.5f;
        }

        internal static StandIn.Control Note(string kind, string text, string value, Rect? rect)
        {
            string clean = Clean(text);
            string key = kind + "\n" + clean;
            occ.TryGetValue(key, out int k);
            occ[key] = k + 1;
            StandIn.Control c = new StandIn.Control
            {
                Number = pass.Count + 1, Kind = kind, Text = clean, Value = value, Enabled = GUI.enabled,
                key = key, occurrence = k, rect = rect, name = nextName
            };
            nextName = null;
            pass.Add(c);
            lastRect = rect ?? new Rect();
            if (kind == "label") lastLabel = clean;
            return c;
        }

        // The pending input of that action meant for this control, marked done; null if none (or disabled).
        static PendingInput Hit(StandIn.Control c, string action)
        {
            foreach (PendingInput p in active)
                if (!p.done && p.action == action && p.key == c.key && p.occurrence == c.occurrence)
                {
                    p.done = true;
                    return c.Enabled ? p : null;
                }
            return null;
        }

        internal static bool Button(string text, Rect? rect) { return Hit(Note("button", text, null, rect), "click") != null; }

        internal static bool Toggle(bool value, string text)
        {
            return Hit(Note("toggle", text, value.ToString(), null), "click") != null ? !value : value;
        }

        internal static int Cells(string kind, int selected, string[] texts)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
                if (Hit(Note(kind, texts[i], (i == selected).ToString(), null), "click") != null) result = i;
            return result;
        }

        internal static string Field(string text, int maxLength)
        {
            PendingInput p = Hit(Note("field", lastLabel, text ?? "", null), "type");
            if (p == null) return text;
            string t = p.text ?? "";
            return maxLength >= 0 && t.Length > maxLength ? t.Substring(0, maxLength) : t;
        }

        internal static float Slider(float value, float left, float right)
        {
            PendingInput p = Hit(Note("slider", lastLabel, value.ToString("0.###", CultureInfo.InvariantCulture), null), "slide");
            return p == null ? value : Mathf.Clamp(p.value, Math.Min(left, right), Math.Max(left, right));
        }

        internal static void Focus(string name)
        {
            foreach (StandIn.Control c in pass)
                if (c.name == name)
                {
                    focusName = name;
                    focusId = c.Number;
                    GUIUtility.keyboardControl = focusId;
                    return;
                }
        }

        /// <summary>After the frame: focus given by FocusControl lapses when its control is no longer drawn.</summary>
        internal static void EndFrame()
        {
            if (focusName == null) return;
            foreach (StandIn.Control c in screen) if (c.name == focusName) return;
            if (GUIUtility.keyboardControl == focusId) GUIUtility.keyboardControl = 0;
            focusName = null;
        }

        internal static void Clear()
        {
            pass = new List<StandIn.Control>();
            screen = new List<StandIn.Control>();
            occ.Clear();
            active = new List<PendingInput>();
            focusName = null;
            GUIUtility.keyboardControl = 0;
        }
    }
}

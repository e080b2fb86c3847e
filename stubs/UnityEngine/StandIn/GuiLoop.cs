// Part of the Unity stand-in: the IMGUI frame. Each frame the host's queued input is handed to
// every OnGUI, each event after a Layout pass of its own, and then a Layout and a Repaint pass
// run. Nothing is drawn: the Repaint pass records what each control would draw (its kind, text
// and rect on screen) so the host can print it and click it. Also here: the clip stack (windows,
// scroll views), control ids and names, and the host's input queue.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace StandIn
{
    // One thing a Repaint pass drew.
    internal sealed class Drawn
    {
        public string Kind;      // Button, Label, Box, TextField, Toggle, Slider, Window, Texture
        public string Text;      // the text shown (rich-text tags left out), or a texture's name
        public Rect Rect;        // on screen, cut to what is visible
        public bool Enabled;     // GUI.enabled when it was drawn
        public bool On;          // a toggle or toolbar button that is on, a text field with focus

        public override string ToString() =>
            $"{Kind} \"{Text}\" ({Rect.x:0},{Rect.y:0} {Rect.width:0}x{Rect.height:0})" + (Enabled ? "" : " disabled") + (On ? " on" : "");
    }

    internal static class GuiLoop
    {
        // What the last Repaint pass drew.
        internal static List<Drawn> Drawn = new List<Drawn>();
        private static List<Drawn> s_painting;

        private struct Clip
        {
            public Vector2 Origin;   // where local (0, 0) is on screen
            public Rect Visible;     // what of the screen shows through
        }

        private static readonly List<Clip> s_clips = new List<Clip>();

        // Control ids: each OnGUI, and each window in it, counts from a base of its own, so the
        // same control gets the same id in every pass of a frame and across frames.
        private static readonly Dictionary<(int, int), int> s_idBases = new Dictionary<(int, int), int>();
        private static int s_idBase, s_idCount;
        internal static int Behaviour;    // which OnGUI is running, by its place in the frame's list
        internal const int TopLevel = int.MinValue;

        // Control names: SetNextControlName names the next control that takes an id.
        internal static string NextName;
        internal static readonly Dictionary<int, string> IdNames = new Dictionary<int, string>();
        internal static readonly Dictionary<string, int> NameIds = new Dictionary<string, int>();

        internal static Vector2 Origin => s_clips.Count > 0 ? s_clips[s_clips.Count - 1].Origin : Vector2.zero;
        internal static Rect Visible => s_clips.Count > 0 ? s_clips[s_clips.Count - 1].Visible : ScreenRect;
        private static Rect ScreenRect => new Rect(0f, 0f, Screen.width, Screen.height);

        internal static void Run(IList<Action> onGuis)
        {
            foreach (var e in GuiInput.Drain())
                for (int i = 0; i < onGuis.Count; i++)
                {
                    Pass(i, onGuis[i], new Event(EventType.Layout, e.screenMouse));
                    Pass(i, onGuis[i], e);
                }

            s_painting = new List<Drawn>();
            try
            {
                for (int i = 0; i < onGuis.Count; i++)
                {
                    Pass(i, onGuis[i], new Event(EventType.Layout, GuiInput.Mouse));
                    Pass(i, onGuis[i], new Event(EventType.Repaint, GuiInput.Mouse));
                }
                Drawn = s_painting;
            }
            finally { s_painting = null; }
        }

        // One OnGUI call for one event, from a fresh GUI state.
        private static void Pass(int index, Action onGui, Event e)
        {
            Event.current = e;
            GUI.ResetForPass();
            s_clips.Clear();
            Behaviour = index;
            UseIds(index, TopLevel);
            NextName = null;
            GuiLayoutEngine.BeginPass(e.type == EventType.Layout);
            try { onGui(); }
            catch (ExitGUIException) { }
            catch (Exception ex) { Debug.LogException(ex); }
            finally
            {
                GuiLayoutEngine.EndPass();
                GUI.EndPass();
                s_clips.Clear();
            }
        }

        // Moves the id count to the space of one OnGUI's window (or its top level) and returns
        // where the count was, for RestoreIds.
        internal static (int, int) UseIds(int behaviour, int window)
        {
            var was = (s_idBase, s_idCount);
            if (!s_idBases.TryGetValue((behaviour, window), out int b))
                s_idBases[(behaviour, window)] = b = (s_idBases.Count + 1) * 100000;
            s_idBase = b;
            s_idCount = 0;
            return was;
        }

        internal static void RestoreIds((int, int) was) { (s_idBase, s_idCount) = was; }

        internal static int NextId()
        {
            int id = s_idBase + ++s_idCount;
            if (NextName != null)
            {
                IdNames[id] = NextName;
                NameIds[NextName] = id;
                NextName = null;
            }
            return id;
        }

        // Local coordinates (from here down the clip stack) to screen ones.
        internal static Rect ToScreen(Rect local) => new Rect(local.x + Origin.x, local.y + Origin.y, local.width, local.height);

        private static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.x, b.x), y0 = Math.Max(a.y, b.y);
            float x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        // Everything drawn from here on is placed at screenOrigin and cut to screenArea, within
        // what already shows (or within the screen, for a window).
        internal static void PushClip(Vector2 screenOrigin, Rect screenArea, bool onScreen = false)
        {
            s_clips.Add(new Clip { Origin = screenOrigin, Visible = Intersect(screenArea, onScreen ? ScreenRect : Visible) });
        }

        internal static void PopClip()
        {
            if (s_clips.Count > 0) s_clips.RemoveAt(s_clips.Count - 1);
        }

        // Whether the mouse is over a local rect and over a part of it that shows.
        internal static bool Hit(Rect local)
        {
            var e = Event.current;
            return e != null && local.Contains(e.mousePosition) && Visible.Contains(e.screenMouse);
        }

        // On Repaint, notes what a control drew; anything wholly cut away isn't seen.
        internal static void Record(string kind, string text, Rect local, bool on = false)
        {
            var e = Event.current;
            if (s_painting == null || e == null || e.type != EventType.Repaint) return;
            Rect screen = ToScreen(local);
            Rect shown = Intersect(screen, Visible);
            if (shown.width <= 0f || shown.height <= 0f)
            {
                if (screen.width > 0f && screen.height > 0f) return;
                shown = screen;
            }
            s_painting.Add(new Drawn { Kind = kind, Text = text ?? "", Rect = shown, Enabled = GUI.enabled, On = on });
        }
    }

    // The host's input, queued for the next frame's IMGUI passes. Positions are in GUI space:
    // pixels from the top left of the screen.
    internal static class GuiInput
    {
        private static readonly Queue<Event> s_queue = new Queue<Event>();
        private static readonly bool[] s_held = new bool[3];
        private static Vector2 s_mouse;
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static long s_lastDownMs = -10000;
        private static Vector2 s_lastDownAt;
        private static int s_lastButton, s_clicks;

        // Where the mouse is now.
        internal static Vector2 Mouse { get { lock (s_queue) return s_mouse; } }

        // Whether a mouse button is down now.
        internal static bool Held(int button) { lock (s_queue) return button >= 0 && button < s_held.Length && s_held[button]; }

        internal static void MouseDown(float x, float y, int button = 0)
        {
            lock (s_queue)
            {
                MoveTo(x, y);
                long now = s_clock.ElapsedMilliseconds;
                // A second press soon after, near the first, is a double click.
                bool again = button == s_lastButton && now - s_lastDownMs < 400 && Math.Abs(s_mouse.x - s_lastDownAt.x) + Math.Abs(s_mouse.y - s_lastDownAt.y) < 6f;
                s_clicks = again ? s_clicks + 1 : 1;
                s_lastDownMs = now;
                s_lastDownAt = s_mouse;
                s_lastButton = button;
                if (button >= 0 && button < s_held.Length) s_held[button] = true;
                s_queue.Enqueue(new Event(EventType.MouseDown, s_mouse) { button = button, clickCount = s_clicks });
            }
        }

        internal static void MouseUp(float x, float y, int button = 0)
        {
            lock (s_queue)
            {
                MoveTo(x, y);
                if (button >= 0 && button < s_held.Length) s_held[button] = false;
                s_queue.Enqueue(new Event(EventType.MouseUp, s_mouse) { button = button, clickCount = s_clicks });
            }
        }

        // A move with a button held is a drag; a move without one only changes where the next
        // passes see the mouse.
        internal static void MouseMove(float x, float y)
        {
            lock (s_queue) MoveTo(x, y);
        }

        // The wheel: positive dy scrolls down, about 3 to a notch.
        internal static void Scroll(float x, float y, float dy)
        {
            lock (s_queue)
            {
                MoveTo(x, y);
                s_queue.Enqueue(new Event(EventType.ScrollWheel, s_mouse) { delta = new Vector2(0f, dy) });
            }
        }

        internal static void KeyDown(KeyCode k, char c = '\0')
        {
            lock (s_queue) s_queue.Enqueue(new Event(EventType.KeyDown, s_mouse) { keyCode = k, character = c });
        }

        // Typed text: a KeyDown carrying each character.
        internal static void Type(string text)
        {
            if (text is null) return;
            foreach (char c in text) KeyDown(KeyCode.None, c);
        }

        private static void MoveTo(float x, float y)
        {
            var to = new Vector2(x, y);
            if (to.x == s_mouse.x && to.y == s_mouse.y) return;
            for (int b = 0; b < s_held.Length; b++)
                if (s_held[b])
                {
                    s_queue.Enqueue(new Event(EventType.MouseDrag, to) { button = b, delta = new Vector2(to.x - s_mouse.x, to.y - s_mouse.y) });
                    break;
                }
            s_mouse = to;
        }

        internal static Event[] Drain()
        {
            lock (s_queue)
            {
                var all = s_queue.ToArray();
                s_queue.Clear();
                return all;
            }
        }
    }
}

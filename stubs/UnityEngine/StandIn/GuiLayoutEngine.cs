// Part of the Unity stand-in: automatic layout for GUILayout. On a Layout pass each GUILayout call
// adds an entry (a control, a space, a group, a scroll view) to the open group; at the end of the
// window or OnGUI the entries are given rects top-down in the area (widths first, then heights,
// since wrapped text grows with less width). On every other pass the same calls take the rects
// back in the same order. Space left over goes to flexible spaces first, else to what stretches.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    internal class LayoutEntry
    {
        public GUIStyle Style;           // for margins, and to measure wrapped text
        public GUIContent Content;
        public float NaturalW, NaturalH;
        public float? FixedW, FixedH;
        /// <summary>
        /// Every entry starts out stretching in width and not in height, unless its style or
        /// options say otherwise; Unity takes these starting values from the style's stretchWidth
        /// and stretchHeight.
        /// </summary>
        public bool StretchW = true, StretchH;
        public bool Flexible;            // a FlexibleSpace: takes spare room along its group
        public float MinW, PrefW, MinH, PrefH;
        public Rect Rect;

        public RectOffset Margin => Style?.margin ?? GuiLayoutEngine.NoOffset;
        public bool Wraps => FixedW == null && Style != null && Style.wordWrap && Content != null && !string.IsNullOrEmpty(Content.text);

        internal void Apply(GUILayoutOption[] options)
        {
            if (Style != null && Style.fixedWidth > 0f) { FixedW = Style.fixedWidth; StretchW = false; }
            if (Style != null && Style.fixedHeight > 0f) { FixedH = Style.fixedHeight; StretchH = false; }
            if (options == null) return;
            foreach (var o in options)
            {
                if (o == null) continue;
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: FixedW = o.value; StretchW = false; break;
                    case GUILayoutOption.Kind.Height: FixedH = o.value; StretchH = false; break;
                    case GUILayoutOption.Kind.ExpandWidth: StretchW = o.value != 0f; break;
                    case GUILayoutOption.Kind.ExpandHeight: StretchH = o.value != 0f; break;
                }
            }
        }
    }

    internal class LayoutGroup : LayoutEntry
    {
        public bool Vertical;
        public readonly List<LayoutEntry> Items = new List<LayoutEntry>();
        public int Cursor;
        public RectOffset Padding => Style?.padding ?? GuiLayoutEngine.NoOffset;
    }

    // A scroll view: the entry is the visible part; Inner holds the content, in the content's own
    // coordinates (0, 0 at its top left).
    internal sealed class LayoutScroll : LayoutEntry
    {
        public LayoutGroup Inner;
        public float BarW;
        public bool Bar;
    }

    internal static class GuiLayoutEngine
    {
        internal static readonly RectOffset NoOffset = new RectOffset();
        private static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);

        private sealed class Root
        {
            public LayoutGroup Top;
            public Rect Area;
            public readonly List<LayoutGroup> Open = new List<LayoutGroup>();
        }

        private static readonly Dictionary<(int, int), Root> s_roots = new Dictionary<(int, int), Root>();
        private static readonly List<Root> s_active = new List<Root>();
        private static bool s_layout;

        internal static bool LayoutPass => s_layout;

        internal static void BeginPass(bool layout)
        {
            s_layout = layout;
            s_active.Clear();
        }

        internal static void EndPass()
        {
            while (s_active.Count > 0) EndRoot();
        }

        // A layout area: a window's inside (with its style's padding), or the screen.
        internal static void BeginRoot(int behaviour, int window, Rect area, GUIStyle style)
        {
            Root root;
            if (s_layout || !s_roots.TryGetValue((behaviour, window), out root))
            {
                root = new Root { Top = new LayoutGroup { Vertical = true, Style = style } };
                if (s_layout) s_roots[(behaviour, window)] = root;
            }
            root.Area = area;
            root.Top.Cursor = 0;
            root.Open.Clear();
            root.Open.Add(root.Top);
            s_active.Add(root);
        }

        internal static void EndRoot()
        {
            var root = s_active[s_active.Count - 1];
            s_active.RemoveAt(s_active.Count - 1);
            if (s_layout) Solve(root.Top, root.Area);
        }

        private static Root Current
        {
            get
            {
                if (s_active.Count == 0)
                    BeginRoot(GuiLoop.Behaviour, GuiLoop.TopLevel, new Rect(0f, 0f, Screen.width, Screen.height), null);
                return s_active[s_active.Count - 1];
            }
        }

        private static LayoutGroup Group => Current.Open[Current.Open.Count - 1];

        // The next entry of the open group on a non-layout pass; the same calls must come in the
        // same order as on the Layout pass.
        private static T Take<T>() where T : LayoutEntry
        {
            var g = Group;
            var type = Event.current?.type;
            if (g.Cursor >= g.Items.Count)
                throw new ArgumentException($"Getting control {g.Cursor}'s position in a group with only {g.Items.Count} controls when doing {type}");
            var e = g.Items[g.Cursor++];
            if (e is T t) return t;
            throw new ArgumentException($"GUILayout mismatch: control {g.Cursor - 1} was made as a {e.GetType().Name} on Layout but is read as a {typeof(T).Name} when doing {type}");
        }

        // A control's rect: made on Layout (a stand-in rect comes back), read back otherwise.
        internal static Rect Place(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            if (!s_layout) return Take<LayoutEntry>().Rect;
            var size = style.CalcSize(content);
            var e = new LayoutEntry { Style = style, Content = content, NaturalW = size.x, NaturalH = size.y };
            e.Apply(options);
            Group.Items.Add(e);
            return Dummy;
        }

        internal static Rect Place(float width, float height, GUIStyle style, GUILayoutOption[] options)
        {
            if (!s_layout) return Take<LayoutEntry>().Rect;
            var e = new LayoutEntry { Style = style, NaturalW = width, NaturalH = height };
            e.Apply(options);
            Group.Items.Add(e);
            return Dummy;
        }

        internal static void Space(float pixels)
        {
            if (!s_layout) { Take<LayoutEntry>(); return; }
            var e = Group.Vertical
                ? new LayoutEntry { FixedW = 0f, FixedH = pixels, StretchW = false }
                : new LayoutEntry { FixedW = pixels, FixedH = 0f, StretchW = false };
            Group.Items.Add(e);
        }

        internal static void FlexibleSpace()
        {
            if (!s_layout) { Take<LayoutEntry>(); return; }
            Group.Items.Add(new LayoutEntry { Flexible = true, StretchW = !Group.Vertical, StretchH = Group.Vertical });
        }

        internal static Rect BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            LayoutGroup g;
            if (s_layout)
            {
                g = new LayoutGroup { Vertical = vertical, Style = style };
                g.Apply(options);
                Group.Items.Add(g);
            }
            else g = Take<LayoutGroup>();
            g.Cursor = 0;
            Current.Open.Add(g);
            return s_layout ? Dummy : g.Rect;
        }

        internal static void EndGroup()
        {
            var open = Current.Open;
            // The root's own group stays open until the root ends.
            if (open.Count <= 1) throw new ArgumentException("EndLayoutGroup: BeginLayoutGroup must be called first.");
            open.RemoveAt(open.Count - 1);
        }

        // Opens a scroll view's content group and returns the view's rect and the content's size.
        internal static Rect BeginScroll(GUILayoutOption[] options, float barW, out Rect content)
        {
            LayoutScroll s;
            if (s_layout)
            {
                // Only a vertical bar is ever added, in SetH. Unity also brings in a horizontal
                // bar when the content is wider than the view, but here the content is always
                // given the view's width, less the bar.
                s = new LayoutScroll { StretchH = true, BarW = barW, Inner = new LayoutGroup { Vertical = true } };
                s.Apply(options);
                Group.Items.Add(s);
            }
            else s = Take<LayoutScroll>();
            s.Inner.Cursor = 0;
            Current.Open.Add(s.Inner);
            content = s_layout ? Dummy : new Rect(0f, 0f, s.Inner.Rect.width, s.Inner.PrefH);
            return s_layout ? Dummy : s.Rect;
        }

        // ---- solving ----

        private static void Solve(LayoutGroup top, Rect area)
        {
            MeasureW(top);
            SetW(top, area.x, area.width);
            MeasureH(top);
            SetH(top, area.y, area.height);
        }

        private static float Start(LayoutEntry e, bool vertical) => vertical ? e.Margin.top : e.Margin.left;
        private static float End(LayoutEntry e, bool vertical) => vertical ? e.Margin.bottom : e.Margin.right;

        // Room between the items along the group: neighbouring margins overlap, the larger wins.
        private static float Gaps(LayoutGroup g, bool vertical)
        {
            float sum = 0f;
            for (int i = 0; i < g.Items.Count; i++)
                sum += i == 0 ? Start(g.Items[i], vertical) : Math.Max(End(g.Items[i - 1], vertical), Start(g.Items[i], vertical));
            if (g.Items.Count > 0) sum += End(g.Items[g.Items.Count - 1], vertical);
            return sum;
        }

        private static void MeasureW(LayoutEntry e)
        {
            switch (e)
            {
                case LayoutScroll s:
                    MeasureW(s.Inner);
                    e.PrefW = s.Inner.PrefW + s.BarW;
                    e.MinW = 0f;
                    break;
                case LayoutGroup g:
                    float min = 0f, pref = 0f;
                    foreach (var c in g.Items) MeasureW(c);
                    if (g.Vertical)
                        foreach (var c in g.Items)
                        {
                            min = Math.Max(min, c.MinW + c.Margin.horizontal);
                            pref = Math.Max(pref, c.PrefW + c.Margin.horizontal);
                        }
                    else
                    {
                        foreach (var c in g.Items) { min += c.MinW; pref += c.PrefW; }
                        float gaps = Gaps(g, false);
                        min += gaps;
                        pref += gaps;
                    }
                    e.MinW = min + g.Padding.horizontal;
                    e.PrefW = pref + g.Padding.horizontal;
                    break;
                default:
                    e.PrefW = e.Flexible ? 0f : e.NaturalW;
                    e.MinW = e.Wraps ? 0f : e.PrefW;
                    break;
            }
            if (e.FixedW is float w) e.MinW = e.PrefW = w;
        }

        private static void MeasureH(LayoutEntry e)
        {
            switch (e)
            {
                case LayoutScroll s:
                    MeasureH(s.Inner);
                    e.PrefH = s.Inner.PrefH;
                    e.MinH = 0f;
                    break;
                case LayoutGroup g:
                    float min = 0f, pref = 0f;
                    foreach (var c in g.Items) MeasureH(c);
                    if (!g.Vertical)
                        foreach (var c in g.Items)
                        {
                            min = Math.Max(min, c.MinH + c.Margin.vertical);
                            pref = Math.Max(pref, c.PrefH + c.Margin.vertical);
                        }
                    else
                    {
                        foreach (var c in g.Items) { min += c.MinH; pref += c.PrefH; }
                        float gaps = Gaps(g, true);
                        min += gaps;
                        pref += gaps;
                    }
                    e.MinH = min + g.Padding.vertical;
                    e.PrefH = pref + g.Padding.vertical;
                    break;
                default:
                    e.PrefH = e.Flexible ? 0f : e.Wraps ? e.Style.CalcHeight(e.Content, e.Rect.width) : e.NaturalH;
                    e.MinH = e.PrefH;
                    break;
            }
            if (e.FixedH is float h) e.MinH = e.PrefH = h;
        }

        // Sizes along a group: too little room shrinks what can shrink, spare room goes to the
        // flexible spaces, or else to what stretches.
        private static float[] Share(List<LayoutEntry> items, float room, bool vertical)
        {
            var sizes = new float[items.Count];
            float pref = 0f, give = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                sizes[i] = vertical ? items[i].PrefH : items[i].PrefW;
                pref += sizes[i];
                give += sizes[i] - (vertical ? items[i].MinH : items[i].MinW);
            }
            if (pref > room)
            {
                if (give <= 0f) return sizes;
                float part = Math.Min(1f, (pref - room) / give);
                for (int i = 0; i < items.Count; i++)
                    sizes[i] -= (sizes[i] - (vertical ? items[i].MinH : items[i].MinW)) * part;
                return sizes;
            }
            float spare = room - pref;
            var takers = new List<int>();
            for (int i = 0; i < items.Count; i++) if (items[i].Flexible) takers.Add(i);
            if (takers.Count == 0)
                for (int i = 0; i < items.Count; i++)
                {
                    var c = items[i];
                    if (vertical ? c.StretchH && c.FixedH == null : c.StretchW && c.FixedW == null) takers.Add(i);
                }
            foreach (int i in takers) sizes[i] += spare / takers.Count;
            return sizes;
        }

        private static void SetW(LayoutEntry e, float x, float width)
        {
            e.Rect.x = x;
            e.Rect.width = width;
            switch (e)
            {
                case LayoutScroll s:
                    SetW(s.Inner, 0f, width - (s.Bar ? s.BarW : 0f));
                    break;
                case LayoutGroup g:
                    float left = x + g.Padding.left, inner = width - g.Padding.horizontal;
                    if (g.Vertical)
                        foreach (var c in g.Items)
                        {
                            float room = inner - c.Margin.horizontal;
                            float w = c.FixedW ?? (c.StretchW ? room : Math.Min(c.PrefW, room));
                            SetW(c, left + c.Margin.left, Math.Max(0f, w));
                        }
                    else
                    {
                        var sizes = Share(g.Items, inner - Gaps(g, false), false);
                        float at = left;
                        for (int i = 0; i < g.Items.Count; i++)
                        {
                            at += i == 0 ? Start(g.Items[i], false) : Math.Max(End(g.Items[i - 1], false), Start(g.Items[i], false));
                            SetW(g.Items[i], at, Math.Max(0f, sizes[i]));
                            at += sizes[i];
                        }
                    }
                    break;
            }
        }

        private static void SetH(LayoutEntry e, float y, float height)
        {
            e.Rect.y = y;
            e.Rect.height = height;
            switch (e)
            {
                case LayoutScroll s:
                    // Content taller than the view brings the bar, which takes width from the
                    // content, whose wrapped text then grows.
                    if (!s.Bar && s.Inner.PrefH > height && s.BarW > 0f)
                    {
                        s.Bar = true;
                        SetW(s.Inner, 0f, s.Rect.width - s.BarW);
                        MeasureH(s.Inner);
                    }
                    SetH(s.Inner, 0f, s.Inner.PrefH);
                    break;
                case LayoutGroup g:
                    float top = y + g.Padding.top, inner = height - g.Padding.vertical;
                    if (!g.Vertical)
                        foreach (var c in g.Items)
                        {
                            float room = inner - c.Margin.vertical;
                            float h = c.FixedH ?? (c.StretchH ? room : Math.Min(c.PrefH, room));
                            SetH(c, top + c.Margin.top, Math.Max(0f, h));
                        }
                    else
                    {
                        var sizes = Share(g.Items, inner - Gaps(g, true), true);
                        float at = top;
                        for (int i = 0; i < g.Items.Count; i++)
                        {
                            at += i == 0 ? Start(g.Items[i], true) : Math.Max(End(g.Items[i - 1], true), Start(g.Items[i], true));
                            SetH(g.Items[i], at, Math.Max(0f, sizes[i]));
                            at += sizes[i];
                        }
                    }
                    break;
            }
        }
    }
}

// Stand-in for Unity's immediate-mode GUI: GUI, GUIUtility, GUISkin and their enums. The controls
// act on the host's input the way IMGUI's do (a button fires on release over it, a text field
// takes typed keys while it has keyboard focus, a window can be dragged) and draw nothing: on
// Repaint each records what it drew (StandIn.GuiLoop.Record).
using System;
using System.Collections.Generic;
using System.Globalization;
using StandIn;

namespace UnityEngine
{
    public enum FocusType
    {
        Passive = 2,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
    }

    // Thrown to leave the GUI code at once; the IMGUI loop takes it quietly.
    public sealed class ExitGUIException : Exception
    {
    }

    public sealed class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f, 0.5f);
    }

    public sealed class GUISkin : ScriptableObject
    {
        private static GUISkin s_default;

        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        public GUIStyle scrollView { get; set; }
        public GUISettings settings { get; private set; } = new GUISettings();

        // The skin every OnGUI starts with: plain styles with no textures.
        internal static GUISkin Default
        {
            get
            {
                if (s_default is null || s_default.destroyed) s_default = MakeDefault();
                return s_default;
            }
        }

        private static GUIStyle Style(string name, int l, int r, int t, int b, int margin, TextAnchor align, bool wrap)
        {
            var s = new GUIStyle
            {
                name = name,
                padding = new RectOffset(l, r, t, b),
                margin = new RectOffset(margin, margin, margin, margin),
                alignment = align,
                wordWrap = wrap,
                richText = true,
            };
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            return s;
        }

        private static GUISkin MakeDefault()
        {
            var skin = new GUISkin { name = "GameSkin", hideFlags = HideFlags.HideAndDontSave };
            skin.font = new Font("Arial") { size = 13, isDynamic = true, hideFlags = HideFlags.HideAndDontSave };
            skin.box = Style("box", 4, 4, 4, 4, 4, TextAnchor.UpperCenter, false);
            skin.label = Style("label", 2, 2, 1, 2, 4, TextAnchor.UpperLeft, true);
            skin.button = Style("button", 6, 6, 3, 3, 4, TextAnchor.MiddleCenter, false);
            skin.textField = Style("textfield", 3, 3, 3, 3, 4, TextAnchor.UpperLeft, false);
            skin.window = Style("window", 8, 8, 20, 8, 0, TextAnchor.UpperCenter, false);
            skin.horizontalSlider = Style("horizontalslider", 0, 0, 0, 0, 4, TextAnchor.MiddleLeft, false);
            skin.horizontalSlider.fixedHeight = 12f;
            skin.horizontalSliderThumb = Style("horizontalsliderthumb", 0, 0, 0, 0, 0, TextAnchor.MiddleLeft, false);
            skin.horizontalSliderThumb.fixedWidth = 12f;
            skin.horizontalSliderThumb.fixedHeight = 12f;
            skin.horizontalScrollbar = Style("horizontalscrollbar", 0, 0, 0, 0, 0, TextAnchor.MiddleLeft, false);
            skin.horizontalScrollbar.fixedHeight = 15f;
            skin.verticalScrollbar = Style("verticalscrollbar", 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false);
            skin.verticalScrollbar.fixedWidth = 15f;
            skin.verticalScrollbarThumb = Style("verticalscrollbarthumb", 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false);
            skin.verticalScrollbarThumb.fixedWidth = 15f;
            skin.scrollView = Style("scrollview", 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false);
            return skin;
        }

        // Instantiate copies the styles and settings, so changing the copy leaves this one be.
        internal override Object CloneForInstantiate()
        {
            var copy = (GUISkin)base.CloneForInstantiate();
            copy.box = Copy(box);
            copy.label = Copy(label);
            copy.button = Copy(button);
            copy.textField = Copy(textField);
            copy.window = Copy(window);
            copy.horizontalSlider = Copy(horizontalSlider);
            copy.horizontalSliderThumb = Copy(horizontalSliderThumb);
            copy.horizontalScrollbar = Copy(horizontalScrollbar);
            copy.verticalScrollbar = Copy(verticalScrollbar);
            copy.verticalScrollbarThumb = Copy(verticalScrollbarThumb);
            copy.scrollView = Copy(scrollView);
            copy.settings = new GUISettings { cursorColor = settings.cursorColor, selectionColor = settings.selectionColor };
            return copy;
        }

        private static GUIStyle Copy(GUIStyle s) => s is null ? null : new GUIStyle(s);
    }

    public static class GUIUtility
    {
        // The control the mouse is held on, and the one keys go to (0 for none).
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        // The clipboard; the host puts text in it.
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>
        /// The focus type changes nothing here, and every id comes from call order alone; in Unity
        /// a Keyboard focus type also puts the control in the tab order, which Passive does not.
        /// </summary>
        public static int GetControlID(FocusType focus) => GuiLoop.NextId();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_skin;

        // A window being drawn: its id and its rect, which DragWindow moves.
        private sealed class WindowState
        {
            public int Id;
            public Rect Rect;
        }

        private static readonly List<WindowState> s_windows = new List<WindowState>();
        private static Vector2 s_dragFrom, s_dragStart;

        // Open scroll views, and wheel scrolling waiting for the view's next pass (by id).
        private sealed class ScrollState
        {
            public int Id;
            public Vector2 Position, Max;
            public Rect Screen;
        }

        private static readonly List<ScrollState> s_scrolls = new List<ScrollState>();
        private static readonly Dictionary<int, Vector2> s_wheeled = new Dictionary<int, Vector2>();

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        public static GUISkin skin
        {
            get => s_skin != null ? s_skin : GUISkin.Default;
            set => s_skin = value;
        }

        internal static Font skinFont => skin.font;

        // Each OnGUI starts with the default skin, white tints and the GUI enabled.
        internal static void ResetForPass()
        {
            s_skin = null;
            color = backgroundColor = Color.white;
            enabled = true;
            s_windows.Clear();
            s_scrolls.Clear();
        }

        internal static void EndPass()
        {
            s_windows.Clear();
            s_scrolls.Clear();
        }

        // ---- drawing only ----

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);

        internal static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            GuiLoop.Record("Label", Shown(content, style), position);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            GuiLoop.Record("Box", Shown(content, style), position);
        }

        public static void DrawTexture(Rect position, Texture image) =>
            DrawTexture(position, image, ScaleMode.StretchToFill, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) =>
            DrawTexture(position, image, scaleMode, alphaBlend, 0f, color, 0f, 0f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius)
        {
            if (Event.current?.type != EventType.Repaint) return;
            if (image == null) { Debug.LogError("Texture is null"); return; }
            GuiLoop.Record("Texture", image.name, position);
        }

        private static string Shown(GUIContent content, GUIStyle style) =>
            style != null ? style.Shown(content) : content?.text ?? "";

        // ---- controls ----

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) =>
            Pressed(GuiLoop.NextId(), position, "Button", Shown(content, style), false);

        // A push control: held from press to release; it fires when released over its rect.
        internal static bool Pressed(int id, Rect position, string kind, string text, bool on)
        {
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && GuiLoop.Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return enabled && GuiLoop.Hit(position);
                    }
                    break;
                case EventType.Repaint:
                    GuiLoop.Record(kind, text, position, on);
                    break;
            }
            return false;
        }

        internal static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) =>
            Pressed(GuiLoop.NextId(), position, "Toggle", Shown(content, style), value) ? !value : value;

        // A row of buttons sharing the rect; the one pressed becomes the selection.
        internal static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style)
        {
            int n = texts?.Length ?? 0;
            if (n == 0) return selected;
            float gap = Math.Max(style.margin.left, style.margin.right);
            float w = (position.width - gap * (n - 1)) / n;
            int chosen = selected;
            for (int i = 0; i < n; i++)
            {
                var r = new Rect(position.x + i * (w + gap), position.y, w, position.height);
                if (Pressed(GuiLoop.NextId(), r, "Button", style.Shown(new GUIContent(texts[i])), i == selected)) chosen = i;
            }
            return chosen;
        }

        /// <summary>
        /// Unlike Unity's TextField, which keeps a movable caret and a selection and pastes with
        /// the platform shortcut, this one can only append typed characters or drop the last one
        /// with Backspace.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            int id = GuiLoop.NextId();
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && GuiLoop.Hit(position))
                    {
                        GUIUtility.keyboardControl = id;
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!enabled || GUIUtility.keyboardControl != id) break;
                    // The caret stays at the end: keys that would move it are taken and do nothing.
                    switch (e.keyCode)
                    {
                        case KeyCode.Backspace:
                            if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                            e.Use();
                            break;
                        case KeyCode.Delete:
                        case KeyCode.LeftArrow:
                        case KeyCode.RightArrow:
                        case KeyCode.UpArrow:
                        case KeyCode.DownArrow:
                        case KeyCode.Home:
                        case KeyCode.End:
                            e.Use();
                            break;
                        default:
                            // One line only: returns, tabs and other control characters aren't text.
                            char c = e.character;
                            if (c >= ' ' && c != '\u007f')
                            {
                                if (maxLength <= 0 || text.Length < maxLength) text += c;
                                e.Use();
                            }
                            break;
                    }
                    break;
                case EventType.Repaint:
                    GuiLoop.Record("TextField", text, position, GUIUtility.keyboardControl == id);
                    break;
            }
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GuiLoop.NextId();
            var e = Event.current;
            float thumbW = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 10f;
            float At(float x)
            {
                float span = position.width - thumbW;
                float t = span > 0f ? Mathf.Clamp01((x - position.x - thumbW / 2f) / span) : 0f;
                return leftValue + (rightValue - leftValue) * t;
            }
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && GuiLoop.Hit(position))
                    {
                        GUIUtility.hotControl = id;
                        value = At(e.mousePosition.x);
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { value = At(e.mousePosition.x); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    GuiLoop.Record("Slider", value.ToString("0.###", CultureInfo.InvariantCulture), position);
                    break;
            }
            return value;
        }

        // ---- scroll views ----

        internal static float ScrollbarWidth(GUIStyle bar) =>
            bar == null ? 0f : (bar.fixedWidth > 0f ? bar.fixedWidth : 15f) + bar.margin.left;

        internal static float ScrollbarHeight(GUIStyle bar) =>
            bar == null ? 0f : (bar.fixedHeight > 0f ? bar.fixedHeight : 15f) + bar.margin.top;

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            int id = GuiLoop.NextId();
            // A Layout pass may not know the view's size yet (GUILayout hands it a stand-in rect),
            // so it neither clamps nor takes up the wheel's place; it only shows it.
            bool layout = Event.current.type == EventType.Layout;
            if (s_wheeled.TryGetValue(id, out var wheeled)) { scrollPosition = wheeled; if (!layout) s_wheeled.Remove(id); }
            // A bar shows when the content doesn't fit that way, and takes its room from the view.
            bool vBar = alwaysShowVertical || viewRect.height > position.height;
            // The bars only take room from the view and have no ids or mouse handling, so they
            // can't be clicked or dragged; in Unity, BeginScrollView draws real scrollbar controls
            // that the mouse can drag.
            float barW = vBar ? ScrollbarWidth(verticalScrollbar) : 0f;
            bool hBar = alwaysShowHorizontal || viewRect.width > position.width - barW;
            float barH = hBar ? ScrollbarHeight(horizontalScrollbar) : 0f;
            var shown = new Rect(position.x, position.y, Math.Max(0f, position.width - barW), Math.Max(0f, position.height - barH));
            var max = new Vector2(Math.Max(0f, viewRect.width - shown.width), Math.Max(0f, viewRect.height - shown.height));
            if (!layout) scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, max.x), Mathf.Clamp(scrollPosition.y, 0f, max.y));

            Rect screen = GuiLoop.ToScreen(shown);
            s_scrolls.Add(new ScrollState { Id = id, Position = scrollPosition, Max = max, Screen = screen });
            GuiLoop.PushClip(new Vector2(screen.x - scrollPosition.x - viewRect.x, screen.y - scrollPosition.y - viewRect.y), screen);
            return scrollPosition;
        }

        // The wheel over the view scrolls it; the new place shows from the view's next pass.
        public static void EndScrollView()
        {
            if (s_scrolls.Count == 0) { Debug.LogError("EndScrollView: no scroll view is open"); return; }
            var st = s_scrolls[s_scrolls.Count - 1];
            s_scrolls.RemoveAt(s_scrolls.Count - 1);
            GuiLoop.PopClip();
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && st.Screen.Contains(e.screenMouse) && GuiLoop.Visible.Contains(e.screenMouse))
            {
                var to = new Vector2(Mathf.Clamp(st.Position.x + e.delta.x * 10f, 0f, st.Max.x),
                    Mathf.Clamp(st.Position.y + e.delta.y * 10f, 0f, st.Max.y));
                if (to.x != st.Position.x || to.y != st.Position.y)
                {
                    s_wheeled[st.Id] = to;
                    e.Use();
                }
            }
        }

        // ---- windows ----

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            GuiLoop.Record("Window", Shown(title, style), clientRect);
            var w = new WindowState { Id = id, Rect = clientRect };
            s_windows.Add(w);
            // Windows sit on the screen itself, whatever group the call is made in.
            GuiLoop.PushClip(clientRect.position, clientRect, onScreen: true);
            var ids = GuiLoop.UseIds(GuiLoop.Behaviour, id);
            GuiLayoutEngine.BeginRoot(GuiLoop.Behaviour, id, new Rect(0f, 0f, clientRect.width, clientRect.height), style);
            try
            {
                // The window function runs at once, inside this call; Unity queues it and calls it
                // only after the rest of OnGUI has run, so the order of the calls recorded here
                // differs from Unity's.
                func?.Invoke(id);
            }
            finally
            {
                GuiLayoutEngine.EndRoot();
                GuiLoop.RestoreIds(ids);
                GuiLoop.PopClip();
                s_windows.Remove(w);
            }
            return w.Rect;
        }

        // Inside a window: pressing in this part of it (window coordinates) and moving drags the
        // window.
        public static void DragWindow(Rect position)
        {
            int id = GuiLoop.NextId();
            if (s_windows.Count == 0) { Debug.LogError("Dragwindow can only be called within a window callback"); return; }
            var w = s_windows[s_windows.Count - 1];
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && GuiLoop.Hit(position))
                    {
                        GUIUtility.hotControl = id;
                        s_dragFrom = e.screenMouse;
                        s_dragStart = w.Rect.position;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        var r = w.Rect;
                        r.position = new Vector2(s_dragStart.x + e.screenMouse.x - s_dragFrom.x, s_dragStart.y + e.screenMouse.y - s_dragFrom.y);
                        w.Rect = r;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
            }
        }

        // Windows are drawn in call order and nothing is layered, so these have nothing to change.
        public static void BringWindowToFront(int windowID) { }
        public static void FocusWindow(int windowID) { }

        // ---- focus ----

        public static void SetNextControlName(string name) { GuiLoop.NextName = name; }

        public static string GetNameOfFocusedControl() =>
            GuiLoop.IdNames.TryGetValue(GUIUtility.keyboardControl, out var name) ? name : "";

        public static void FocusControl(string name)
        {
            GUIUtility.keyboardControl = name != null && GuiLoop.NameIds.TryGetValue(name, out int id) ? id : 0;
        }
    }
}

// Stand-in for Unity's automatic IMGUI layout: GUILayout, GUILayoutOption and GUILayoutUtility.
// The controls get their rects from StandIn.GuiLayoutEngine (laid out on the Layout pass, read
// back on the others) and then act and record as the GUI ones do.
using StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Each control here turns its content, style and options into a rect through GuiLayoutEngine
    /// and hands that rect to the matching GUI call. Toolbar measures its texts only on the Layout
    /// pass and places a zero size on the other passes. The scroll view reserves the vertical
    /// scrollbar's width from the skin, and a vertical group with a real style records a Box behind
    /// itself.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            GuiLayoutEngine.Place(width, height, GUIStyle.none, options);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(image), style, options);

        internal static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(GuiLayoutEngine.Place(content, style, options), content, style);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Button(GuiLayoutEngine.Place(content, style, options), content, style);

        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Toggle(GuiLayoutEngine.Place(content, style, options), value, content, style);

        // As wide as its buttons side by side (each the widest one's size), as tall as the tallest.
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options)
        {
            float w = 0f, h = 0f;
            int n = texts?.Length ?? 0;
            if (GuiLayoutEngine.LayoutPass)
                foreach (var t in texts ?? new string[0])
                {
                    var size = style.CalcSize(new GUIContent(t));
                    w = Mathf.Max(w, size.x);
                    h = Mathf.Max(h, size.y);
                }
            float gap = Mathf.Max(style.margin.left, style.margin.right);
            var rect = GuiLayoutEngine.Place(w * n + gap * (n > 0 ? n - 1 : 0), h, style, options);
            return GUI.Toolbar(rect, selected, texts, style);
        }

        public static void Space(float pixels) => GuiLayoutEngine.Space(pixels);
        public static void FlexibleSpace() => GuiLayoutEngine.FlexibleSpace();

        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiLayoutEngine.BeginGroup(false, null, options);
        public static void EndHorizontal() => GuiLayoutEngine.EndGroup();

        public static void BeginVertical(params GUILayoutOption[] options) => BeginVertical((GUIStyle)null, options);

        // A group with a style draws that style's box behind it.
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
            var rect = GuiLayoutEngine.BeginGroup(true, style, options);
            if (style != null && style != GUIStyle.none) GuiLoop.Record("Box", "", rect);
        }

        public static void EndVertical() => GuiLayoutEngine.EndGroup();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            var skin = GUI.skin;
            var view = GuiLayoutEngine.BeginScroll(options, GUI.ScrollbarWidth(skin.verticalScrollbar), out var content);
            return GUI.BeginScrollView(view, scrollPosition, content, false, false, skin.horizontalScrollbar, skin.verticalScrollbar);
        }

        public static void EndScrollView()
        {
            GuiLayoutEngine.EndGroup();
            GUI.EndScrollView();
        }
    }
}

// Stand-in for Unity's IMGUI styles and text: GUIStyle, GUIStyleState, GUIContent, Font and
// CharacterInfo. Styles hold what the code sets and measure text with a plain width estimate from
// the font size (StandIn.GuiText); fonts hand out glyph metrics from the same estimate and an
// atlas texture that nothing is drawn into.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Unity's FontStyle also has Italic and BoldAndItalic; this stub has only Normal and Bold.
    /// </summary>
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    /// <summary>
    /// Unity's CharacterInfo also carries the character's index, size, style, glyph width and
    /// height and bearing; this stub keeps only the advance, the glyph bounds and the four UV
    /// corners.
    /// </summary>
    public struct CharacterInfo
    {
        public int advance { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvBottomLeft { get; set; }
    }

    public sealed class Font : Object
    {
        // The size the font was made at, used when a caller asks for size 0.
        internal int size = 16;
        internal bool isDynamic;
        private readonly HashSet<(char, int, FontStyle)> _requested = new HashSet<(char, int, FontStyle)>();
        private Material _material;

        internal Font(string name) { this.name = name; }

        // Raised when a dynamic font's atlas is remade. The stand-in's atlas never fills up, so it
        // never is.
        public static event Action<Font> textureRebuilt;

        // A font of the computer's, by the first of the names; the stand-in has them all.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            if (fontnames is null || fontnames.Length == 0) return null;
            return new Font(fontnames[0]) { size = size, isDynamic = true };
        }

        public bool dynamic => isDynamic;

        public Material material
        {
            get
            {
                if (_material == null)
                    _material = new Material(Shader.Find("GUI/Text Shader"))
                    {
                        mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "Font Texture" },
                    };
                return _material;
            }
            set => _material = value;
        }

        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
            if (characters is null) return;
            if (size <= 0) size = this.size;
            foreach (char c in characters) _requested.Add((c, size, style));
        }

        // As Unity's: only letters asked for at this size and style are in the atlas.
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            if (size <= 0) size = this.size;
            if (!_requested.Contains((ch, size, style))) { info = default; return false; }
            int advance = (int)Math.Round(GuiText.Advance(ch, size, style));
            info = new CharacterInfo { advance = advance };
            if (char.IsWhiteSpace(ch)) return true;
            int side = (int)Math.Round(size * 0.05f);
            // Capitals, digits and tall letters reach the cap height; the rest the x-height.
            bool tall = char.IsUpper(ch) || char.IsDigit(ch) || "bdfhklt".IndexOf(ch) >= 0 || !char.IsLetter(ch);
            info.minX = side;
            info.maxX = Math.Max(side + 1, advance - side);
            info.minY = "gjpqy".IndexOf(ch) >= 0 ? -(int)Math.Round(size * 0.2f) : 0;
            info.maxY = (int)Math.Round(size * (tall ? 0.72f : 0.52f));
            // A cell of a 16 by 16 grid over the atlas, by the letter's code.
            float u = (ch % 16) / 16f, v = (ch / 16 % 16) / 16f, cell = 1f / 16f;
            info.uvBottomLeft = new Vector2(u, v);
            info.uvBottomRight = new Vector2(u + cell, v);
            info.uvTopLeft = new Vector2(u, v + cell);
            info.uvTopRight = new Vector2(u + cell, v + cell);
            return true;
        }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIContent
    {
        // Shared and empty; Unity expects it never to be changed.
        public static GUIContent none = new GUIContent("");

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }

        public string text { get; set; } = "";
        public Texture image { get; set; }
        internal string tooltip = "";
    }

    public sealed class GUIStyle
    {
        private static GUIStyle s_none;

        public GUIStyle()
        {
            normal = new GUIStyleState();
            hover = new GUIStyleState();
            active = new GUIStyleState();
            focused = new GUIStyleState();
            onNormal = new GUIStyleState();
            onHover = new GUIStyleState();
            onActive = new GUIStyleState();
            onFocused = new GUIStyleState();
            padding = new RectOffset();
            margin = new RectOffset();
            border = new RectOffset();
            overflow = new RectOffset();
        }

        // A copy: states and offsets are new objects holding the same values.
        public GUIStyle(GUIStyle other)
        {
            if (other is null) other = new GUIStyle();
            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            alignment = other.alignment;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            border = other.border.Copy();
            overflow = other.overflow.Copy();
        }

        public static GUIStyle none => s_none ??= new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public TextAnchor alignment { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public GUIStyleState normal { get; set; }
        public GUIStyleState hover { get; set; }
        public GUIStyleState active { get; set; }
        public GUIStyleState focused { get; set; }
        public GUIStyleState onNormal { get; set; }
        public GUIStyleState onHover { get; set; }
        public GUIStyleState onActive { get; set; }
        public GUIStyleState onFocused { get; set; }

        public RectOffset padding { get; set; }
        public RectOffset margin { get; set; }
        public RectOffset border { get; set; }
        public RectOffset overflow { get; set; }

        // The size text is set at: the style's own, else the font's, else the skin's font's.
        internal int TextSize
        {
            get
            {
                if (fontSize > 0) return fontSize;
                Font f = font != null ? font : GUI.skinFont;
                return f != null && f.size > 0 ? f.size : 13;
            }
        }

        internal string Shown(GUIContent content) => GuiText.Shown(content?.text, richText);

        public Vector2 CalcSize(GUIContent content)
        {
            string text = Shown(content);
            Texture image = content?.image;
            int size = TextSize;
            float w = 0f, h = 0f;
            if (text.Length > 0 || image == null)
            {
                string[] lines = text.Split('\n');
                foreach (string line in lines) w = Math.Max(w, GuiText.Width(line, size, fontStyle));
                h = lines.Length * GuiText.LineHeight(size);
            }
            if (image != null)
            {
                w += image.width;
                h = Math.Max(h, image.height);
            }
            w = (float)Math.Ceiling(w) + padding.horizontal;
            h += padding.vertical;
            if (fixedWidth > 0f) w = fixedWidth;
            if (fixedHeight > 0f) h = fixedHeight;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            string text = Shown(content);
            int size = TextSize;
            float h = GuiText.Wrap(text, size, fontStyle, width - padding.horizontal).Count * GuiText.LineHeight(size);
            if (content?.image != null) h = Math.Max(h, content.image.height);
            return h + padding.vertical;
        }

        // Draws the style's background into a rect, on Repaint only.
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            // Unlike Unity, which draws the style's background and content for the given hover,
            // active, on and focus state, this stub ignores all four flags and only records an
            // empty Box at the rect, which GuiLoop.Record keeps on Repaint passes only.
            GuiLoop.Record("Box", "", position);
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }
}

/*
 * Builds the map window's IMGUI styles and the small textures behind them at one chosen scale, and
 * frees those textures again. `Build` calls `Destroy` first and sets `Scale`, because every
 * texture and style helper reads `Scale` through `S`, `Px` or `Rounded`. Shapes come from distance
 * functions (`RoundedBox`, `Segment`, circle distances), which become antialiased alpha through
 * clamp(0.5 − distance) and are layered with `Over`. `Boxed` and `Button` wrap those textures as
 * nine-slice styles whose border follows the texture width. Every texture goes into `_owned` so
 * `Destroy` can release it, and `Ready` is true only between a completed `Build` and the next
 * `Destroy`.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Briritor.LiveMap;

/// <summary>The tool's look, extracted from the design, as scaled IMGUI styles and small
/// programmatic textures, so the window reads as its own instrument rather than as game UI.
///
/// Everything that can be drawn in code is: panels, buttons, pills, dots and the checkbox ticks
/// are all generated textures (bilinear, no mip chain), which keeps the assembly asset-free.
/// The palette keeps dark ink behind glyphs. The scale is applied once, by scaling the styles;
/// bodies then measure themselves.</summary>
internal sealed class MapSkin
{
    /// <summary>
    /// Style fields stay null until `Build` runs, and each `Build` replaces them with new objects,
    /// so callers should check `Ready` before drawing.
    /// </summary>
    public GUIStyle Window;
    public GUIStyle Header;
    public GUIStyle Title;
    public GUIStyle Clock;
    public GUIStyle Close;
    public GUIStyle Toggle;
    public GUIStyle ToggleOn;
    public GUIStyle SectionTitle;
    public GUIStyle Row;
    public GUIStyle RowHover;
    public GUIStyle RowOn;
    public GUIStyle Consist;
    public GUIStyle ConsistHover;
    public GUIStyle TrainName;
    public GUIStyle TrainSpeed;
    public GUIStyle TrainSpeedMoving;
    public GUIStyle Meta;
    public GUIStyle To;
    public GUIStyle Warn;
    public GUIStyle WarnAmber;
    public GUIStyle Wear;
    public GUIStyle ConsistTitle;
    public GUIStyle ConsistLine;
    public GUIStyle ConsistWarn;
    public GUIStyle ConsistWarnAmber;
    public GUIStyle ConsistCond;
    public GUIStyle PlayerName;
    public GUIStyle PlayerWhere;
    public GUIStyle Quiet;
    public GUIStyle Tip;
    public GUIStyle TipTitle;
    public GUIStyle TipModel;
    public GUIStyle TipLine;
    public GUIStyle TipWarn;
    public GUIStyle TipHeading;
    public GUIStyle TipState;
    public GUIStyle GaugeName;
    public GUIStyle GaugeValue;
    public GUIStyle GaugeValueRed;
    public GUIStyle Popup;
    public GUIStyle Legend;
    public GUIStyle LayerOn;
    public GUIStyle LayerOff;
    public GUIStyle LayerHover;
    public GUIStyle Search;
    public GUIStyle ResultName;
    public GUIStyle ResultDetail;
    public GUIStyle ResultOn;
    public GUIStyle Empty;
    public GUIStyle Grip;
    public GUIStyle Status;
    public GUIStyle Plain;
    public GUIStyle Primary;
    public GUIStyle BarStyle;

    /// <summary>
    /// These textures are created inside `Build` and registered in `_owned`, so `Destroy` frees
    /// them along with the styles' backgrounds.
    /// </summary>
    public Texture2D White;
    public Texture2D Dot;
    public Texture2D Bar;
    public Texture2D CheckOff;
    public Texture2D CheckOn;
    public Texture2D RadioOff;
    public Texture2D RadioOn;
    public Texture2D Separator;

    /// <summary>
    /// The palette is unpacked once, when the type loads, from packed `MapColor` values through
    /// `C`, and does not depend on `Scale`.
    /// </summary>
    public static readonly Color Moon = C(MapColor.Moon);
    public static readonly Color Haze = C(MapColor.Haze);
    public static readonly Color Dim = C(MapColor.Dim);
    public static readonly Color Pink = C(MapColor.Pink);
    public static readonly Color Amber = C(MapColor.Amber);
    public static readonly Color Green = C(MapColor.Green);
    public static readonly Color Red = C(MapColor.Red);
    public static readonly Color Cyan = C(MapColor.Cyan);
    public static readonly Color Night2 = C(MapColor.Night2);
    public static readonly Color Ink = C(MapColor.Ink);
    public static readonly Color Night = C(MapColor.Night);

    /// <summary>
    /// Textures are created with `HideFlags.HideAndDontSave`, so Unity will not unload them on its
    /// own; this list is what `Destroy` walks to free them.
    /// </summary>
    private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

    /// <summary>
    /// Receives a pixel centre in design units from 0 to `size`, with y flipped so that 0 is the
    /// top edge, plus the design size itself.
    /// </summary>
    private delegate Color Painter(float x, float y, float size);

    /// <summary>Unpacks a colour stored as 0xAABBGGRR.</summary>
    public static Color C(uint c) =>
        new Color((c & 255u) / 255f, (c >> 8 & 255u) / 255f, (c >> 16 & 255u) / 255f, (c >> 24 & 255u) / 255f);

    /// <summary>
    /// Set by `Build` before any texture is generated; `S`, `Px` and `Rounded` read it, so the
    /// helpers give wrong sizes if called before `Build`.
    /// </summary>
    public float Scale { get; private set; }
    public bool Ready { get; private set; }

    /// <summary>
    /// Keeps the fractional result, unlike `Px`, which rounds and never returns less than 1:
    /// `Px(0.3f)` at scale 1 rounds to 0 and is raised to 1.
    /// </summary>
    public float S(float v) => v * Scale;

    /// <summary>Scaled and rounded to a whole pixel (at least one), so every texture and border
    /// lands on the pixel grid it declares.</summary>
    public int Px(float v) => Math.Max(1, Mathf.RoundToInt(v * Scale));

    /// <summary>
    /// Rebuilding at a new scale is safe because `Destroy` frees the previous textures first. Four
    /// font weights are fetched once and shared by all text styles below.
    /// </summary>
    public void Build(float scale, GUISkin baseSkin, MapFonts fonts)
    {
        Destroy();
        Scale = scale;

        Font f500 = fonts.For(500), f600 = fonts.For(600), f700 = fonts.For(700), f800 = fonts.For(800);

        // ---- textures ----
        White     = Solid(Color.white);
        // With `whole` set, the disk is inscribed in a `Px(64)`-pixel square and its edge is
        // measured from the texture centre; the radius argument does not change its shape.
        Dot       = Rounded(64, 32f, 0f, Color.white, Color.clear, whole: true); // true circle
        // A non-whole texture's size comes from the radius: at scale 1 this is ceil(3)·2+2 = 8
        // pixels.
        Bar       = Rounded(3, 3f, 0f, Color.white, Color.clear);
        // `Boxed` gives an 8-pixel texture a border of (8−2)/2 = 3 on each side, leaving a 2-pixel
        // centre that stretches.
        BarStyle  = Boxed(Bar, 0);
        Separator = Solid(C(MapColor.LineSoft));
        // `Painted` samples on an 18-unit design grid whatever the pixel size. Shifting `d` by
        // 0.75 before taking its absolute value makes alpha nonzero only where d lies between −1.5
        // and 0.
        CheckOff  = Painted(18, (x, y, s) => new Color(Dim.r, Dim.g, Dim.b,
            Mathf.Clamp01(0.5f - (Math.Abs(RoundedBox(x, y, 9f, 9f, 9f, 9f, 5f) + 0.75f) - 0.75f)))); // 1.5 wide ring just inside the edge
        CheckOn   = Painted(18, (x, y, s) => Check(x, y, s));
        // |d − 8.25| < 0.75 puts the ring between radius 7.5 and 9, touching the edge of the
        // 18-unit square.
        RadioOff  = Painted(18, (x, y, s) => new Color(Dim.r, Dim.g, Dim.b,
            Mathf.Clamp01(0.5f - (Math.Abs((float)Math.Sqrt((x - 9f) * (x - 9f) + (y - 9f) * (y - 9f)) - 8.25f) - 0.75f)))); // 1.5, as checkbox
        RadioOn   = Painted(18, (x, y, s) => RadioDot(x, y, s));

        // ---- styles ----
        Plain = new GUIStyle();

        // the window: dark night panel with the night palette's own border
        Window = Boxed(Rounded(16, 16f, 1f, new Color32(0x1C, 0x12, 0x43, 0xFF), C(MapColor.LineStrong), false), 0);

        // `Header`, like `Plain`, is an empty style with no background, font or padding of its
        // own.
        Header = new GUIStyle();
        Title     = Text(f800, 21f, Moon, fonts.StyleFor(800));
        Title.clipping = TextClipping.Clip;
        Clock     = Text(f600, 14.5f, Haze, fonts.StyleFor(600));
        Clock.clipping = TextClipping.Clip;
        Status    = Text(f700, 13f, Green, fonts.StyleFor(700));
        Status.alignment = TextAnchor.MiddleCenter;
        // With a null normal texture, `Button` shows the rounded tint only on hover and press, and
        // takes its border from the hover texture.
        Close     = Button(f500, 22f, Haze, null, Rounded(8, 8f, 0f, new Color(1, 1, 1, 0.08f), Color.clear));
        Close.hover.textColor = Moon;
        // The extra bottom padding lifts the glyph inside the button by `Px(2f)` pixels.
        Close.padding = new RectOffset(0, 0, 0, Px(2f)); // × optically centred

        Toggle    = Button(f700, 14f, Moon, Rounded(18, 18f, 1f, new Color32(17, 10, 40, 200), C(MapColor.LineStrong), false), Rounded(18, 18f, 1f, new Color32(240, 40, 127, 31), new Color32(240, 40, 127, 166)), fonts.StyleFor(700));
        // Passing null for hover makes hover and active reuse the normal texture, so the on state
        // does not change under the cursor.
        ToggleOn  = Button(f700, 14f, Amber, Rounded(18, 18f, 1f, new Color32(255, 195, 92, 36), new Color32(255, 195, 92, 178)), null, fonts.StyleFor(700));
        // The same pink as the toggle's hover tint, at full opacity, turns darker on hover and
        // press.
        Primary   = Button(f700, 14f, Color.white, Rounded(18, 18f, 0f, new Color32(240, 40, 127, 255), Color.clear), Rounded(18, 18f, 0f, new Color32(211, 23, 108, 255), Color.clear), fonts.StyleFor(700));

        SectionTitle = Text(f700, 16f, Haze, fonts.StyleFor(700));

        // The three row textures share radius 18, so they have equal size and border, and swapping
        // between them keeps the same slice geometry.
        Row       = Boxed(Rounded(18, 18f, 1f, new Color(1, 1, 1, 0.025f), C(MapColor.LineSoft), false), 0);
        RowHover  = Boxed(Rounded(18, 18f, 1f, new Color(1, 1, 1, 0.045f), C(MapColor.LineStrong), false), 0);
        RowOn     = Boxed(Rounded(18, 18f, 1f, new Color32(240, 40, 127, 20), new Color32(240, 40, 127, 166), false), 0);
        Consist   = Boxed(Rounded(18, 18f, 1f, new Color32(13, 8, 34, 140), new Color32(240, 40, 127, 166), false), 0);
        ConsistHover = Boxed(Rounded(10, 10f, 0f, new Color(1, 1, 1, 0.05f), Color.clear), 0);
        TrainName   = Text(f800, 18f, Moon, fonts.StyleFor(800));
        TrainName.wordWrap = true;
        TrainSpeed  = Text(f800, 17f, Dim, fonts.StyleFor(800));
        TrainSpeed.alignment = TextAnchor.UpperRight;
        // The copy keeps every setting of `TrainSpeed`; only the normal state's text colour is
        // changed afterwards.
        TrainSpeedMoving = new GUIStyle(TrainSpeed);
        TrainSpeedMoving.normal.textColor = Green;
        // When no style argument is given, `Text` uses `FontStyle.Normal`, and the weight comes
        // only from the font chosen.
        Meta        = Text(f500, 14f, Haze);
        Meta.wordWrap = true;
        To          = Text(f500, 14f, Dim);
        To.wordWrap = true;
        Warn        = Text(f700, 13.5f, Red, fonts.StyleFor(700));
        Warn.wordWrap = true;
        WarnAmber   = new GUIStyle(Warn); WarnAmber.normal.textColor = Amber;
        Wear        = Text(f600, 13.5f, Amber, fonts.StyleFor(600));
        Wear.wordWrap = true;

        ConsistTitle = Text(f700, 14f, Moon, fonts.StyleFor(700));
        ConsistTitle.clipping = TextClipping.Clip;
        ConsistLine  = Text(f500, 13f, Haze);
        ConsistLine.clipping = TextClipping.Clip;
        ConsistWarn  = Text(f700, 13f, Red, fonts.StyleFor(700));
        ConsistWarnAmber = new GUIStyle(ConsistWarn); ConsistWarnAmber.normal.textColor = Amber;
        ConsistCond  = Text(f600, 12.5f, Haze, fonts.StyleFor(600));
        ConsistCond.alignment = TextAnchor.MiddleRight;

        PlayerName  = Text(f700, 16f, Moon, fonts.StyleFor(700));
        PlayerWhere = Text(f500, 13.5f, Haze);

        Quiet       = Text(f500, 14f, Haze);
        Quiet.wordWrap = true;

        // the little train card that follows the cursor over the map
        Tip        = Boxed(Rounded(14, 14f, 1f, Night2, C(MapColor.LineStrong), false), 0);
        TipTitle   = Text(f800, 18f, Moon, fonts.StyleFor(800));
        TipTitle.wordWrap = true;
        TipModel   = Text(f500, 14f, Dim);
        TipModel.wordWrap = true;
        TipLine    = Text(f500, 14f, Haze);
        TipLine.wordWrap = true;
        TipWarn    = Text(f700, 14f, Red, fonts.StyleFor(700));
        TipWarn.wordWrap = true;
        TipHeading = Text(f700, 14f, Moon, fonts.StyleFor(700));
        TipHeading.wordWrap = true;
        TipState   = Text(f700, 14f, Dim, fonts.StyleFor(700));

        GaugeName   = Text(f500, 13f, Haze);
        GaugeValue  = Text(f600, 13f, Moon, fonts.StyleFor(600));
        GaugeValueRed = new GUIStyle(GaugeValue); GaugeValueRed.normal.textColor = Red;

        Popup       = Boxed(Rounded(18, 18f, 1f, Night2, C(MapColor.LineStrong), false), 0);

        Legend      = Text(f700, 12.5f, Dim, fonts.StyleFor(700));

        // layer checkboxes: a bright label on the dark panel, dimmer when the layer is off
        LayerOn     = Text(f600, 14.5f, Moon, fonts.StyleFor(600));
        // Copying after the alignment is set means `LayerOff` differs from `LayerOn` only in its
        // normal text colour.
        LayerOn.alignment = TextAnchor.MiddleLeft;
        LayerOff    = new GUIStyle(LayerOn);
        LayerOff.normal.textColor = Haze;
        LayerHover  = Boxed(Rounded(10, 10f, 0f, new Color(1, 1, 1, 0.05f), Color.clear), 0);

        // search bar
        Search      = Text(f500, 15f, Moon);
        // The left padding reserves 42 design pixels before the text begins. Backgrounds are
        // cleared in every state so the field draws no box of its own, and every state gets `Moon`
        // so focus or hover does not recolour the text.
        Search.alignment = TextAnchor.MiddleLeft;
        Search.clipping = TextClipping.Clip;
        Search.wordWrap = false;
        Search.padding = new RectOffset(Px(42f), Px(16f), 0, 0);
        Search.normal.background = Search.focused.background = Search.hover.background = Search.active.background = null;
        Search.focused.textColor = Search.hover.textColor = Search.active.textColor = Moon;

        ResultName   = Text(f700, 16f, Moon, fonts.StyleFor(700));
        ResultName.clipping = TextClipping.Clip;
        ResultDetail = Text(f500, 13f, Haze);
        ResultDetail.clipping = TextClipping.Clip;
        ResultOn     = Boxed(Rounded(12, 12f, 0f, new Color32(240, 40, 127, 31), Color.clear), 0);

        Empty       = Text(f500, 15f, Dim);

        // the resize grip: empty, so the corner is unmarked
        Grip        = new GUIStyle();

        // Set last, so a `Build` that throws partway leaves `Ready` false.
        Ready = true;
    }

    public void Destroy()
    {
        // The null test uses Unity's overloaded equality, which skips objects already destroyed
        // elsewhere; `Object.Destroy` takes effect at the end of the frame.
        foreach (UnityEngine.Object o in _owned)
            if (o != null) UnityEngine.Object.Destroy(o);
        _owned.Clear();
        Ready = false;
    }

    // ---- style construction ----

    private GUIStyle Text(Font font, float size, Color color, FontStyle style = FontStyle.Normal)
    {
        // Zero padding and margin make layout measure only the glyphs. Rich text is off, so any
        // markup in the strings is drawn literally, and `wordWrap` and `clipping` are adjusted per
        // style afterwards.
        GUIStyle s = new GUIStyle
        {
            font = font,
            fontSize = Px(size),
            fontStyle = style,
            richText = false,
            wordWrap = false,
            clipping = TextClipping.Overflow,
            alignment = TextAnchor.UpperLeft,
            padding = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0)
        };
        s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = color;
        return s;
    }

    private GUIStyle Button(Font font, float size, Color color, Texture2D normal, Texture2D hover, FontStyle style = FontStyle.Normal)
    {
        // A button is a text style centred in its box, with a background and border added.
        GUIStyle s = Text(font, size, color, style);
        s.alignment = TextAnchor.MiddleCenter;
        s.normal.background = normal;
        s.hover.background = hover ?? normal;
        s.active.background = hover ?? normal;
        Texture2D t = normal ?? hover;
        // For an n = 2k+2 texture this gives a border of k and a 2-pixel stretchable middle:
        // `Rounded(18, 18f, …)` at scale 1 is 38 pixels wide, so the border is 18.
        int b = t != null ? (t.width - 2) / 2 : 0;
        s.border = new RectOffset(b, b, b, b);
        return s;
    }

    private GUIStyle Boxed(Texture2D texture, int padding)
    {
        // Uses the same slicing rule as `Button`, so rounded corners stay unstretched at any box
        // size.
        int b = (texture.width - 2) / 2;
        GUIStyle s = new GUIStyle
        {
            border = new RectOffset(b, b, b, b),
            padding = new RectOffset(padding, padding, padding, padding),
            margin = new RectOffset(0, 0, 0, 0)
        };
        s.normal.background = s.hover.background = s.active.background = s.focused.background = texture;
        // The on states are filled as well, so the style looks the same when IMGUI draws it as a
        // pressed toggle.
        s.onNormal.background = s.onHover.background = s.onActive.background = s.onFocused.background = texture;
        return s;
    }

    // ---- textures ----

    private Texture2D Solid(Color c)
    {
        // A 2×2 single-colour texture is enough for solid fills, since every pixel is the same
        // colour.
        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp
        };
        t.SetPixels(new[] { c, c, c, c });
        // Uploads the pixels without generating mip levels and keeps the texture CPU-readable.
        t.Apply(false, false);
        _owned.Add(t);
        return t;
    }

    private Texture2D Painted(float size, Painter paint)
    {
        // The texture is at least 4 pixels wide. Each pixel centre is mapped back to design units:
        // at scale 2, n is 36 and pixel x = 0 samples at 0.5/36·18 = 0.25.
        int n = Math.Max(4, Px(size));
        Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color[] px = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                px[y * n + x] = paint((x + 0.5f) / n * size, size - (y + 0.5f) / n * size, size);
        t.SetPixels(px);
        t.Apply(false, false);
        _owned.Add(t);
        return t;
    }

    /// <summary>Signed distance to a rounded rectangle (negative inside).</summary>
    private static float RoundedBox(float px, float py, float cx, float cy, float hx, float hy, float r)
    {
        // `q` is how far the point lies beyond an inner rectangle shrunk by `r`; the outside part
        // is the length of q's positive components, the inside part is its largest negative one.
        // At the centre of an 18-unit box with r = 5: q = −4, so the result is 0 − 4 − 5 = −9.
        float qx = Math.Abs(px - cx) - (hx - r), qy = Math.Abs(py - cy) - (hy - r);
        float ox = Math.Max(qx, 0f), oy = Math.Max(qy, 0f);
        return (float)Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0f) - r;
    }

    /// <summary>Standard over-compositing of a colour with straight alpha, so overlapping painted
    /// anti-aliasing fringes shade as one round shape.</summary>
    private static Color Over(Color top, Color under)
    {
        float a = top.a + under.a * (1f - top.a);
        // Returning early when both layers are fully transparent avoids dividing by zero.
        if (a <= 0f) return Color.clear;
        return new Color((top.r * top.a + under.r * under.a * (1f - top.a)) / a,
                         (top.g * top.a + under.g * under.a * (1f - top.a)) / a,
                         (top.b * top.a + under.b * under.a * (1f - top.a)) / a, a);
    }

    /// <summary>Rounded rectangle with an optional inner border, smooth-edged, so corners stay
    /// round at every scale instead of IMGUI's square sliced patches.</summary>
    private Texture2D Rounded(float size, float radius, float line, Color fill, Color border, bool whole = false)
    {
        // The corner radius is at least one pixel; for non-whole textures the `size` argument is
        // not used.
        float r = Math.Max(1f, radius * Scale);
        // A non-whole texture just holds two corners plus a 2-pixel middle: radius 18 at scale 1.5
        // gives r = 27 and n = 56.
        int n = whole ? Math.Max(4, Px(size)) : (int)Math.Ceiling(r) * 2 + 2;
        float lw = line * Scale;
        Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color[] px = new Color[n * n];
        float half = n / 2f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // `whole` measures distance to an inscribed circle. Otherwise a rounded box fills
                // the texture, with its radius capped at half the width so the shape stays valid.
                float d = whole ? (float)Math.Sqrt((x + 0.5f - half) * (x + 0.5f - half) + (y + 0.5f - half) * (y + 0.5f - half)) - half
                                : RoundedBox(x + 0.5f, y + 0.5f, half, half, half, half, Math.Min(r, half));
                float outer = Mathf.Clamp01(0.5f - d);                      // antialiased outer edge
                // `inner` is the coverage of the shape shrunk by the line width, so outer − inner
                // is an antialiased ring; with no line, `inner` equals `outer` and there is no
                // border.
                float inner = lw > 0f ? Mathf.Clamp01(0.5f - (d + lw)) : outer;
                Color fillPx = new Color(fill.r, fill.g, fill.b, fill.a * inner);
                Color borderPx = new Color(border.r, border.g, border.b, border.a * (outer - inner));
                // The border is layered over the fill so their shared antialiased edge shades as
                // one shape.
                px[y * n + x] = Over(borderPx, fillPx);
            }
        t.SetPixels(px);
        t.Apply(false, false);
        _owned.Add(t);
        return t;
    }

    /// <summary>The checked box: the same rounded square as the unchecked state, filled pink,
    /// with the white tick drawn in as a stroked shape.</summary>
    private static Color Check(float x, float y, float size)
    {
        // This is the same rounded square that the unchecked state outlines, here used as solid
        // coverage.
        float d = RoundedBox(x, y, 9f, 9f, 9f, 9f, 5f);
        float box = Mathf.Clamp01(0.5f - d);
        // two-stroke tick (polyline through the 18 px grid, width 2)
        float tick = Math.Min(Segment(x, y, 5.6f, 9.2f, 8f, 11.6f), Segment(x, y, 8f, 11.6f, 12.6f, 6.8f)) - 1f;
        // Multiplying by the box coverage keeps the tick inside the square's antialiased edge.
        float stroke = Mathf.Clamp01(0.5f - tick) * box;
        return Over(new Color(1f, 1f, 1f, stroke), new Color(Pink.r, Pink.g, Pink.b, box));
    }

    private static Color RadioDot(float x, float y, float size)
    {
        float d = (float)Math.Sqrt((x - 9f) * (x - 9f) + (y - 9f) * (y - 9f));
        // The ring is measured the same way as in `RadioOff`, and the dot is a filled disk of
        // radius 4; taking the maximum draws both in one pink.
        float ring = Mathf.Clamp01(0.5f - (Math.Abs(d - 8.25f) - 0.75f));      // outer ring, 1.5 wide
        float dot = Mathf.Clamp01(0.5f - (d - 4f));
        return new Color(Pink.r, Pink.g, Pink.b, Math.Max(ring, dot));
    }

    private static float Segment(float px, float py, float ax, float ay, float bx, float by)
    {
        float vx = px - ax, vy = py - ay, wx = bx - ax, wy = by - ay;
        // The projection is clamped to the segment, so points past either end measure to that
        // endpoint, which gives the tick round caps.
        float t = Mathf.Clamp01((vx * wx + vy * wy) / (wx * wx + wy * wy));
        float dx = vx - wx * t, dy = vy - wy * t;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }
}

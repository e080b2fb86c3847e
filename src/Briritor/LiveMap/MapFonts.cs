using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Briritor.LiveMap
{
    /// <summary>
    /// The game's own Montserrat, for drawing inside the base-game map's renderer.
    /// </summary>
    /// <remarks>
    /// The map draws through its own renderer, which wants the glyphs as little pictures with
    /// coordinates and UVs. Unity's <c>Font</c> gives exactly that - a texture with the letters cut
    /// out of it - so each letter is drawn as a textured quad, with its advance as the pen's movement.
    /// The source fonts of the game's TextMesh Pro assets are looked for first, then any dynamic
    /// <c>Font</c> that is loaded. When there are none to be had the computer's own fonts are used.
    /// </remarks>
    internal sealed class MapFonts
    {
        // Four weights, as the map's card uses them: regular, semibold, bold, extrabold.
        private static readonly string[][] Names = new[]
        {
            new[] { "Montserrat-Medium", "Montserrat-Regular", "Montserrat" },
            new[] { "Montserrat-SemiBold", "Montserrat-Bold", "Montserrat-Medium", "Montserrat-Regular" },
            new[] { "Montserrat-Bold", "Montserrat-ExtraBold", "Montserrat-SemiBold", "Montserrat-Regular" },
            new[] { "Montserrat-ExtraBold", "Montserrat-Black", "Montserrat-Bold", "Montserrat-SemiBold", "Montserrat-Regular" },
        };

        /// <summary>
        /// Slots are regular, semibold, bold, extrabold. Slot fills a missing weight from the one
        /// below it, so all four are set after Find whenever slot 0 is.
        /// </summary>
        private readonly Font[] _fonts = new Font[4];
        private readonly FontStyle[] _styles = new FontStyle[4];
        /// <summary>
        /// Used when the capital H can't be measured. Otherwise it is replaced by a measured share,
        /// clamped to 0.25 to 0.45.
        /// </summary>
        private readonly float[] _middle = { 0.35f, 0.35f, 0.35f, 0.35f };
        private bool _found;
        private readonly List<Font> _owned = new List<Font>();

        // How many real pixels one unit of the overlay's canvas is.
        public float PixelScale = 1;

        // Set when a font's picture is thrown away and made anew. Whatever it had is then gone, and
        // its quads would show some other letter's cut-out.
        public bool Rebuilt;

        /// <summary>
        /// The event is static and holds this instance, so Dispose must be called to unsubscribe.
        /// </summary>
        public MapFonts() { Font.textureRebuilt += OnRebuilt; }

        public void Dispose()
        {
            Font.textureRebuilt -= OnRebuilt;
            // Only the computer fonts made here are destroyed; the game's own fonts aren't this
            // object's to free.
            foreach (var f in _owned) if (f != null) UnityEngine.Object.Destroy(f);
            _owned.Clear();
        }

        private void OnRebuilt(Font font)
        {
            // Only rebuilds of fonts in use raise the flag, and nothing here lowers it again.
            foreach (var f in _fonts) { if (f == font) Rebuilt = true; }
        }

        /// <summary>Which of the four picks a weight: regular, semibold, bold, extrabold.</summary>
        public static int Slot(int weight) => weight >= 800 ? 3 : weight >= 700 ? 2 : weight >= 600 ? 1 : 0;

        /// <summary>
        /// Weights below 600 land in slot 0; 650 gives 1, 750 gives 2, 900 gives 3.
        /// </summary>
        public Font For(int weight) => _fonts[Slot(weight)];

        public FontStyle StyleFor(int weight) => _styles[Slot(weight)];

        public bool Ready => _found && _fonts[0] != null;

        public void Find()
        {
            // Runs once even when nothing is found; Ready then stays false.
            if (_found) return;
            _found = true;

            // TMP asset first: its source font is the one the base game's text uses.
            var candidates = new List<KeyValuePair<string, Font>>();
            Font Named(string name)
            {
                // An exact name, or the family's face cut: "Montserrat Bold" is Bold, and not the
                // italic of it that starts "Montserrat Bold Italic" a few entries further on.
                foreach (var c in candidates)
                    if (string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)) return c.Value;
                foreach (var c in candidates)
                {
                    var key = c.Key ?? "";
                    // A prefix needs a separator after it, so "Montserrat" never takes
                    // "Montserrat-Bold": the rest starts with '-'.
                    if (key.StartsWith(name, StringComparison.OrdinalIgnoreCase) &&
                        key.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        var rest = key.Substring(name.Length);
                        if (rest.Length == 0 || rest[0] == ' ' || rest[0] == '_' || rest[0] == '(') return c.Value;
                    }
                }
                return null;
            }
            try
            {
                foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    var src = asset != null ? asset.sourceFontFile : null;
                    if (src != null && src.dynamic)
                    {
                        // Both names point at the same Font. TMP entries are added before loose
                        // fonts, so they win a tie.
                        candidates.Add(new KeyValuePair<string, Font>(src.name, src));
                        candidates.Add(new KeyValuePair<string, Font>(asset.name, src));
                    }
                }
                foreach (var font in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (font != null && font.dynamic) candidates.Add(new KeyValuePair<string, Font>(font.name, font));
                }
            }
            catch (Exception ex)
            {
                LiveMapMod.Log?.Warning("In-game map: couldn't look through the game's fonts (" + ex.GetType().Name + ")");
            }

            for (int k = 0; k < 4; k++)
            {
                foreach (var name in Names[k])
                {
                    var f = Named(name);
                    if (f == null) continue;
                    _fonts[k] = f;
                    // Slots 2 and 3 get synthetic bold only when the face found isn't already
                    // bold. For example, extrabold falling back to "Montserrat-Regular" is drawn
                    // as Bold.
                    _styles[k] = k < 2 || name.Contains("Bold") || name.Contains("Black")
                        ? FontStyle.Normal : FontStyle.Bold;
                    break;
                }
            }

            if (_fonts[0] == null)
            {
                // The computer's own fonts.
                try
                {
                    var regular = Font.CreateDynamicFontFromOSFont(
                        new[] { "Segoe UI", "Arial", "Liberation Sans", "DejaVu Sans" }, 16);
                    var bold = Font.CreateDynamicFontFromOSFont(
                        new[] { "Segoe UI Bold", "Arial Bold", "Segoe UI", "Arial" }, 16);
                    foreach (var f in new[] { regular, bold })
                    {
                        if (f == null) continue;
                        f.hideFlags = HideFlags.HideAndDontSave;
                        _owned.Add(f);
                    }
                    _fonts[0] = _fonts[1] = regular;
                    // With no bold face, the regular one is emboldened by style instead.
                    _fonts[2] = _fonts[3] = bold ?? regular;
                    _styles[2] = _styles[3] = bold != null ? FontStyle.Normal : FontStyle.Bold;
                }
                catch (Exception) { }
                // Logged even when making the computer fonts threw.
                LiveMapMod.Log?.Info("In-game map: the game's Montserrat font wasn't found; using the computer's own");
            }
            for (int i = 1; i < 4; i++)
                if (_fonts[i] == null) { _fonts[i] = _fonts[i - 1]; _styles[i] = i < 2 ? FontStyle.Normal : FontStyle.Bold; }

            // Where the middle of a capital letter is, as a share of its size.
            for (int k = 0; k < 4; k++)
            {
                var f = _fonts[k];
                if (f == null) continue;
                try
                {
                    // Requested first, since GetCharacterInfo fails for letters not yet in the
                    // texture.
                    f.RequestCharactersInTexture("H", 64, _styles[k]);
                    if (f.GetCharacterInfo('H', out var ci, 64, _styles[k]) && ci.maxY > 0)
                        _middle[k] = Mathf.Clamp(ci.maxY / 64f / 2f, 0.25f, 0.45f);
                }
                catch (Exception) { }
            }

            var names = new List<string>();
            foreach (var f in _fonts) names.Add(f != null ? f.name : "none");
            LiveMapMod.Log?.Info("In-game map fonts: " + string.Join(", ", names));
        }

        /// <summary>The size a <c>Font</c> picture is asked for: the size the lettering is at, in real pixels.</summary>
        public int PixelSize(float size) => Math.Max(1, (int)Math.Round(size * PixelScale));

        /// <summary>How wide some same-sized text would be, in the canvas's scale.</summary>
        public float Measure(string text, float size, int weight, bool display)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int k = Slot(weight);
            var font = _fonts[k];
            // A rough guess with no font: 10 letters at size 12 is 72.
            if (font == null) return text.Length * size * 0.6f;
            int px = PixelSize(size);
            font.RequestCharactersInTexture(text, px, _styles[k]);
            int total = 0;
            foreach (var ch in text)
                if (font.GetCharacterInfo(ch, out var ci, px, _styles[k])) total += ci.advance;
            // Advances are in real pixels; dividing by PixelScale returns canvas units.
            return total / PixelScale;
        }

        /// <summary>Asks for every string to be in the texture it is to be read from.</summary>
        public void Request(List<MapLabel> labels, int start, int count)
        {
            for (int k = start; k < start + count; k++)
            {
                var l = labels[k];
                int slot = Slot(l.Weight);
                var f = _fonts[slot];
                // Letters doesn't request characters itself, so this must run over the same labels
                // first. Letters missing from the texture are skipped there, but their advance
                // still moves the pen.
                if (f != null) f.RequestCharactersInTexture(l.Text, PixelSize(l.Size), _styles[slot]);
            }
        }

        /// <summary>One string's letters, as the map's own renderer's quads,
        /// with its outlines underneath them.</summary>
        /// <remarks>
        /// Each letter is four corners, each carrying a position, a place in the font's texture and a
        /// colour.
        /// </remarks>
        public void Letters(MapLabel l, List<Vector3> positions, List<Vector2> uvs, List<uint> colors)
        {
            int slot = Slot(l.Weight);
            var font = _fonts[slot];
            if (font == null) return;
            var style = _styles[slot];
            int px = PixelSize(l.Size);
            int width = 0;
            foreach (var ch in l.Text)
                if (font.GetCharacterInfo(ch, out var ci, px, style)) width += ci.advance;

            float pen = l.X * PixelScale;
            float baseline = l.Y * PixelScale;
            float start = Mathf.Round(l.Center ? pen - width / 2f : pen);
            // y grows downward, so adding the middle share puts the middle of a capital on l.Y.
            // For example, 18 px with 0.36 moves it down 6.48, rounded to 6.
            float y = Mathf.Round(baseline + px * _middle[slot]);
            if (l.Outline != 0 && l.OutlineWidth > 0)
            {
                float w = l.OutlineWidth * PixelScale;
                // Wider outlines take more copies round the circle so no gaps show: 1.5 px gives
                // 8, 3 gives 12, more gives 16.
                int steps = w <= 1.6f ? 8 : w <= 3.2f ? 12 : 16;
                for (int s = 0; s < steps; s++)
                {
                    float a = s * Mathf.PI * 2f / steps;
                    Glyphs(font, l.Text, px, style, start + Mathf.Cos(a) * w, y + Mathf.Sin(a) * w,
                        l.Outline, positions, uvs, colors);
                }
                // Outline copies are added first and the fill last, so the fill sits on top.
                Glyphs(font, l.Text, px, style, start, y, l.Outline, positions, uvs, colors);
            }
            Glyphs(font, l.Text, px, style, start, y, l.Color, positions, uvs, colors);
        }

        private static void Glyphs(Font font, string text, int px, FontStyle style, float pen, float baseline,
            uint color, List<Vector3> positions, List<Vector2> uvs, List<uint> colors)
        {
            foreach (var ch in text)
            {
                if (!font.GetCharacterInfo(ch, out var ci, px, style)) continue;
                // Blank glyphs such as spaces get no quad but still advance the pen.
                if (ci.maxX > ci.minX && ci.maxY > ci.minY)
                {
                    float x0 = pen + ci.minX, x1 = pen + ci.maxX;
                    float y0 = baseline - ci.maxY, y1 = baseline - ci.minY;
                    positions.Add(new Vector3(x0, y0, 0)); positions.Add(new Vector3(x1, y0, 0));
                    positions.Add(new Vector3(x1, y1, 0)); positions.Add(new Vector3(x0, y1, 0));
                    // UV corners follow the same order as the four positions.
                    uvs.Add(ci.uvTopLeft); uvs.Add(ci.uvTopRight); uvs.Add(ci.uvBottomRight); uvs.Add(ci.uvBottomLeft);
                    colors.Add(color); colors.Add(color); colors.Add(color); colors.Add(color);
                }
                pen += ci.advance;
            }
        }
    }
}

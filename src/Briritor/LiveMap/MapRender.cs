using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Briritor.LiveMap;

/// A draw call within the shared mesh: a range of the index buffer, and what to draw it with.
internal sealed class MapDraw
{
    public int Submesh;             // index sub-mesh position, drawn in order
    public bool NoOverlap;          // strokes: stencil so they don't shade themselves
    public Font Font;               // null for shapes: they use a plain white texture
}

/// <summary>
/// The built geometry, dynamic: bake it once per layout change, then draw it every frame at the
/// camera's transform, so panning and zooming cost nothing. One mesh, one sub-mesh per shape batch
/// and one per font within each text batch. Vertices keep real positions (z is 0); only the
/// transform differs.
/// </summary>
internal sealed class MapBaked
{
    public readonly Mesh Mesh;
    public readonly List<MapDraw> Draws = new List<MapDraw>();
    private readonly List<Vector3> _positions = new List<Vector3>();
    private readonly List<Color> _colors = new List<Color>();
    private readonly List<Vector2> _uvs = new List<Vector2>();
    private readonly List<List<int>> _indices = new List<List<int>>();
    private readonly List<Vector3> _letterPositions = new List<Vector3>();
    private readonly List<Vector2> _letterUvs = new List<Vector2>();
    private readonly List<uint> _letterColors = new List<uint>();
    private readonly Dictionary<Font, List<int>> _byFont = new Dictionary<Font, List<int>>();
    private readonly List<Font> _fontOrder = new List<Font>();

    public MapBaked()
    {
        Mesh = new Mesh
        {
            name = "Briritor map",
            hideFlags = HideFlags.HideAndDontSave,
        };
        Mesh.MarkDynamic();
    }

    public void Destroy()
    {
        if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
    }

    /// Put the next index list at the next sub-mesh position, reusing last time's.
    private List<int> NewSubmesh()
    {
        // The sub-mesh index is Draws.Count, so this must be called before the matching Draws.Add,
        // keeping _indices[d] aligned with Draws[d]. Lists from earlier bakes are reused so their
        // capacity is kept.
        int s = Draws.Count;
        while (_indices.Count <= s) _indices.Add(new List<int>());
        List<int> list = _indices[s];
        list.Clear();
        return list;
    }

    private Color ColorOf(uint c, bool linear)
    {
        // Packed with red in the lowest byte and alpha in the highest, so 0xFF0000FF is opaque
        // red. Only red, green and blue are made linear; alpha stays as given.
        Color col = new Color((c & 255) / 255f, (c >> 8 & 255) / 255f, (c >> 16 & 255) / 255f,
            (c >> 24 & 255) / 255f);
        if (linear)
        {
            col.r = Mathf.GammaToLinearSpace(col.r);
            col.g = Mathf.GammaToLinearSpace(col.g);
            col.b = Mathf.GammaToLinearSpace(col.b);
        }
        return col;
    }

    /// <summary>
    /// Build the whole mesh from the retained geometry: positions scaled to pixels, the label
    /// quads from the font's metrics, one sub-mesh per draw call (empty groups are just not added).
    /// </summary>
    public void Bake(MapMesh m, MapFonts fonts, bool linear)
    {
        Draws.Clear();
        _positions.Clear();
        _colors.Clear();
        _uvs.Clear();

        float px = fonts.PixelScale;

        // the positions and colours first, so the labels get their vertices appended after
        for (int i = 0; i < m.Vertices; i++)
        {
            _positions.Add(new Vector3(m.X[i] * px, m.Y[i] * px, 0f));
            _colors.Add(ColorOf(m.C[i], linear));
            _uvs.Add(Vector2.zero);
        }

        // the fonts are asked for every label's characters before any letters are laid out
        foreach (MapBatch batch in m.Batches)
        {
            if (batch.Text) fonts.Request(m.Labels, batch.Start, batch.Count);
        }

        foreach (MapBatch batch in m.Batches)
        {
            if (batch.Count == 0) continue;
            if (!batch.Text)
            {
                List<int> plain = NewSubmesh();
                // Shape indices are copied unchanged: they point into the first m.Vertices
                // vertices, which label vertices are only appended after.
                for (int k = batch.Start; k < batch.Start + batch.Count; k++) plain.Add(m.I[k]);
                Draws.Add(new MapDraw { Submesh = Draws.Count, NoOverlap = batch.NoOverlap });
                continue;
            }

            // group the batch's texts by the font they need
            _byFont.Clear();
            _fontOrder.Clear();
            for (int k = batch.Start; k < batch.Start + batch.Count; k++)
            {
                MapLabel label = m.Labels[k];
                Font font = fonts.For(label.Weight);
                // Labels whose weight has no font are left out.
                if (font == null) continue;
                if (!_byFont.TryGetValue(font, out List<int> ids))
                {
                    _byFont[font] = ids = new List<int>();
                    _fontOrder.Add(font);
                }
                ids.Add(k);
            }

            foreach (Font font in _fontOrder)
            {
                _letterPositions.Clear();
                _letterUvs.Clear();
                _letterColors.Clear();
                foreach (int k in _byFont[font]) fonts.Letters(m.Labels[k], _letterPositions, _letterUvs, _letterColors);
                // A font that produced no letters adds no sub-mesh and no draw, keeping the two in
                // step.
                if (_letterPositions.Count == 0) continue;

                List<int> sub = NewSubmesh();
                int start = _positions.Count;
                for (int k = 0; k < _letterPositions.Count; k++)
                {
                    _positions.Add(_letterPositions[k]);
                    _uvs.Add(_letterUvs[k]);
                    _colors.Add(ColorOf(_letterColors[k], linear));
                }
                // Letters come as quads of four vertices; each becomes two triangles (0,1,2) and
                // (0,2,3). Eight letter vertices give twelve indices.
                for (int k = 0; k < _letterPositions.Count; k += 4)
                {
                    sub.Add(start + k);
                    sub.Add(start + k + 1);
                    sub.Add(start + k + 2);
                    sub.Add(start + k);
                    sub.Add(start + k + 2);
                    sub.Add(start + k + 3);
                }
                Draws.Add(new MapDraw { Submesh = Draws.Count, Font = font });
            }
        }

        Mesh.Clear();
        // 16-bit indices can't address past 65535 vertices; above 65000 the mesh switches to
        // 32-bit.
        Mesh.indexFormat = _positions.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        Mesh.SetVertices(_positions);
        Mesh.SetColors(_colors);
        Mesh.SetUVs(0, _uvs);
        Mesh.subMeshCount = Draws.Count;
        for (int d = 0; d < Draws.Count; d++)
        {
            // Bounds aren't calculated here since they are set once after all sub-meshes.
            Mesh.SetIndices(_indices[d], MeshTopology.Triangles, d, false);
        }
        // the mesh is moved and zoomed by its transform only, so a tight bounds could get it
        // culled: make it effectively everywhere
        Mesh.bounds = new Bounds(Vector3.zero, new Vector3(1e6f, 1e6f, 10f));
    }
}

/// <summary>
/// Draws baked maps into a picture, using the game's UI shader (the one its canvases are made
/// of), into a <see cref="RenderTexture"/>.
/// </summary>
internal sealed class MapRenderer
{
    private Material _material;
    private int _stencil;

    /// The colours must be made linear before they're written, so the picture reads the same in a
    /// view that re-reads it through the game's UI canvas (which does that itself).
    public bool LinearColors { get; private set; }

    /// This driver puts the picture's y the other way up: the pixel matrix is flipped.
    public bool FlipY { get; private set; }

    public bool Ready => _material != null;

    public RenderTexture Target => _target;

    /// Why the picture can't be drawn, when it can't (for the player's readout).
    public string Problem { get; private set; }

    public void Destroy()
    {
        if (_target != null)
        {
            _target.Release();
            UnityEngine.Object.Destroy(_target);
        }
        _target = null;
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _material = null;
    }

    private bool _checked;

    /// Get the drawing material for the game's UI shader, and check how the game's rendering comes
    /// out before trusting it. Returns whether there is now a material; the reason when there
    /// isn't is <see cref="Problem"/>.
    public bool Init()
    {
        if (_material != null) return true;
        // The check is made only once: after a failure Init keeps returning false without trying
        // again.
        if (_checked) return false;
        _checked = true;

        // The game's canvases render with this one.
        Shader shader = Shader.Find("UI/Default");
        if (shader == null)
        {
            Problem = "The game's UI shader is missing";
            LiveMapMod.Log?.Warning(
                "In-game map: couldn't find the UI/Default shader, so the map can't be drawn");
            return false;
        }

        _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        // every channel may be written, and the stencil masks read and write all bits
        Set("_ColorMask", 15);
        Set("_StencilReadMask", 255);
        Set("_StencilWriteMask", 255);
        Set("_UIVertexColorAlwaysGammaSpace", 1f);

        Calibrate();
        return true;
    }

    private void Set(string name, float value)
    {
        // Properties the shader lacks are skipped, so setting them is harmless there.
        if (_material.HasProperty(name)) _material.SetFloat(name, value);
    }

    private RenderTexture _target;

    /// The picture's pixels, at this size (remade when the size changes), with a depth + stencil
    /// buffer and 4x anti-aliasing.
    public RenderTexture TargetFor(int width, int height)
    {
        // Never smaller than 16×16.
        width = Math.Max(16, width);
        height = Math.Max(16, height);
        // Also remade when the texture is no longer created, as happens when its contents are
        // lost.
        if (_target != null && _target.width == width && _target.height == height && _target.IsCreated())
        {
            return _target;
        }
        if (_target != null)
        {
            _target.Release();
            UnityEngine.Object.Destroy(_target);
        }
        var descriptor = new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, 24)
        {
            // in a linear colour space the picture is sRGB, so the linear colours written into it
            // are encoded once, as each pixel is written
            sRGB = QualitySettings.activeColorSpace == ColorSpace.Linear,
            msaaSamples = 4,
            useMipMap = false,
            autoGenerateMips = false,
        };
        _target = new RenderTexture(descriptor)
        {
            name = "Briritor map picture",
            hideFlags = HideFlags.HideAndDontSave,
            // the map is scaled by the game's canvases, so it's filtered: nearest becomes blocky
            filterMode = FilterMode.Bilinear,
        };
        _target.Create();
        return _target;
    }

    /// Set this up for drawing into <paramref name="target"/>. Draw calls between this and
    /// <see cref="End"/> go into it.
    public void Begin(RenderTexture target)
    {
        RenderTexture.active = target;
        GL.PushMatrix();
        if (FlipY)
        {
            // Bottom 0, top height: y grows upward. The other branch puts y 0 at the top.
            GL.LoadPixelMatrix(0f, target.width, 0f, target.height);
        }
        else
        {
            GL.LoadPixelMatrix(0f, target.width, target.height, 0f);
        }
        // Transparent black, so undrawn areas stay see-through.
        GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
        // The clear reset the stencil to 0, so numbering starts again.
        _stencil = 0;
    }

    /// <summary>
    /// Draw a baked mesh into what <see cref="Begin"/> set up, at this transform. The material's
    /// texture is set per draw (white for shapes, the font's atlas for letters).
    /// </summary>
    public void Draw(MapBaked baked, Matrix4x4 matrix)
    {
        if (_material == null || baked.Draws.Count == 0) return;
        foreach (MapDraw draw in baked.Draws)
        {
            if (draw.Font != null)
            {
                Texture atlas = draw.Font.material == null ? null : draw.Font.material.mainTexture;
                // A font with no material or texture is skipped rather than drawn with the last
                // atlas.
                if (atlas == null) continue;
                _material.mainTexture = atlas;
                // the atlas gives only the letters' coverage: their colour is the vertices'
                _material.SetVector("_TextureSampleAdd", new Vector4(1f, 1f, 1f, 0f));
                // Letters are never stencilled.
                Stencil(false);
            }
            else
            {
                _material.mainTexture = Texture2D.whiteTexture;
                _material.SetVector("_TextureSampleAdd", Vector4.zero);
                Stencil(draw.NoOverlap);
            }

            // SetPass applies the texture and stencil just set; when it fails, this draw is
            // skipped.
            if (_material.SetPass(0))
            {
                Graphics.DrawMeshNow(baked.Mesh, matrix, draw.Submesh);
            }
        }
    }

    /// With <paramref name="noOverlap"/>: this draw must not overlap itself (a stroke's pieces,
    /// which would otherwise stack into dark bands). Each one gets its own stencil value, passes
    /// only where the stencil isn't that value yet, and writes it; once the values run out the
    /// stencil is cleared and they start again. Without it: no stencil at all.
    private void Stencil(bool noOverlap)
    {
        // Also when calibration found the stencil didn't hold: the stroke is then drawn without
        // it, and may darken where it overlaps itself.
        if (!noOverlap || !_haveStencil)
        {
            Set("_Stencil", 0);
            Set("_StencilComp", (float)CompareFunction.Always);
            Set("_StencilOp", (float)StencilOp.Keep);
            return;
        }
        // Stencil values run 1 to 255; 0 is what the cleared buffer holds, so it is never handed
        // out. A fresh value lets a stroke pass over earlier strokes while its own later pieces
        // fail NotEqual. The 256th stroke clears the stencil and takes 1 again.
        int next = _stencil + 1;
        if (next > 255)
        {
            // Clears depth and stencil only; the colour drawn so far is kept.
            GL.Clear(true, false, Color.clear);
            next = 1;
        }
        _stencil = next;

        Set("_Stencil", next);
        Set("_StencilComp", (float)CompareFunction.NotEqual);
        Set("_StencilOp", (float)StencilOp.Replace);
    }

    public void End()
    {
        GL.PopMatrix();
        RenderTexture.active = null;
    }

    private bool _haveStencil = true;

    /// <summary>
    /// Draw test shapes into a small picture and see what comes back, to learn which way up it
    /// comes out, how to make its colours, and whether see-through strokes can be kept from
    /// overlapping (these vary between drivers). Everything made here is destroyed at the end.
    /// </summary>
    private void Calibrate()
    {
        bool activeLinear = QualitySettings.activeColorSpace == ColorSpace.Linear;
        RenderTexture test = null;
        Texture2D image = null;
        var shapes = new Mesh { hideFlags = HideFlags.HideAndDontSave };
        // Restored in finally, along with destroying everything made here, even when a step
        // throws.
        RenderTexture previous = RenderTexture.active;
        try
        {
            // made like the real picture (sRGB in a linear colour space, depth + stencil), but
            // without anti-aliasing, so the pixels read back are exact
            test = new RenderTexture(new RenderTextureDescriptor(16, 16, RenderTextureFormat.ARGB32, 24)
            {
                sRGB = activeLinear,
                msaaSamples = 1,
            });
            test.Create();

            // an opaque grey over the bottom half, then two half-transparent white quads that
            // overlap each other near the top
            var grey = new Color(0.5019608f, 0.5019608f, 0.5019608f, 1f);
            var half = new Color(1f, 1f, 1f, 0.5f);
            shapes.SetVertices(new List<Vector3>
            {
                new Vector3(0, 0, 0f), new Vector3(16, 0, 0f), new Vector3(16, 8, 0f), new Vector3(0, 8, 0f),
                new Vector3(8, 10, 0f), new Vector3(14, 10, 0f), new Vector3(14, 16, 0f), new Vector3(8, 16, 0f),
                new Vector3(11, 10, 0f), new Vector3(16, 10, 0f), new Vector3(16, 16, 0f), new Vector3(11, 16, 0f),
            });
            shapes.SetColors(new List<Color>
                { grey, grey, grey, grey, half, half, half, half, half, half, half, half });
            shapes.SetUVs(0, new List<Vector2>(new Vector2[12]));
            // the grey as a plain shape, the two white quads as one stencilled stroke
            shapes.subMeshCount = 2;
            shapes.SetIndices(new[] { 0, 1, 2, 0, 2, 3 }, MeshTopology.Triangles, 0);
            shapes.SetIndices(new[] { 4, 5, 6, 4, 6, 7, 8, 9, 10, 8, 10, 11 }, MeshTopology.Triangles, 1);

            Begin(test);
            _material.mainTexture = Texture2D.whiteTexture;
            _material.SetVector("_TextureSampleAdd", Vector4.zero);
            Stencil(false);
            if (_material.SetPass(0)) Graphics.DrawMeshNow(shapes, Matrix4x4.identity, 0);
            Stencil(true);
            if (_material.SetPass(0)) Graphics.DrawMeshNow(shapes, Matrix4x4.identity, 1);
            image = new Texture2D(16, 16, TextureFormat.RGBA32, false, !activeLinear);
            image.ReadPixels(new Rect(0, 0, 16, 16), 0, 0, false);
            image.Apply(false);
            End();

            // which way up: whether the grey came out in the upper or the lower half, by alpha
            Color low = image.GetPixel(4, 12);
            Color high = image.GetPixel(4, 4);
            // Begin used the unflipped matrix here, since FlipY is still false; grey found in row
            // 4 rather than row 12 of the read image means this driver comes out flipped.
            FlipY = low.a < 0.5f && high.a > 0.5f;
            Color written = FlipY ? high : low;

            // The grey is written as 128/255. Reading it back above 160 means the target
            // sRGB-encoded the value as linear (128 comes back near 188), so colours must be made
            // linear first to land as given; this is only acted on in a linear colour space.
            float gray = written.r * 255f;
            LinearColors = activeLinear && gray > 160f;

            // the stencil: where the two white quads overlap, the alpha must be what one of them
            // alone left
            Color once = image.GetPixel(9, FlipY ? 13 : 2);
            Color twice = image.GetPixel(12, FlipY ? 13 : 2);
            _haveStencil = Math.Abs(twice.a - once.a) < 0.1f;

            LiveMapMod.Log?.Info(
                $"In-game map drawing: {(activeLinear ? "linear" : "gamma")} color space, " +
                $"test gray {gray:0} -> {(LinearColors ? "making colors linear" : "colors as written")}, " +
                $"{(FlipY ? "flipped" : "upright")}, " +
                $"see-through strokes {(_haveStencil ? "clean" : $"overlap ({once.a:0.00}/{twice.a:0.00})")}");
        }
        catch (Exception e)
        {
            // On failure, colours are made linear exactly when the project is linear, the picture
            // is taken as upright and the stencil as working.
            LinearColors = activeLinear;
            LiveMapMod.Log?.Warning(
                $"In-game map: couldn't check how the game draws ({e.GetType().Name}: {e.Message}); guessing");
        }
        finally
        {
            RenderTexture.active = previous;
            if (test != null)
            {
                test.Release();
                UnityEngine.Object.Destroy(test);
            }
            if (image != null) UnityEngine.Object.Destroy(image);
            UnityEngine.Object.Destroy(shapes);
        }
    }
}

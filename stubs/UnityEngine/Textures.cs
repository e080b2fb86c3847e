// Stand-in for Unity's textures: Texture, Texture2D and RenderTexture. Nothing reaches a GPU. A
// Texture2D keeps the pixels the code gives it (RGBA, 8 bits a channel, row 0 at the bottom) so
// they can be read back; a RenderTexture keeps only its size, since nothing is drawn into it.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public class Texture : Object
    {
        internal int w, h;

        public virtual int width => w;
        public virtual int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        // Row-major from the bottom row, as Unity's pixel arrays are; made on first write.
        internal Color32[] pixels;
        internal readonly TextureFormat format;
        internal readonly bool mipChain;
        // How many times Apply was called: the point at which the pixels would reach the GPU.
        internal int applied;

        private static Texture2D s_white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive: " + width + "x" + height);
            w = width;
            h = height;
            format = textureFormat;
            this.mipChain = mipChain;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain) { }

        // A small opaque white texture that Unity keeps for everyone.
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white is null || s_white.destroyed)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var white = new Color32[16];
                    for (int i = 0; i < white.Length; i++) white[i] = new Color32(255, 255, 255, 255);
                    s_white.pixels = white;
                }
                return s_white;
            }
        }

        private Color32[] Pixels => pixels ??= new Color32[w * h];

        public void SetPixels(Color[] colors)
        {
            if (colors is null || colors.Length != w * h) throw new ArgumentException("SetPixels: the array must hold width*height colours");
            var px = Pixels;
            for (int i = 0; i < px.Length; i++) px[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors is null || colors.Length != w * h) throw new ArgumentException("SetPixels32: the array must hold width*height colours");
            Array.Copy(colors, Pixels, colors.Length);
        }

        // Raw RGBA32 bytes, four a pixel from the bottom row up.
        public void LoadRawTextureData(byte[] data)
        {
            if (data is null || data.Length < w * h * 4) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            var px = Pixels;
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        public Color GetPixel(int x, int y)
        {
            if (pixels is null) return Color.clear;
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Math.Clamp(x, 0, w - 1);
                y = Math.Clamp(y, 0, h - 1);
            }
            else
            {
                x = ((x % w) + w) % w;
                y = ((y % h) + h) % h;
            }
            return pixels[y * w + x];
        }

        // Reads from the active render target. Nothing is ever drawn into one here, so the pixels
        // read are transparent black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var px = Pixels;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx >= 0 && tx < w && ty >= 0 && ty < h) px[ty * w + tx] = new Color32(0, 0, 0, 0);
                }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { applied++; }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            sRGB = false;
            msaaSamples = 1;
            useMipMap = false;
            autoGenerateMips = true;
        }

        internal int width { get; set; }
        internal int height { get; set; }
        internal RenderTextureFormat colorFormat { get; set; }
        internal int depthBufferBits { get; set; }
        public bool sRGB { get; set; }
        public int msaaSamples { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
    }

    public class RenderTexture : Texture
    {
        private bool _created;
        internal readonly RenderTextureDescriptor desc;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            if (desc.width <= 0 || desc.height <= 0) throw new ArgumentException("RenderTexture dimensions must be positive");
            this.desc = desc;
            w = desc.width;
            h = desc.height;
        }

        // The target draw calls go to; null is the screen.
        public static RenderTexture active { get; set; }

        public bool Create() { _created = !destroyed; return _created; }
        public bool IsCreated() => _created && !destroyed;
        public void Release() { _created = false; }

        internal override void DestroyNow()
        {
            _created = false;
            if (ReferenceEquals(active, this)) active = null;
            base.DestroyNow();
        }
    }
}

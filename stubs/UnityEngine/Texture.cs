// Stand-in for the Unity engine: Texture2D with real RGBA pixels (row 0 is the bottom), PNG through StbImageSharp/StbImageWriteSharp, Sprite.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public partial class Texture2D : Texture
    {
        private int m_width, m_height;
        // Row-major from the bottom row up.
        internal Color32[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }
        public override int width => m_width;
        public override int height => m_height;

        private void Resize(int width, int height)
        {
            m_width = Math.Max(0, width);
            m_height = Math.Max(0, height);
            m_pixels = new Color32[m_width * m_height];
        }
        public bool Reinitialize(int width, int height) { Resize(width, height); return true; }

        public Color GetPixel(int x, int y) => m_pixels[Math.Clamp(y, 0, m_height - 1) * m_width + Math.Clamp(x, 0, m_width - 1)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color;
        }
        public Color[] GetPixels() => GetPixels(0, 0, m_width, m_height);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_width || y + blockHeight > m_height)
                throw new ArgumentException("Texture rectangle is out of bounds");
            var result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    result[row * blockWidth + col] = m_pixels[(y + row) * m_width + x + col];
            return result;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors.Length < blockWidth * blockHeight || x < 0 || y < 0 || x + blockWidth > m_width || y + blockHeight > m_height)
                throw new ArgumentException("Texture rectangle or array size is wrong");
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    m_pixels[(y + row) * m_width + x + col] = colors[row * blockWidth + col];
        }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < m_pixels.Length) throw new ArgumentException("Array size is wrong");
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Image files store the top row first; the texture the bottom one.
        internal void LoadRgba(byte[] rgba, int w, int h)
        {
            Resize(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    m_pixels[y * w + x] = new Color32(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]);
                }
        }
        internal byte[] ToRgba()
        {
            var rgba = new byte[m_width * m_height * 4];
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    Color32 p = m_pixels[y * m_width + x];
                    int i = ((m_height - 1 - y) * m_width + x) * 4;
                    rgba[i] = p.r; rgba[i + 1] = p.g; rgba[i + 2] = p.b; rgba[i + 3] = p.a;
                }
            return rgba;
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.LoadRgba(image.Data, image.Width, image.Height);
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(tex.ToRgba(), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public partial class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        // pivot is given normalised (0..1) and kept in pixels, like the engine.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "",
        };
    }
}

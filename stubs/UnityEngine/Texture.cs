// Stand-in for the Unity engine: Texture2D with real RGBA pixels (row 0 is the bottom), PNG through StbImageSharp/StbImageWriteSharp, Sprite.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public partial class Texture : Object { }

    public partial class Texture2D : Texture
    {
        private int m_width, m_height;
        // Row-major from the bottom row up.
        internal Color32[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored, and pixels are always kept as Color32
        /// with no mip levels, whereas Unity allocates what is asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        public int width => m_width;
        public int height => m_height;

        private void Resize(int width, int height)
        {
            m_width = Math.Max(0, width);
            m_height = Math.Max(0, height);
            m_pixels = new Color32[m_width * m_height];
        }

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
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < m_pixels.Length) throw new ArgumentException("Texture rectangle or array size is wrong");
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = colors[i];
        }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < m_pixels.Length) throw new ArgumentException("Array size is wrong");
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }
        /// <summary>
        /// Empty because the pixel array is the texture itself, while Unity needs Apply to upload
        /// pixel changes to the GPU.
        /// </summary>
        public void Apply() { }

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
        public static bool LoadImage(this Texture2D tex, byte[] data)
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

        /// <summary>
        /// The rect and pivot are ignored, unlike Unity, which keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture ? texture.name : "" };
    }
}

// Stand-in for Unity's textures and sprites: a Texture2D holds real pixels in memory (row by row,
// bottom row first) and a Sprite is a rectangle of one.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public int width { get; }

        public int height { get; }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_pixels.Length)
                throw new ArgumentException("Array size must be width * height.");
            m_pixels = (Color32[])colors.Clone();
        }

        /// <summary>Uploading to the graphics card is nothing here; the pixels are already in place.</summary>
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        private Sprite(Texture2D texture, Rect rect, Vector2 pivot)
        {
            this.texture = texture;
            this.rect = rect;
            this.pivot = pivot;
        }

        public Texture2D texture { get; }

        public Rect rect { get; }

        /// <summary>In pixels from the rectangle's bottom-left corner.</summary>
        public Vector2 pivot { get; }

        /// <summary>The pivot is given as a fraction of the rectangle.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite(texture, rect, Vector2.Scale(pivot, rect.size));
    }
}

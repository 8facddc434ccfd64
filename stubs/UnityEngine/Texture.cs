// Stand-in for Unity's Texture and Texture2D: a size, sampling settings and a pixel array; nothing is uploaded.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        ARGB32 = 5,
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        private int pixelWidth;
        private int pixelHeight;

        public int width { get { return pixelWidth; } }
        public int height { get { return pixelHeight; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public float mipMapBias { get; set; }

        internal void Allocate(int w, int h)
        {
            pixelWidth = Math.Max(0, w);
            pixelHeight = Math.Max(0, h);
            pixels = new Color32[pixelWidth * pixelHeight];
        }

        internal void CopyScaledFrom(Texture source)
        {
            if (source == null || source.width <= 0 || source.height <= 0 || width <= 0 || height <= 0)
            {
                return;
            }
            for (int y = 0; y < height; y++)
            {
                int sy = y * source.height / height;
                for (int x = 0; x < width; x++)
                {
                    int sx = x * source.width / width;
                    pixels[y * width + x] = source.pixels[sy * source.width + sx];
                }
            }
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private bool readable = true;

        public TextureFormat format { get; private set; }

        /// <summary>
        /// mipChain is ignored and no mip levels are kept; in Unity, true allocates a full mipmap
        /// chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    white.name = "UnityWhite";
                    for (int i = 0; i < white.pixels.Length; i++)
                    {
                        white.pixels[i] = new Color32(255, 255, 255, 255);
                    }
                    white.readable = false;
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length)
            {
                throw new ArgumentException("Array size must match the texture's pixel count.");
            }
            Array.Copy(colors, pixels, pixels.Length);
        }

        /// <summary>
        /// With no active RenderTexture this stub copies nothing; Unity then reads from the screen.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture active = RenderTexture.active;
            if (active == null)
            {
                return;
            }
            int x0 = (int)source.x;
            int y0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = x0 + x;
                    int sy = y0 + y;
                    int dx = destX + x;
                    int dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= active.width || sy >= active.height || dx < 0 || dy < 0 || dx >= width || dy >= height)
                    {
                        continue;
                    }
                    pixels[dy * width + dx] = active.pixels[sy * active.width + sx];
                }
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable)
            {
                readable = false;
            }
        }

        internal void CheckReadable()
        {
            if (!readable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            }
        }

        internal void Replace(int w, int h, Color32[] data)
        {
            readable = true;
            Allocate(w, h);
            Array.Copy(data, pixels, pixels.Length);
        }
    }
}

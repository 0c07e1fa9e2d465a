// Stand-in for UnityEngine's Texture, Texture2D and Sprite (host engine, not rebuilt): Texture2D keeps
// real pixels (Color), Apply counts uploads and may drop readability; Sprite.Create keeps its texture
// and rectangle.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        R8 = 63,
        RGBAFloat = 20,
        RGBAHalf = 17
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white, black;
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width;
            base.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            isLinear = linear;
            pixels = new Color[Math.Max(0, width * height)];
            name = "";
        }

        internal override void AfterClone() => pixels = (Color[])pixels.Clone();

        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isLinear { get; }
        public bool isReadable { get; private set; } = true;
        public int applyCount { get; private set; }

        public static Texture2D whiteTexture => white != null ? white : white = Filled("UnityWhite", Color.white);
        public static Texture2D blackTexture => black != null ? black : black = Filled("UnityBlack", new Color(0, 0, 0, 0));

        private static Texture2D Filled(string name, Color colour)
        {
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < texture.pixels.Length; i++) texture.pixels[i] = colour;
            return texture;
        }

        private void Readable()
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable.");
        }

        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            Readable();
            if (width == 0 || height == 0) return default;
            x = wrapMode == TextureWrapMode.Repeat ? ((x % width) + width) % width : Mathf.Clamp(x, 0, width - 1);
            y = wrapMode == TextureWrapMode.Repeat ? ((y % height) + height) % height : Mathf.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color[] GetPixels()
        {
            Readable();
            return (Color[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public Color32[] GetPixels32()
        {
            Readable();
            Color32[] result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            applyCount++;
            if (makeNoLongerReadable) isReadable = false;
        }

        // The host's part reads pixels of an applied, unreadable texture through this (the GPU copy).
        public Color PixelOnGpu(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }
}

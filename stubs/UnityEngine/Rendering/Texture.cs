// Stand-in for UnityEngine's Texture, Texture2D and Sprite (host engine, not rebuilt): Texture2D keeps
// real pixels (Color), Apply counts uploads and may drop readability; Sprite.Create keeps its texture
// and rectangle.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// textureFormat, mipChain and linear are not kept here: every texture stores plain Color
        /// pixels with no mip levels. Unity allocates in the requested format, with mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width;
            base.height = height;
            pixels = new Color[Math.Max(0, width * height)];
            name = "";
        }

        internal override void AfterClone() => pixels = (Color[])pixels.Clone();

        public bool isReadable { get; private set; } = true;
        public int applyCount { get; private set; }

        public static Texture2D whiteTexture => white != null ? white : white = Filled("UnityWhite", Color.white);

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

        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>
        /// This stub's Apply only counts the call and may drop readability. Unity's Apply uploads
        /// the pixel changes to the GPU and rebuilds mipmaps when asked.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            applyCount++;
            if (makeNoLongerReadable) isReadable = false;
        }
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

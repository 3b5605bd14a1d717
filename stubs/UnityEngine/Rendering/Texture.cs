// Stand-in for UnityEngine.Texture / Texture2D / RenderTexture (Unity rendering): pixels kept in memory, no GPU.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R8 = 63, RGBAFloat = 20, RGBAHalf = 17, DXT1 = 10, DXT5 = 12 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        [field: SerializeField] public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        [field: SerializeField] public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        [field: SerializeField] public int anisoLevel { get; set; } = 1;
        [field: SerializeField] public float mipMapBias { get; set; }
    }

    public partial class Texture2D : Texture
    {
        [SerializeField] private int _width;
        [SerializeField] private int _height;
        [SerializeField] private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height);
        }

        [field: SerializeField] public TextureFormat format { get; private set; }
        public override int width { get => _width; set => throw new NotSupportedException("Texture2D width is read-only."); }
        public override int height { get => _height; set => throw new NotSupportedException("Texture2D height is read-only."); }

        // The encoded file last given to LoadImage (EncodeToPNG re-encodes the pixels).
        internal byte[] LoadedBytes { get; set; }

        internal void Resize(int width, int height)
        {
            _width = Math.Max(0, width);
            _height = Math.Max(0, height);
            _pixels = new Color[_width * _height];
            LoadedBytes = null;
        }

        public Color GetPixel(int x, int y)
        {
            if (_width == 0 || _height == 0)
            {
                return default(Color);
            }
            // Out-of-range coordinates are always clamped here, while Unity clamps or repeats them
            // by wrapMode: with the default Repeat, x = width reads column 0 in Unity but the last
            // column here.
            x = Math.Clamp(x, 0, _width - 1);
            y = Math.Clamp(y, 0, _height - 1);
            return _pixels[y * _width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            LoadedBytes = null;
            if (x >= 0 && y >= 0 && x < _width && y < _height)
            {
                _pixels[y * _width + x] = color;
            }
        }

        public Color[] GetPixels() => (Color[])_pixels.Clone();

        /// <summary>
        /// Unity uploads the changed pixels to the GPU here; this stub keeps pixels only in memory,
        /// so there is nothing to do.
        /// </summary>
        public void Apply()
        {
        }

        // Copies from RenderTexture.active (the texture that was blitted into it) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            Texture2D from = active != null ? active.Content : null;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    Color c = default(Color);
                    if (from != null && from.width > 0 && from.height > 0 && active.width > 0 && active.height > 0)
                    {
                        // Unity copies the GPU pixels of the active target; here each pixel is
                        // read, nearest-neighbour, from the Texture2D last blitted in, scaled by
                        // its size over the target's: a 64-wide texture on a 32-wide target gives
                        // source x 20 for target x 10.
                        int sx = ((int)source.x + x) * from.width / active.width;
                        int sy = ((int)source.y + y) * from.height / active.height;
                        c = from.GetPixel(sx, sy);
                    }
                    SetPixel(destX + x, destY + y, c);
                }
            }
        }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        [field: SerializeField] public int depth { get; set; }
        public static RenderTexture active { get; set; }

        // What was last blitted into this render texture (Graphics.Blit), read back by Texture2D.ReadPixels.
        internal Texture2D Content { get; set; }

        public void Release() => Content = null;

        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            temp?.Release();
        }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest != null)
            {
                // Unity renders the source into dest; this stub only records it, and a source that
                // is not a Texture2D leaves no content.
                dest.Content = source as Texture2D;
            }
        }
    }
}

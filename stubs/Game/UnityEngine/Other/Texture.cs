// Stand-in for UnityEngine's textures and sprites: a Texture2D holds its pixels; nothing is uploaded.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;

        public Texture2D(int width, int height) { Resize(width, height); }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        public static Texture2D whiteTexture => white ? white : white = new Texture2D(4, 4) { name = "UnityWhite" };

        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture };
    }

    public static partial class ImageConversion
    {
        // Nothing is decoded: a PNG only gives the texture its size (from the IHDR chunk); its pixels stay clear.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // JPG data gives false here, while Unity's LoadImage also decodes JPG.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
    }
}

// Stand-in for Unity's textures, render textures, Graphics, GL, Sprite and the math structs they
// use (UnityEngine.CoreModule): there is no Unity engine or GPU here. A texture holds RGBA32 pixels,
// bottom row first as in Unity; a texture loaded non-readable keeps its pixels for drawing and
// blits, but refuses GetPixel, as Unity does.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Vector4 zero
        {
            get { return new Vector4(); }
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum TextureFormat
    {
        ARGB32 = 5,
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public class Texture : Object
    {
        internal int pixelWidth;
        internal int pixelHeight;
        /// <summary>RGBA, 4 bytes a pixel, bottom row first.</summary>
        internal byte[] pixels = new byte[0];

        public int width
        {
            get { return pixelWidth; }
        }

        public int height
        {
            get { return pixelHeight; }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal void Resize(int newWidth, int newHeight)
        {
            pixelWidth = newWidth;
            pixelHeight = newHeight;
            pixels = new byte[newWidth * newHeight * 4];
        }
    }

    public class Texture2D : Texture
    {
        internal bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; internal set; }

        internal void CheckReadable()
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            // Coordinates out of range are always clamped here, whereas Unity clamps or repeats
            // them according to the texture's wrap mode, which is Repeat for a new Texture2D.
            x = Math.Clamp(x, 0, Math.Max(width - 1, 0));
            y = Math.Clamp(y, 0, Math.Max(height - 1, 0));
            int i = (y * width + x) * 4;
            return new Color(pixels[i] / 255f, pixels[i + 1] / 255f, pixels[i + 2] / 255f, pixels[i + 3] / 255f);
        }

        /// <summary>Copies the region of the active RenderTexture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            if (from == null) throw new UnityException("ReadPixels was called with no active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
            {
                int sy = (int)source.y + y, dy = destY + y;
                if (sy < 0 || sy >= from.height || dy < 0 || dy >= height) continue;
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, dx = destX + x;
                    if (sx < 0 || sx >= from.width || dx < 0 || dx >= width) continue;
                    Buffer.BlockCopy(from.pixels, (sy * from.width + sx) * 4, pixels, (dy * width + dx) * 4, 4);
                }
            }
        }

        /// <summary>Uploads the CPU copy; the stand-in draws from the same pixels.</summary>
        public void Apply()
        {
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; private set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Each call makes a new texture and ignores depthBuffer and readWrite, whereas Unity
            // may hand back a pooled texture that was released earlier.
            RenderTexture rt = new RenderTexture { format = format, name = "RenderTexture" };
            rt.Resize(width, height);
            return rt;
        }

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            return GetTemporary(desc.width, desc.height, 0, desc.colorFormat, desc.sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // The texture is destroyed at once, so it compares equal to null afterwards, whereas
            // Unity keeps it in the pool for later GetTemporary calls.
            DestroyImmediate(temp);
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int volumeDepth { get; set; }
        public int msaaSamples { get; set; }
        public bool useMipMap { get; set; }
        public Rendering.TextureDimension dimension { get; set; }
        public bool sRGB { get; set; }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into dest, scaled with point sampling.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest throws here, whereas Unity draws to the screen; the source's filterMode
            // is never consulted.
            if (source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width;
                    Buffer.BlockCopy(source.pixels, (sy * source.width + sx) * 4, dest.pixels, (y * dest.width + x) * 4, 4);
                }
            }
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public sealed class Sprite : Object
    {
        private Vector2 normalizedPivot;

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>In pixels from the rect's corner; Create takes it as a fraction of the rect.</summary>
        public Vector2 pivot
        {
            get { return new Vector2(normalizedPivot.x * rect.width, normalizedPivot.y * rect.height); }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width + 0.001f || rect.y + rect.height > texture.height + 0.001f)
            {
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture.");
            }
            // extrude, meshType and border are not kept, whereas Unity uses them to build the
            // sprite's mesh and its border.
            return new Sprite { texture = texture, rect = rect, normalizedPivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Tex2D = 2
    }
}

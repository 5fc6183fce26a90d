// Stand-in for Unity's ImageConversion (UnityEngine.ImageConversionModule): there is no Unity
// engine here. PNG decoding is handed to StbImageSharp and encoding to StbImageWriteSharp; the
// IL2CPP build takes and returns interop byte arrays, as the interop assembly does.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
#if IL2CPP
using Bytes = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>;
#else
using Bytes = System.Byte[];
#endif

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>PNG of the pixels; the texture must be readable.</summary>
        public static Bytes EncodeToPNG(this Texture2D tex)
        {
            tex.CheckReadable();
            byte[] topDown = Flip(tex.pixels, tex.width, tex.height);
            using (MemoryStream png = new MemoryStream())
            {
                new ImageWriter().WritePng(topDown, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
                return png.ToArray();
            }
        }

        public static bool LoadImage(this Texture2D tex, Bytes data)
        {
            return LoadImage(tex, data, false);
        }

        /// <summary>Resizes the texture to the image; markNonReadable drops script access to the pixels.</summary>
        public static bool LoadImage(this Texture2D tex, Bytes data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory((byte[])data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Resize(image.Width, image.Height);
            tex.pixels = Flip(image.Data, image.Width, image.Height);
            tex.format = TextureFormat.RGBA32;
            tex.readable = !markNonReadable;
            return true;
        }

        /// <summary>Reverses the row order: PNG rows run top down, Unity's bottom up.</summary>
        private static byte[] Flip(byte[] pixels, int width, int height)
        {
            byte[] flipped = new byte[pixels.Length];
            int row = width * 4;
            for (int y = 0; y < height; y++) Buffer.BlockCopy(pixels, y * row, flipped, (height - 1 - y) * row, row);
            return flipped;
        }
    }
}

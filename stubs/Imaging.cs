// Stands in for the Windows Phone platform's pictures (System.Windows.Media.Imaging,
// Microsoft.Phone.PictureDecoder, the XNA media library) and for the WriteableBitmapEx library's
// Resize and Clone, so that the app runs here. JPEG and PNG work is handed to StbImageSharp and
// StbImageWriteSharp.
using System.IO;
using System.Windows.Media.Imaging;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>Pixels holds one premultiplied ARGB int per pixel, row by row, as on the phone.</summary>
    public class WriteableBitmap
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int[] Pixels { get; private set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        public void Invalidate() { }

        /// <summary>Decodes a JPEG or PNG into this bitmap, which takes the picture's size.</summary>
        public void SetSource(Stream streamSource)
        {
            var image = StbImageSharp.ImageResult.FromStream(streamSource, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            PixelWidth = image.Width;
            PixelHeight = image.Height;
            Pixels = new int[image.Width * image.Height];
            byte[] rgba = image.Data;
            for (int i = 0; i < Pixels.Length; i++) {
                int a = rgba[i * 4 + 3];
                Pixels[i] = a << 24 | rgba[i * 4] * a / 255 << 16 | rgba[i * 4 + 1] * a / 255 << 8 | rgba[i * 4 + 2] * a / 255;
            }
        }
    }

    public static class Extensions
    {
        /// <summary>Writes the bitmap's colour channels as a JPEG of the given size and quality.</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            int[] pixels = bitmap.Resize(targetWidth, targetHeight, WriteableBitmapExtensions.Interpolation.NearestNeighbor).Pixels;
            byte[] rgb = new byte[pixels.Length * 3];
            for (int i = 0; i < pixels.Length; i++) {
                rgb[i * 3] = (byte)(pixels[i] >> 16);
                rgb[i * 3 + 1] = (byte)(pixels[i] >> 8);
                rgb[i * 3 + 2] = (byte)pixels[i];
            }
            new StbImageWriteSharp.ImageWriter().WriteJpg(rgb, targetWidth, targetHeight, StbImageWriteSharp.ColorComponents.RedGreenBlue, targetStream, quality);
        }
    }

    public static class WriteableBitmapExtensions
    {
        public enum Interpolation { NearestNeighbor }

        public static WriteableBitmap Resize(this WriteableBitmap bmp, int width, int height, Interpolation interpolation)
        {
            var resized = new WriteableBitmap(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    resized.Pixels[y * width + x] = bmp.Pixels[y * bmp.PixelHeight / height * bmp.PixelWidth + x * bmp.PixelWidth / width];
            return resized;
        }

        public static WriteableBitmap Clone(this WriteableBitmap bmp)
        {
            var copy = new WriteableBitmap(bmp.PixelWidth, bmp.PixelHeight);
            bmp.Pixels.CopyTo(copy.Pixels, 0);
            return copy;
        }
    }
}

namespace Microsoft.Phone
{
    public static class PictureDecoder
    {
        public static WriteableBitmap DecodeJpeg(Stream source)
        {
            var bitmap = new WriteableBitmap(0, 0);
            bitmap.SetSource(source);
            return bitmap;
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>The phone's picture library: saved pictures land in SavedPictures/ under the current folder.</summary>
    public class MediaLibrary
    {
        public void SavePicture(string name, Stream source)
        {
            Directory.CreateDirectory("SavedPictures");
            using (var file = File.Create(Path.Combine("SavedPictures", name)))
                source.CopyTo(file);
        }
    }
}

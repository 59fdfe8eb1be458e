using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ASTROMIRA_WPF
{
    /// <summary>
    /// Fast pixel writing for the previews: LockBits copies the bitmap's bits into a buffer,
    /// SetPixel writes into that buffer, and UnlockBits copies it back into the bitmap.
    /// </summary>
    class LockBitmap
    {
        Bitmap source;
        BitmapData bitmapData;
        byte[] pixels;
        int bytesPerPixel;

        public LockBitmap(Bitmap source)
        {
            this.source = source;
        }

        public void LockBits()
        {
            Rectangle rect = new Rectangle(0, 0, source.Width, source.Height);
            bitmapData = source.LockBits(rect, ImageLockMode.ReadWrite, source.PixelFormat);
            bytesPerPixel = Image.GetPixelFormatSize(source.PixelFormat) / 8;

            pixels = new byte[bitmapData.Stride * source.Height];
            Marshal.Copy(bitmapData.Scan0, pixels, 0, pixels.Length);
        }

        public void UnlockBits()
        {
            Marshal.Copy(pixels, 0, bitmapData.Scan0, pixels.Length);
            source.UnlockBits(bitmapData);
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Pixels are stored blue, green, red, then alpha for 32-bit formats.
            int i = y * bitmapData.Stride + x * bytesPerPixel;
            pixels[i] = color.B;
            pixels[i + 1] = color.G;
            pixels[i + 2] = color.R;
            if (bytesPerPixel == 4)
            {
                pixels[i + 3] = color.A;
            }
        }
    }
}

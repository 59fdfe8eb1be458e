// Stand-in for FreeImageAPI, the .NET wrapper of the native FreeImage library, which no registry
// serves: loads, maps through a colour curve and saves PNG images with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace FreeImageAPI
{
    public enum FREE_IMAGE_FORMAT
    {
        FIF_PNG = 13
    }

    public enum FREE_IMAGE_LOAD_FLAGS
    {
        DEFAULT = 0
    }

    public enum FREE_IMAGE_SAVE_FLAGS
    {
        DEFAULT = 0
    }

    public enum FREE_IMAGE_COLOR_CHANNEL
    {
        FICC_RGB = 0
    }

    /// <summary>
    /// Handle of a loaded image; null until Load succeeds and after SetNull.
    /// </summary>
    public struct FIBITMAP
    {
        internal Bitmap bitmap;

        public bool IsNull
        {
            get { return bitmap == null; }
        }

        public void SetNull()
        {
            bitmap = null;
        }
    }

    public static class FreeImage
    {
        public static FIBITMAP Load(FREE_IMAGE_FORMAT format, string filename, FREE_IMAGE_LOAD_FLAGS flags)
        {
            FIBITMAP dib = new FIBITMAP();
            try
            {
                // Copied into a 32-bit ARGB bitmap, so the file is not kept open.
                using (Bitmap file = new Bitmap(filename))
                {
                    dib.bitmap = new Bitmap(file);
                }
            }
            catch (Exception)
            {
                dib.SetNull();
            }
            return dib;
        }

        /// <summary>
        /// Fills the 256 entries of lookUpTable: brightness and contrast in percent (-100..100, 0
        /// leaves the table alone), gamma (1 leaves it alone), invert gives 255 - v.
        /// </summary>
        public static void GetAdjustColorsLookupTable(byte[] lookUpTable, double brightness, double contrast, double gamma, bool invert)
        {
            for (int i = 0; i < 256; i++)
            {
                double v = i;
                if (gamma > 0 && gamma != 1)
                {
                    v = 255 * Math.Pow(v / 255, 1 / gamma);
                }
                v += 255 * brightness / 100;
                v = 128 + (v - 128) * (100 + contrast) / 100;
                v = Math.Max(0, Math.Min(255, Math.Round(v)));
                lookUpTable[i] = (byte)(invert ? 255 - v : v);
            }
        }

        public static bool AdjustCurve(FIBITMAP dib, byte[] lookUpTable, FREE_IMAGE_COLOR_CHANNEL channel)
        {
            if (dib.IsNull || lookUpTable == null || lookUpTable.Length < 256)
            {
                return false;
            }
            Bitmap bitmap = dib.bitmap;
            Rectangle rectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(rectangle, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            byte[] pixels = new byte[Math.Abs(data.Stride) * bitmap.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            // Blue, green and red of each pixel go through the table; alpha is kept.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = lookUpTable[pixels[i]];
                pixels[i + 1] = lookUpTable[pixels[i + 1]];
                pixels[i + 2] = lookUpTable[pixels[i + 2]];
            }
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            return true;
        }

        public static bool Save(FREE_IMAGE_FORMAT format, FIBITMAP dib, string filename, FREE_IMAGE_SAVE_FLAGS flags)
        {
            if (dib.IsNull)
            {
                return false;
            }
            dib.bitmap.Save(filename, ImageFormat.Png);
            return true;
        }

        public static void Unload(FIBITMAP dib)
        {
            if (!dib.IsNull)
            {
                dib.bitmap.Dispose();
            }
        }
    }
}

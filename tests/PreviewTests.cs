/*
 * Fills a 7 by 5 frame with rising 16-bit values and draws each value as a grey pixel through
 * LockBitmap. It saves the result as a PNG in the temp folder, reads it back and checks that every
 * pixel kept its grey with full alpha.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ASTROMIRA_WPF;
using Xunit;

namespace AstroMira.Tests
{
    public class PreviewTests
    {
        [Fact]
        public void PngPreviewOfA16BitFrameHoldsTheScaledGreys()
        {
            // A frame indexed [x, y] like ImageArray, turned into a preview the way
            // Create_Bitmap_Mono_From16bits does it.
            int[,] image = new int[7, 5];
            for (int x = 0; x < 7; x++)
            {
                for (int y = 0; y < 5; y++)
                {
                    // Values run from 0 at [0, 0] up to 34 × 1800 = 61200 at [6, 4], staying below
                    // 65535.
                    image[x, y] = (x * 5 + y) * 1800;
                }
            }

            Bitmap myBitmap = new Bitmap(image.GetLength(0), image.GetLength(1));
            LockBitmap lockBitmap = new LockBitmap(myBitmap);
            lockBitmap.LockBits();
            for (int x = 0; x < image.GetLength(0); x++)
            {
                for (int y = 0; y < image.GetLength(1); y++)
                {
                    // Scales 0 to 65535 onto 0 to 255. For example, 61200 gives 255 × 61200 /
                    // 65535 ≈ 238.13, which rounds to 238.
                    byte grey = (byte)Math.Round(255 * image[x, y] / 65535.0, 0);
                    lockBitmap.SetPixel(x, y, Color.FromArgb(grey, grey, grey));
                }
            }
            lockBitmap.UnlockBits();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            myBitmap.Save(path, ImageFormat.Png);

            // The PNG is opened in a using block so that GDI+ releases the file before
            // File.Delete.
            using (Bitmap png = new Bitmap(path))
            {
                for (int x = 0; x < 7; x++)
                {
                    for (int y = 0; y < 5; y++)
                    {
                        int grey = (int)Math.Round(255 * image[x, y] / 65535.0, 0);
                        // Alpha 255 is expected because Color.FromArgb with three components makes
                        // opaque pixels.
                        Assert.Equal(Color.FromArgb(255, grey, grey, grey), png.GetPixel(x, y));
                    }
                }
            }
            File.Delete(path);
        }
    }
}

// Stand-in for the FITS library nom.tam.fits (CSharpFITS), which no registry serves: writes and
// reads a primary HDU of 8-bit or 16-bit integer data held in jagged arrays, as the FITS standard
// lays it out (80-character cards in 2880-byte blocks, big-endian data).
using System;
using System.Collections.Generic;
using System.IO;

namespace nom.tam.fits
{
    public class Fits
    {
        internal const int BlockSize = 2880;

        private readonly List<BasicHDU> hdus = new List<BasicHDU>();

        public Fits()
        {
        }

        public Fits(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                hdus.Add(BasicHDU.Read(stream));
            }
        }

        public static BasicHDU MakeHDU(object data)
        {
            return new BasicHDU(data);
        }

        public void AddHDU(BasicHDU hdu)
        {
            hdus.Add(hdu);
        }

        public BasicHDU GetHDU(int n)
        {
            return hdus[n];
        }

        public void Write(Stream stream)
        {
            foreach (BasicHDU hdu in hdus)
            {
                hdu.Write(stream);
            }
        }

        internal static void ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    throw new EndOfStreamException("The FITS file ends too early");
                }
                read += count;
            }
        }

        internal static void Pad(Stream stream, long written)
        {
            int rest = (int)(written % BlockSize);
            if (rest != 0)
            {
                stream.Write(new byte[BlockSize - rest], 0, BlockSize - rest);
            }
        }
    }
}

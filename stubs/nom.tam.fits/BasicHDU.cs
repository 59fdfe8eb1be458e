// Stand-in for the FITS library nom.tam.fits (CSharpFITS): a header and its data array (the
// kernel), a jagged array of short or byte whose innermost index is NAXIS1.
using System;
using System.Collections.Generic;
using System.IO;

namespace nom.tam.fits
{
    /// <summary>
    /// Builds a primary HDU from a jagged byte or short array, deriving SIMPLE, BITPIX, NAXIS,
    /// NAXISn and EXTEND cards from how the arrays nest, and writes or reads the header followed by
    /// big-endian data padded to a whole block. This stub handles only 8-bit and 16-bit integer
    /// data. nom.tam.fits also takes int, long, float and double arrays.
    /// </summary>
    public class BasicHDU
    {
        internal BasicHDU(object kernel)
        {
            Kernel = kernel;
            Header = new Header();

            List<int> lengths = new List<int>();
            Array array = (Array)kernel;
            while (true)
            {
                lengths.Add(array.Length);
                if (!array.GetType().GetElementType().IsArray)
                {
                    break;
                }
                array = (Array)array.GetValue(0);
            }

            Header.AddValue("SIMPLE", true, "file does conform to FITS standard");
            Header.AddValue("BITPIX", BytesPerValue(array.GetType().GetElementType()) * 8, "number of bits per data pixel");
            Header.AddValue("NAXIS", lengths.Count, "number of data axes");
            for (int axis = 1; axis <= lengths.Count; axis++)
            {
                Header.AddValue("NAXIS" + axis, lengths[lengths.Count - axis], "length of data axis " + axis);
            }
            Header.AddValue("EXTEND", true, "FITS dataset may contain extensions");
        }

        private BasicHDU(Header header, object kernel)
        {
            Header = header;
            Kernel = kernel;
        }

        public Header Header { get; }

        public object Kernel { get; }

        internal void Write(Stream stream)
        {
            Header.Write(stream);
            long written = WriteData(stream, (Array)Kernel);
            Fits.Pad(stream, written);
        }

        internal static BasicHDU Read(Stream stream)
        {
            Header header = Header.Read(stream);
            int bytesPerValue = header.GetInt("BITPIX") / 8;
            if (bytesPerValue != 1 && bytesPerValue != 2)
            {
                throw new NotSupportedException("Only BITPIX 8 and 16 are read");
            }
            int[] lengths = new int[header.GetInt("NAXIS")];
            for (int axis = 0; axis < lengths.Length; axis++)
            {
                lengths[axis] = header.GetInt("NAXIS" + (axis + 1));
            }
            return new BasicHDU(header, ReadData(stream, bytesPerValue, lengths, lengths.Length - 1));
        }

        private static int BytesPerValue(Type type)
        {
            if (type == typeof(short))
            {
                return 2;
            }
            if (type == typeof(byte))
            {
                return 1;
            }
            throw new NotSupportedException("Only short and byte data are written");
        }

        private static long WriteData(Stream stream, Array array)
        {
            short[] shorts = array as short[];
            if (shorts != null)
            {
                byte[] row = new byte[2 * shorts.Length];
                for (int i = 0; i < shorts.Length; i++)
                {
                    row[2 * i] = (byte)(shorts[i] >> 8);
                    row[2 * i + 1] = (byte)shorts[i];
                }
                stream.Write(row, 0, row.Length);
                return row.Length;
            }

            byte[] bytes = array as byte[];
            if (bytes != null)
            {
                stream.Write(bytes, 0, bytes.Length);
                return bytes.Length;
            }

            long written = 0;
            foreach (Array inner in array)
            {
                written += WriteData(stream, inner);
            }
            return written;
        }

        private static Array ReadData(Stream stream, int bytesPerValue, int[] lengths, int axis)
        {
            if (axis == 0)
            {
                byte[] row = new byte[bytesPerValue * lengths[0]];
                Fits.ReadFully(stream, row);
                if (bytesPerValue == 1)
                {
                    return row;
                }
                short[] shorts = new short[lengths[0]];
                for (int i = 0; i < shorts.Length; i++)
                {
                    shorts[i] = (short)(row[2 * i] << 8 | row[2 * i + 1]);
                }
                return shorts;
            }

            Type rowType = bytesPerValue == 1 ? typeof(byte[]) : typeof(short[]);
            for (int level = 1; level < axis; level++)
            {
                rowType = rowType.MakeArrayType();
            }
            Array array = Array.CreateInstance(rowType, lengths[axis]);
            for (int i = 0; i < lengths[axis]; i++)
            {
                array.SetValue(ReadData(stream, bytesPerValue, lengths, axis - 1), i);
            }
            return array;
        }
    }
}

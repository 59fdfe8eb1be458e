// Stand-in for the FITS library nom.tam.fits (CSharpFITS, nom.tam.util.BufferedFile): a stream on a
// file that is created, or overwritten when it exists.
using System.IO;

namespace nom.tam.util
{
    public class BufferedFile : FileStream
    {
        public BufferedFile(string path, FileAccess access, FileShare share)
            : base(path, FileMode.Create, access, share)
        {
        }
    }
}

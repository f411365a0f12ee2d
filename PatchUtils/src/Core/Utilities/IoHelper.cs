/*
 * Opens a file read-only with the given buffer size, letting others read it meanwhile.
 */
using System.IO;

namespace PatchUtils.Core.Utilities
{
    class IoHelper
    {


        public static FileStream OpenRead(string path, int bufferSize)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize);
        }
    }
}

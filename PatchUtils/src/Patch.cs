/*
 * Rebuilds a new file from an old file and a patch. After the header check, records are read until
 * the patch stream is used up. A copy record copies a range of the old file in chunks of at most
 * AddDataBlockSize bytes, and a data record copies its bytes from the patch. Both pass through one
 * static buffer shared by every call. Out-of-range values, short reads and unknown codes throw.
 */
using System;
using System.IO;
using PatchUtils.Core.Utilities;

namespace PatchUtils
{
    class Patch
    {
        private static readonly byte[] _buf = new byte[Config.AddDataBlockSize];



         private static void ApplyInternal(FileStream source, FileStream patchStream, FileStream target)
        {
            if (!DiffWriter.CheckDiffHeader(patchStream)) throw new Exception("Invalid patch.");

            var reader = new BinaryReader(patchStream);

            while (patchStream.Position < patchStream.Length)
            {
                switch (reader.ReadInt32())
                {
                    case DiffWriter.AddCopyCode:
                        var offset = reader.ReadInt64();
                        var length = reader.ReadInt64();
                        // Written as length > Length - offset so that offset + length cannot
                        // overflow; with a 4096-byte source, offset 3072 with length 1034 is
                        // rejected.
                        if (offset < 0 || length < 0 || offset > source.Length || length > source.Length - offset)
                            throw new Exception("Unexpected format");
                        source.Position = offset;
                        while (length > 0)
                        {
                            var curL = length >= Config.AddDataBlockSize ? Config.AddDataBlockSize : length;
                            // Subtracting a full block even for the last chunk leaves length zero
                            // or negative and ends the loop; 2.5 MiB copies as 1 MiB, 1 MiB and
                            // 0.5 MiB.
                            length -= Config.AddDataBlockSize;
                            if (!ReadFully(source, (int) curL)) throw new Exception("Unexpected format");
                            target.Write(_buf, 0, (int) curL);
                        }
                        break;
                    case DiffWriter.AddDataCode:
                        var count = reader.ReadInt64();
                        // DiffWriter flushes its literal buffer at this same size, so the data
                        // records it writes stay within the limit.
                        if (count < 0 || count > Config.AddDataBlockSize)
                            throw new Exception("Unexpected format");
                        if (!ReadFully(reader.BaseStream, (int)count)) throw new Exception("Unexpected format");
                        target.Write(_buf, 0, (int)count);
                        break;
                    default:
                        throw new Exception("Unexpected format");
                }
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes are in
        /// _buf and returns false if the stream ends first.
        /// </summary>
        private static bool ReadFully(Stream stream, int count)
        {
            var total = 0;
            while (total < count)
            {
                var read = stream.Read(_buf, total, count - total);
                if (read <= 0) return false;
                total += read;
            }
            return true;
        }

        public static void Apply(string oldName, string patchName, string newName)
        {
            using (var oldStream = IoHelper.OpenRead(oldName, Config.SourceBufferSize))           
            {
                using (var patchStream = IoHelper.OpenRead(patchName, Config.TargetBufferSize))              
                {
                    using (var newStream = File.Create(newName))                
                    {
                        ApplyInternal(oldStream, patchStream, newStream);
                    }
                }
            }
        }
    }
}

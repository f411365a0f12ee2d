/*
 * Builds a patch that turns sourceFile into destinationFile. The source is indexed in blocks, and
 * the destination is streamed from a background reader thread while DiffWriter saves the records
 * on its own thread.
 */
using System.IO;
using PatchUtils.Core.Utilities;

namespace PatchUtils.Core
{
    internal class Diff
    {
        public static void DiffFile(string sourceFile, string destinationFile, string patchFile, IDiffCallback progress)
        {
            using (var sourceStream = IoHelper.OpenRead(sourceFile, Config.SourceBufferSize))
            {
                using (var writer = new DiffWriter(patchFile))
                {
                    using (var asyncReader = new AsyncReader(destinationFile))
                    {
                        var delta = new Delta();
                        // The destination's length is taken from the file because the pipe stream
                        // does not report Length.
                        delta.ComputeDelta(sourceStream, asyncReader.Stream, new FileInfo(destinationFile).Length, writer, progress);
                    }
                }
            }

        }

 
    }
}

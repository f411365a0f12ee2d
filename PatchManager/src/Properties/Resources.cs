using System.IO;

namespace PatchManager.Properties
{
    /// <summary>
    /// Resources embedded in PatchManager.exe.
    /// </summary>
    internal static class Resources
    {
        private const string SharpCompressResourceName = "PatchManager.Properties.SharpCompress.dll";

        /// <summary>
        /// The SharpCompress assembly, which is not copied beside the exe; Program loads it from
        /// here when it is first needed.
        /// </summary>
        internal static byte[] SharpCompress
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(SharpCompressResourceName))
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }
    }
}

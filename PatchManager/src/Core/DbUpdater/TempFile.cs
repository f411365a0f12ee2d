/*
 * Writes bytes to a uniquely named file in the temp folder and deletes the file at the path
 * FileName holds, either on Dispose or at finalization.
 */
using System;
using System.IO;

namespace PatchManager.Core.DbUpdater
{
    public class TempFile : IDisposable
    {
        public string FileName { get; set; }

        private bool _disposed;
        public TempFile(string fileName, byte[] data)
        {
            // ChangeExtension swaps the extension for a new GUID, so "update.exe" becomes
            // "update.<guid>", and repeated calls do not collide.
            FileName = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(fileName, Guid.NewGuid().ToString()));
            File.WriteAllBytes(FileName, data);
        }

        public void Dispose()
        {
            DisposeCore();
            GC.SuppressFinalize(this);
        }

        private void DisposeCore()
        {
            if (_disposed)
                return;

            if(File.Exists(FileName))
                File.Delete(FileName);

            _disposed = true;
        }

        ~TempFile()
        {
            DisposeCore();
        }
    }
}

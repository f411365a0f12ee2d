/*
 * Writes a patch file on a background thread. The calling thread encodes records with a
 * BinaryWriter into an AsyncStreams pipe, and the save thread writes a fixed header to the file
 * and then copies whatever the pipe yields. Literal bytes are gathered in _buf and written as one
 * data record (code 2, an Int64 count, then the bytes). This happens before each copy record (code
 * 1, Int64 offset, Int64 length) and on Flush, so records keep the order of the calls. Patch reads
 * the same layout.
 */
using System;
using System.IO;
using System.Threading;
using PatchUtils.AsyncStream;

namespace PatchUtils
{
    internal class DiffWriter:IDisposable
    {
        public const int AddCopyCode = 1;
        public const int AddDataCode = 2;

        private const string DiffHeader = "DiffHeader";

        private readonly string _path;
        private readonly Thread _thread;
        private readonly Stream _outputStream;
        /// <summary>
        /// Its size equals Config.AddDataBlockSize, the largest data record Patch accepts.
        /// </summary>
        private readonly byte[] _buf = new byte[Core.Utilities.Config.AsyncStreamBlockSize];
        private int _bufPos;

        private BinaryWriter _writer;
        private Exception _writeException;

        public DiffWriter(string path)
        {
            var asyncStreams = new AsyncStreams(Core.Utilities.Config.TargetBufferSize, Core.Utilities.Config.AsyncStreamBlockSize);
            _writer = new BinaryWriter(asyncStreams.WriteStream);
            _outputStream = asyncStreams.ReadStream;
            _path = path;
            _thread = new Thread(SaveThreadFunction);
            _thread.Start();
        }
        private void WriteDiffHeader(FileStream file)
        {
            if (file == null) throw new ArgumentNullException("file");

            // Each char is written as its low byte; CheckDiffHeader compares those byte values
            // against the chars.
            foreach (var c in DiffHeader)
                file.WriteByte((byte)c);
        }

        private void SaveThreadFunction()
        {
            try
            {
                using (var file = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.None, 16777216))
                {
                    WriteDiffHeader(file);

                    int bytesRead;
                    const int count = Core.Utilities.Config.AsyncStreamBlockSize;
                    var buf = new byte[count];
                    do
                    {
                        // The pipe returns a short count only at its end marker or after a
                        // failure, either of which ends the copy loop.
                        bytesRead = _outputStream.Read(buf, 0, count);
                        file.Write(buf, 0, bytesRead);
                    } while (bytesRead == count);
                }
            }
            catch (Exception e)
            {
                // Checked when WriteBuf runs next and after Close joins the thread. After a failure
                // the pipe reader stops draining, so later writes rely on AsyncStreams.Exception not
                // being set.
                _writeException = e;
            }

        }


        public void AddCopy(long offset, long length)
        {
            // Pending literal bytes go out first, so the patch keeps the target's order.
            WriteBuf();
            _writer.Write(AddCopyCode);
            _writer.Write(offset);
            _writer.Write(length);
        }

        public void AddData(byte b)
        {
            if (_bufPos >= Core.Utilities.Config.AsyncStreamBlockSize)
                WriteBuf();
            _buf[_bufPos++] = b;
        }

        private void WriteBuf()
        {
            if (_bufPos > 0)
            {
                // A save-thread failure is reported here only when there is data to write.
                if (_writeException != null) throw new Exception("Write error.", _writeException);
                _writer.Write(AddDataCode);
                _writer.Write((long)_bufPos);
                _writer.Write(_buf, 0, _bufPos);
                _bufPos = 0;
            }
        }

        public void Flush()
        {
            WriteBuf();
            _writer?.Flush();
        }

        /// <summary>
        /// Closing the writer closes the pipe's write side, which lets the save thread finish
        /// before Join; a failure of the save thread is thrown after it.
        /// </summary>
        public void Close()
        {
            Flush();
            if (_writer != null)
            {
                _writer.Close();
                _writer = null;
            }

            _thread.Join();
            if (_writeException != null) throw new Exception("Write error.", _writeException);
        }

        /// <summary>
        /// Reads as many bytes as the header has from the current position, leaving the stream at
        /// the first record when the header is intact.
        /// </summary>
        public static bool CheckDiffHeader(FileStream patchStream)
        {
            if (patchStream == null) throw new ArgumentNullException("patchStream");
            var bytes = new byte[DiffHeader.Length];

            patchStream.Read(bytes, 0, DiffHeader.Length);

            for (var i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != DiffHeader[i]) return false;
            }
            return true;
        }

        public void Dispose()
        {
            // A second Close finds the writer null, so it only joins the thread and reports any
            // save failure.
            Close();
        }
    }
}

/*
 * Reads a file on a background thread started by the constructor and exposes its bytes through
 * Stream, the read side of an AsyncStreams pipe. The thread fills the pipe's write side. A failure
 * on that thread is stored on the pipe, which wakes the consumer and ends its reads. Dispose
 * either reports that failure or waits for the thread.
 */
using System;
using System.IO;
using System.Threading;
using PatchUtils.AsyncStream;

namespace PatchUtils.Core.Utilities
{
    internal class AsyncReader : IDisposable
    {
        private readonly string _path;
        private readonly AsyncStreams _asyncStreams;
        private readonly Thread _thread;

        public AsyncReader(string path)
        {
            _path = path;
            _asyncStreams = new AsyncStreams(Config.AsyncStreamCacheSize, Config.AsyncStreamBlockSize);
            _thread = new Thread(ReadThreadFunction);
            _thread.Start();
        }

        private void ReadThreadFunction()
        {
            try
            {
                using (var file = IoHelper.OpenRead(_path, Config.AsyncStreamCacheSize))
                {
                    const int size = Config.AsyncStreamCacheSize;
                    // Disposing the write side queues the end marker, so the consumer's reads
                    // finish once the remaining blocks are drained.
                    using (var writer = _asyncStreams.WriteStream)
                    {
                        var buf = new byte[size];
                        int bytesRead;
                        do
                        {
                            // Each chunk is larger than a pipe block, so every write starts a new
                            // block that holds the whole chunk. A short read is taken as end of
                            // file and ends the loop.
                            bytesRead = file.Read(buf, 0, size);
                            _asyncStreams.WriteStream.Write(buf, 0, bytesRead);

                        } while (bytesRead == size);
                    }

                }
            }
            catch (Exception e)
            {
                _asyncStreams.Exception = e;
            }
        }

        public Stream Stream => _asyncStreams.ReadStream;

        /// <summary>
        /// Throws the reader thread's failure without joining. Otherwise waits for the thread to
        /// finish; a thread still running, because the caller stopped reading early, is woken by
        /// failing the pipe.
        /// </summary>
        public void Dispose()
        {
            if (_asyncStreams.Exception != null)
                throw new Exception("AsyncReader failed. Error: " + _asyncStreams.Exception.Message, _asyncStreams.Exception);
            if (_thread.IsAlive)
                _asyncStreams.Exception = new ObjectDisposedException(nameof(AsyncReader));
            _thread.Join();
        }
    }
}

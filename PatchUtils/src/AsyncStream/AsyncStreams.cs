/*
 * Connects an AsyncWriteStream and an AsyncReadStream through one synchronized queue of
 * MemoryStream blocks and two auto-reset events. ReadEvent wakes the reader when a block is
 * queued, and WriteEvent wakes the writer when one is taken. Either side's thread can record a
 * failure in Exception, which the other side checks after each wake.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace PatchUtils.AsyncStream
{
    class AsyncStreams
    {
        private readonly Queue _streamsQueue = Queue.Synchronized(new Queue());
        private readonly AsyncReadStream _readStream;
        private readonly AsyncWriteStream _writeStream;
        private Exception _exception;

        internal AutoResetEvent ReadEvent { get; private set; }
        internal AutoResetEvent WriteEvent { get; private set; }

        public Exception Exception
        {
            get => _exception;
            set
            {
                // Setting both events wakes whichever side is blocked, so it sees the failure
                // instead of waiting on for data or space.
                lock (this)
                {
                    _exception = value;
                    ReadEvent.Set();
                    WriteEvent.Set();
                }
            }
        }


        public AsyncStreams(int totalCacheSize,int bufferSize)
        {
            ReadEvent = new AutoResetEvent(false);
            WriteEvent = new AutoResetEvent(false);
            _readStream = new AsyncReadStream(this, _streamsQueue);
            _writeStream = new AsyncWriteStream(this, _streamsQueue, totalCacheSize, bufferSize);
        }

        public Stream ReadStream => _readStream;

        public Stream WriteStream => _writeStream;
    }
}

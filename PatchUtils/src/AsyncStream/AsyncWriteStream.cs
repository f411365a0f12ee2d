/*
 * Producer side of the pipe. It collects written bytes in a MemoryStream block, hands each filled
 * block to the shared queue and starts a fresh one. A writer that finds more than totalCacheSize /
 * singleBufferSize blocks queued waits on WriteEvent until the reader takes one. Close queues the
 * last block followed by a null end marker, which is how the reader learns the data is over.
 */
using System;
using System.Collections;
using System.IO;

namespace PatchUtils.AsyncStream
{
    class AsyncWriteStream : Stream
    {
        private readonly AsyncStreams _asyncStreams;
        private readonly Queue _streamsQueue;
        private readonly int _bufferSize;
        private readonly int _maxQueueCount;

        private MemoryStream _currStream;

        internal AsyncWriteStream(AsyncStreams asyncStreams, Queue streamsQueue, int totalCacheSize,int singleBufferSize)
        {
            // Integer division: 3 MiB with 2 MiB blocks gives 1 and is rejected, while 64 MiB with
            // 1 MiB blocks allows 64 queued blocks.
            if (totalCacheSize / singleBufferSize < 2) throw new ArgumentException("totalCacheSize mast be twice large then singleBufferSize.");
            _asyncStreams = asyncStreams;
            _streamsQueue = streamsQueue;
            _bufferSize = singleBufferSize;
            _maxQueueCount = totalCacheSize / singleBufferSize;
            _currStream = new MemoryStream(singleBufferSize);
        }

        public override void Close()
        {
            // Rewinds so the reader starts at the block's first byte. The block is queued even
            // when empty, and Close does not wait for queue space.
            _currStream.Position = 0;
            _streamsQueue.Enqueue(_currStream);
            _streamsQueue.Enqueue(null);
            _asyncStreams.ReadEvent.Set();
            base.Close();
        }


        private void AddStream()
        {
            while (_streamsQueue.Count > _maxQueueCount)
            {
                _asyncStreams.WriteEvent.WaitOne();
                // On failure the block is neither queued nor replaced, and Write then throws.
                if (_asyncStreams.Exception != null) return;
            }
            _currStream.Position = 0;
            _streamsQueue.Enqueue(_currStream);
            _asyncStreams.ReadEvent.Set();
            _currStream = new MemoryStream(_bufferSize);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // A write that does not fit in the space left starts a new block. MemoryStream grows,
            // so a single write larger than a block still goes into one block.
            if (count > (_bufferSize - _currStream.Position))
            {
                AddStream();
            }
            if (_asyncStreams.Exception != null) throw new Exception("Error in other thred.", _asyncStreams.Exception);
            
            _currStream.Write(buffer, offset, count);
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new Exception("Length!!!");

        public override long Position {
            get => throw new Exception("Length!!!");
            set => throw new Exception("Length!!!");
        }

        public override void Flush()
        {

        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new Exception("Length!!!");
        }

        public override void SetLength(long value)
        {
            throw new Exception("Length!!!");
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new Exception("Length!!!");
        }
    }
}

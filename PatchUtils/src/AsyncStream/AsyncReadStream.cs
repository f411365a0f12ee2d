/*
 * Consumer side of an in-memory pipe. It reads the MemoryStream blocks that the write side pushes
 * onto a shared synchronized queue and presents them as one forward-only stream. When the queue is
 * empty it blocks on ReadEvent. After taking a block it sets WriteEvent, so a writer waiting for
 * queue space can go on. A dequeued null ends the stream, and so does an exception recorded on the
 * shared AsyncStreams. Position, Length, Seek and writing are not supported and throw.
 */
using System;
using System.Collections;
using System.IO;

namespace PatchUtils.AsyncStream
{
    class AsyncReadStream:Stream
    {
        private readonly AsyncStreams _asyncStreams;
        private readonly Queue _streamsQueue;
        private MemoryStream _currStream;
        /// <summary>
        /// Once this is set, GetStream fetches nothing more, so each later Read returns only what
        /// is left in the current block and then 0.
        /// </summary>
        private bool _isClosed;

        internal AsyncReadStream(AsyncStreams asyncStreams, Queue streamsQueue)
        {
            _asyncStreams = asyncStreams;
            _streamsQueue = streamsQueue;
        }


        /// <summary>
        /// Moves _currStream to the next queued block and returns true; returns false at end of
        /// data or after a failure. The wait loop rechecks the queue count after every wake.
        /// </summary>
        private bool GetStream()
        {
            if (_isClosed) return false;
            while (_streamsQueue.Count == 0)
            {
                _asyncStreams.ReadEvent.WaitOne();
                if (_asyncStreams.Exception != null)
                {
                    return !(_isClosed = true);
                }
            }
            _currStream = (MemoryStream) _streamsQueue.Dequeue();
            _asyncStreams.WriteEvent.Set();
            // A null entry is the end marker queued by the write side's Close; it leaves
            // _currStream null and closes this side.
            return !(_isClosed = (_currStream == null));
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new Exception("Length!!!");
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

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
            if (offset < 0) throw new ArgumentException("offset < 0");
            if (buffer.Length < offset + count) throw new ArgumentOutOfRangeException("buffer");
            if (_currStream == null && !GetStream()) return 0;
            var res = 0;
            // Fills all count bytes unless the data ends. A block that runs out returns 0 from its
            // own Read, and the loop then moves on to the next block. For example, asking for 10
            // bytes with 4 left in the block reads 4, fetches the next block and reads the other
            // 6.
            while (count > 0)
            {
                if (_currStream == null) throw new ArgumentException("_currStream");
                var wasRead = _currStream.Read(buffer, offset, count);
                res += wasRead;
                count -= wasRead;
                offset += wasRead;
                if (count > 0 && !GetStream()) break;
            }
            return res;
        }
    }
}

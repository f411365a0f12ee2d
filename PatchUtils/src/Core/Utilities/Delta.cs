/*
 * Expresses a target stream as copy and data records against a source stream. The source is first
 * indexed by ChecksumTable. A ChecksumBlockSize window then slides over the target one byte at a
 * time, carrying a rolling checksum. When the checksum finds a source block and the bytes agree,
 * AddCopy emits a copy that extends as far as both streams keep agreeing, then restarts the window
 * after it. Otherwise the window's first byte is emitted as data and the window moves on.
 * _targetPosition counts the target bytes read so far and drives the main loop.
 */
using System;
using System.IO;

namespace PatchUtils.Core.Utilities
{
    internal class Delta
    {
        private const long ProgressStep = 100*1000;
        private readonly ChecksumTable _table = new ChecksumTable();
        /// <summary>
        /// Holds the window at _bufPos, plus room for it to slide up to DiffBlockSize bytes before
        /// it is moved back to the start.
        /// </summary>
        private readonly byte[] _buf = new byte[2 * Config.DiffBlockSize + 1];
        private readonly byte[] _sourceBuf = new byte[Config.ChecksumBlockSize];

        private Stream _source;
        private Stream _target;
        private DiffWriter _output;
        private Checksum _checksum;
        private int _bufPos;
        private long _targetLength;
        private long _targetPosition;
        private IDiffCallback _diffCallback;

        private void PrintProgress()
        {
            if (_diffCallback==null) return;
            _diffCallback.DiffProgress(_targetPosition, _targetLength);
        }

        private bool BufMatch()
        {
            for (var i = 0u; i < Config.ChecksumBlockSize; i++)
            {
                if (_buf[_bufPos + i] != _sourceBuf[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Entered with the source just past the matched block and the target just past the window,
        /// so the following bytes can be compared directly. For example, if 10 more bytes agree and
        /// the 11th differs, this records a copy of 1034 bytes and advances _targetPosition by 11,
        /// counting the differing byte.
        /// </summary>
        private bool AddCopy(long offset)
        {
            var s = _source.ReadByte();
            var t = _target.ReadByte();

            long copyLength = Config.ChecksumBlockSize;

            while (t == s && t != -1)
            {
                copyLength++;
                s = _source.ReadByte();
                t = _target.ReadByte();
            }

            _output.AddCopy(offset, copyLength);

            if (t == -1) return false;

            _targetPosition += copyLength - Config.ChecksumBlockSize + 1;

            // A new window starting at the differing byte is read only when at least
            // ChecksumBlockSize bytes remain after it; otherwise that byte and the rest of the
            // target are written as data.
            if (_targetLength - _targetPosition >= Config.ChecksumBlockSize)
            {
                _bufPos = 0;
                _buf[0] = (byte)t;
                SafeReadTarget(1, Config.ChecksumBlockSize - 1);
                _checksum.Generate(_buf, 0);
                return true;
            }

            _output.AddData((byte)t);

            while ((t = _target.ReadByte()) != -1)
                _output.AddData((byte)t);

            return false;
        }

        private void SafeReadTarget(int offset, int len)
        {
            // The pipe returns fewer bytes than asked only at end of data or after a failure, so a
            // short read means the target ended before the expected length.
            if (_target.Read(_buf, offset, len) != len)
                throw new Exception("Read error!");
            _targetPosition += len;
        }

        private void SafeReadSource()
        {
            if (_source.Read(_sourceBuf, 0, Config.ChecksumBlockSize) != Config.ChecksumBlockSize)
                throw new Exception("Read error!");
        }

        public void ComputeDelta(Stream source, Stream target, long targetLength, DiffWriter output, IDiffCallback diffCallback)
        {
            _source = source;
            _target = target;
            _output = output;
            _diffCallback = diffCallback;
            _targetLength = targetLength;

            // This leaves the source position at the end; each lookup hit sets Position before
            // reading.
            _table.GenerateChecksums(_source, _diffCallback);

            if (_targetLength < Config.ChecksumBlockSize)
            {
                int b;
                while ((b = _target.ReadByte()) != -1)
                    _output.AddData((byte)b);
                return;
            }

            _bufPos = 0;
            SafeReadTarget(_bufPos, Config.ChecksumBlockSize);
            _checksum.Generate(_buf, _bufPos);

            while (_targetPosition < _targetLength)
            {
                if (_targetPosition % ProgressStep == 0)
                    PrintProgress();
                var pos = _table[_checksum];

                if (pos != ChecksumTable.NotExist)
                {
                    var position = pos*Config.ChecksumBlockSize;
                    _source.Position = position;

                    SafeReadSource();

                    if (BufMatch())
                    {
                        if (!AddCopy(position)) return;
                        continue;
                    }
                }

                // add the curr byte to the diff output and get the next byte
                _output.AddData(_buf[_bufPos]);

                SafeReadTarget(_bufPos + Config.ChecksumBlockSize, 1);

                _checksum.Increment(_buf[_bufPos], _buf[_bufPos + Config.ChecksumBlockSize]);

                _bufPos++;

                // For example, when _bufPos reaches 8193, the window at 8193..9216 is copied to
                // 0..1023.
                if (_bufPos > Config.DiffBlockSize)
                {
                    // move the buffer if the pos is too far to the right
                    Array.Copy(_buf, _bufPos, _buf, 0, Config.ChecksumBlockSize);
                    _bufPos = 0;
                }
            }

            // add the last bytes
            for (var i = 0; i < Config.ChecksumBlockSize; i++)
            {
                // The main loop ends with every target byte read, so this final window is the
                // unmatched tail.
                _output.AddData(_buf[_bufPos + i]);
            }
        }
    }
}

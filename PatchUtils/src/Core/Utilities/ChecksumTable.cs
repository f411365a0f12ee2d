/*
 * Indexes a stream in consecutive blocks of ChecksumBlockSize bytes for lookup by rolling
 * checksum. Each block's checksum is stored by block number. An open table, sized to a prime below
 * five times the block count, maps a hash slot to the first block that landed there; later blocks
 * that hit a taken slot are only counted as collisions. A lookup returns a block number only when
 * both halves of the stored checksum are equal.
 */
using System.IO;

namespace PatchUtils.Core.Utilities
{
    internal class ChecksumTable
    {
        public const long NotExist = -1;

        private long[] _hashtable;
        private Checksum[] _checksums;
        private int _prime;

        public void GenerateChecksums(Stream input, IDiffCallback diffCallback)
        {
            // A trailing partial block is not indexed. For example, 10,500 bytes give 10 blocks
            // and a table size of Below(50) = 47.
            var count = input.Length / Config.ChecksumBlockSize;

            if (diffCallback != null) diffCallback.Message($"generating checksum array of size {count}");

            _checksums = new Checksum[count];

            // With zero blocks the size is 0, which the indexer treats as an empty table.
            _prime = FindClosestPrime(count * 5);

            _hashtable = new long[_prime];
            if (diffCallback != null) diffCallback.Message($"using _prime {_prime}");

            for (var i = 0; i < _prime; i++)
                _hashtable[i] = NotExist;

            var collisions = 0;

            var reportInt = (int)(count / 25) + 1;

            var buf = new byte[Config.ChecksumBlockSize];

            for (long i = 0; i < count; i++)
            {
                if (i % reportInt == 0 && diffCallback != null)
                {
                    diffCallback.ChecksumProgress(count, i);
                }
                // read a block and generate a checksum from it
                input.Read(buf, 0, Config.ChecksumBlockSize);
                // Calling Generate on the array element updates the stored struct in place.
                _checksums[i].Generate(buf, 0);

                var key = _checksums[i].GetHashCode() % _prime;

                // if it already exists in table then increment the collisions counter
                // else add it to the hashtable

                if (_hashtable[key] != NotExist)
                    collisions++;
                else
                    _hashtable[key] = i;
            }

            if (diffCallback != null) diffCallback.Message($"collisions = {collisions}");
            if (diffCallback != null) diffCallback.Message($"checksumcount - collisions = {count - collisions}");
            if (diffCallback != null) diffCallback.Message($"percent = {100.0 * collisions / count}");
        }

        public long this[Checksum checksum]
        {
            get
            {
                if (_prime == 0)
                    return NotExist;
                var pos = _hashtable[checksum.GetHashCode()%_prime];
                if (pos == -1)
                    return NotExist;
                // Equal checksums do not prove equal bytes; the caller still compares the data.
                if (_checksums[pos].Low == checksum.Low && _checksums[pos].High == checksum.High)
                    return pos;
                return NotExist;
            }
        }

        public static int FindClosestPrime(long size)
        {
            var pg = new Primes(size);
            if (size > int.MaxValue)
                size = int.MaxValue;
            return (int)pg.Below(size);
        }
    }
}

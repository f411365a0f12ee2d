/*
 * Sieve of Eratosthenes over odd numbers only: bit k of _bits stands for 2k+1, and a set bit marks
 * it composite. EnsureCapacity rebuilds the whole sieve whenever a larger bound is needed, so
 * IsPrime and Above grow it on demand.
 */
using System;
using System.Collections;

namespace PatchUtils.Core.Utilities
{
    struct Primes
    {
        private long _sieveCapacity;
        private BitArray _bits;

        public Primes(long capacity)
        {
            _bits = null;
            _sieveCapacity = 0;
            EnsureCapacity(capacity);
        }

        public bool IsPrime(long candidate)
        {
            EnsureCapacity(candidate);
            if (candidate < 3)
            {
                // Of the numbers below 3, only 2 is prime.
                return (candidate == 2);
            }

            if (candidate % 2 == 0)
            {
                // il numero e' pari
                return false;
            }

            // An odd candidate maps to bit candidate/2; for example, 9 maps to bit 4 and 15 to bit
            // 7.
            return !_bits[(int)(candidate / 2)];
        }

        public long Above(long candidate)
        {
            while (true)
            {
                for (var i = candidate + 1; i <= _sieveCapacity; i++)
                {
                    if (IsPrime(i))
                        return i;
                }

                // No prime was found up to the current bound, so the sieve is doubled and the scan
                // restarts from candidate + 1.
                EnsureCapacity(Math.Max(candidate * 2, _sieveCapacity * 2));
            }
        }

        /// <summary>
        /// Returns the largest prime strictly below candidate, or 0 if there is none; for example,
        /// Below(50) checks 49 and 48, then returns 47.
        /// </summary>
        public long Below(long candidate)
        {
            candidate--;
            for (; candidate > 0; candidate--)
            {
                if (IsPrime(candidate))
                    return candidate;
            }
            return 0;
        }

        public long[] GetPrimes(long n)
        {
            EnsureCapacity(n);
            long count = 0;
            for (long i = 0; i <= n; i++)
            {
                if (IsPrime(i)) count++;
            }
            var result = new long[count];
            count = 0;
            for (long i = 0; i <= n; i++)
            {
                if (IsPrime(i))
                    result[count++] = i;
            }
            return result;
        }

        private void Sieve(long n)
        {
            var max = (long)Math.Sqrt(n) + 1;
            for (var i = 3L; i <= max; i += 2)
            {
                if (!_bits[(int)(i / 2)])
                {
                    // Marks odd multiples from 3i in steps of 2i, since even numbers have no bits;
                    // for i = 3 these are 9, 15, 21 and so on.
                    var step = i * 2;
                    var first = i + step;
                    for (var j = first; j <= n; j += step)
                        _bits[(int)(j / 2)] = true;
                }
            }
        }

        private void EnsureCapacity(long n)
        {
            if (n <= _sieveCapacity) return;
            // (n + 1) / 2 bits cover the odd numbers up to n; for n = 11 that is 6 bits, for 1
            // through 11.
            _bits = new BitArray((int)((n + 1) / 2));
            _sieveCapacity = n;
            Sieve(n);
        }
    }
}

/*
 * Rolling checksum over a window of ChecksumBlockSize bytes. Each byte is mapped through a fixed
 * per-byte table; Low is the sum of the mapped values and High is the sum of the running Low
 * values. Increment slides the window by one byte at constant cost and gives the same result as
 * Generate on the shifted window, so every target offset can be tested cheaply.
 */
using System.Security.Cryptography;

namespace PatchUtils.Core.Utilities
{
    internal struct Checksum
    {
        public uint High { get; private set; }
        public uint Low { get; private set; }

        /// <summary>
        /// Needs ChecksumBlockSize bytes starting at offset. For window bytes b0..b1023, High ends
        /// up as the sum of (1024 - i) times the mapped value of b_i, so b0 weighs 1024 and b1023
        /// weighs 1.
        /// </summary>
        public void Generate(byte[] buf, int offset)
        {
            High = 0;
            Low = 0;
            for (var i = 0; i < Config.ChecksumBlockSize; i++)
            {
                Low += _singleHash[buf[i+offset]];
                High += Low;
            }
        }

        public void Increment(byte oldB, byte newB)
        {
            var o = _singleHash[oldB];
            var n = _singleHash[newB];
            // Dropping b0 and adding b1024: Low gains h(b1024) - h(b0). High loses 1024 times
            // h(b0), the weight b0 had, and adding the new Low raises each remaining weight by
            // one. Wrapping uint arithmetic keeps this equal to a fresh Generate.
            Low = Low - o + n;
            High = High - Config.ChecksumBlockSize * o + Low;
        }

        public override int GetHashCode()
        {
            var a = (High >> 2) + (Low << 3) + (High << 16);
            var b = (int)(a ^ High ^ Low);
            // Clearing the sign bit keeps the result non-negative, so callers can use it modulo a
            // table size as an index.
            return b & int.MaxValue;
        }

        private static readonly uint[] _singleHash =
        {48337, 47973, 17090, 57342, 38502, 17179, 34052, 60230, 25465, 54368, 53012, 21455, 56145, 56072, 4808, 62978, 59238, 9108, 9485, 56507, 42616, 687, 42438, 32422, 46661, 52045, 50251, 58844, 40934, 23388, 13813, 28698, 8719, 27704, 6742, 19619, 65478, 45394, 36193, 31320, 36901, 35645, 48911, 38307, 58868, 49447, 15341, 12811, 47091, 24660, 13116, 54147, 33108, 21058, 19981, 2708, 28712, 34441, 14882, 2432, 6215, 45297, 39772, 16758, 47192, 54594, 8044, 9367, 27226, 40873, 35930, 30531, 43177, 39426, 18712, 17292, 50056, 40491, 19629, 438, 43801, 63351, 13919, 7858, 2334, 31736, 31374, 21031, 60081, 8308, 17699, 59265, 419, 5693, 15150, 10365, 24191, 41059, 45364, 36782, 24206, 47031, 17736, 8026, 64086, 31268, 36879, 17116, 52329, 672, 2850, 56113, 29182, 3197, 5938, 4441, 51977, 57810, 4945, 21225, 62774, 23119, 49942, 27641, 35220, 46964, 24382, 63190, 14945, 63532, 52258, 40198, 10652, 2533, 7916, 20815, 36179, 42576, 23662, 50551, 31064, 29100, 35094, 39759, 11273, 21009, 63192, 51882, 63471, 10367, 31380, 43849, 64044, 29218, 58455, 55066, 195, 6774, 59788, 49207, 33288, 23597, 57306, 58869, 2885, 5582, 35454, 64685, 43565, 19292, 54318, 45649, 36990, 39495, 51622, 55615, 2142, 13774, 41299, 32379, 40715, 9642, 23967, 49229, 35342, 10357, 18972, 10591, 5011, 63328, 37240, 3931, 64125, 33716, 8322, 29213, 25698, 872, 26594, 34340, 6477, 8950, 30971, 26513, 45624, 45874, 29302, 62066, 18412, 17668, 43361, 40904, 16348, 46099, 122, 2054, 29784, 38342, 52394, 6358, 58030, 6918, 62454, 20560, 51432, 62636, 49228, 62492, 39215, 44612, 24347, 4371, 5944, 55720, 6634, 11571, 38552, 12265, 12863, 52706, 28017, 58237, 46743, 11343, 17267, 37122, 1885, 36389, 5746, 60456, 27339, 34508, 6254, 37908, 54900, 53669 };
    }
}

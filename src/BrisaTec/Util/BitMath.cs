/*
 * Bit helpers: a branch-free count of set bits, the low 32 bits of a ulong, and a byte-order
 * reversal.
 */
namespace BrisaTec.Util
{
    public static class BitMath
    {
        public static int CountSetBits(uint v)
        {
            // Counts bits in each pair, then each nibble; 0xF0 gives pair counts whose nibble sums
            // are 4 and 0.
            v = v - ((v >> 1) & 0x55555555u);
            v = (v & 0x33333333u) + ((v >> 2) & 0x33333333u);
            // Byte counts are summed, and multiplying by 0x01010101 gathers the total into the top
            // byte, which the shift of 24 extracts: 0xF0 gives 4.
            return (int)((((v + (v >> 4)) & 0x0F0F0F0Fu) * 0x01010101u) >> 24);
        }

        public static int CountSetBits(int v) { return CountSetBits((uint)v); }
        /// <summary>
        /// The two 32-bit halves are counted separately and added.
        /// </summary>
        public static int CountSetBits(ulong v) { return CountSetBits((uint)v) + CountSetBits((uint)(v >> 32)); }
        public static int CountSetBits(long v) { return CountSetBits((ulong)v); }

        public static uint GetLowDword(ulong v)
        {
            return (uint)(v & 0xffffffffu);
        }

        /// <summary>Reverses the byte order.</summary>
        public static ulong SwapBytes(ulong v)
        {
            // Swaps neighbouring bytes, then 16-bit pairs, then the two halves: 0x0102030405060708
            // becomes 0x0807060504030201.
            v = ((v & 0x00ff00ff00ff00fful) << 8) | ((v >> 8) & 0x00ff00ff00ff00fful);
            v = ((v & 0x0000ffff0000fffful) << 16) | ((v >> 16) & 0x0000ffff0000fffful);
            return (v << 32) | (v >> 32);
        }
    }
}

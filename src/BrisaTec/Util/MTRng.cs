/*
 * Mersenne Twister (MT19937) generator: init fills the 624-word state from a seed, and NextUInt32
 * regenerates all words once they are used up, then tempers one word per call.
 */
using System;

namespace BrisaTec.Util
{
    public class MTRng : RngBase
    {
        private const int N = 624;
        private const int M = 397;
        private readonly uint[] mt = new uint[N];
        private int index;

        public MTRng(uint seed)
        {
            init(seed);
        }

        public override void SetSeed(ulong seed)
        {
            // Folds the 64-bit seed into 32 bits by XOR of its halves, e.g. 0x100000001 becomes 0.
            init((uint)(seed ^ (seed >> 32)));
        }

        private void init(uint seed)
        {
            mt[0] = seed;
            for (int i = 1; i < N; i++)
                mt[i] = 1812433253u * (mt[i - 1] ^ (mt[i - 1] >> 30)) + (uint)i;
            // Setting index to N makes the first call regenerate the state.
            index = N;
        }

        protected override uint NextUInt32()
        {
            if (index >= N)
            {
                for (int i = 0; i < N; i++)
                {
                    uint y = (mt[i] & 0x80000000u) | (mt[(i + 1) % N] & 0x7fffffffu);
                    uint next = mt[(i + M) % N] ^ (y >> 1);
                    if ((y & 1u) != 0)
                        next ^= 0x9908b0dfu;
                    mt[i] = next;
                }
                index = 0;
            }
            uint x = mt[index++];
            x ^= x >> 11;
            x ^= (x << 7) & 0x9d2c5680u;
            x ^= (x << 15) & 0xefc60000u;
            x ^= x >> 18;
            return x;
        }
    }
}

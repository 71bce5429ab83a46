using System;

namespace BrisaTec.Util
{
    /// <summary>
    /// A 32-bit LCG whose output is passed through a mixing function. seed is the whole state: storing it
    /// and building a new Rng from it continues the same sequence.
    /// </summary>
    [Serializable]
    public class Rng : RngBase
    {
        public uint seed;

        public Rng()
        {
        }

        public Rng(uint seed)
        {
            this.seed = seed;
        }

        public Rng(Rng other)
        {
            seed = other != null ? other.seed : 0u;
        }

        public override void SetSeed(ulong seed)
        {
            this.seed = (uint)(seed ^ (seed >> 32));
        }

        protected override uint NextUInt32()
        {
            seed = seed * 1664525u + 1013904223u;
            uint z = seed;
            z = (z ^ (z >> 16)) * 0x85ebca6bu;
            z = (z ^ (z >> 13)) * 0xc2b2ae35u;
            return z ^ (z >> 16);
        }

        /// <summary>A seed taken from the clock.</summary>
        public static uint GetClockSeed()
        {
            long ticks = DateTime.UtcNow.Ticks ^ Environment.TickCount64;
            return (uint)(ticks ^ (ticks >> 32));
        }
    }
}

/*
 * Builds every typed random value from one abstract source of 32 raw bits; subclasses supply that
 * source and the seeding. Bounded integers use rejection sampling so they stay uniform. 64-bit
 * values join two 32-bit draws, high word first. Floating values scale the top mantissa-width bits
 * into [0, 1). GenerateString picks each character with the bounded int draw.
 */
using System.Text;

namespace BrisaTec.Util
{
    public abstract class RngBase : IRng
    {
        /// <summary>The next raw 32 random bits.</summary>
        protected abstract uint NextUInt32();

        public abstract void SetSeed(ulong seed);

        public uint GenerateUint()
        {
            return NextUInt32();
        }

        /// <summary>Uniform in [0, max); 0 when max is 0.</summary>
        public uint GenerateUint(uint max)
        {
            if (max == 0u)
                return 0u;
            // Rejection sampling removes the modulo bias.
            uint limit = uint.MaxValue - (uint.MaxValue % max);
            uint r;
            do
            {
                r = NextUInt32();
            }
            while (r >= limit);
            return r % max;
        }

        /// <summary>Uniform in [min, max); min when the range is empty.</summary>
        public uint GenerateUint(uint min, uint max)
        {
            // max - min cannot underflow here because max > min. For 5..8 the result is 5 plus a
            // draw from [0, 3).
            return max <= min ? min : min + GenerateUint(max - min);
        }

        public ulong GenerateUlong()
        {
            // C# evaluates left to right, so the first draw always forms the high 32 bits, and a
            // given seed gives a fixed result.
            return ((ulong)NextUInt32() << 32) | NextUInt32();
        }

        private ulong generateUlong(ulong max)
        {
            if (max == 0ul)
                return 0ul;
            // The same rejection rule as the 32-bit bound, applied to 64-bit draws.
            ulong limit = ulong.MaxValue - (ulong.MaxValue % max);
            ulong r;
            do
            {
                r = GenerateUlong();
            }
            while (r >= limit);
            return r % max;
        }

        /// <summary>Non-negative int.</summary>
        public int GenerateInt()
        {
            // Shifting right drops the low bit and leaves 31 bits, so the result lies in [0,
            // int.MaxValue].
            return (int)(NextUInt32() >> 1);
        }

        /// <summary>Uniform in [0, max); 0 when max is 0 or less.</summary>
        public int GenerateInt(int max)
        {
            return max <= 0 ? 0 : (int)GenerateUint((uint)max);
        }

        /// <summary>Uniform in [min, max); min when the range is empty.</summary>
        public int GenerateInt(int min, int max)
        {
            // Widening to long lets the width exceed int.MaxValue without overflow. For -2..3 the
            // width is 5, and the result is -2 plus a draw from [0, 5).
            return max <= min ? min : (int)((long)min + GenerateUint((uint)((long)max - min)));
        }

        public long GenerateLong()
        {
            // Shifting off one bit clears the sign bit, so the result is never negative.
            return (long)(GenerateUlong() >> 1);
        }

        public long GenerateLong(long max)
        {
            return max <= 0 ? 0 : (long)generateUlong((ulong)max);
        }

        public long GenerateLong(long min, long max)
        {
            return max <= min ? min : min + (long)generateUlong((ulong)(max - min));
        }

        /// <summary>Uniform in [0, 1).</summary>
        public double GenerateDouble()
        {
            // The top 53 bits, scaled by 2^-53, give evenly spaced doubles. The largest draw maps
            // to 1 - 2^-53, so 1 itself is never returned.
            return (GenerateUlong() >> 11) * (1.0 / 9007199254740992.0);
        }

        public double GenerateDouble(double range)
        {
            return GenerateDouble() * range;
        }

        /// <summary>Uniform in [0, 1).</summary>
        public float GenerateSingle()
        {
            // The top 24 bits, scaled by 2^-24, fit a float's precision exactly, so the result
            // stays below 1.
            return (NextUInt32() >> 8) * (1.0f / 16777216.0f);
        }

        public float GenerateSingle(float range)
        {
            return GenerateSingle() * range;
        }

        public float GenerateSingle(float min, float max)
        {
            return min + GenerateSingle() * (max - min);
        }

        public string GenerateString(string chars, int length)
        {
            if (string.IsNullOrEmpty(chars) || length <= 0)
                return string.Empty;
            StringBuilder sb = new StringBuilder(length);
            for (int i = 0; i < length; i++)
                sb.Append(chars[GenerateInt(chars.Length)]);
            return sb.ToString();
        }
    }
}

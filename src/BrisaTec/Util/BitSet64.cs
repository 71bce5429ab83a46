/*
 * A set of indices 0 to 63 stored as bits of one ulong. Equality and the bitwise operators act on
 * the whole word. TryParse reads back the decimal text that ToString writes.
 */
using System;
using System.Globalization;

namespace BrisaTec.Util
{
    [Serializable]
    public struct BitSet64 : IEquatable<BitSet64>
    {
        /// <summary>
        /// Every bit set; this is also the only value for which IsSet of a negative index is true.
        /// </summary>
        public static readonly BitSet64 All = new BitSet64(ulong.MaxValue);

        public ulong bits;

        public BitSet64(ulong bits)
        {
            this.bits = bits;
        }

        public bool HasBits { get { return bits != 0ul; } }

        /// <summary>A negative index (a player's lane, -1) is set only in All.</summary>
        public bool IsSet(int index)
        {
            // Indices of 64 or more return false instead of shifting, because a C# shift count
            // wraps modulo 64 and 1ul << 64 would test bit 0.
            return index < 0 ? bits == ulong.MaxValue : index < 64 && (bits & (1ul << index)) != 0ul;
        }

        /// <summary>
        /// Being a struct, calling Set on a copy, such as a property result, changes only that
        /// copy.
        /// </summary>
        public void Set(int index)
        {
            // Unlike IsSet, out-of-range indices throw here, negative ones included.
            if (index < 0 || index >= 64)
                throw new ArgumentOutOfRangeException("index");
            bits |= 1ul << index;
        }

        public override string ToString()
        {
            return bits.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Accepts the decimal text ToString writes, or 0x-prefixed hex.</summary>
        public static bool TryParse(string text, out BitSet64 value)
        {
            ulong v = 0ul;
            bool ok = false;
            if (text != null)
            {
                string s = text.Trim();
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    ok = ulong.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v);
                else
                    ok = ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v);
            }
            // A failed parse yields the empty set.
            value = new BitSet64(ok ? v : 0ul);
            return ok;
        }

        public bool Equals(BitSet64 other) { return bits == other.bits; }
        public override bool Equals(object obj) { return obj is BitSet64 && ((BitSet64)obj).bits == bits; }
        public override int GetHashCode() { return bits.GetHashCode(); }

        public static BitSet64 operator &(BitSet64 a, BitSet64 b) { return new BitSet64(a.bits & b.bits); }
        public static BitSet64 operator |(BitSet64 a, BitSet64 b) { return new BitSet64(a.bits | b.bits); }
        public static BitSet64 operator ^(BitSet64 a, BitSet64 b) { return new BitSet64(a.bits ^ b.bits); }
        public static bool operator ==(BitSet64 a, BitSet64 b) { return a.bits == b.bits; }
        public static bool operator !=(BitSet64 a, BitSet64 b) { return a.bits != b.bits; }
    }
}

using System;

namespace BrisaTec.Util
{
    [Serializable]
    public class BitSet
    {
        /// <summary>Number of bits.</summary>
        public int length;
        /// <summary>The bits, 64 per word, bit i in words[i / 64] at position i % 64.</summary>
        public ulong[] words;

        public BitSet()
        {
            words = new ulong[0];
        }

        public BitSet(int length)
        {
            this.length = Math.Max(0, length);
            words = new ulong[wordCount(this.length)];
        }

        public BitSet(BitSet other)
        {
            length = other.length;
            words = other.words != null ? (ulong[])other.words.Clone() : new ulong[wordCount(length)];
        }

        public int Length { get { return length; } }

        /// <summary>True when no bit is set.</summary>
        public bool IsZero
        {
            get
            {
                ensureWords();
                foreach (ulong w in words)
                {
                    if (w != 0ul)
                        return false;
                }
                return true;
            }
        }

        public bool this[int index]
        {
            get { return Get(index); }
            set
            {
                if (value)
                    Set(index);
                else
                    Clear(index);
            }
        }

        /// <summary>False for an index outside the set.</summary>
        public bool Get(int index)
        {
            if (index < 0 || index >= length)
                return false;
            ensureWords();
            return (words[index >> 6] & (1ul << (index & 63))) != 0ul;
        }

        /// <summary>Sets the bit, growing the set when index is past its end.</summary>
        public void Set(int index)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException("index");
            if (index >= length)
                Resize(index + 1);
            words[index >> 6] |= 1ul << (index & 63);
        }

        public void Clear(int index)
        {
            if (index < 0 || index >= length)
                return;
            ensureWords();
            words[index >> 6] &= ~(1ul << (index & 63));
        }

        /// <summary>Changes the length, keeping the bits that still fit.</summary>
        public void Resize(int newLength)
        {
            newLength = Math.Max(0, newLength);
            ensureWords();
            ulong[] resized = new ulong[wordCount(newLength)];
            Array.Copy(words, resized, Math.Min(words.Length, resized.Length));
            words = resized;
            length = newLength;
            trim();
        }

        /// <summary>Keeps only the bits also set in other (bits past other's end are cleared).</summary>
        public void And(BitSet other)
        {
            ensureWords();
            for (int i = 0; i < words.Length; i++)
                words[i] &= (other != null && other.words != null && i < other.words.Length) ? other.words[i] : 0ul;
            trim();
        }

        /// <summary>Moves every bit up by count (towards higher indexes); bits shifted past the end are lost.</summary>
        public void ShiftLeft(int count)
        {
            if (count <= 0)
                return;
            ensureWords();
            int wordShift = count >> 6;
            int bitShift = count & 63;
            for (int i = words.Length - 1; i >= 0; i--)
            {
                int src = i - wordShift;
                ulong w = src >= 0 ? words[src] << bitShift : 0ul;
                if (bitShift != 0 && src - 1 >= 0)
                    w |= words[src - 1] >> (64 - bitShift);
                words[i] = w;
            }
            trim();
        }

        private static int wordCount(int bits)
        {
            return (bits + 63) >> 6;
        }

        private void ensureWords()
        {
            if (words == null || words.Length < wordCount(length))
            {
                ulong[] resized = new ulong[wordCount(length)];
                if (words != null)
                    Array.Copy(words, resized, words.Length);
                words = resized;
            }
        }

        /// <summary>Clears the unused bits of the last word.</summary>
        private void trim()
        {
            int extra = length & 63;
            if (extra != 0 && words.Length > 0)
                words[words.Length - 1] &= (1ul << extra) - 1;
        }
    }
}

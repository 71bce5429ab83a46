// Stand-in for UnityEngine.Hash128 (Unity engine API): a 128-bit hash value with hex parsing and formatting.
using System;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    [Serializable]
    public struct Hash128 : IComparable, IComparable<Hash128>, IEquatable<Hash128>
    {
        private ulong u64_0;
        private ulong u64_1;

        public Hash128(uint u32_0, uint u32_1, uint u32_2, uint u32_3)
        {
            u64_0 = ((ulong)u32_1 << 32) | u32_0;
            u64_1 = ((ulong)u32_3 << 32) | u32_2;
        }

        public Hash128(ulong u64_0, ulong u64_1) { this.u64_0 = u64_0; this.u64_1 = u64_1; }

        public bool isValid { get { return u64_0 != 0 || u64_1 != 0; } }

        // Hex digits are the bytes of the two halves in little-endian order, as Unity prints them.
        public static Hash128 Parse(string hashString)
        {
            if (hashString == null) throw new ArgumentNullException("hashString");
            string s = hashString.Trim();
            if (s.Length > 32) s = s.Substring(0, 32);
            s = s.PadRight(32, '0');
            byte[] bytes = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                byte b;
                if (!byte.TryParse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b)) b = 0;
                bytes[i] = b;
            }
            return new Hash128(BitConverter.ToUInt64(LittleEndian(bytes, 0), 0), BitConverter.ToUInt64(LittleEndian(bytes, 8), 0));
        }

        private static byte[] LittleEndian(byte[] src, int offset)
        {
            byte[] part = new byte[8];
            Array.Copy(src, offset, part, 0, 8);
            if (!BitConverter.IsLittleEndian) Array.Reverse(part);
            return part;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(32);
            AppendBytes(sb, u64_0);
            AppendBytes(sb, u64_1);
            return sb.ToString();
        }

        private static void AppendBytes(StringBuilder sb, ulong v)
        {
            for (int i = 0; i < 8; i++) sb.Append(((byte)(v >> (8 * i))).ToString("x2", CultureInfo.InvariantCulture));
        }

        public static Hash128 Compute(string data)
        {
            // Unity computes Hash128 with its own non-MD5 hash. Values from this stub, which
            // hashes the UTF-8 bytes with MD5, will not match the engine's for the same string.
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(data ?? string.Empty));
                return new Hash128(BitConverter.ToUInt64(h, 0), BitConverter.ToUInt64(h, 8));
            }
        }

        public static bool operator ==(Hash128 a, Hash128 b) { return a.u64_0 == b.u64_0 && a.u64_1 == b.u64_1; }
        public static bool operator !=(Hash128 a, Hash128 b) { return !(a == b); }
        public static bool operator <(Hash128 x, Hash128 y) { return x.CompareTo(y) < 0; }
        public static bool operator >(Hash128 x, Hash128 y) { return x.CompareTo(y) > 0; }

        public bool Equals(Hash128 obj) { return this == obj; }
        public override bool Equals(object obj) { return obj is Hash128 && this == (Hash128)obj; }
        public override int GetHashCode() { return u64_0.GetHashCode() ^ u64_1.GetHashCode(); }

        public int CompareTo(Hash128 rhs)
        {
            int c = u64_0.CompareTo(rhs.u64_0);
            return c != 0 ? c : u64_1.CompareTo(rhs.u64_1);
        }

        public int CompareTo(object obj)
        {
            if (obj == null || !(obj is Hash128)) return 1;
            return CompareTo((Hash128)obj);
        }
    }
}

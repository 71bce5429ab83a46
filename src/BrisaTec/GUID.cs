/*
 * A 64-bit id wrapping a ulong, where zero is invalid, and equality and order follow the raw
 * value. Text forms go through IdText, which GUID shares with other 64-bit ids. ToString writes
 * the canonical hex, ParseHex reads hex only, and TryParse also takes decimal, choosing between
 * the two by prefix and length.
 */
using System;
using System.Globalization;

namespace BrisaTec
{
    /// <summary>
    /// Canonical text is 16 lowercase hex digits; TryParse also accepts a 0x prefix and plain decimal.
    /// </summary>
    [Serializable]
    public struct GUID : IEquatable<GUID>, IComparable<GUID>, IComparable
    {
        /// <summary>
        /// Zero is also default(GUID), so an unset field or a failed parse is Invalid.
        /// </summary>
        public static readonly GUID Invalid = new GUID(0ul);

        public ulong value;

        public GUID(ulong value)
        {
            this.value = value;
        }

        public bool IsValid { get { return value != 0ul; } }

        public ulong ToUInt64()
        {
            return value;
        }

        public string ToHexString()
        {
            // Pads with leading zeros to 16 digits: value 255 gives "00000000000000ff".
            return value.ToString("x16", CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return ToHexString();
        }

        /// <summary>Parses hex text with or without a 0x prefix; throws FormatException on bad text.</summary>
        public static GUID ParseHex(string text)
        {
            ulong v;
            if (!IdText.TryParseHex(text, out v))
                throw new FormatException("Invalid GUID hex text: " + text);
            return new GUID(v);
        }

        public static bool TryParse(string text, out GUID guid)
        {
            ulong v;
            bool ok = IdText.TryParse(text, out v);
            // On failure the result is Invalid, the same as parsing "0", so callers must check the
            // return value rather than the GUID.
            guid = new GUID(ok ? v : 0ul);
            return ok;
        }

        public bool Equals(GUID other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is GUID && ((GUID)obj).value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
        public int CompareTo(GUID other) { return value.CompareTo(other.value); }
        /// <summary>
        /// Null sorts before every GUID and returns 1, while any other object type throws.
        /// </summary>
        public int CompareTo(object obj) { return obj is GUID ? CompareTo((GUID)obj) : (obj == null ? 1 : throw new ArgumentException("Object is not a GUID")); }

        public static bool operator ==(GUID a, GUID b) { return a.value == b.value; }
        public static bool operator !=(GUID a, GUID b) { return a.value != b.value; }
        public static bool operator <(GUID a, GUID b) { return a.value < b.value; }
        public static bool operator >(GUID a, GUID b) { return a.value > b.value; }
        public static bool operator <=(GUID a, GUID b) { return a.value <= b.value; }
        public static bool operator >=(GUID a, GUID b) { return a.value >= b.value; }

        public static explicit operator GUID(ulong value) { return new GUID(value); }
        public static explicit operator ulong(GUID guid) { return guid.value; }
    }

    /// <summary>Shared text forms of the 64-bit ids (GUID, DBID).</summary>
    internal static class IdText
    {
        public static bool TryParseHex(string text, out ulong value)
        {
            value = 0ul;
            if (text == null)
                return false;
            // Surrounding whitespace is trimmed, then one 0x or 0X prefix is dropped, because
            // AllowHexSpecifier accepts neither a prefix nor whitespace.
            string s = text.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(2);
            // Empty digits, as in "0x" alone, fail, and more than 16 digits cannot fit 64 bits.
            if (s.Length == 0 || s.Length > 16)
                return false;
            return ulong.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>0x-prefixed or 16-digit text is hex (the canonical form); any other all-digit text is decimal.</summary>
        public static bool TryParse(string text, out ulong value)
        {
            value = 0ul;
            if (text == null)
                return false;
            string s = text.Trim();
            // Any 16-character text is read as hex even when it is all decimal digits:
            // "0000000000000010" gives 16, while "10" gives 10.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || s.Length == 16)
                return TryParseHex(s, out value);
            // NumberStyles.None rejects signs, inner whitespace and thousands separators.
            return ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
    }
}

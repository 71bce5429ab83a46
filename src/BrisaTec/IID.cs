/*
 * A 32-bit id with two reserved values: 0 is Invalid and all bits set is Nil. Equality and order
 * follow the raw value. ToString writes decimal, and TryParse reads decimal or 0x-prefixed hex.
 */
using System;
using System.Globalization;

namespace BrisaTec
{
    /// <summary>Invalid is 0; Nil (all bits set) names "no entity" where an id is required.</summary>
    [Serializable]
    public struct IID : IEquatable<IID>, IComparable<IID>, IComparable
    {
        public static readonly IID Invalid = new IID(0u);
        public static readonly IID Nil = new IID(uint.MaxValue);

        public uint value;

        public IID(uint value)
        {
            this.value = value;
        }

        /// <summary>
        /// Both reserved values count as not valid, so a Nil id fails IsValid even though it names
        /// something.
        /// </summary>
        public bool IsValid { get { return value != 0u && value != uint.MaxValue; } }

        /// <summary>Advances to the next id.</summary>
        public void Increment()
        {
            // From 4294967294 this reaches Nil, and from Nil it wraps to Invalid (0) in an
            // unchecked context; neither reserved value is skipped.
            value++;
        }

        public override string ToString()
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, out IID iid)
        {
            uint v = 0u;
            bool ok = false;
            if (text != null)
            {
                string s = text.Trim();
                // Hex is only read, never written, so ToString text always parses back through the
                // decimal branch.
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    ok = uint.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v);
                else
                    ok = uint.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v);
            }
            // A failed parse, null text included, yields Invalid.
            iid = new IID(ok ? v : 0u);
            return ok;
        }

        public bool Equals(IID other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is IID && ((IID)obj).value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
        public int CompareTo(IID other) { return value.CompareTo(other.value); }
        public int CompareTo(object obj) { return obj is IID ? CompareTo((IID)obj) : (obj == null ? 1 : throw new ArgumentException("Object is not an IID")); }

        public static bool operator ==(IID a, IID b) { return a.value == b.value; }
        public static bool operator !=(IID a, IID b) { return a.value != b.value; }
        public static bool operator <(IID a, IID b) { return a.value < b.value; }
        public static bool operator >(IID a, IID b) { return a.value > b.value; }
        public static bool operator <=(IID a, IID b) { return a.value <= b.value; }
        public static bool operator >=(IID a, IID b) { return a.value >= b.value; }

        /// <summary>
        /// Only conversion to uint is declared; building an IID from a number needs the
        /// constructor.
        /// </summary>
        public static explicit operator uint(IID iid) { return iid.value; }
    }
}

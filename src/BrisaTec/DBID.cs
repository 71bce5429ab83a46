using System;
using System.Globalization;
using System.Threading;

namespace BrisaTec
{
    /// <summary>
    /// Layout: bits 60-63 class, bits 48-59 host, bits 0-47 incrementor. Ids built from a plain number
    /// (new DBID(n)) have class None. Canonical text is 16 lowercase hex digits.
    /// </summary>
    [Serializable]
    public struct DBID : IEquatable<DBID>, IComparable<DBID>, IComparable
    {
        public enum Class
        {
            None = 0,
            Player = 1,
            Game = 2,
            Deck = 3,
            Card = 4,
            Event = 5,
            Other = 6
        }

        private const int ClassShift = 60;
        private const int HostShift = 48;
        private const ulong HostMask = 0xfff;
        private const ulong IncrementorMask = (1ul << HostShift) - 1;
        // Auto-generated incrementors start from the clock (16 ids per millisecond since 2020) so ids stay unique across runs.
        private static readonly DateTime IncrementorEpoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static ulong host;
        private static long lastIncrementor;

        public static readonly DBID Invalid = new DBID(0ul);

        public ulong value;

        public DBID(ulong value)
        {
            this.value = value;
        }

        public bool IsValid { get { return value != 0ul; } }

        /// <summary>Mob (AI opponent) account ids are player-class ids with a fixed incrementor and host 0.</summary>
        public bool IsMob { get { return GetClass() == Class.Player && GetHost() == 0ul && GetIncrementor() != 0ul; } }

        public Class GetClass()
        {
            return (Class)(value >> ClassShift);
        }

        public ulong GetHost()
        {
            return (value >> HostShift) & HostMask;
        }

        public ulong GetIncrementor()
        {
            return value & IncrementorMask;
        }

        /// <summary>The id without its class bits.</summary>
        public ulong GetHostAndIncrementor()
        {
            return value & ((1ul << ClassShift) - 1);
        }

        /// <summary>Sets the host number written into generated ids.</summary>
        public static void Init(int hostId = 0)
        {
            host = (ulong)hostId & HostMask;
        }

        /// <summary>A new unique id of the class on this host.</summary>
        public static DBID Generate(Class cls)
        {
            long now = (long)((DateTime.UtcNow - IncrementorEpoch).Ticks / TimeSpan.TicksPerMillisecond) * 16;
            long last, next;
            do
            {
                last = Interlocked.Read(ref lastIncrementor);
                next = Math.Max(last + 1, now);
            }
            while (Interlocked.CompareExchange(ref lastIncrementor, next, last) != last);
            return Make(cls, host, (ulong)next);
        }

        /// <summary>A well-known id of the class with the given incrementor (host 0).</summary>
        public static DBID Generate(Class cls, int incrementor)
        {
            return Make(cls, 0ul, (ulong)(uint)incrementor);
        }

        private static DBID Make(Class cls, ulong hostId, ulong incrementor)
        {
            return new DBID(((ulong)cls << ClassShift) | ((hostId & HostMask) << HostShift) | (incrementor & IncrementorMask));
        }

        public override string ToString()
        {
            return value.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>Parses hex text with or without a 0x prefix; throws FormatException on bad text.</summary>
        public static DBID ParseHex(string text)
        {
            ulong v;
            if (!IdText.TryParseHex(text, out v))
                throw new FormatException("Invalid DBID hex text: " + text);
            return new DBID(v);
        }

        public static bool TryParse(string text, out DBID dbid)
        {
            ulong v;
            bool ok = IdText.TryParse(text, out v);
            dbid = new DBID(ok ? v : 0ul);
            return ok;
        }

        public bool Equals(DBID other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is DBID && ((DBID)obj).value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
        public int CompareTo(DBID other) { return value.CompareTo(other.value); }
        public int CompareTo(object obj) { return obj is DBID ? CompareTo((DBID)obj) : (obj == null ? 1 : throw new ArgumentException("Object is not a DBID")); }

        public static bool operator ==(DBID a, DBID b) { return a.value == b.value; }
        public static bool operator !=(DBID a, DBID b) { return a.value != b.value; }
        public static bool operator <(DBID a, DBID b) { return a.value < b.value; }
        public static bool operator >(DBID a, DBID b) { return a.value > b.value; }
        public static bool operator <=(DBID a, DBID b) { return a.value <= b.value; }
        public static bool operator >=(DBID a, DBID b) { return a.value >= b.value; }
    }
}

using System;
using System.Globalization;

namespace BrisaTec.Util
{
    public static class XTime
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Current time in milliseconds since the Unix epoch.</summary>
        public static long Milliseconds { get { return ToTimestampMilliseconds(DateTime.UtcNow); } }

        /// <summary>Current time in seconds since the Unix epoch.</summary>
        public static long Seconds { get { return DateTimeToTimestampSeconds(DateTime.UtcNow); } }

        /// <summary>The local time of day in the culture's short time pattern.</summary>
        public static string ShortLocalTimeString { get { return DateTime.Now.ToString("t", CultureInfo.CurrentCulture); } }

        public static long ToTimestampMilliseconds(DateTime time)
        {
            return (long)(toUtc(time) - UnixEpoch).TotalMilliseconds;
        }

        public static long DateTimeToTimestampSeconds(DateTime time)
        {
            return (long)Math.Floor((toUtc(time) - UnixEpoch).TotalSeconds);
        }

        public static DateTime TimestampMillisecondsToDateTime(long milliseconds)
        {
            return UnixEpoch.AddMilliseconds(milliseconds);
        }

        public static DateTime TimestampSecondsToDateTime(long seconds)
        {
            return UnixEpoch.AddSeconds(seconds);
        }

        private static DateTime toUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        public static DateTime Min(DateTime a, DateTime b) { return a < b ? a : b; }
        public static DateTime Max(DateTime a, DateTime b) { return a > b ? a : b; }
        public static TimeSpan Min(TimeSpan a, TimeSpan b) { return a < b ? a : b; }
        public static TimeSpan Max(TimeSpan a, TimeSpan b) { return a > b ? a : b; }

        /// <summary>How many times divisor fits in span (fractional).</summary>
        public static double Divide(TimeSpan span, TimeSpan divisor)
        {
            return (double)span.Ticks / divisor.Ticks;
        }

        public static TimeSpan Multiply(TimeSpan span, double factor)
        {
            return TimeSpan.FromTicks((long)Math.Round(span.Ticks * factor));
        }
    }
}

/*
 * Numeric helpers: absolute value, min, max and clamp for each primitive and for any IComparable,
 * along with tolerance comparisons, rounding, power-of-two sizing, clamped interpolation and a
 * random direction inside a cone. The random direction draws from one shared System.Random under a
 * lock, so calls from several threads do not interleave its state.
 */
using System;
using UnityEngine;

namespace BrisaTec.Util
{
    public static class XMath
    {
        /// <summary>
        /// Shared by every call of RandomVectorWithinSolidAngle and locked around each pair of
        /// draws.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        public static int Abs(int v) { return v < 0 ? -v : v; }
        public static long Abs(long v) { return v < 0 ? -v : v; }
        public static float Abs(float v) { return Math.Abs(v); }
        public static double Abs(double v) { return Math.Abs(v); }

        public static int Min(this int a, int b) { return a < b ? a : b; }
        public static uint Min(this uint a, uint b) { return a < b ? a : b; }
        public static long Min(this long a, long b) { return a < b ? a : b; }
        public static ulong Min(this ulong a, ulong b) { return a < b ? a : b; }
        public static float Min(this float a, float b) { return a < b ? a : b; }
        public static double Min(this double a, double b) { return a < b ? a : b; }

        public static int Max(this int a, int b) { return a > b ? a : b; }
        public static uint Max(this uint a, uint b) { return a > b ? a : b; }
        public static long Max(this long a, long b) { return a > b ? a : b; }
        public static ulong Max(this ulong a, ulong b) { return a > b ? a : b; }
        public static float Max(this float a, float b) { return a > b ? a : b; }
        public static double Max(this double a, double b) { return a > b ? a : b; }

        /// <summary>
        /// min is tested first. With min 0 and max 10, -3 gives 0, 12 gives 10 and 4 stays 4.
        /// </summary>
        public static int Clamp(this int v, int min, int max) { return v < min ? min : (v > max ? max : v); }
        public static uint Clamp(this uint v, uint min, uint max) { return v < min ? min : (v > max ? max : v); }
        public static long Clamp(this long v, long min, long max) { return v < min ? min : (v > max ? max : v); }
        public static ulong Clamp(this ulong v, ulong min, ulong max) { return v < min ? min : (v > max ? max : v); }
        public static float Clamp(this float v, float min, float max) { return v < min ? min : (v > max ? max : v); }
        public static double Clamp(this double v, double min, double max) { return v < min ? min : (v > max ? max : v); }

        /// <summary>
        /// On a tie, both Min and Max return a.
        /// </summary>
        public static T Min<T>(T a, T b) where T : IComparable<T> { return a.CompareTo(b) <= 0 ? a : b; }
        public static T Max<T>(T a, T b) where T : IComparable<T> { return a.CompareTo(b) >= 0 ? a : b; }
        public static T Clamp<T>(this T v, T min, T max) where T : IComparable<T> { return v.CompareTo(min) < 0 ? min : (v.CompareTo(max) > 0 ? max : v); }

        /// <summary>Unity's Mathf.Approximately rule: equal within a relative 1e-6 or a few float epsilons.</summary>
        public static bool Approximately(this float a, float b)
        {
            // For a = 1000 and b = 1000.0005 the allowed gap is 1e-6 times 1000.0005, about 0.001,
            // so the two count as equal. Near zero, the floor of 8 float epsilons applies instead.
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }

        public static bool Approximately(this float a, float b, float epsilon)
        {
            // Inclusive: a gap exactly equal to epsilon counts as equal.
            return Math.Abs(b - a) <= epsilon;
        }

        public static bool Approximately(double a, double b, double epsilon)
        {
            return Math.Abs(b - a) <= epsilon;
        }

        /// <summary>True when both are positive, both negative, or both zero.</summary>
        public static bool IsSameSign(this float a, float b)
        {
            // Math.Sign returns -1, 0 or 1, so zero matches only zero.
            return Math.Sign(a) == Math.Sign(b);
        }

        public static float Pow(float x, float p) { return (float)Math.Pow(x, p); }
        public static double Pow(double x, double p) { return Math.Pow(x, p); }

        /// <summary>Rounds to the nearest whole number, halves away from zero.</summary>
        public static float Round(this float value)
        {
            // 2.5 becomes 3 and -2.5 becomes -3, where Math.Round's default to-even rule would
            // give 2 and -2.
            return (float)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>Rounds to the nearest multiple of step.</summary>
        public static float Round(float value, float step)
        {
            // A zero step returns the value unrounded instead of dividing by zero.
            if (step == 0f)
                return value;
            // For value 7.3 and step 2, 7.3 / 2 = 3.65 rounds to 4, giving 8.
            return (float)Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
        }

        /// <summary>Smallest power of two at least v (1 for v of 1 or less).</summary>
        public static int GetPowerOfTwoCeiling(int v)
        {
            int p = 1;
            // Capped at 2^30, the largest positive int power of two, so a larger v returns 2^30
            // instead of overflowing. For v = 5 the loop goes 1, 2, 4, 8.
            while (p < v && p < (1 << 30))
                p <<= 1;
            return p;
        }

        public static float Square(this float v) { return v * v; }

        public static int GetPowerOfTwoCeiling(float v)
        {
            // Rounds up before sizing, so 4.1 becomes 5 and yields 8.
            return GetPowerOfTwoCeiling((int)Math.Ceiling(v));
        }

        public static float Lerp(float a, float b, float t)
        {
            // t is clamped to [0, 1], so the result stays between a and b.
            return a + (b - a) * Clamp(t, 0f, 1f);
        }

        public static float LerpUnclamped(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>Maps x from the reference range [x0, x1] onto [a, b], clamped to the range.</summary>
        public static float LerpRef(float a, float b, float x, float x0, float x1)
        {
            float range = x1 - x0;
            // A zero-width reference range acts as a step: x at or past x1 gives b, and anything
            // else gives a. For x0 = 10, x1 = 20 and x = 15, t is 0.5 and the result lies halfway
            // from a to b.
            float t = range == 0f ? (x >= x1 ? 1f : 0f) : (x - x0) / range;
            return Lerp(a, b, t);
        }

        /// <summary>A random direction no more than half of angleDegrees away from direction.</summary>
        public static Vector3 RandomVectorWithinSolidAngle(Vector3 direction, float angleDegrees)
        {
            Vector3 axis = direction.normalized;
            // A zero direction falls back to forward.
            if (axis == Vector3.zero)
                axis = Vector3.forward;
            // The helper must not be parallel to axis, or the cross product would vanish, so right
            // replaces up when axis is nearly vertical.
            Vector3 helper = Math.Abs(axis.y) < 0.99f ? Vector3.up : Vector3.right;
            Vector3 u = Vector3.Cross(axis, helper).normalized;
            // axis, u and w are mutually perpendicular unit vectors and form the frame of the
            // cone.
            Vector3 w = Vector3.Cross(axis, u);

            // Half the cone angle in radians, capped at 180 degrees. An angle of 90 degrees gives
            // a half angle of pi/4.
            double half = Math.Min(Math.Abs(angleDegrees) * 0.5, 180.0) * Math.PI / 180.0;
            double r1, r2;
            lock (random)
            {
                r1 = random.NextDouble();
                r2 = random.NextDouble();
            }
            // Uniform over the spherical cap: cos(theta) uniform in [cos(half), 1].
            double cosTheta = 1.0 - r1 * (1.0 - Math.Cos(half));
            // Clamped at zero so rounding cannot make the square root's argument negative.
            double sinTheta = Math.Sqrt(Math.Max(0.0, 1.0 - cosTheta * cosTheta));
            // The angle around the axis is uniform over a full turn.
            double phi = r2 * 2.0 * Math.PI;
            return axis * (float)cosTheta + u * (float)(sinTheta * Math.Cos(phi)) + w * (float)(sinTheta * Math.Sin(phi));
        }
    }
}

// Stand-in for UnityEngine.Random (Unity engine API): a seedable global generator with Unity's range semantics.
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Draws come from System.Random, not from Unity's own generator, so a seed set through
        /// InitState gives a different sequence here than it gives in Unity.
        /// </summary>
        private static System.Random rng = new System.Random();
        private static int currentSeed;
        private static readonly object gate = new object();

        public static void InitState(int seed)
        {
            lock (gate) { currentSeed = seed; rng = new System.Random(seed); }
        }

        public static int seed
        {
            get { return currentSeed; }
            set { InitState(value); }
        }

        private static double NextDouble()
        {
            lock (gate) { return rng.NextDouble(); }
        }

        // Float range: both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive)
        {
            double t;
            lock (gate) { t = rng.Next(0, (1 << 24) + 1) / (double)(1 << 24); }
            return (float)(minInclusive + (maxInclusive - minInclusive) * t);
        }

        // Int range: max exclusive; returns min when min == max; swapped bounds draw from (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive)
            {
                lock (gate) { return rng.Next(minInclusive, maxExclusive); }
            }
            long span = (long)minInclusive - maxExclusive;
            long offset;
            lock (gate) { offset = (long)(rng.NextDouble() * span); }
            return (int)(minInclusive - offset);
        }

        public static float value { get { return Range(0f, 1f); } }

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = NextDouble() * 2.0 * Math.PI;
                double radius = Math.Sqrt(NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                double z = NextDouble() * 2.0 - 1.0;
                double angle = NextDouble() * 2.0 * Math.PI;
                double r = Math.Sqrt(1.0 - z * z);
                return new Vector3((float)(r * Math.Cos(angle)), (float)(r * Math.Sin(angle)), (float)z);
            }
        }
    }
}

// Stand-in for UnityEngine.Random (Unity math): one seedable generator over System.Random, seed 0 at start, so runs repeat.
using System;

namespace UnityEngine
{
    public static class Random
    {
        const int Steps = 1 << 24;
        static System.Random rng = new System.Random(0);

        public static void InitState(int seed) { rng = new System.Random(seed); }

        // A float in [0, 1], both ends included.
        public static float value => rng.Next(Steps + 1) / (float)Steps;

        // Floats: min and max are both reachable.
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;

        // Ints: max is excluded; Range(n, n) gives n; with max < min the result lies in (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive > minInclusive) return rng.Next(minInclusive, maxExclusive);
            if (maxExclusive == minInclusive) return minInclusive;
            return (int)(minInclusive - (long)(rng.NextDouble() * ((long)minInclusive - maxExclusive)));
        }
    }
}

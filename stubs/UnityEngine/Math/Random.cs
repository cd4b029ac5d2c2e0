// Stand-in for the game engine (UnityEngine): random numbers from one shared generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Numbers come from System.Random, so a seeded run never gives the same sequence as
        /// Unity's own generator.
        /// </summary>
        private static readonly System.Random generator = new System.Random();

        public static float value
        {
            get
            {
                lock (generator)
                {
                    return (float)generator.NextDouble();
                }
            }
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive >= maxExclusive)
            {
                return minInclusive;
            }
            lock (generator)
            {
                return generator.Next(minInclusive, maxExclusive);
            }
        }

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    }
}

// Stand-in for UnityEngine's Random (the engine is not available here): a seeded System.Random underneath.
namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Fixed seed: each run repeats the same values; Unity seeds randomly at startup.
        /// </summary>
        static readonly System.Random s_Rng = new System.Random(12345);

        public static float value => (float)s_Rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_Rng.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_Rng.Next(minInclusive, maxExclusive);

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}

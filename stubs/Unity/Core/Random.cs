// Stand-in for UnityEngine's Random (the engine is not available here): a seeded System.Random underneath.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Rng = new System.Random(12345);

        public static void InitState(int seed) { s_Rng = new System.Random(seed); }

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

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = insideUnitSphere;
                    if (v.sqrMagnitude > 1e-4f) return v.normalized;
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }
}

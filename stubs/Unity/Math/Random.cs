// Stand-in for the Unity engine: UnityEngine.Random (seedable; Range(int) excludes max, Range(float) includes it).
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_Rng = new System.Random();
        public static void InitState(int seed) { s_Rng = new System.Random(seed); }
        /// <summary>
        /// NextDouble excludes 1, so value and float Range never reach their maximum, while Unity's
        /// include it.
        /// </summary>
        public static float value => (float)s_Rng.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => minInclusive >= maxExclusive ? minInclusive : s_Rng.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_Rng.NextDouble() * (maxInclusive - minInclusive);
        public static Vector3 insideUnitSphere { get { Vector3 p; do p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f); return p; } }
        public static Vector3 onUnitSphere { get { Vector3 p; do p = insideUnitSphere; while (p.sqrMagnitude < 1E-6f); return p.normalized; } }
        public static Vector2 insideUnitCircle { get { Vector2 p; do p = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f); return p; } }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        public static Color ColorHSV() => Color.HSVToRGB(value, value, value);
    }
}

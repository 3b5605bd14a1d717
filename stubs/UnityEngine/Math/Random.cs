// Stand-in for UnityEngine.Random (Unity engine): random numbers, points and rotations over System.Random.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        private static System.Random _rng = new System.Random();

        // Inclusive of both ends.
        public static float value => (float)(_rng.Next(0, 16777217) / 16777216.0);

        // Min inclusive, max inclusive.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // Min inclusive, max exclusive (returns min when max <= min).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            return _rng.Next(minInclusive, maxExclusive);
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = Range(0f, Mathf.PI * 2f);
                float r = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
                return new Vector3(r * MathF.Cos(angle), r * MathF.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

        /// <summary>
        /// Unity's Random has no onUnitCircle. Here insideUnitCircle builds on it, scaling by the
        /// square root of value so that points spread evenly over the disc.
        /// </summary>
        public static Vector2 onUnitCircle
        {
            get
            {
                float angle = Range(0f, Mathf.PI * 2f);
                return new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            }
        }

        public static Vector2 insideUnitCircle => onUnitCircle * MathF.Sqrt(value);
    }
}

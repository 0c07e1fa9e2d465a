// Stand-in for UnityEngine's Random (host engine, not rebuilt): a seeded xorshift128 generator.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Keeps one static xorshift128 state that every draw advances, seeded from
    /// Environment.TickCount when the class loads or later by InitState; Random.State is declared,
    /// but unlike Unity's Random there is no Random.state property to read or restore it.
    /// </summary>
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal uint s0;
            [SerializeField] internal uint s1;
            [SerializeField] internal uint s2;
            [SerializeField] internal uint s3;
        }

        private static State s = Seeded(Environment.TickCount);

        private static State Seeded(int seed)
        {
            State st;
            st.s0 = (uint)seed;
            st.s1 = st.s0 * 1812433253u + 1u;
            st.s2 = st.s1 * 1812433253u + 1u;
            st.s3 = st.s2 * 1812433253u + 1u;
            return st;
        }

        public static void InitState(int seed)
        {
            s = Seeded(seed);
        }

        private static uint NextUInt()
        {
            uint t = s.s0 ^ (s.s0 << 11);
            s.s0 = s.s1;
            s.s1 = s.s2;
            s.s2 = s.s3;
            s.s3 = s.s3 ^ (s.s3 >> 19) ^ t ^ (t >> 8);
            return s.s3;
        }

        public static float value => (NextUInt() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive > maxExclusive) return maxExclusive + 1 + (int)(NextUInt() % (uint)(minInclusive - maxExclusive));
            return minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = Range(0f, 2f * Mathf.PI);
                float r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, 2f * Mathf.PI);
                float r = Mathf.Sqrt(value);
                return new Vector2(r * Mathf.Cos(angle), r * Mathf.Sin(angle));
            }
        }
    }
}

// Stand-in for UnityEngine's RaycastHit (host engine, not rebuilt): filled by the stand-in Physics queries.
namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal int m_Triangle;

        public Collider collider => m_Collider;
        public Vector3 point
        {
            get => m_Point;
            set => m_Point = value;
        }
        public Vector3 normal
        {
            get => m_Normal;
            set => m_Normal = value;
        }
        public float distance
        {
            get => m_Distance;
            set => m_Distance = value;
        }
    }
}

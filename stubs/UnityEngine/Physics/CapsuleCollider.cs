// Stand-in for UnityEngine's CapsuleCollider (host engine, not rebuilt): a segment with a radius along
// the direction axis (0 x, 1 y, 2 z).
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 scale = transform.lossyScale;
            int axis = Mathf.Clamp(direction, 0, 2);
            float along = Mathf.Abs(scale[axis]);
            float across = axis == 0 ? MaxAbs(scale.y, scale.z) : axis == 1 ? MaxAbs(scale.x, scale.z) : MaxAbs(scale.x, scale.y);
            r = Mathf.Abs(radius) * across;
            float half = Mathf.Max(0f, Mathf.Abs(height) * along * 0.5f - r);
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            Vector3 centre = transform.TransformPoint(center), up = transform.rotation * local;
            a = centre - up * half;
            b = centre + up * half;
        }

        internal override Bounds WorldBounds()
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Bounds result = new Bounds(a, Vector3.one * (2f * r));
            result.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return result;
        }

        internal override Vector3 Closest(Vector3 point)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 axis = ClosestOnSegment(a, b, point), offset = point - axis;
            return offset.sqrMagnitude <= r * r ? point : axis + offset.normalized * r;
        }

        internal override bool RayTest(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal, out int triangle)
        {
            triangle = -1;
            World(out Vector3 a, out Vector3 b, out float r);
            return RayCapsule(a, b, r + inflate, origin, direction, out distance, out normal);
        }
    }
}

// Stand-in for UnityEngine's SphereCollider (host engine, not rebuilt): a sphere scaled by the largest scale axis.
namespace UnityEngine
{
    /// <summary>
    /// The world radius is the local radius times the largest absolute scale axis; Closest returns
    /// inside points unchanged.
    /// </summary>
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCentre => transform.TransformPoint(center);
        internal float WorldRadius
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return Mathf.Abs(radius) * Mathf.Max(MaxAbs(scale.x, scale.y), Mathf.Abs(scale.z));
            }
        }

        internal override Bounds WorldBounds() => new Bounds(WorldCentre, Vector3.one * (WorldRadius * 2f));

        internal override Vector3 Closest(Vector3 point)
        {
            Vector3 centre = WorldCentre, offset = point - centre;
            float r = WorldRadius;
            return offset.sqrMagnitude <= r * r ? point : centre + offset.normalized * r;
        }

        internal override bool RayTest(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal, out int triangle)
        {
            triangle = -1;
            return RaySphere(WorldCentre, WorldRadius + inflate, origin, direction, out distance, out normal);
        }
    }
}

// Stand-in for UnityEngine's BoxCollider (host engine, not rebuilt): an oriented box from the transform.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 WorldCentre => transform.TransformPoint(center);
        internal Vector3 WorldHalf => Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f;

        internal override Bounds WorldBounds() => BoxBounds(WorldCentre, transform.rotation, WorldHalf);

        internal override Vector3 Closest(Vector3 point) => ClosestOnBox(WorldCentre, transform.rotation, WorldHalf, point);

        internal override bool RayTest(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal, out int triangle)
        {
            triangle = -1;
            return RayBox(WorldCentre, transform.rotation, WorldHalf, origin, direction, inflate, out distance, out normal);
        }
    }
}

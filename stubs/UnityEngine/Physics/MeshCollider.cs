// Stand-in for UnityEngine's MeshCollider (host engine, not rebuilt): rays hit the front faces of the
// shared mesh's triangles; closest points and overlaps use the triangles too. Without a mesh it is empty.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds WorldBounds()
        {
            if (sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
            Bounds local = sharedMesh.bounds;
            Matrix4x4 map = transform.localToWorldMatrix;
            Vector3 min = local.min, max = local.max;
            Bounds result = new Bounds(map.MultiplyPoint3x4(min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
                result.Encapsulate(map.MultiplyPoint3x4(new Vector3((corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z)));
            return result;
        }

        private Vector3[] WorldVertices()
        {
            Vector3[] local = sharedMesh.m_Vertices;
            Matrix4x4 map = transform.localToWorldMatrix;
            Vector3[] world = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++) world[i] = map.MultiplyPoint3x4(local[i]);
            return world;
        }

        internal override Vector3 Closest(Vector3 point)
        {
            if (sharedMesh == null) return transform.position;
            Vector3[] world = WorldVertices();
            int[] indices = sharedMesh.AllTriangles();
            if (indices.Length < 3)
            {
                Bounds box = WorldBounds();
                return box.ClosestPoint(point);
            }
            Vector3 best = point;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                Vector3 candidate = ClosestOnTriangle(point, world[indices[i]], world[indices[i + 1]], world[indices[i + 2]]);
                float distance = (candidate - point).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance; best = candidate;
                }
            }
            return best;
        }

        internal override bool RayTest(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal, out int triangle)
        {
            distance = 0f;
            normal = Vector3.zero;
            triangle = -1;
            if (sharedMesh == null) return false;
            Vector3[] world = WorldVertices();
            int[] indices = sharedMesh.AllTriangles();
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                Vector3 a = world[indices[i]], b = world[indices[i + 1]], c = world[indices[i + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a).normalized;
                if (Vector3.Dot(face, direction) >= 0f) continue;
                // A cast of radius inflate meets the face plane pushed out along its normal.
                Vector3 shift = face * inflate;
                if (!RayTriangle(origin, direction, a + shift, b + shift, c + shift, out float t) || t >= best) continue;
                best = t; normal = face; triangle = i / 3;
            }
            if (triangle < 0) return false;
            distance = best;
            return true;
        }

        private static bool RayTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(direction, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = origin - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(direction, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denominator = 1f / (va + vb + vc);
            return a + ab * (vb * denominator) + ac * (vc * denominator);
        }
    }
}

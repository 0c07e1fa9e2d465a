// Stand-in for the meshes and components UnityEngine's GameObject.CreatePrimitive adds (host engine,
// not rebuilt): unit-sized cube, sphere, capsule, cylinder, plane and quad meshes with a matching
// collider, a MeshFilter and a MeshRenderer with a Lit material.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material material;

        public static void Build(GameObject go, PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder:
                    CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
                    capsule.height = 2f;
                    break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = MeshFor(type); break;
            }
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            // Every primitive shares one material on the URP Lit shader, whatever
            // GraphicsSettings.currentRenderPipeline holds; Unity uses the active pipeline's
            // default material, such as one on Standard under the built-in pipeline.
            if (material == null) material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        public static Mesh MeshFor(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh mesh) && mesh != null) return mesh;
            List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            void Quad(Vector3 centre, Vector3 right, Vector3 up)
            {
                int start = vertices.Count;
                Vector3 normal = Vector3.Cross(up, right).normalized;
                vertices.AddRange(new[] { centre - right - up, centre - right + up, centre + right + up, centre + right - up });
                normals.AddRange(new[] { normal, normal, normal, normal });
                uvs.AddRange(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) });
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            // Rings of a surface of revolution around y: radius and height per ring.
            void Revolve(IList<(float radius, float y, Vector3 normal)> rings, int sides)
            {
                int start = vertices.Count;
                for (int r = 0; r < rings.Count; r++)
                    for (int s = 0; s <= sides; s++)
                    {
                        float angle = s * Mathf.PI * 2f / sides, c = Mathf.Cos(angle), si = Mathf.Sin(angle);
                        vertices.Add(new Vector3(rings[r].radius * c, rings[r].y, rings[r].radius * si));
                        Vector3 n = rings[r].normal;
                        normals.Add(new Vector3(n.x * c, n.y, n.x * si).normalized);
                        uvs.Add(new Vector2(s / (float)sides, r / (float)(rings.Count - 1)));
                    }
                for (int r = 0; r + 1 < rings.Count; r++)
                    for (int s = 0; s < sides; s++)
                    {
                        int a = start + r * (sides + 1) + s, b = a + sides + 1;
                        triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                    }
            }
            List<(float, float, Vector3)> ring = new List<(float, float, Vector3)>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Quad(new Vector3(0, 0, -0.5f), Vector3.right * 0.5f, Vector3.up * 0.5f);
                    Quad(new Vector3(0, 0, 0.5f), Vector3.left * 0.5f, Vector3.up * 0.5f);
                    Quad(new Vector3(0.5f, 0, 0), Vector3.forward * 0.5f, Vector3.up * 0.5f);
                    Quad(new Vector3(-0.5f, 0, 0), Vector3.back * 0.5f, Vector3.up * 0.5f);
                    Quad(new Vector3(0, 0.5f, 0), Vector3.right * 0.5f, Vector3.forward * 0.5f);
                    Quad(new Vector3(0, -0.5f, 0), Vector3.right * 0.5f, Vector3.back * 0.5f);
                    break;
                case PrimitiveType.Plane:
                    // The plane is one quad of 4 vertices spanning 10 by 10 units, while Unity's
                    // plane mesh is a subdivided 10 by 10 grid.
                    Quad(Vector3.zero, Vector3.right * 5f, Vector3.forward * 5f);
                    break;
                case PrimitiveType.Quad:
                    Quad(Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f);
                    break;
                case PrimitiveType.Sphere:
                    // 13 rings of 25 vertices make a coarser sphere than Unity's built-in sphere
                    // mesh.
                    for (int i = 0; i <= 12; i++)
                    {
                        float a = -Mathf.PI / 2f + i * Mathf.PI / 12f;
                        ring.Add((0.5f * Mathf.Cos(a), 0.5f * Mathf.Sin(a), new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0)));
                    }
                    Revolve(ring, 24);
                    break;
                case PrimitiveType.Capsule:
                    for (int i = 0; i <= 6; i++)
                    {
                        float a = -Mathf.PI / 2f + i * Mathf.PI / 12f;
                        ring.Add((0.5f * Mathf.Cos(a), -0.5f + 0.5f * Mathf.Sin(a), new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0)));
                    }
                    for (int i = 6; i <= 12; i++)
                    {
                        float a = -Mathf.PI / 2f + i * Mathf.PI / 12f;
                        ring.Add((0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a), new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0)));
                    }
                    Revolve(ring, 24);
                    break;
                default:
                    ring.Add((0f, -1f, Vector3.down));
                    ring.Add((0.5f, -1f, Vector3.down));
                    Revolve(ring, 24);
                    ring.Clear();
                    ring.Add((0.5f, -1f, Vector3.right));
                    ring.Add((0.5f, 1f, Vector3.right));
                    Revolve(ring, 24);
                    ring.Clear();
                    ring.Add((0.5f, 1f, Vector3.up));
                    ring.Add((0f, 1f, Vector3.up));
                    Revolve(ring, 24);
                    break;
            }
            mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            meshes[type] = mesh;
            return mesh;
        }
    }
}

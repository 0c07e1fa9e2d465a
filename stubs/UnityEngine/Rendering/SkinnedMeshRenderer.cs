// Stand-in for UnityEngine's SkinnedMeshRenderer (host engine, not rebuilt): BakeMesh really skins the
// shared mesh with the bones' current poses and bind poses, into this renderer's local space.
using System.Linq;

namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];

        internal override Mesh BoundsMesh => sharedMesh;

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// This stub ignores useScale, skips blend shapes and copies only positions, normals,
        /// colours, the first UV set and indices. Unity's BakeMesh uses the flag to decide whether
        /// the renderer's scale is baked in, also applies blend shapes and keeps tangents.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Mesh source = sharedMesh;
            mesh.Clear();
            if (source == null) return;
            Vector3[] vertices = source.vertices, normals = source.normals;
            BoneWeight[] weights = source.boneWeights;
            Matrix4x4[] bindposes = source.bindposes;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            if (weights.Length == vertices.Length && bones != null && bones.Length > 0)
            {
                Matrix4x4[] skin = bones.Select((bone, i) => bone != null && i < bindposes.Length ? toLocal * bone.localToWorldMatrix * bindposes[i] : Matrix4x4.identity).ToArray();
                for (int v = 0; v < vertices.Length; v++)
                {
                    BoneWeight w = weights[v];
                    Vector3 p = vertices[v], position = Vector3.zero, normal = Vector3.zero;
                    void Add(int bone, float weight)
                    {
                        if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
                        position += skin[bone].MultiplyPoint3x4(p) * weight;
                        if (normals.Length == vertices.Length) normal += skin[bone].MultiplyVector(normals[v]) * weight;
                    }
                    Add(w.boneIndex0, w.weight0);
                    Add(w.boneIndex1, w.weight1);
                    Add(w.boneIndex2, w.weight2);
                    Add(w.boneIndex3, w.weight3);
                    vertices[v] = position;
                    if (normals.Length == vertices.Length) normals[v] = normal.normalized;
                }
            }
            mesh.vertices = vertices;
            if (normals.Length == vertices.Length) mesh.normals = normals;
            mesh.colors = source.colors;
            mesh.uv = source.uv;
            mesh.subMeshCount = source.subMeshCount;
            for (int i = 0; i < source.subMeshCount; i++) mesh.SetIndices(source.GetIndices(i), source.GetTopology(i), i);
            mesh.RecalculateBounds();
        }
    }
}

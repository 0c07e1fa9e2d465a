// Stand-in for UnityEngine's mesh support types (host engine, not rebuilt): update flags, index format,
// topology, vertex attribute layout, submesh descriptors and bone weights.
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity's MeshUpdateFlags also has DontValidateIndices, DontResetBoneBounds and
    /// DontNotifyMeshUsers, which are not defined here.
    /// </summary>
    [System.Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontRecalculateBounds = 8
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    /// <summary>
    /// Unity's VertexAttribute also has BlendWeight and BlendIndices after TexCoord7, which are not
    /// defined here.
    /// </summary>
    public enum VertexAttribute
    {
        Position = 0,
        Normal,
        Tangent,
        Color,
        TexCoord0,
        TexCoord1,
        TexCoord2,
        TexCoord3,
        TexCoord4,
        TexCoord5,
        TexCoord6,
        TexCoord7
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public Bounds bounds { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            bounds = default;
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Only Triangles is defined here; Unity's MeshTopology also has Quads, Lines, LineStrip and
    /// Points.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0
    }

    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    public struct BoneWeight1
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }
    }
}

// Stand-in for UnityEngine's Mesh (host engine, not rebuilt): real vertex, index, submesh, skin and
// blend shape storage. The raw buffer path packs every channel as Float32 into one interleaved stream.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Each vertex channel lives in its own managed array, the indices of every submesh share one
    /// list sliced by start and count, and blend shapes are named lists of frames. SetIndices
    /// splices that list and shifts the start of every later submesh. The raw buffer methods pack
    /// and unpack the channel arrays through the Float32 layout from GetVertexAttributes.
    /// AfterClone copies each array and list, so a clone shares none of them.
    /// </summary>
    public sealed class Mesh : Object
    {
        internal Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Color[] m_Colors = new Color[0];
        private Vector4[][] m_Uvs = new Vector4[8][];
        private int[] m_UvDimensions = new int[8];
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private List<int> m_Indices = new List<int>();
        private List<SubMeshDescriptor> m_SubMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        private VertexAttributeDescriptor[] m_Layout;
        private List<(string name, List<(float weight, Vector3[] vertices, Vector3[] normals, Vector3[] tangents)> frames)> m_Shapes = new List<(string, List<(float, Vector3[], Vector3[], Vector3[])>)>();

        public Mesh()
        {
            name = "";
        }

        internal override void AfterClone()
        {
            m_Vertices = (Vector3[])m_Vertices.Clone();
            m_Normals = (Vector3[])m_Normals.Clone();
            m_Tangents = (Vector4[])m_Tangents.Clone();
            m_Colors = (Color[])m_Colors.Clone();
            m_Uvs = m_Uvs.Select(channel => (Vector4[])channel?.Clone()).ToArray();
            m_UvDimensions = (int[])m_UvDimensions.Clone();
            m_BoneWeights = (BoneWeight[])m_BoneWeights.Clone();
            m_Bindposes = (Matrix4x4[])m_Bindposes.Clone();
            m_Indices = new List<int>(m_Indices);
            m_SubMeshes = new List<SubMeshDescriptor>(m_SubMeshes);
            m_Shapes = m_Shapes.Select(s => (s.name, new List<(float, Vector3[], Vector3[], Vector3[])>(s.frames))).ToList();
        }

        public bool isReadable { get; internal set; } = true;
        public bool isDynamic { get; private set; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;
        /// <summary>
        /// Fixed at 1 here; Unity counts the vertex streams that the mesh's layout uses.
        /// </summary>
        public int vertexBufferCount => 1;
        public int blendShapeCount => m_Shapes.Count;
        public int bindposeCount => m_Bindposes.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => SetVertices(value);
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])m_Tangents.Clone();
            set => m_Tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone();
        }

        public Color[] colors
        {
            get => (Color[])m_Colors.Clone();
            set => m_Colors = value == null ? new Color[0] : (Color[])value.Clone();
        }

        public Vector2[] uv
        {
            get => GetUv2(0);
            set => SetUVs(0, value);
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])m_BoneWeights.Clone();
            set => m_BoneWeights = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone();
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_Bindposes.Clone();
            set => m_Bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone();
        }

        public int[] triangles
        {
            get => AllTriangles();
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                value = Math.Max(0, value);
                m_SubMeshes = new List<SubMeshDescriptor>(m_SubMeshes);
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMeshDescriptor(m_Indices.Count, 0));
            }
        }

        internal int[] AllTriangles()
        {
            List<int> all = new List<int>();
            for (int i = 0; i < m_SubMeshes.Count; i++)
                if (m_SubMeshes[i].topology == MeshTopology.Triangles) all.AddRange(GetIndices(i));
            return all.ToArray();
        }

        private Vector2[] GetUv2(int channel) => m_Uvs[channel] == null ? new Vector2[0] : m_Uvs[channel].Select(v => new Vector2(v.x, v.y)).ToArray();

        /// <summary>
        /// keepVertexLayout is ignored, and a layout set by SetVertexBufferParams stays either way;
        /// Unity keeps the layout only when the argument is true.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Colors = new Color[0];
            m_Uvs = new Vector4[8][];
            m_UvDimensions = new int[8];
            m_BoneWeights = new BoneWeight[0];
            m_Indices = new List<int>();
            m_SubMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
            m_Shapes = new List<(string, List<(float, Vector3[], Vector3[], Vector3[])>)>();
            bounds = default;
        }

        public void MarkDynamic() => isDynamic = true;

        public void SetVertices(Vector3[] inVertices)
        {
            m_Vertices = inVertices == null ? new Vector3[0] : (Vector3[])inVertices.Clone();
            RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices?.ToArray());

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_Vertices);
        }

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();

        public void GetNormals(List<Vector3> normals)
        {
            normals.Clear();
            normals.AddRange(m_Normals);
        }

        // Storage is replaced, never changed in place, so a copy made by Instantiate stays separate.
        private void StoreUvs(int channel, IEnumerable<Vector4> values, int dimension)
        {
            m_Uvs = (Vector4[][])m_Uvs.Clone();
            m_UvDimensions = (int[])m_UvDimensions.Clone();
            m_Uvs[channel] = values?.ToArray();
            m_UvDimensions[channel] = m_Uvs[channel] == null || m_Uvs[channel].Length == 0 ? 0 : dimension;
            if (m_UvDimensions[channel] == 0) m_Uvs[channel] = null;
        }

        public void SetUVs(int channel, Vector2[] uvs) => StoreUvs(channel, uvs?.Select(v => new Vector4(v.x, v.y, 0, 0)), 2);

        public void SetUVs(int channel, List<Vector2> uvs) => StoreUvs(channel, uvs?.Select(v => new Vector4(v.x, v.y, 0, 0)), 2);

        public void SetUVs(int channel, List<Vector4> uvs) => StoreUvs(channel, uvs, 4);

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (m_Uvs[channel] != null) uvs.AddRange(m_Uvs[channel]);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Specified submesh (" + submesh + ") is out of range.");
            int[] values = indices ?? new int[0];
            foreach (int index in values)
                if (index + baseVertex < 0 || index + baseVertex >= m_Vertices.Length) throw new ArgumentException("Mesh.SetIndices: some indices are referencing out of bounds vertices.");
            SubMeshDescriptor old = m_SubMeshes[submesh];
            m_Indices = new List<int>(m_Indices);
            m_SubMeshes = new List<SubMeshDescriptor>(m_SubMeshes);
            m_Indices.RemoveRange(old.indexStart, old.indexCount);
            m_Indices.InsertRange(old.indexStart, values.Select(index => index + baseVertex));
            int delta = values.Length - old.indexCount;
            for (int i = submesh + 1; i < m_SubMeshes.Count; i++)
            {
                SubMeshDescriptor later = m_SubMeshes[i];
                later.indexStart += delta;
                m_SubMeshes[i] = later;
            }
            m_SubMeshes[submesh] = new SubMeshDescriptor(old.indexStart, values.Length, topology);
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public int[] GetIndices(int submesh)
        {
            SubMeshDescriptor descriptor = m_SubMeshes[submesh];
            return m_Indices.GetRange(descriptor.indexStart, descriptor.indexCount).ToArray();
        }

        public int[] GetTriangles(int submesh) => GetTopology(submesh) == MeshTopology.Triangles ? GetIndices(submesh) : new int[0];

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(GetTriangles(submesh));
        }

        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].indexCount;

        public MeshTopology GetTopology(int submesh) => m_SubMeshes[submesh].topology;

        public SubMeshDescriptor GetSubMesh(int index) => m_SubMeshes[index];

        /// <summary>
        /// flags are ignored and the descriptor is stored as given, with no checks; Unity works out
        /// the submesh bounds and vertex range unless the flags say not to.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            m_SubMeshes = new List<SubMeshDescriptor>(m_SubMeshes);
            m_SubMeshes[index] = desc;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[m_Vertices.Length];
            int[] all = AllTriangles();
            for (int i = 0; i + 2 < all.Length; i += 3)
            {
                int a = all[i], b = all[i + 1], c = all[i + 2];
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]).normalized;
                sums[a] += face;
                sums[b] += face;
                sums[c] += face;
            }
            m_Normals = sums.Select(n => n.normalized).ToArray();
        }

        public NativeArray<byte> GetBonesPerVertex() =>
            new NativeArray<byte>(m_BoneWeights.Length == 0 ? new byte[0] : m_BoneWeights.Select(w => (byte)Influences(w).Count()).ToArray());

        public NativeArray<BoneWeight1> GetAllBoneWeights() =>
            new NativeArray<BoneWeight1>(m_BoneWeights.SelectMany(Influences).ToArray());

        private static IEnumerable<BoneWeight1> Influences(BoneWeight w)
        {
            (int, float)[] all = { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) };
            return all.Where(p => p.Item2 > 0f).Select(p => new BoneWeight1 { boneIndex = p.Item1, weight = p.Item2 });
        }

        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            BoneWeight[] result = new BoneWeight[bonesPerVertex.Length];
            int cursor = 0;
            for (int i = 0; i < result.Length; i++)
            {
                BoneWeight w = default;
                for (int k = 0; k < bonesPerVertex[i]; k++, cursor++)
                {
                    BoneWeight1 one = weights[cursor];
                    if (k == 0) { w.boneIndex0 = one.boneIndex; w.weight0 = one.weight; }
                    else if (k == 1) { w.boneIndex1 = one.boneIndex; w.weight1 = one.weight; }
                    else if (k == 2) { w.boneIndex2 = one.boneIndex; w.weight2 = one.weight; }
                    else if (k == 3) { w.boneIndex3 = one.boneIndex; w.weight3 = one.weight; }
                }
                result[i] = w;
            }
            m_BoneWeights = result;
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            m_Shapes = m_Shapes.Select(s => (s.name, new List<(float, Vector3[], Vector3[], Vector3[])>(s.frames))).ToList();
            int index = m_Shapes.FindIndex(s => s.name == shapeName);
            if (index < 0)
            {
                m_Shapes.Add((shapeName, new List<(float, Vector3[], Vector3[], Vector3[])>()));
                index = m_Shapes.Count - 1;
            }
            m_Shapes[index].frames.Add((frameWeight, (Vector3[])deltaVertices?.Clone(), (Vector3[])deltaNormals?.Clone(), (Vector3[])deltaTangents?.Clone()));
        }

        public string GetBlendShapeName(int shapeIndex) => m_Shapes[shapeIndex].name;

        public int GetBlendShapeFrameCount(int shapeIndex) => m_Shapes[shapeIndex].frames.Count;

        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => m_Shapes[shapeIndex].frames[frameIndex].weight;

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var frame = m_Shapes[shapeIndex].frames[frameIndex];
            if (deltaVertices != null && frame.vertices != null) Array.Copy(frame.vertices, deltaVertices, Math.Min(frame.vertices.Length, deltaVertices.Length));
            if (deltaNormals != null && frame.normals != null) Array.Copy(frame.normals, deltaNormals, Math.Min(frame.normals.Length, deltaNormals.Length));
            if (deltaTangents != null && frame.tangents != null) Array.Copy(frame.tangents, deltaTangents, Math.Min(frame.tangents.Length, deltaTangents.Length));
        }

        // Raw buffers: every present channel as Float32, interleaved in stream 0, in VertexAttribute order.
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            if (m_Layout != null) return (VertexAttributeDescriptor[])m_Layout.Clone();
            // Unity reports the formats and streams the mesh really stores, which need not be
            // Float32 or a single stream. Here a channel whose length differs from the vertex
            // count is left out of the layout.
            List<VertexAttributeDescriptor> layout = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
            if (m_Normals.Length == m_Vertices.Length && m_Normals.Length > 0) layout.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (m_Tangents.Length == m_Vertices.Length && m_Tangents.Length > 0) layout.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (m_Colors.Length == m_Vertices.Length && m_Colors.Length > 0) layout.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            for (int channel = 0; channel < 8; channel++)
                if (m_Uvs[channel] != null && m_Uvs[channel].Length == m_Vertices.Length)
                    layout.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + channel, VertexAttributeFormat.Float32, m_UvDimensions[channel]));
            return layout.ToArray();
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            m_Layout = (VertexAttributeDescriptor[])attributes.Clone();
            // Unity accepts other formats and several streams, but this stub throws for any
            // attribute that is not Float32 in stream 0.
            foreach (VertexAttributeDescriptor attribute in m_Layout)
                if (attribute.format != VertexAttributeFormat.Float32 || attribute.stream != 0) throw new NotSupportedException("The stand-in mesh keeps Float32 attributes in stream 0 only.");
            m_Vertices = new Vector3[vertexCount];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Colors = new Color[0];
            m_Uvs = new Vector4[8][];
            m_UvDimensions = new int[8];
            foreach (VertexAttributeDescriptor attribute in m_Layout)
            {
                if (attribute.attribute == VertexAttribute.Normal) m_Normals = new Vector3[vertexCount];
                else if (attribute.attribute == VertexAttribute.Tangent) m_Tangents = new Vector4[vertexCount];
                else if (attribute.attribute == VertexAttribute.Color) m_Colors = new Color[vertexCount];
                else if (attribute.attribute >= VertexAttribute.TexCoord0 && attribute.attribute <= VertexAttribute.TexCoord7)
                {
                    int channel = attribute.attribute - VertexAttribute.TexCoord0;
                    m_Uvs[channel] = new Vector4[vertexCount];
                    m_UvDimensions[channel] = attribute.dimension;
                }
            }
        }

        private float[] Pack()
        {
            VertexAttributeDescriptor[] layout = GetVertexAttributes();
            int stride = layout.Sum(a => a.dimension);
            float[] packed = new float[stride * m_Vertices.Length];
            for (int v = 0, at = 0; v < m_Vertices.Length; v++)
                foreach (VertexAttributeDescriptor attribute in layout)
                {
                    Vector4 value = Channel(attribute.attribute, v);
                    for (int k = 0; k < attribute.dimension; k++) packed[at++] = value[k];
                }
            return packed;
        }

        private Vector4 Channel(VertexAttribute attribute, int v)
        {
            switch (attribute)
            {
                case VertexAttribute.Position: return m_Vertices[v];
                case VertexAttribute.Normal: return m_Normals[v];
                case VertexAttribute.Tangent: return m_Tangents[v];
                case VertexAttribute.Color: return new Vector4(m_Colors[v].r, m_Colors[v].g, m_Colors[v].b, m_Colors[v].a);
                default: return m_Uvs[attribute - VertexAttribute.TexCoord0][v];
            }
        }

        /// <summary>
        /// Any index gives a new buffer holding a copy packed at call time, so later edits to the
        /// mesh do not show in it. Unity instead hands back a buffer over the mesh's own vertex
        /// data.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            float[] packed = Pack();
            GraphicsBuffer buffer = new GraphicsBuffer(GraphicsBuffer.Target.Vertex, packed.Length, 4);
            buffer.SetData(packed);
            return buffer;
        }

        /// <summary>
        /// Like GetVertexBuffer, this gives a snapshot copy, whereas Unity's buffer is the mesh's
        /// own index data.
        /// </summary>
        public GraphicsBuffer GetIndexBuffer()
        {
            if (indexFormat == IndexFormat.UInt16)
            {
                GraphicsBuffer small = new GraphicsBuffer(GraphicsBuffer.Target.Index, m_Indices.Count, 2);
                small.SetData(m_Indices.Select(i => (ushort)i).ToArray());
                return small;
            }
            GraphicsBuffer buffer = new GraphicsBuffer(GraphicsBuffer.Target.Index, m_Indices.Count, 4);
            buffer.SetData(m_Indices.Select(i => (uint)i).ToArray());
            return buffer;
        }

        /// <summary>
        /// The stream argument is ignored, and the data is scattered into the per-channel arrays
        /// one float at a time rather than copied as raw bytes into a stream.
        /// </summary>
        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            VertexAttributeDescriptor[] layout = GetVertexAttributes();
            int stride = layout.Sum(a => a.dimension) * 4;
            float[] floats = NativeArray<float>.FromBytes(data.ToBytes(dataStart, count)).m_Array;
            int firstByte = meshBufferStart * System.Runtime.InteropServices.Marshal.SizeOf<T>();
            for (int f = 0; f < floats.Length; f++)
            {
                int offset = firstByte + f * 4, v = offset / stride, within = (offset % stride) / 4;
                if (v >= m_Vertices.Length) break;
                foreach (VertexAttributeDescriptor attribute in layout)
                {
                    if (within < attribute.dimension)
                    {
                        WriteChannel(attribute.attribute, v, within, floats[f]);
                        break;
                    }
                    within -= attribute.dimension;
                }
            }
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        private void WriteChannel(VertexAttribute attribute, int v, int component, float value)
        {
            switch (attribute)
            {
                case VertexAttribute.Position: m_Vertices[v][component] = value; break;
                case VertexAttribute.Normal: m_Normals[v][component] = value; break;
                case VertexAttribute.Tangent: m_Tangents[v][component] = value; break;
                case VertexAttribute.Color: m_Colors[v][component] = value; break;
                default: m_Uvs[attribute - VertexAttribute.TexCoord0][v][component] = value; break;
            }
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            m_Indices = new List<int>(new int[indexCount]);
        }

        /// <summary>
        /// flags are ignored and no index is checked against the vertex count; Unity validates
        /// indices unless MeshUpdateFlags.DontValidateIndices is set.
        /// </summary>
        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            for (int i = 0; i < count; i++)
            {
                object value = data[dataStart + i];
                m_Indices[meshBufferStart + i] = value is ushort small ? small : value is uint large ? (int)large : Convert.ToInt32(value);
            }
        }
    }
}

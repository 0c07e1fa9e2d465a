/*
 * Produces a gradient-ready copy of a mesh. Build first makes an unreadable mesh CPU-readable
 * through a blocking GPU readback. BuildBands then slices every triangle into horizontal slabs
 * along an up direction and emits one output submesh per non-empty (source submesh, band) pair.
 * Each output vertex is a Point, a weighted blend of one source triangle's three corners, so
 * positions, normals, tangents, colours, UVs, skin weights and blend shape deltas are all derived
 * with the same weights. The returned Ramp owns its new mesh, and temporary copies are destroyed
 * here.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace EndlessContainment
{
    // Builds banded gradient geometry. A triangle never spans two bands;
    // every split point is computed by interpolating all vertex attributes and
    // every available UV channel exactly.
    internal static class UniformMesh
    {
        /// <summary>
        /// Band i covers normalised height i/24 to (i+1)/24. The first and last bands also take
        /// everything below 0 and above 1.
        /// </summary>
        private const int Bands = 24;
        /// <summary>
        /// Skips bounds recalculation on buffer uploads, because bounds are copied from the source
        /// afterwards.
        /// </summary>
        private const MeshUpdateFlags CopyFlags = MeshUpdateFlags.DontRecalculateBounds;

        /// <summary>
        /// Snaps a direction to the signed world axis with the largest component. Ties favour y,
        /// then x. For example, (0.2, -0.9, 0.1) becomes (0, -1, 0). Mathf.Sign returns 1 for zero,
        /// so a zero vector gives Vector3.up.
        /// </summary>
        internal static Vector3 ClosestAxis(Vector3 up)
        {
            float x = Mathf.Abs(up.x), y = Mathf.Abs(up.y), z = Mathf.Abs(up.z);
            if (y >= x && y >= z) return Vector3.up * Mathf.Sign(up.y);
            return x >= z ? Vector3.right * Mathf.Sign(up.x) : Vector3.forward * Mathf.Sign(up.z);
        }

        /// <summary>
        /// Returns null when the mesh cannot be read, has no usable geometry, or throws. Exceptions
        /// are logged as warnings rather than passed on. Only the temporary readable copy is
        /// destroyed, never the source.
        /// </summary>
        internal static Ramp Build(Mesh source, Vector3 up)
        {
            Mesh readable = null;
            try
            {
                if (!source.isReadable) readable = ReadMesh(source);
                // ReadMesh returns null when async readback is unsupported or the mesh has blend
                // shapes. In those cases nothing can be built.
                if (!source.isReadable && readable == null) return null;
                return BuildBands(readable != null ? readable : source, up);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not render a gradient on " + source.name + ". " + exception.Message);
                return null;
            }
            finally
            {
                if (readable != null) UnityEngine.Object.Destroy(readable);
            }
        }

        internal static Mesh ReadMesh(Mesh source)
        {
            // This copy path does not transfer blend shapes, so unreadable meshes that have them
            // are rejected outright.
            if (!SystemInfo.supportsAsyncGPUReadback || source.blendShapeCount != 0) return null;
            Mesh readable = new Mesh();
            readable.name = source.name + " readable copy";
            readable.hideFlags = HideFlags.DontSave;
            try
            {
                // The copy reuses the source's exact attribute layout and stream split, so each
                // stream's raw bytes can be copied unchanged.
                readable.SetVertexBufferParams(source.vertexCount, source.GetVertexAttributes());
                for (int stream = 0; stream < source.vertexBufferCount; stream++)
                {
                    using (GraphicsBuffer vertices = source.GetVertexBuffer(stream))
                    {
                        AsyncGPUReadbackRequest request = AsyncGPUReadback.Request(vertices);
                        // Blocks until the GPU finishes, which makes the whole method synchronous.
                        request.WaitForCompletion();
                        if (request.hasError) throw new InvalidOperationException("The mesh vertex buffer could not be read.");
                        NativeArray<byte> data = request.GetData<byte>();
                        readable.SetVertexBufferData(data, 0, 0, data.Length, stream, CopyFlags);
                    }
                }
                using (GraphicsBuffer indices = source.GetIndexBuffer())
                {
                    AsyncGPUReadbackRequest request = AsyncGPUReadback.Request(indices);
                    request.WaitForCompletion();
                    if (request.hasError) throw new InvalidOperationException("The mesh index buffer could not be read.");
                    // The data is read with the element type of the source index format, so
                    // data.Length is the index count rather than a byte count.
                    if (source.indexFormat == IndexFormat.UInt16)
                    {
                        NativeArray<ushort> data = request.GetData<ushort>();
                        readable.SetIndexBufferParams(data.Length, IndexFormat.UInt16);
                        readable.SetIndexBufferData(data, 0, 0, data.Length, CopyFlags);
                    }
                    else
                    {
                        NativeArray<uint> data = request.GetData<uint>();
                        readable.SetIndexBufferParams(data.Length, IndexFormat.UInt32);
                        readable.SetIndexBufferData(data, 0, 0, data.Length, CopyFlags);
                    }
                }
                // Submesh descriptors refer to ranges in the index buffer, so they are set only
                // after the indices are in place.
                readable.subMeshCount = source.subMeshCount;
                for (int subMesh = 0; subMesh < source.subMeshCount; subMesh++)
                    readable.SetSubMesh(subMesh, source.GetSubMesh(subMesh), CopyFlags);
                readable.bounds = source.bounds;
                if (source.bindposeCount > 0)
                {
                    readable.bindposes = source.bindposes;
                    NativeArray<byte> bones = source.GetBonesPerVertex();
                    NativeArray<BoneWeight1> weights = source.GetAllBoneWeights();
                    // Missing or mismatched skin data throws. The catch below destroys the partial
                    // copy, and Build turns the failure into a logged null.
                    if (!bones.IsCreated || bones.Length != source.vertexCount || !weights.IsCreated || weights.Length == 0)
                        throw new InvalidOperationException("The mesh skin weights could not be read.");
                    readable.SetBoneWeights(bones, weights);
                }
                return readable;
            }
            catch
            {
                // Destroys the half-built copy before rethrowing, so no partially filled mesh
                // escapes.
                UnityEngine.Object.Destroy(readable);
                throw;
            }
        }

        private static Ramp BuildBands(Mesh source, Vector3 up)
        {
            Vector3[] vertices = source.vertices;
            if (vertices.Length == 0 || source.subMeshCount == 0) return null;
            float low = float.PositiveInfinity, high = float.NegativeInfinity;
            float[] heights = new float[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                // Height is the projection onto up. A positive scale on up cancels in the
                // normalisation below.
                heights[i] = Vector3.Dot(vertices[i], up);
                low = Mathf.Min(low, heights[i]);
                high = Mathf.Max(high, heights[i]);
            }
            // Meshes less than 0.01 units tall along up yield no ramp.
            if (high - low < 0.01f) return null;
            float lowCut = Mathf.Lerp(low, high, 0.15f), highCut = Mathf.Lerp(low, high, 0.87f);
            // Remaps heights so the 15% point becomes 0 and the 87% point becomes 1. For example,
            // with low 0 and high 2, lowCut is 0.3 and highCut is 1.74, so a vertex at 1.02 maps
            // to 0.5. Lower vertices go negative and fall into band 0.
            for (int i = 0; i < heights.Length; i++) heights[i] = (heights[i] - lowCut) / (highCut - lowCut);

            List<Point> points = new List<Point>();
            List<List<int>> submeshes = new List<List<int>>();
            List<(int subMesh, float height)> slots = new List<(int subMesh, float height)>();
            // These buffers are reused for every triangle. Clipping a triangle against two planes
            // yields at most five vertices, so six slots suffice.
            Sample[] triangle = new Sample[3], temporary = new Sample[6], output = new Sample[6];
            for (int subMesh = 0; subMesh < source.subMeshCount; subMesh++)
            {
                // A single non-triangle submesh makes the whole build return null.
                if (source.GetTopology(subMesh) != MeshTopology.Triangles) return null;
                int[] indices = source.GetTriangles(subMesh);
                List<int>[] bands = new List<int>[Bands];
                for (int offset = 0; offset < indices.Length; offset += 3)
                {
                    int a = indices[offset], b = indices[offset + 1], c = indices[offset + 2];
                    // The corners carry unit weights (1,0,0), (0,1,0) and (0,0,1), so clipped
                    // vertices end up with barycentric coordinates over a, b and c.
                    triangle[0] = new Sample(Vector3.right, heights[a]);
                    triangle[1] = new Sample(Vector3.up, heights[b]);
                    triangle[2] = new Sample(Vector3.forward, heights[c]);
                    int first = Band(Mathf.Min(heights[a], Mathf.Min(heights[b], heights[c])));
                    // Only bands the triangle can reach are visited. For heights 0.1, 0.3 and 0.2,
                    // first is floor(2.4)=2 and last is floor(7.2)=7.
                    int last = Band(Mathf.Max(heights[a], Mathf.Max(heights[b], heights[c])));
                    for (int band = first; band <= last; band++)
                    {
                        // The first cut keeps the part at or above the band's lower plane, and the
                        // second keeps the part at or below its upper plane. The bottom band skips
                        // its lower cut and the top band skips its upper cut, so out-of-range
                        // geometry stays in the end bands.
                        int count = Cut(triangle, 3, temporary, band / (float)Bands, true, band == 0);
                        count = Cut(temporary, count, output, (band + 1) / (float)Bands, false, band == Bands - 1);
                        // Slices that only touch a plane along an edge or at a point give fewer
                        // than three vertices and are dropped.
                        if (count < 3) continue;
                        List<int> slotTriangles = bands[band] ?? (bands[band] = new List<int>());
                        int vertexStart = points.Count;
                        // Every slice gets its own vertices, with none shared between slices or
                        // triangles.
                        for (int i = 0; i < count; i++) points.Add(new Point(a, b, c, output[i].weights));
                        // Fans out from the first vertex. This works because each slice is convex,
                        // and Cut keeps the vertex order, so the winding is preserved.
                        for (int i = 1; i < count - 1; i++)
                        {
                            slotTriangles.Add(vertexStart);
                            slotTriangles.Add(vertexStart + i);
                            slotTriangles.Add(vertexStart + i + 1);
                        }
                    }
                }
                for (int band = 0; band < Bands; band++)
                    if (bands[band] != null) { submeshes.Add(bands[band]); slots.Add((subMesh, band / (Bands - 1f))); }
            }
            if (points.Count == 0) return null;

            Mesh result = new Mesh();
            result.name = source.name + " gradient";
            result.hideFlags = HideFlags.DontSave;
            // 16-bit indices only reach 65535, so larger vertex counts switch to 32-bit.
            result.indexFormat = points.Count >= 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            try
            {
                result.vertices = points.ConvertAll(p => p.From(vertices)).ToArray();
                Vector3[] normals = source.normals;
                Vector4[] tangents = source.tangents;
                Color[] colors = source.colors;
                // Each channel is copied only when its length matches the vertex count, which
                // excludes absent, empty channels. Normals are renormalised because blending
                // shortens them.
                if (normals.Length == vertices.Length) result.normals = points.ConvertAll(p => p.From(normals).normalized).ToArray();
                if (tangents.Length == vertices.Length) result.tangents = points.ConvertAll(p => Tangent(p.From(tangents))).ToArray();
                if (colors.Length == vertices.Length) result.colors = points.ConvertAll(p => p.From(colors)).ToArray();
                // UVs are read as Vector4, so two-, three- and four-component channels survive
                // intact.
                for (int channel = 0; channel < 8; channel++)
                {
                    List<Vector4> uv = new List<Vector4>();
                    source.GetUVs(channel, uv);
                    if (uv.Count != vertices.Length) continue;
                    result.SetUVs(channel, points.ConvertAll(p => p.From(uv)));
                }
                SetSkin(source, result, points);
                result.subMeshCount = submeshes.Count;
                // Bounds are not recalculated. Every slice lies inside a source triangle, so the
                // source bounds copied next still contain it.
                for (int i = 0; i < submeshes.Count; i++) result.SetTriangles(submeshes[i], i, false);
                result.bounds = source.bounds;
                // Reached with blend shapes only when the source was already readable, since
                // ReadMesh rejects such meshes.
                CopyBlendShapes(source, result, points);
                return new Ramp { mesh = result, slots = slots.ToArray() };
            }
            catch
            {
                // Destroys the unfinished result so a failure never leaks a mesh.
                UnityEngine.Object.Destroy(result);
                throw;
            }
        }

        /// <summary>
        /// mesh.subMeshCount equals slots.Length, and slot i describes submesh i.
        /// </summary>
        internal sealed class Ramp
        {
            internal Mesh mesh;
            internal (int subMesh, float height)[] slots;
        }

        private struct Sample
        {
            /// <summary>
            /// Barycentric weights over the current source triangle's corners.
            /// </summary>
            internal Vector3 weights;
            internal float height;
            internal Sample(Vector3 weights, float height) { this.weights = weights; this.height = height; }
        }

        private readonly struct Point
        {
            internal readonly int a, b, c;
            internal readonly Vector3 weights;
            internal Point(int a, int b, int c, Vector3 weights) { this.a = a; this.b = b; this.c = c; this.weights = weights; }
            /// <summary>
            /// Each overload blends one per-vertex channel by indexing the source arrays at a, b
            /// and c.
            /// </summary>
            internal Vector3 From(Vector3[] channel) => channel[a] * weights.x + channel[b] * weights.y + channel[c] * weights.z;
            internal Vector4 From(List<Vector4> channel) => channel[a] * weights.x + channel[b] * weights.y + channel[c] * weights.z;
            internal Vector4 From(Vector4[] channel) => channel[a] * weights.x + channel[b] * weights.y + channel[c] * weights.z;
            internal Color From(Color[] channel) => channel[a] * weights.x + channel[b] * weights.y + channel[c] * weights.z;
        }

        /// <summary>
        /// For example, 0.5 maps to band 12, 1.0 to floor(24) clamped to 23, and -0.2 to band 0.
        /// </summary>
        private static int Band(float height) => Mathf.Clamp(Mathf.FloorToInt(height * Bands), 0, Bands - 1);

        /// <summary>
        /// Polygon clipping against one plane. It walks each edge from the previous vertex to the
        /// current one, emits the crossing point when the edge crosses the plane, then keeps the
        /// current vertex if it is inside. Returns the new vertex count.
        /// </summary>
        private static int Cut(Sample[] input, int count, Sample[] output, float plane, bool keepAbove, bool skip)
        {
            if (count == 0) return 0;
            if (skip)
            {
                Array.Copy(input, output, count);
                return count;
            }
            int written = 0;
            Sample previous = input[count - 1];
            bool previousInside = Inside(previous.height, plane, keepAbove);
            for (int i = 0; i < count; i++)
            {
                Sample current = input[i];
                bool currentInside = Inside(current.height, plane, keepAbove);
                if (previousInside != currentInside)
                {
                    float amount = (plane - previous.height) / (current.height - previous.height);
                    // The fraction along the edge: for a previous height of 0.2, a current height
                    // of 0.6 and a plane at 0.25, it is 0.125. Crossings within 0.00001 of either
                    // endpoint are not emitted. Emitted points sit exactly on the plane.
                    if (amount > 0.00001f && amount < 0.99999f)
                        output[written++] = new Sample(Vector3.LerpUnclamped(previous.weights, current.weights, amount), plane);
                }
                if (currentInside) output[written++] = current;
                previous = current;
                previousInside = currentInside;
            }
            return written;
        }

        /// <summary>
        /// Both comparisons are inclusive, so a vertex lying on a plane belongs to the slices on
        /// both sides.
        /// </summary>
        private static bool Inside(float height, float plane, bool above) => above ? height >= plane : height <= plane;

        /// <summary>
        /// Normalises the blended direction and forces w to exactly ±1. A w of zero becomes 1.
        /// </summary>
        private static Vector4 Tangent(Vector4 value)
        {
            Vector3 xyz = new Vector3(value.x, value.y, value.z).normalized;
            return new Vector4(xyz.x, xyz.y, xyz.z, value.w < 0 ? -1 : 1);
        }

        /// <summary>
        /// For each new vertex, it gathers the corners' bone weights scaled by the barycentric
        /// weights and merges duplicate bones. It then keeps the four heaviest and rescales them to
        /// sum to 1. If a vertex's bones weigh 0.5, 0.3 and 0.2 plus smaller ones, the top four are
        /// divided by their own total.
        /// </summary>
        private static void SetSkin(Mesh original, Mesh mesh, List<Point> points)
        {
            BoneWeight[] weights = original.boneWeights;
            if (weights.Length == 0) return;
            mesh.bindposes = original.bindposes;
            BoneWeight[] skin = new BoneWeight[points.Count];
            // Holds three corners times four influences, which is the most any vertex can gather.
            var result = new (int bone, float weight)[12];
            for (int i = 0; i < points.Count; i++)
            {
                Point point = points[i];
                int count = 0;
                AddSkin(result, ref count, weights[point.a], point.weights.x);
                AddSkin(result, ref count, weights[point.b], point.weights.y);
                AddSkin(result, ref count, weights[point.c], point.weights.z);
                Array.Sort(result, 0, count, SkinOrder.Instance);
                // Clears leftovers from the previous vertex when fewer than four bones were
                // gathered.
                for (int slot = count; slot < 4; slot++) result[slot] = default;
                float total = result[0].weight + result[1].weight + result[2].weight + result[3].weight;
                // A vertex with no positive weight keeps a default all-zero BoneWeight.
                if (total <= 0) continue;
                skin[i] = new BoneWeight
                {
                    boneIndex0 = result[0].bone, weight0 = result[0].weight / total,
                    boneIndex1 = result[1].bone, weight1 = result[1].weight / total,
                    boneIndex2 = result[2].bone, weight2 = result[2].weight / total,
                    boneIndex3 = result[3].bone, weight3 = result[3].weight / total
                };
            }
            mesh.boneWeights = skin;
        }

        private static void AddSkin((int bone, float weight)[] result, ref int count, BoneWeight weight, float scale)
        {
            // A clipped vertex on an edge has a zero weight for the opposite corner, which then
            // contributes nothing.
            if (scale <= 0) return;
            AddWeight(result, ref count, weight.boneIndex0, weight.weight0 * scale);
            AddWeight(result, ref count, weight.boneIndex1, weight.weight1 * scale);
            AddWeight(result, ref count, weight.boneIndex2, weight.weight2 * scale);
            AddWeight(result, ref count, weight.boneIndex3, weight.weight3 * scale);
        }

        private static void AddWeight((int bone, float weight)[] result, ref int count, int bone, float weight)
        {
            if (weight <= 0) return;
            // A bone met again from another corner adds to its existing entry instead of taking a
            // new slot.
            for (int i = 0; i < count; i++) if (result[i].bone == bone) { result[i].weight += weight; return; }
            result[count++] = (bone, weight);
        }

        private sealed class SkinOrder : IComparer<(int bone, float weight)>
        {
            internal static readonly SkinOrder Instance = new SkinOrder();
            public int Compare((int bone, float weight) x, (int bone, float weight) y)
            {
                // Sorts by descending weight, with ties broken by ascending bone index, so the
                // chosen four are the same every time.
                int comparison = y.weight.CompareTo(x.weight);
                return comparison != 0 ? comparison : x.bone.CompareTo(y.bone);
            }
        }

        private static void CopyBlendShapes(Mesh original, Mesh mesh, List<Point> points)
        {
            if (original.blendShapeCount == 0) return;
            // These arrays are sized to the source vertex count and reused for every frame, since
            // each call overwrites them.
            Vector3[] vertices = new Vector3[original.vertexCount], normals = new Vector3[original.vertexCount], tangents = new Vector3[original.vertexCount];
            for (int shape = 0; shape < original.blendShapeCount; shape++)
            {
                string name = original.GetBlendShapeName(shape);
                for (int frame = 0; frame < original.GetBlendShapeFrameCount(shape); frame++)
                {
                    original.GetBlendShapeFrameVertices(shape, frame, vertices, normals, tangents);
                    // Keeps each shape's name and frame weight and blends the deltas with the same
                    // per-vertex weights as the positions.
                    mesh.AddBlendShapeFrame(name, original.GetBlendShapeFrameWeight(shape, frame),
                        points.ConvertAll(p => p.From(vertices)).ToArray(),
                        points.ConvertAll(p => p.From(normals)).ToArray(),
                        points.ConvertAll(p => p.From(tangents)).ToArray());
                }
            }
        }
    }
}

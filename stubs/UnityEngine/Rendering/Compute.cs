// Stand-in for UnityEngine's ComputeShader and ComputeBuffer (host engine, not rebuilt): uniforms and
// buffers are recorded, each Dispatch is logged with a snapshot of the uniforms; no kernel runs.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        public sealed class DispatchRecord
        {
            public int kernel;
            public int x, y, z;
            public Dictionary<string, object> uniforms;
        }

        public readonly Dictionary<string, object> uniforms = new Dictionary<string, object>();
        public readonly List<DispatchRecord> dispatches = new List<DispatchRecord>();
        public uint threadGroupX = 8, threadGroupY = 8, threadGroupZ = 8;

        public void SetFloat(string name, float val) => uniforms[name] = val;
        public void SetFloat(int nameID, float val) => uniforms[Shader.IdToName(nameID) ?? nameID.ToString()] = val;
        public void SetInt(string name, int val) => uniforms[name] = val;
        public void SetInt(int nameID, int val) => uniforms[Shader.IdToName(nameID) ?? nameID.ToString()] = val;
        public void SetVector(string name, Vector4 val) => uniforms[name] = val;
        public void SetVector(int nameID, Vector4 val) => uniforms[Shader.IdToName(nameID) ?? nameID.ToString()] = val;
        public void SetFloats(string name, params float[] values) => uniforms[name] = (float[])values.Clone();
        public void SetInts(string name, params int[] values) => uniforms[name] = (int[])values.Clone();
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => uniforms[kernelIndex + ":" + name] = buffer;
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => uniforms[kernelIndex + ":" + (Shader.IdToName(nameID) ?? nameID.ToString())] = buffer;
        public void SetTexture(int kernelIndex, string name, Texture texture) => uniforms[kernelIndex + ":" + name] = texture;
        public void SetTexture(int kernelIndex, int nameID, Texture texture) => uniforms[kernelIndex + ":" + (Shader.IdToName(nameID) ?? nameID.ToString())] = texture;

        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            x = threadGroupX;
            y = threadGroupY;
            z = threadGroupZ;
        }

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            dispatches.Add(new DispatchRecord { kernel = kernelIndex, x = threadGroupsX, y = threadGroupsY, z = threadGroupsZ, uniforms = new Dictionary<string, object>(uniforms) });
    }

    public enum ComputeBufferType
    {
        Default = 0,
        Raw = 1,
        Append = 2,
        Counter = 4,
        Structured = 16
    }

    public class ComputeBuffer : IDisposable
    {
        internal byte[] data;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default)
        {
        }

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            this.count = count;
            this.stride = stride;
            data = new byte[Math.Max(0, count * stride)];
        }

        public int count { get; }
        public int stride { get; }
        public bool IsValid() => data != null;

        public void SetData(Array data)
        {
            int size = Marshal.SizeOf(data.GetType().GetElementType());
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(handle.AddrOfPinnedObject(), this.data, 0, Math.Min(this.data.Length, data.Length * size));
            }
            finally
            {
                handle.Free();
            }
        }

        public void GetData(Array data)
        {
            int size = Marshal.SizeOf(data.GetType().GetElementType());
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(this.data, 0, handle.AddrOfPinnedObject(), Math.Min(this.data.Length, data.Length * size));
            }
            finally
            {
                handle.Free();
            }
        }

        public void Release() => data = null;

        public void Dispose() => Release();
    }
}

// Stand-in for UnityEngine's ComputeShader and ComputeBuffer (host engine, not rebuilt): uniforms and
// buffers are recorded, each Dispatch is logged with a snapshot of the uniforms; no kernel runs.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// Records uniforms and buffers by name and logs each Dispatch with a copy of the uniforms at
    /// that moment; no kernel runs.
    /// </summary>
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
        public void SetInt(string name, int val) => uniforms[name] = val;
        public void SetFloats(string name, params float[] values) => uniforms[name] = (float[])values.Clone();
        public void SetInts(string name, params int[] values) => uniforms[name] = (int[])values.Clone();
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => uniforms[kernelIndex + ":" + name] = buffer;

        /// <summary>
        /// Every kernel gives the public field values here, whereas Unity reports the kernel's own
        /// declared thread group size.
        /// </summary>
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
        Default = 0
    }

    public class ComputeBuffer : IDisposable
    {
        internal byte[] data;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default)
        {
        }

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            data = new byte[Math.Max(0, count * stride)];
        }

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

        public void Release() => data = null;

        public void Dispose() => Release();
    }
}

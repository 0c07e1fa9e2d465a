// Stand-in for UnityEngine's GPU buffers and readback (host engine, not rebuilt): a GraphicsBuffer holds
// bytes; a readback request hands them back at once; SystemInfo reports readback support.
using System;
using Unity.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Buffers are plain byte arrays; a readback copies them at once and never waits, unlike Unity,
    /// where the request finishes later.
    /// </summary>
    public class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1,
            Index = 2
        }

        internal byte[] data;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            data = new byte[Math.Max(0, count * stride)];
        }

        public void SetData<T>(T[] data) where T : struct
        {
            byte[] bytes = new NativeArray<T>(data).ToBytes(0, data.Length);
            Array.Copy(bytes, this.data, Math.Min(bytes.Length, this.data.Length));
        }

        public void Release() => data = null;

        public void Dispose() => Release();
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => true;
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] bytes;

        public bool hasError => bytes == null;

        public void WaitForCompletion()
        {
        }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => NativeArray<T>.FromBytes(bytes ?? Array.Empty<byte>());
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src) => new AsyncGPUReadbackRequest { bytes = src?.data == null ? null : (byte[])src.data.Clone() };
    }
}

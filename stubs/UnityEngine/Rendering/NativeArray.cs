// Stand-in for Unity.Collections' NativeArray (host engine, not rebuilt): a managed array behind the
// same shape; readbacks reinterpret raw bytes as the element type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Array;

        internal NativeArray(T[] array)
        {
            m_Array = array;
        }

        public bool IsCreated => m_Array != null;
        public int Length => m_Array?.Length ?? 0;

        public T this[int index]
        {
            get => m_Array[index];
            set => m_Array[index] = value;
        }

        public void Dispose() => m_Array = null;

        internal static NativeArray<T> FromBytes(byte[] bytes) => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(bytes).ToArray());

        internal byte[] ToBytes(int start, int count) => MemoryMarshal.AsBytes(new ReadOnlySpan<T>(m_Array, start, count)).ToArray();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Array ?? Array.Empty<T>())).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

// NativeArrayUnsafeUtility: named so the namespace exists (the plug-in names it in a using directive).
namespace Unity.Collections.LowLevel.Unsafe
{
    public static class NativeArrayUnsafeUtility
    {
    }
}

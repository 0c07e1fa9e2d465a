// Stand-in for Unity.Collections' NativeArray (host engine, not rebuilt): a managed array behind the
// same shape; readbacks reinterpret raw bytes as the element type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Array;

        public NativeArray(int length, Allocator allocator)
        {
            m_Array = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Array = (T[])array.Clone();
        }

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

        public T[] ToArray() => (T[])m_Array.Clone();

        public void Dispose() => m_Array = null;

        internal static NativeArray<T> FromBytes(byte[] bytes) => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(bytes).ToArray());

        internal byte[] ToBytes(int start, int count) => MemoryMarshal.AsBytes(new ReadOnlySpan<T>(m_Array, start, count)).ToArray();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Array ?? Array.Empty<T>())).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class NativeArrayUnsafeUtility
    {
        public static int GetLength<T>(NativeArray<T> array) where T : struct => array.Length;
    }
}

// Stand-in for Mirror's NetworkWriter and its pool (networking library, replaced by a small working
// one): a growable little-endian byte buffer; T values go through the Writer<T>.write slot.
using System;

namespace Mirror
{
    public class NetworkWriter
    {
        public const int DefaultCapacity = 1500;

        internal byte[] buffer = new byte[DefaultCapacity];

        public int Position;

        public int Capacity => buffer.Length;

        public void Reset()
        {
            Position = 0;
        }

        internal void EnsureCapacity(int value)
        {
            if (buffer.Length < value)
            {
                Array.Resize(ref buffer, Math.Max(value, buffer.Length * 2));
            }
        }

        public byte[] ToArray()
        {
            byte[] data = new byte[Position];
            Array.Copy(buffer, 0, data, 0, Position);
            return data;
        }

        public void WriteByte(byte value)
        {
            EnsureCapacity(Position + 1);
            buffer[Position++] = value;
        }

        public void WriteBytes(byte[] array, int offset, int count)
        {
            EnsureCapacity(Position + count);
            Array.Copy(array, offset, buffer, Position, count);
            Position += count;
        }

        internal void WriteLittleEndian(ulong value, int size)
        {
            EnsureCapacity(Position + size);
            for (int i = 0; i < size; i++)
            {
                buffer[Position++] = (byte)(value >> (8 * i));
            }
        }

        public void Write<T>(T value)
        {
            Action<NetworkWriter, T> writeDelegate = Writer<T>.write;
            if (writeDelegate == null)
            {
                throw new InvalidOperationException($"No writer found for {typeof(T)}. Register a Writer<{typeof(T).Name}>.write.");
            }
            writeDelegate(this, value);
        }

        public override string ToString()
        {
            return BitConverter.ToString(buffer, 0, Position);
        }
    }

    public class NetworkWriterPooled : NetworkWriter, IDisposable
    {
        public void Dispose()
        {
            NetworkWriterPool.Return(this);
        }
    }

    public static class NetworkWriterPool
    {
        private static readonly System.Collections.Generic.Stack<NetworkWriterPooled> pool = new System.Collections.Generic.Stack<NetworkWriterPooled>();

        public static NetworkWriterPooled Get()
        {
            NetworkWriterPooled writer = pool.Count > 0 ? pool.Pop() : new NetworkWriterPooled();
            writer.Reset();
            return writer;
        }

        public static void Return(NetworkWriterPooled writer)
        {
            if (writer != null && !pool.Contains(writer)) pool.Push(writer);
        }
    }
}

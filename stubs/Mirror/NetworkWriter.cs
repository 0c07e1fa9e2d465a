// Stand-in for Mirror's NetworkWriter (networking library, replaced by a small working
// one): a growable little-endian byte buffer; T values go through the Writer<T>.write slot.
using System;

namespace Mirror
{
    public class NetworkWriter
    {
        public const int DefaultCapacity = 1500;

        internal byte[] buffer = new byte[DefaultCapacity];

        public int Position;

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
                // Unlike Mirror, which logs an error and writes nothing when Writer<T>.write is
                // not set, this stub throws InvalidOperationException, so a value with no
                // registered writer aborts the whole message.
                throw new InvalidOperationException($"No writer found for {typeof(T)}. Register a Writer<{typeof(T).Name}>.write.");
            }
            writeDelegate(this, value);
        }

        public override string ToString()
        {
            return BitConverter.ToString(buffer, 0, Position);
        }
    }
}

// Stand-in for Mirror's NetworkReader (networking library, replaced by a small working
// one): reads the little-endian bytes a NetworkWriter produced; T values come through Reader<T>.read.
using System;
using System.IO;

namespace Mirror
{
    public class NetworkReader
    {
        internal ArraySegment<byte> buffer;

        public int Position;

        public NetworkReader(byte[] bytes)
        {
            // A null array gives an empty reader here, where Mirror's constructor fails on it.
            buffer = new ArraySegment<byte>(bytes ?? new byte[0]);
        }

        public int Remaining => buffer.Count - Position;

        public int Capacity => buffer.Count;

        private void Need(int count)
        {
            if (count < 0 || Remaining < count)
            {
                throw new EndOfStreamException($"ReadBytes can't read {count} bytes because it would read past the end of the stream. {this}");
            }
        }

        public byte ReadByte()
        {
            Need(1);
            return buffer.Array[buffer.Offset + Position++];
        }

        public byte[] ReadBytes(byte[] bytes, int count)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            if (bytes.Length < count) throw new ArgumentException("ReadBytes can't read " + count + " + bytes because the passed byte[] only has length " + bytes.Length);
            Need(count);
            Array.Copy(buffer.Array, buffer.Offset + Position, bytes, 0, count);
            Position += count;
            return bytes;
        }

        public ArraySegment<byte> ReadBytesSegment(int count)
        {
            Need(count);
            ArraySegment<byte> result = new ArraySegment<byte>(buffer.Array, buffer.Offset + Position, count);
            Position += count;
            return result;
        }

        internal ulong ReadLittleEndian(int size)
        {
            Need(size);
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value |= (ulong)buffer.Array[buffer.Offset + Position++] << (8 * i);
            }
            return value;
        }

        public T Read<T>()
        {
            Func<NetworkReader, T> readDelegate = Reader<T>.read;
            // A type with no reader throws here, where Mirror logs an error and returns
            // default(T).
            if (readDelegate == null)
            {
                throw new InvalidOperationException($"No reader found for {typeof(T)}. Register a Reader<{typeof(T).Name}>.read.");
            }
            return readDelegate(this);
        }

        public override string ToString()
        {
            return $"[{BitConverter.ToString(buffer.Array, buffer.Offset, buffer.Count)} @ {Position}/{Capacity}]";
        }
    }
}

// Stand-in for Mirror's built-in writers (networking library, replaced by a small working one):
// little-endian primitives, length-prefixed UTF-8 strings (0 = null) and byte arrays, Unity values.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Only part of Mirror's built-in writers is here: Mirror's nullable-value writers and its
    /// writers for Transform, GameObject, NetworkBehaviour, decimal and Uri have no counterpart in
    /// this stub.
    /// </summary>
    public static class NetworkWriterExtensions
    {
        public const int MaxStringLength = ushort.MaxValue - 1;

        private static readonly UTF8Encoding encoding = new UTF8Encoding(false, true);

        public static void WriteSByte(this NetworkWriter writer, sbyte value) => writer.WriteByte((byte)value);

        public static void WriteChar(this NetworkWriter writer, char value) => writer.WriteLittleEndian(value, 2);

        public static void WriteBool(this NetworkWriter writer, bool value) => writer.WriteByte((byte)(value ? 1 : 0));

        public static void WriteShort(this NetworkWriter writer, short value) => writer.WriteLittleEndian((ushort)value, 2);

        public static void WriteUShort(this NetworkWriter writer, ushort value) => writer.WriteLittleEndian(value, 2);

        public static void WriteInt(this NetworkWriter writer, int value) => writer.WriteLittleEndian((uint)value, 4);

        public static void WriteUInt(this NetworkWriter writer, uint value) => writer.WriteLittleEndian(value, 4);

        public static void WriteLong(this NetworkWriter writer, long value) => writer.WriteLittleEndian((ulong)value, 8);

        public static void WriteULong(this NetworkWriter writer, ulong value) => writer.WriteLittleEndian(value, 8);

        public static void WriteFloat(this NetworkWriter writer, float value) => writer.WriteLittleEndian((uint)BitConverter.SingleToInt32Bits(value), 4);

        public static void WriteDouble(this NetworkWriter writer, double value) => writer.WriteLittleEndian((ulong)BitConverter.DoubleToInt64Bits(value), 8);

        public static void WriteString(this NetworkWriter writer, string value)
        {
            if (value == null)
            {
                writer.WriteUShort(0);
                return;
            }
            byte[] bytes = encoding.GetBytes(value);
            if (bytes.Length > MaxStringLength)
            {
                throw new IndexOutOfRangeException($"NetworkWriter.WriteString - Value too long: {bytes.Length} bytes. Limit: {MaxStringLength} bytes");
            }
            writer.WriteUShort(checked((ushort)(bytes.Length + 1)));
            writer.WriteBytes(bytes, 0, bytes.Length);
        }

        public static void WriteBytesAndSize(this NetworkWriter writer, byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                writer.WriteUInt(0u);
                return;
            }
            writer.WriteUInt(checked((uint)count) + 1u);
            writer.WriteBytes(buffer, offset, count);
        }

        public static void WriteBytesAndSize(this NetworkWriter writer, byte[] buffer)
        {
            writer.WriteBytesAndSize(buffer, 0, buffer != null ? buffer.Length : 0);
        }

        public static void WriteBytesAndSizeSegment(this NetworkWriter writer, ArraySegment<byte> buffer)
        {
            writer.WriteBytesAndSize(buffer.Array, buffer.Offset, buffer.Count);
        }

        public static void WriteArray<T>(this NetworkWriter writer, T[] array)
        {
            if (array == null)
            {
                writer.WriteInt(-1);
                return;
            }
            writer.WriteInt(array.Length);
            foreach (T item in array) writer.Write(item);
        }

        public static void WriteList<T>(this NetworkWriter writer, List<T> list)
        {
            if (list == null)
            {
                writer.WriteInt(-1);
                return;
            }
            writer.WriteInt(list.Count);
            foreach (T item in list) writer.Write(item);
        }

        public static void WriteVector2(this NetworkWriter writer, Vector2 value)
        {
            writer.WriteFloat(value.x); writer.WriteFloat(value.y);
        }

        public static void WriteVector3(this NetworkWriter writer, Vector3 value)
        {
            writer.WriteFloat(value.x); writer.WriteFloat(value.y); writer.WriteFloat(value.z);
        }

        public static void WriteVector4(this NetworkWriter writer, Vector4 value)
        {
            writer.WriteFloat(value.x); writer.WriteFloat(value.y); writer.WriteFloat(value.z); writer.WriteFloat(value.w);
        }

        public static void WriteVector2Int(this NetworkWriter writer, Vector2Int value)
        {
            writer.WriteInt(value.x); writer.WriteInt(value.y);
        }

        public static void WriteVector3Int(this NetworkWriter writer, Vector3Int value)
        {
            writer.WriteInt(value.x); writer.WriteInt(value.y); writer.WriteInt(value.z);
        }

        public static void WriteQuaternion(this NetworkWriter writer, Quaternion value)
        {
            writer.WriteFloat(value.x); writer.WriteFloat(value.y); writer.WriteFloat(value.z); writer.WriteFloat(value.w);
        }

        public static void WriteColor(this NetworkWriter writer, Color value)
        {
            writer.WriteFloat(value.r); writer.WriteFloat(value.g); writer.WriteFloat(value.b); writer.WriteFloat(value.a);
        }

        public static void WriteColor32(this NetworkWriter writer, Color32 value)
        {
            writer.WriteByte(value.r); writer.WriteByte(value.g); writer.WriteByte(value.b); writer.WriteByte(value.a);
        }

        public static void WriteGuid(this NetworkWriter writer, Guid value)
        {
            byte[] bytes = value.ToByteArray();
            writer.WriteBytes(bytes, 0, bytes.Length);
        }

        public static void WriteNetworkIdentity(this NetworkWriter writer, NetworkIdentity value)
        {
            writer.WriteUInt(value == null ? 0u : value.netId);
        }
    }
}

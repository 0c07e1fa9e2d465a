// Stand-in for Mirror's built-in readers (networking library, replaced by a small working one): the
// exact counterparts of NetworkWriterExtensions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public static class NetworkReaderExtensions
    {
        private static readonly UTF8Encoding encoding = new UTF8Encoding(false, true);

        public static sbyte ReadSByte(this NetworkReader reader) => (sbyte)reader.ReadByte();

        public static char ReadChar(this NetworkReader reader) => (char)reader.ReadLittleEndian(2);

        public static bool ReadBool(this NetworkReader reader) => reader.ReadByte() != 0;

        public static short ReadShort(this NetworkReader reader) => (short)reader.ReadLittleEndian(2);

        public static ushort ReadUShort(this NetworkReader reader) => (ushort)reader.ReadLittleEndian(2);

        public static int ReadInt(this NetworkReader reader) => (int)reader.ReadLittleEndian(4);

        public static uint ReadUInt(this NetworkReader reader) => (uint)reader.ReadLittleEndian(4);

        public static long ReadLong(this NetworkReader reader) => (long)reader.ReadLittleEndian(8);

        public static ulong ReadULong(this NetworkReader reader) => reader.ReadLittleEndian(8);

        public static float ReadFloat(this NetworkReader reader) => BitConverter.Int32BitsToSingle((int)reader.ReadLittleEndian(4));

        public static double ReadDouble(this NetworkReader reader) => BitConverter.Int64BitsToDouble((long)reader.ReadLittleEndian(8));

        public static string ReadString(this NetworkReader reader)
        {
            ushort size = reader.ReadUShort();
            if (size == 0) return null;
            // No upper size limit is checked here, where Mirror throws for strings longer than its
            // maximum string length.
            ArraySegment<byte> bytes = reader.ReadBytesSegment(size - 1);
            return encoding.GetString(bytes.Array, bytes.Offset, bytes.Count);
        }

        public static byte[] ReadBytesAndSize(this NetworkReader reader)
        {
            uint count = reader.ReadUInt();
            if (count == 0u) return null;
            if (count - 1u > (uint)reader.Remaining)
            {
                throw new EndOfStreamException($"ReadBytesAndSize: {count - 1u} bytes announced, {reader.Remaining} remaining.");
            }
            return reader.ReadBytes(new byte[count - 1u], (int)(count - 1u));
        }

        public static ArraySegment<byte> ReadBytesAndSizeSegment(this NetworkReader reader)
        {
            uint count = reader.ReadUInt();
            if (count == 0u) return default;
            if (count - 1u > (uint)reader.Remaining)
            {
                throw new EndOfStreamException($"ReadBytesAndSizeSegment: {count - 1u} bytes announced, {reader.Remaining} remaining.");
            }
            return reader.ReadBytesSegment((int)(count - 1u));
        }

        public static T[] ReadArray<T>(this NetworkReader reader)
        {
            int length = reader.ReadInt();
            if (length < 0) return null;
            if (length > reader.Remaining)
            {
                throw new EndOfStreamException($"Received array that is too large: {length}");
            }
            T[] result = new T[length];
            for (int i = 0; i < length; i++) result[i] = reader.Read<T>();
            return result;
        }

        public static List<T> ReadList<T>(this NetworkReader reader)
        {
            T[] items = reader.ReadArray<T>();
            return items == null ? null : new List<T>(items);
        }

        public static Vector2 ReadVector2(this NetworkReader reader) => new Vector2(reader.ReadFloat(), reader.ReadFloat());

        public static Vector3 ReadVector3(this NetworkReader reader) => new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());

        public static Vector4 ReadVector4(this NetworkReader reader) => new Vector4(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());

        public static Vector2Int ReadVector2Int(this NetworkReader reader) => new Vector2Int(reader.ReadInt(), reader.ReadInt());

        public static Vector3Int ReadVector3Int(this NetworkReader reader) => new Vector3Int(reader.ReadInt(), reader.ReadInt(), reader.ReadInt());

        public static Quaternion ReadQuaternion(this NetworkReader reader) => new Quaternion(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());

        public static Color ReadColor(this NetworkReader reader) => new Color(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());

        public static Color32 ReadColor32(this NetworkReader reader) => new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());

        public static Guid ReadGuid(this NetworkReader reader) => new Guid(reader.ReadBytes(new byte[16], 16));

        public static NetworkIdentity ReadNetworkIdentity(this NetworkReader reader)
        {
            uint netId = reader.ReadUInt();
            if (netId == 0u) return null;
            if (NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity identity)) return identity;
            return NetworkServer.spawned.TryGetValue(netId, out identity) ? identity : null;
        }
    }
}

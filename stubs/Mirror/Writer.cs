// Stand-in for Mirror's generic serializer slots (networking library, replaced by a small working
// one): Writer<T>.write and Reader<T>.read hold the delegate used whenever T is sent or received.
// The built-in types are registered on first use; value types nobody registered (message structs,
// enums, arrays) get a field-by-field writer and reader, as Mirror's code generation would give them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Mirror fills these slots from weaver-generated code as the assemblies load. Here the static
    /// constructor fills them the first time Writer&lt;T&gt; is used: it registers the built-in
    /// pairs, then builds a writer by reflection if the slot is still empty.
    /// </summary>
    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;

        static Writer()
        {
            Serializers.RegisterBuiltins();
            if (write == null) write = Serializers.CreateWriter<T>();
        }
    }

    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;

        static Reader()
        {
            Serializers.RegisterBuiltins();
            if (read == null) read = Serializers.CreateReader<T>();
        }
    }

    internal static class Serializers
    {
        private static bool registered;

        internal static void RegisterBuiltins()
        {
            if (registered) return;
            registered = true;
            Pair<byte>((w, v) => w.WriteByte(v), r => r.ReadByte());
            Pair<sbyte>(NetworkWriterExtensions.WriteSByte, NetworkReaderExtensions.ReadSByte);
            Pair<char>(NetworkWriterExtensions.WriteChar, NetworkReaderExtensions.ReadChar);
            Pair<bool>(NetworkWriterExtensions.WriteBool, NetworkReaderExtensions.ReadBool);
            Pair<short>(NetworkWriterExtensions.WriteShort, NetworkReaderExtensions.ReadShort);
            Pair<ushort>(NetworkWriterExtensions.WriteUShort, NetworkReaderExtensions.ReadUShort);
            Pair<int>(NetworkWriterExtensions.WriteInt, NetworkReaderExtensions.ReadInt);
            Pair<uint>(NetworkWriterExtensions.WriteUInt, NetworkReaderExtensions.ReadUInt);
            Pair<long>(NetworkWriterExtensions.WriteLong, NetworkReaderExtensions.ReadLong);
            Pair<ulong>(NetworkWriterExtensions.WriteULong, NetworkReaderExtensions.ReadULong);
            Pair<float>(NetworkWriterExtensions.WriteFloat, NetworkReaderExtensions.ReadFloat);
            Pair<double>(NetworkWriterExtensions.WriteDouble, NetworkReaderExtensions.ReadDouble);
            Pair<string>(NetworkWriterExtensions.WriteString, NetworkReaderExtensions.ReadString);
            Pair<byte[]>(NetworkWriterExtensions.WriteBytesAndSize, NetworkReaderExtensions.ReadBytesAndSize);
            Pair<ArraySegment<byte>>(NetworkWriterExtensions.WriteBytesAndSizeSegment, NetworkReaderExtensions.ReadBytesAndSizeSegment);
            Pair<Vector2>(NetworkWriterExtensions.WriteVector2, NetworkReaderExtensions.ReadVector2);
            Pair<Vector3>(NetworkWriterExtensions.WriteVector3, NetworkReaderExtensions.ReadVector3);
            Pair<Vector4>(NetworkWriterExtensions.WriteVector4, NetworkReaderExtensions.ReadVector4);
            Pair<Vector2Int>(NetworkWriterExtensions.WriteVector2Int, NetworkReaderExtensions.ReadVector2Int);
            Pair<Vector3Int>(NetworkWriterExtensions.WriteVector3Int, NetworkReaderExtensions.ReadVector3Int);
            Pair<Quaternion>(NetworkWriterExtensions.WriteQuaternion, NetworkReaderExtensions.ReadQuaternion);
            Pair<Color>(NetworkWriterExtensions.WriteColor, NetworkReaderExtensions.ReadColor);
            Pair<Color32>(NetworkWriterExtensions.WriteColor32, NetworkReaderExtensions.ReadColor32);
            Pair<Guid>(NetworkWriterExtensions.WriteGuid, NetworkReaderExtensions.ReadGuid);
            Pair<NetworkIdentity>(NetworkWriterExtensions.WriteNetworkIdentity, NetworkReaderExtensions.ReadNetworkIdentity);
        }

        private static void Pair<T>(Action<NetworkWriter, T> write, Func<NetworkReader, T> read)
        {
            Writer<T>.write = write;
            Reader<T>.read = read;
        }

        /// <summary>
        /// Mirror's weaver also generates writers and readers for classes. Here only enums,
        /// one-dimensional arrays, List&lt;T&gt; and non-primitive, non-nullable structs get one.
        /// Any other unregistered type keeps a null slot, so NetworkWriter.Write throws for it.
        /// </summary>
        private static bool Generates(Type type)
        {
            return type.IsEnum || (type.IsArray && type.GetArrayRank() == 1)
                || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                || (type.IsValueType && !type.IsPrimitive && Nullable.GetUnderlyingType(type) == null);
        }

        /// <summary>
        /// Non-public instance fields are taken as well, while Mirror's weaver serializes only
        /// public fields, so a struct with private fields writes more bytes here.
        /// </summary>
        private static FieldInfo[] Fields(Type type)
        {
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(field => !field.IsNotSerialized).OrderBy(field => field.MetadataToken).ToArray();
        }

        private static MethodInfo Generic(string name, params Type[] arguments)
        {
            return typeof(Serializers).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(arguments);
        }

        internal static Action<NetworkWriter, T> CreateWriter<T>()
        {
            Type type = typeof(T);
            if (!Generates(type)) return null;
            if (type.IsEnum)
            {
                MethodInfo underlying = Generic(nameof(WriteBoxed), Enum.GetUnderlyingType(type));
                return (w, v) => Invoke(underlying, w, Convert.ChangeType(v, Enum.GetUnderlyingType(type)));
            }
            if (type.IsArray)
            {
                MethodInfo array = typeof(NetworkWriterExtensions).GetMethod(nameof(NetworkWriterExtensions.WriteArray)).MakeGenericMethod(type.GetElementType());
                return (w, v) => Invoke(array, w, v);
            }
            if (type.IsGenericType)
            {
                MethodInfo list = typeof(NetworkWriterExtensions).GetMethod(nameof(NetworkWriterExtensions.WriteList)).MakeGenericMethod(type.GetGenericArguments());
                return (w, v) => Invoke(list, w, v);
            }
            FieldInfo[] fields = Fields(type);
            MethodInfo[] writers = fields.Select(field => Generic(nameof(WriteBoxed), field.FieldType)).ToArray();
            return (w, v) =>
            {
                object boxed = v;
                for (int i = 0; i < fields.Length; i++)
                {
                    Invoke(writers[i], w, fields[i].GetValue(boxed));
                }
            };
        }

        internal static Func<NetworkReader, T> CreateReader<T>()
        {
            Type type = typeof(T);
            if (!Generates(type)) return null;
            if (type.IsEnum)
            {
                MethodInfo underlying = Generic(nameof(ReadBoxed), Enum.GetUnderlyingType(type));
                return r => (T)Enum.ToObject(type, Invoke(underlying, r));
            }
            if (type.IsArray)
            {
                MethodInfo array = typeof(NetworkReaderExtensions).GetMethod(nameof(NetworkReaderExtensions.ReadArray)).MakeGenericMethod(type.GetElementType());
                return r => (T)Invoke(array, r);
            }
            if (type.IsGenericType)
            {
                MethodInfo list = typeof(NetworkReaderExtensions).GetMethod(nameof(NetworkReaderExtensions.ReadList)).MakeGenericMethod(type.GetGenericArguments());
                return r => (T)Invoke(list, r);
            }
            FieldInfo[] fields = Fields(type);
            MethodInfo[] readers = fields.Select(field => Generic(nameof(ReadBoxed), field.FieldType)).ToArray();
            return r =>
            {
                object boxed = default(T);
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i].SetValue(boxed, Invoke(readers[i], r));
                }
                return (T)boxed;
            };
        }

        private static object Invoke(MethodInfo method, params object[] arguments)
        {
            try
            {
                return method.Invoke(null, arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static void WriteBoxed<TField>(NetworkWriter writer, object value)
        {
            writer.Write((TField)value);
        }

        private static object ReadBoxed<TField>(NetworkReader reader)
        {
            return reader.Read<TField>();
        }
    }
}

// Stand-in for Mirror's message contract and ids (networking library, replaced by a small working
// one): a message travels as its 16-bit id (a stable hash of the type's full name) followed by the
// bytes its Writer<T> produces.
using System;

namespace Mirror
{
    public interface NetworkMessage
    {
    }

    public static class NetworkMessageId<T> where T : struct, NetworkMessage
    {
        public static readonly ushort Id = NetworkMessages.IdOf(typeof(T));
    }

    public static class NetworkMessages
    {
        public const int IdSize = sizeof(ushort);

        public static ushort IdOf(Type type)
        {
            return (ushort)(StableHash(type.FullName) & 0xFFFF);
        }

        public static int StableHash(string text)
        {
            unchecked
            {
                int hash = 23;
                foreach (char c in text) hash = hash * 31 + c;
                return hash;
            }
        }

        public static byte[] Pack<T>(T message) where T : struct, NetworkMessage
        {
            NetworkWriter writer = new NetworkWriter();
            writer.WriteUShort(NetworkMessageId<T>.Id);
            writer.Write(message);
            return writer.ToArray();
        }

        internal static byte[] Payload(byte[] packet)
        {
            byte[] payload = new byte[packet.Length - IdSize];
            Array.Copy(packet, IdSize, payload, 0, payload.Length);
            return payload;
        }
    }
}

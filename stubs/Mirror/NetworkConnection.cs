// Stand-in for Mirror's connections (networking library, replaced by a small working one). The local
// pair (host's own client) hands encoded messages straight to the other side's handlers; remote
// connections keep what is sent to them as encoded bytes in Sent for the host's part to read.
using System;
using System.Collections.Generic;

namespace Mirror
{
    public static class Channels
    {
        public const int Reliable = 0;
    }

    public abstract class NetworkConnection
    {
        public const int LocalConnectionId = 0;

        public readonly int connectionId;

        public bool isAuthenticated;

        public bool isReady;

        public double lastMessageTime;

        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();

        public readonly List<(Type type, byte[] payload)> Sent = new List<(Type type, byte[] payload)>();

        internal NetworkConnection(int networkConnectionId)
        {
            connectionId = networkConnectionId;
        }

        public NetworkIdentity identity { get; set; }

        public bool isDisconnected { get; internal set; }

        public virtual string address => "localhost";

        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            Deliver(typeof(T), NetworkMessages.Pack(message));
        }

        internal virtual void Deliver(Type type, byte[] packet)
        {
            // A remote connection only records the encoded message in Sent, whereas Mirror batches
            // it and passes it to the transport; Sent and SentOf have no Mirror counterpart.
            if (!isDisconnected) Sent.Add((type, NetworkMessages.Payload(packet)));
        }

        public List<T> SentOf<T>() where T : struct, NetworkMessage
        {
            List<T> messages = new List<T>();
            foreach ((Type type, byte[] payload) in Sent)
            {
                if (type == typeof(T)) messages.Add(new NetworkReader(payload).Read<T>());
            }
            return messages;
        }

        public abstract void Disconnect();

        public override string ToString() => $"connection({connectionId})";
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        private readonly string clientAddress;

        public NetworkConnectionToClient(int networkConnectionId, string clientAddress = "localhost") : base(networkConnectionId)
        {
            this.clientAddress = clientAddress;
        }

        public override string address => clientAddress;

        public override void Disconnect()
        {
            if (isDisconnected) return;
            isDisconnected = true;
            isReady = false;
            NetworkServer.OnDisconnected(this);
        }
    }

    public class LocalConnectionToClient : NetworkConnectionToClient
    {
        public LocalConnectionToClient() : base(LocalConnectionId)
        {
        }

        internal override void Deliver(Type type, byte[] packet)
        {
            if (!isDisconnected) NetworkClient.OnLocalMessage(packet);
        }

        public override void Disconnect()
        {
            if (isDisconnected) return;
            base.Disconnect();
            NetworkClient.Disconnect();
        }
    }

    public class NetworkConnectionToServer : NetworkConnection
    {
        public NetworkConnectionToServer() : base(LocalConnectionId)
        {
        }

        public override void Disconnect()
        {
            if (isDisconnected) return;
            isDisconnected = true;
            isReady = false;
            NetworkClient.Disconnect();
        }
    }

    public class LocalConnectionToServer : NetworkConnectionToServer
    {
        internal override void Deliver(Type type, byte[] packet)
        {
            if (isDisconnected || NetworkServer.localConnection == null) return;
            // As in the engine's loop, a failing handler is logged and does not reach the sender.
            try
            {
                // The host's server handles the message during the send, whereas Mirror queues it
                // on the connection for its update loop.
                NetworkServer.OnMessage(NetworkServer.localConnection, packet);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
        }
    }
}

// Stand-in for Mirror's NetworkClient (networking library, replaced by a small working one): the
// client half. As the host's own client it talks to NetworkServer through the local connection pair;
// as a pure client its sends are kept on connection.Sent and the host's part feeds it with Receive.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        private struct Handler
        {
            public Type type;
            public bool requireAuthentication;
            public Action<NetworkReader> invoke;
        }

        private static readonly Dictionary<ushort, Handler> handlers = new Dictionary<ushort, Handler>();

        // Messages the server sent the host's client before that client finished connecting.
        private static readonly List<byte[]> pending = new List<byte[]>();

        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();

        public static NetworkConnection connection { get; private set; }

        public static NetworkIdentity localPlayer { get; set; }

        public static bool active { get; private set; }

        public static bool isConnected { get; private set; }

        public static bool ready { get; private set; }

        public static bool activeHost => connection is LocalConnectionToServer;

        public static Action OnConnectedEvent;

        public static Action OnDisconnectedEvent;

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            ushort id = NetworkMessageId<T>.Id;
            if (handlers.ContainsKey(id))
            {
                Debug.LogWarning($"NetworkClient.RegisterHandler replacing handler for {typeof(T).FullName}, id={id}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            }
            ReplaceHandler(handler, requireAuthentication);
        }

        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            handlers[NetworkMessageId<T>.Id] = new Handler
            {
                type = typeof(T),
                requireAuthentication = requireAuthentication,
                invoke = reader =>
                {
                    T message;
                    try
                    {
                        message = reader.Read<T>();
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"Client disconnected: invalid {typeof(T).Name} from the server. Reason: {e}");
                        if (!activeHost) Disconnect();
                        return;
                    }
                    handler(message);
                }
            };
        }

        public static void RegisterPrefab(GameObject prefab)
        {
            NetworkIdentity identity = prefab != null ? prefab.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError($"Could not register '{prefab}' since it contains no NetworkIdentity component");
                return;
            }
            RegisterPrefab(prefab, identity.assetId);
        }

        public static void RegisterPrefab(GameObject prefab, uint newAssetId)
        {
            if (newAssetId == 0u)
            {
                Debug.LogError($"Could not register '{prefab}' with new assetId because the new assetId was empty");
                return;
            }
            // Only an empty asset id is refused here, so a null prefab is stored; Mirror also
            // refuses a null prefab before storing it.
            prefabs[newAssetId] = prefab;
        }

        // Pure client: the connection keeps what is sent; the host's part calls OnConnected and Receive.
        public static void Connect(string address)
        {
            // The address is ignored and no transport is started here, whereas Mirror hands the
            // address to the active transport to connect.
            connection = new NetworkConnectionToServer();
            active = true;
        }

        // Host's own client: makes the local connection pair.
        public static void ConnectHost()
        {
            connection = new LocalConnectionToServer();
            active = true;
            NetworkServer.SetLocalConnection(new LocalConnectionToClient());
        }

        // The transport connected: what the host's server already sent this client is handled, the
        // manager's connect (authentication, then OnClientConnect) runs, and the rest is handled.
        public static void OnConnected()
        {
            if (connection == null || isConnected) return;
            isConnected = true;
            FlushPending();
            if (OnConnectedEvent != null) OnConnectedEvent();
            else connection.isAuthenticated = true;
            FlushPending();
        }

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection == null)
            {
                Debug.LogError("NetworkClient Send with no connection");
                return;
            }
            if (!isConnected)
            {
                Debug.LogError("NetworkClient Send when not connected to a server");
                return;
            }
            connection.Send(message, channelId);
        }

        // Hands a message from the server to this client's handlers, encoded and decoded on the way.
        public static void Receive<T>(T message) where T : struct, NetworkMessage
        {
            OnMessage(NetworkMessages.Pack(message));
        }

        // The host's server sent this client a message: it is handled in order, and a message that
        // needs authentication waits until the client is authenticated.
        internal static void OnLocalMessage(byte[] packet)
        {
            if (!activeHost) return;
            // In this stub the host's client handles a message from the host's server during the
            // send unless it still awaits authentication, whereas Mirror queues it for its update
            // loop.
            pending.Add(packet);
            FlushPending();
        }

        internal static void FlushPending()
        {
            while (isConnected && pending.Count > 0)
            {
                byte[] packet = pending[0];
                ushort id = (ushort)(packet[0] | packet[1] << 8);
                if (handlers.TryGetValue(id, out Handler handler) && handler.requireAuthentication && !connection.isAuthenticated) return;
                pending.RemoveAt(0);
                // As in the engine's loop, a failing handler is logged and does not reach the sender.
                try
                {
                    OnMessage(packet);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public static void OnMessage(byte[] packet)
        {
            if (!active || connection == null) return;
            NetworkReader reader = new NetworkReader(packet);
            ushort id;
            try
            {
                id = reader.ReadUShort();
            }
            catch (Exception e)
            {
                Debug.LogError($"Invalid message header from the server: {e.Message}");
                return;
            }
            if (!handlers.TryGetValue(id, out Handler handler))
            {
                Debug.LogWarning($"Unknown message id: {id}. This can happen if no handler was registered for this message.");
                return;
            }
            if (handler.requireAuthentication && !connection.isAuthenticated)
            {
                Debug.LogWarning($"Disconnecting from the server: received {handler.type} that required authentication before authentication finished.");
                Disconnect();
                return;
            }
            connection.lastMessageTime = NetworkTime.localTime;
            handler.invoke(reader);
        }

        public static bool Ready()
        {
            if (ready)
            {
                Debug.LogError("NetworkClient is already ready. It shouldn't be called twice.");
                return false;
            }
            if (connection == null)
            {
                Debug.LogError("Ready() called with invalid connection object: conn=null");
                return false;
            }
            ready = true;
            connection.isReady = true;
            // Only the host's client reaches the server here; a pure client sends no ready
            // message, unlike Mirror, which sends one to the server.
            if (activeHost && NetworkServer.localConnection != null) NetworkServer.ClientReady(NetworkServer.localConnection);
            return true;
        }

        public static bool AddPlayer()
        {
            if (connection == null)
            {
                Debug.LogError("AddPlayer requires a valid NetworkClient.connection.");
                return false;
            }
            if (!ready)
            {
                Debug.LogError("AddPlayer requires a ready NetworkClient.");
                return false;
            }
            if (connection.identity != null)
            {
                Debug.LogError("NetworkClient.AddPlayer: a PlayerController was already added. Did you call AddPlayer twice?");
                return false;
            }
            // As with Ready, a pure client sends no add-player message here, whereas Mirror sends
            // one to the server.
            if (activeHost && NetworkServer.localConnection != null) NetworkServer.ClientAddPlayer(NetworkServer.localConnection);
            return true;
        }

        public static void Disconnect()
        {
            if (connection == null) return;
            bool wasConnected = isConnected;
            isConnected = false;
            ready = false;
            NetworkConnection current = connection;
            current.isReady = false;
            if (!current.isDisconnected)
            {
                current.isDisconnected = true;
                if (current is LocalConnectionToServer) NetworkServer.localConnection?.Disconnect();
            }
            if (wasConnected) OnDisconnectedEvent?.Invoke();
        }

        public static void Shutdown()
        {
            Disconnect();
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (identity == null) continue;
                if (identity.isLocalPlayer) identity.OnStopLocalPlayer();
                if (identity.isOwned) identity.OnStopAuthority();
                identity.OnStopClient();
            }
            Clear();
        }

        // Forgets everything without callbacks (the scene it referred to is gone).
        internal static void Clear()
        {
            spawned.Clear();
            handlers.Clear();
            pending.Clear();
            connection = null;
            localPlayer = null;
            active = false;
            isConnected = false;
            ready = false;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
        }
    }
}
